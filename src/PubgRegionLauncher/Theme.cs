namespace PubgRegionLauncher;

/// <summary>
/// The dark palette of the window. The orange accent matches the sidebar's region box
/// (39, 30, 21 with border 95, 61, 28).
/// </summary>
internal static class Theme
{
    internal static readonly Color Background = Color.FromArgb(18, 18, 20);
    internal static readonly Color Sidebar = Color.FromArgb(26, 23, 21);
    internal static readonly Color Surface = Color.FromArgb(32, 31, 34);
    internal static readonly Color Text = Color.FromArgb(238, 236, 232);
    internal static readonly Color Muted = Color.FromArgb(150, 146, 140);
    internal static readonly Color Orange = Color.FromArgb(242, 140, 40);
    internal static readonly Color Green = Color.FromArgb(96, 200, 120);
    internal static readonly Color Error = Color.FromArgb(240, 92, 80);
}
