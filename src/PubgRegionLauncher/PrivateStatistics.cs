using System.Net.Http.Json;
using System.Reflection;

namespace PubgRegionLauncher;

/// <summary>
/// Private usage statistics: one JSON POST per report to the statistics API beside the update
/// API. Failures surface as HttpRequestException, TaskCanceledException or IOException, which
/// MainForm swallows.
/// </summary>
internal static class PrivateStatistics
{
    internal static readonly Uri Endpoint = new("https://bririlia.ru/other/kasbuster/api/stats.php");

    internal static string CurrentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Sent once per installation: the settings record that it was sent.
    /// </summary>
    internal static async Task ReportFirstRunAsync(CancellationToken token)
    {
        if (AppSettings.Read().FirstRunReported) return;
        await ReportEventAsync("first_run", null, null, token);
        AppSettings.Update(settings => settings with { FirstRunReported = true });
    }

    internal static async Task ReportEventAsync(string eventName, string? region, string? errorCode, CancellationToken token)
    {
        using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(10) };
        using HttpResponseMessage response = await client.PostAsJsonAsync(Endpoint, new { Event = eventName, Region = region, ErrorCode = errorCode, Version = CurrentVersion }, token);
        response.EnsureSuccessStatusCode();
    }
}
