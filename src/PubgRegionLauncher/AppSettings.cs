using System.Text.Json;

namespace PubgRegionLauncher;

/// <summary>
/// The saved settings, a JSON file in the program's folder under the user's application data. A
/// missing file gives the defaults; a failed write throws.
/// </summary>
internal sealed record AppSettings
{
    public string? Region { get; init; }

    public bool FirstRunReported { get; init; }

    internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PubgRegionLauncher");

    private static string FilePath => Path.Combine(DirectoryPath, "settings.json");

    internal static AppSettings Read() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new();

    internal static void Update(Func<AppSettings, AppSettings> change)
    {
        var settings = change(Read());
        Directory.CreateDirectory(DirectoryPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
    }
}
