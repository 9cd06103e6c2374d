/*
 * Estimates latency to a region by pinging a fixed probe host for it and reducing the successful
 * replies to their median. MeasureAsync sends four pings with 1500 ms timeouts, 100 ms apart,
 * skips failed ones and passes the rest to Median. An unknown region, or a run where every ping
 * fails, yields null.
 */
namespace PubgRegionLauncher;

internal static class PingEstimator
{
    /// <summary>
    /// Ordinal keys, so region ids must match case exactly: "eu" is not found.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ProbeHosts =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["RU"] = "storage.yandexcloud.net",
            ["EU"] = "fra-de-ping.vultr.com",
            ["AS"] = "sel-kor-ping.vultr.com",
            ["SEA"] = "sgp-ping.vultr.com",
            ["NA"] = "nj-us-ping.vultr.com",
            ["SA"] = "sao-br-ping.vultr.com"
        };

    internal static bool Supports(string regionId) => ProbeHosts.ContainsKey(regionId);

    internal static async Task<int?> MeasureAsync(string regionId, CancellationToken token)
    {
        if (!ProbeHosts.TryGetValue(regionId, out var host))
            return null;

        var samples = new List<long>(4);
        using var ping = new System.Net.NetworkInformation.Ping();
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // The token is checked only between attempts, because SendPingAsync is not given it
            // and a pending ping runs to its timeout.
            token.ThrowIfCancellationRequested();
            try
            {
                var reply = await ping.SendPingAsync(host, 1500);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    samples.Add(reply.RoundtripTime);
            }
            catch (System.Net.NetworkInformation.PingException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            // No pause follows the fourth attempt.
            if (attempt < 3)
                await Task.Delay(100, token);
        }

        return samples.Count == 0 ? null : Median(samples);
    }

    internal static int Median(IEnumerable<long> values)
    {
        var ordered = values.OrderBy(value => value).ToArray();
        if (ordered.Length == 0)
            throw new ArgumentException("Нужен хотя бы один результат замера.", nameof(values));

        var middle = ordered.Length / 2;
        // With an even count, the two middle values are averaged: {10,20,31,40} gives (20+31)/2 =
        // 25.5, which rounds away from zero to 26.
        var median = ordered.Length % 2 == 0
            ? (ordered[middle - 1] + ordered[middle]) / 2.0
            : ordered[middle];
        return checked((int)Math.Round(median, MidpointRounding.AwayFromZero));
    }
}
