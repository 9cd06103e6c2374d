/*
 * Detects a local install from the registry and the library folders, probes the official lobby
 * site to confirm its front-end still takes a login provider and a country through the URL, and
 * launches the game through the client with a -LobbyUrl argument built from the chosen region.
 * ProbeAsync drives the checks: it scans the game binary for the argument marker, fetches the root
 * page with redirects handled by hand, resolves the lobby entry, then downloads and pattern-checks
 * the script bundle. Its LobbySupport result is what Arguments and Launch require for any region
 * other than AUTO. Main also offers headless modes for applying an update, writing a JSON
 * diagnosis and rendering a form preview.
 */
using System.Drawing;
using System.Text.Json;
using System.Diagnostics;
using System.Security.Cryptography;

namespace PubgRegionLauncher;

/// <summary>
/// Country is the value sent as the cc query parameter; the AUTO entry has a null Country, which
/// Arguments turns into a plain launch with no lobby URL.
/// </summary>
public sealed record RegionOption(string Id, string Title, string? Country) {
    /// <summary>
    /// Arguments and RegionUrl accept only members of this array; because records compare by value,
    /// an equal newly built instance also passes their Contains checks.
    /// </summary>
    public static readonly RegionOption[] All =
    [
        new("AUTO", "Автоматически — обычный запуск", null),
        new("RU", "RU — Россия", "RU"),
        new("EU", "EU — Европа", "DE"),
        new("AS", "AS — Азия", "CN"),
        new("SEA", "SEA — Юго-Восточная Азия", "SG"),
        new("NA", "NA — Северная Америка", "US"),
        new("SA", "SA — Южная Америка", "BR")
    ];

    /// <summary>
    /// Returns only Title, so any list that formats its items through ToString shows the localized
    /// label.
    /// </summary>
    public override string ToString() => Title;
}

/// <summary>
/// Build holds the manifest buildid, or a fixed placeholder text when the manifest has none.
/// </summary>
public sealed record Installation(string SteamExe, string GameExe, string Build);
/// <summary>
/// ProbeAsync builds this only after every check passes; CheckedAt is taken in UTC.
/// </summary>
public sealed record LobbySupport(Uri Entry, string Bundle, DateTimeOffset CheckedAt);

public static class LauncherCore {
    /// <summary>
    /// ValidateOfficialAddress and RegionUrl both compare Uri.Host to this value exactly.
    /// </summary>
    public const string OfficialHost = "prod-live-front.playbattlegrounds.com";
    public static readonly Uri OfficialRoot = new("https://prod-live-front.playbattlegrounds.com/");

    /// <summary>
    /// Finds a script redirect such as location.href = '/app/pc-1234-5/index.html?...' and resolves
    /// that path against OfficialRoot. The trailing ? is part of the pattern, so a path with no
    /// query after it does not match.
    /// </summary>
    public static Uri ParseEntry(string html) {
        var match = System.Text.RegularExpressions.Regex.Match(html, @"location\.href\s*=\s*[""'](?<path>/app/pc-[0-9]{4}-[0-9]+/index\.html)\?", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!match.Success) throw new InvalidDataException("Формат страницы лобби изменился. Выбор региона недоступен; используйте обычный запуск.");
        return new Uri(OfficialRoot, match.Groups["path"].Value);
    }

    /// <summary>
    /// Takes the first script tag whose src is a bare main.&lt;hex&gt;.js file name; ProbeAsync
    /// resolves it against the entry address, so a src with a directory or an absolute URL is not
    /// accepted.
    /// </summary>
    public static string ParseBundle(string html) {
        var match = System.Text.RegularExpressions.Regex.Match(html, @"<script[^>]+src=[""'](?<file>main\.[a-f0-9]+\.js)[""']", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!match.Success) throw new InvalidDataException("Не удалось определить текущую версию интерфейса PUBG.");
        return match.Groups["file"].Value;
    }

    /// <summary>
    /// Heuristic check over the minified bundle: it needs a call shaped like x("cc"), the cc prefix
    /// string, the setClientRegion call, and a member like RU:t.Russia for each country. A failure
    /// in the first group and a failure in the mapping produce different messages.
    /// </summary>
    public static void CheckCountrySupport(string code) {
        var countryApi = System.Text.RegularExpressions.Regex.IsMatch(
            code,
            @"[A-Za-z_$][A-Za-z0-9_$]*\(""cc""\)",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        var hasPrefix = code.Contains("pubg-cc", StringComparison.Ordinal);
        var hasRegion = code.Contains("FEToUnrealApi.setClientRegion(", StringComparison.Ordinal);
        // All six pairs must match; the \b anchors keep, for example, DE:x.Europe from matching
        // inside a longer member name.
        var hasMapping = new Dictionary<string, string> {
            ["RU"] = "Russia",
            ["DE"] = "Europe",
            ["CN"] = "Asia",
            ["SG"] = "SouthEastAsia",
            ["US"] = "NorthAmerica",
            ["BR"] = "SouthAmerica"
        }.All(pair => System.Text.RegularExpressions.Regex.IsMatch(
            code,
            @"\b" + pair.Key + @":[A-Za-z_$][A-Za-z0-9_$]*\." + pair.Value + @"\b"));
        if (!countryApi || !hasPrefix || !hasRegion) throw new InvalidDataException("В текущем интерфейсе не подтверждён прежний механизм региона. Доступен обычный запуск.");
        if (!hasMapping) throw new InvalidDataException("Сопоставление стран и регионов в лобби изменилось. Доступен обычный запуск.");
    }

    /// <summary>
    /// Applies the same approach to the login path: all four markers must be found, otherwise the
    /// probe fails before RegionUrl ever adds provider=steam.
    /// </summary>
    public static void CheckSteamSupport(string code) {
        var provider = System.Text.RegularExpressions.Regex.IsMatch(code, @"[A-Za-z_$][A-Za-z0-9_$]*\(""provider""\)", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        var steamCase = System.Text.RegularExpressions.Regex.IsMatch(code, @"case""steam"":return new [A-Za-z_$][A-Za-z0-9_$]*\(", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        var steamProvider = code.Contains("this.provider=\"steam\"", StringComparison.Ordinal);
        var steamRequest = code.Contains("FEToUnrealWithResponseApi.getClientAuthData()", StringComparison.Ordinal);
        if (!provider || !steamCase || !steamProvider || !steamRequest) throw new InvalidDataException("В текущем интерфейсе не подтверждён механизм входа через Steam. Используйте обычный запуск.");
    }

    /// <summary>
    /// Accepts only an HTTPS entry on the official host, on the default port, with no user info and
    /// a /app/pc-NNNN-N/index.html path. It then replaces the query and clears the fragment, so for
    /// EU .../index.html?x=1#a becomes .../index.html?provider=steam&amp;cc=DE.
    /// </summary>
    public static Uri RegionUrl(Uri entry, RegionOption region) {
        if (entry.Scheme != Uri.UriSchemeHttps || entry.Host != OfficialHost || !entry.IsDefaultPort || entry.UserInfo.Length != 0 ||
            !System.Text.RegularExpressions.Regex.IsMatch(entry.AbsolutePath, "^/app/pc-[0-9]{4}-[0-9]+/index\\.html$")) throw new InvalidDataException("Разрешено только официальное лобби PUBG по HTTPS.");
        if (!RegionOption.All.Contains(region) || region.Country is null) throw new ArgumentException("Выберите поддерживаемый регион.");
        return new UriBuilder(entry) { Query = "provider=steam&cc=" + region.Country, Fragment = "" }.Uri;
    }

    /// <summary>
    /// AUTO returns just -applaunch 578080. Any other region needs a probe result and adds
    /// -LobbyUrl=&lt;absolute URL&gt; as one list element, which Launch hands to ArgumentList
    /// without manual quoting.
    /// </summary>
    public static string[] Arguments(RegionOption region, LobbySupport? support) {
        if (!RegionOption.All.Contains(region)) throw new ArgumentException("Неизвестный регион.");
        if (region.Country is null) return ["-applaunch", "578080"];
        if (support is null) throw new InvalidOperationException("Сначала проверьте совместимость.");
        return ["-applaunch", "578080", "-LobbyUrl=" + RegionUrl(support.Entry, region).AbsoluteUri];
    }

    /// <summary>
    /// Returns the first "key" "value" pair anywhere in the text, whatever its nesting, and turns
    /// doubled backslashes into single ones, so "installdir" "Foo\\Bar" gives Foo\Bar. It returns
    /// null when the key is absent, and a value stops at its first quote character.
    /// </summary>
    public static string? VdfValue(string text, string key) {
        var match = System.Text.RegularExpressions.Regex.Match(text, "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s+\"(?<value>[^\"]*)\"");
        return match.Success ? match.Groups["value"].Value.Replace(@"\\", @"\") : null;
    }

    /// <summary>
    /// Reads SteamExe from the current user's registry, normalizing forward slashes, and falls back
    /// to the default Program Files (x86) path; it returns null when that file is missing.
    /// Candidate roots are the client folder plus every path listed in libraryfolders.vdf,
    /// deduplicated case-insensitively. The first root whose manifest names an existing game
    /// executable wins.
    /// </summary>
    public static Installation? DetectInstallation() {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        var steam = (key?.GetValue("SteamExe") as string)?.Replace('/', Path.DirectorySeparatorChar) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steam.exe");
        if (!File.Exists(steam)) return null;
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetDirectoryName(steam)! };
        var library = Path.Combine(Path.GetDirectoryName(steam)!, "steamapps", "libraryfolders.vdf");
        if (File.Exists(library)) foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(library), "\"path\"\\s+\"(?<path>[^\"]+)\"")) roots.Add(match.Groups["path"].Value.Replace(@"\\", @"\"));
        foreach (var root in roots) {
            var manifestFile = Path.Combine(root, "steamapps", "appmanifest_578080.acf");
            if (!File.Exists(manifestFile)) continue;
            var manifest = File.ReadAllText(manifestFile);
            var installDir = VdfValue(manifest, "installdir");
            // installdir is joined into a path, so values with invalid file-name characters (which
            // include directory separators) or a bare dot segment are skipped. This keeps the
            // result directly under steamapps\common.
            if (string.IsNullOrWhiteSpace(installDir) || installDir.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || installDir is "." or "..") continue;
            var game = Path.Combine(root, "steamapps", "common", installDir, "TslGame", "Binaries", "Win64", "TslGame.exe");
            if (File.Exists(game)) return new Installation(steam, game, VdfValue(manifest, "buildid") ?? "неизвестна");
        }
        return null;
    }

    /// <summary>
    /// Checks the three process names in turn and disposes every returned Process object before
    /// deciding, so no handles are kept.
    /// </summary>
    public static bool GameIsRunning() {
        foreach (var name in new[] { "TslGame", "TslGame_BE", "TslGame_ZK" }) {
            var processes = Process.GetProcessesByName(name);
            var running = processes.Length > 0;
            foreach (var process in processes) process.Dispose();
            if (running) return true;
        }
        return false;
    }

    /// <summary>
    /// Streams the file in 256 KiB reads and searches for the UTF-16LE bytes of -LobbyUrl=, a
    /// 20-byte marker. The buffer holds a full read plus the bytes carried over from the previous
    /// window, so a marker split across two reads is still found.
    /// </summary>
    public static async Task<bool> HasLobbyArgumentAsync(string path, CancellationToken token) {
        var marker = System.Text.Encoding.Unicode.GetBytes("-LobbyUrl=");
        var buffer = new byte[(1 << 18) + marker.Length];
        var retained = 0;
        using var file = File.OpenRead(path);
        int read;
        while ((read = await file.ReadAsync(((Memory<byte>)buffer).Slice(retained), token)) > 0) {
            var available = retained + read;
            if (((ReadOnlySpan<byte>)buffer)[..available].IndexOf(marker) >= 0) return true;
            // A complete marker inside the tail would already have matched, so marker.Length - 1
            // bytes (19 here) are enough; Math.Min covers a first read shorter than that.
            retained = Math.Min(marker.Length - 1, available);
            ((ReadOnlySpan<byte>)buffer)[(available - retained)..available].CopyTo(buffer);
        }
        return false;
    }

    /// <summary>
    /// The cheap local binary check runs before any network access. Automatic redirects are turned
    /// off so that ReadOfficialAsync validates every hop itself. If the root already landed on an
    /// entry page, its HTML is reused. The final address after redirects becomes the entry used for
    /// the bundle URL and later by RegionUrl.
    /// </summary>
    public static async Task<LobbySupport> ProbeAsync(Installation installation, CancellationToken token) {
        if (!await HasLobbyArgumentAsync(installation.GameExe, token)) throw new InvalidDataException("В установленной сборке не найден параметр запуска лобби -LobbyUrl.");
        using var handler = new HttpClientHandler {
            AllowAutoRedirect = false
        };
        // This timeout overlaps the 20-second linked token that each ReadOfficialAsync call sets
        // up.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        var (requested, initialHtml) = await ReadOfficialAsync(client, OfficialRoot, token);
        var entry = ResolveEntry(requested, initialHtml);
        var (address, html) = requested == entry ? (requested, initialHtml) : await ReadOfficialAsync(client, entry, token);
        if (!IsLobbyEntry(address)) throw new InvalidDataException("Официальное лобби перенаправлено на неизвестную страницу. Используйте обычный запуск.");
        entry = address;
        var bundle = ParseBundle(html);
        var (_, code) = await ReadOfficialAsync(client, new Uri(entry, bundle), token);
        CheckSteamSupport(code);
        CheckCountrySupport(code);
        return new LobbySupport(entry, bundle, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Uses the same path pattern that RegionUrl enforces.
    /// </summary>
    static bool IsLobbyEntry(Uri uri) => System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath, "^/app/pc-[0-9]{4}-[0-9]+/index\\.html$");

    /// <summary>
    /// An address that is already an entry page is returned as is; otherwise the redirect script in
    /// the HTML is parsed.
    /// </summary>
    internal static Uri ResolveEntry(Uri address, string html) {
        ValidateOfficialAddress(address);
        return IsLobbyEntry(address) ? address : ParseEntry(html);
    }

    /// <summary>
    /// Checks only scheme, host, port and user info, so any path on the official host passes,
    /// unlike in RegionUrl.
    /// </summary>
    static void ValidateOfficialAddress(Uri uri) {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.Host != OfficialHost || !uri.IsDefaultPort || uri.UserInfo.Length != 0)
            throw new InvalidDataException("Отклонён посторонний адрес лобби.");
    }

    /// <summary>
    /// A single 20-second budget covers the whole redirect chain. Each hop, and each Location
    /// target before it is followed, must pass ValidateOfficialAddress, and a URL seen twice counts
    /// as a loop. A relative Location resolves against the current URI. The method returns the
    /// final address and its body.
    /// </summary>
    internal static async Task<(Uri Address, string Text)> ReadOfficialAsync(HttpClient client, Uri uri, CancellationToken token) {
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(token);
        operation.CancelAfter(TimeSpan.FromSeconds(20));
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Allows six iterations, the first request plus five redirects; a redirect in the sixth
        // response throws instead of being followed.
        for (var redirects = 0; redirects <= 5; redirects++) {
            operation.Token.ThrowIfCancellationRequested();
            ValidateOfficialAddress(uri);
            if (!visited.Add(uri.AbsoluteUri)) throw new InvalidDataException("Обнаружен цикл перенаправлений официального лобби.");
            // ResponseHeadersRead returns once the headers arrive, so the body size can be checked
            // before the body is buffered.
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, operation.Token);
            if (response.StatusCode is System.Net.HttpStatusCode.MovedPermanently or System.Net.HttpStatusCode.Found or System.Net.HttpStatusCode.SeeOther or System.Net.HttpStatusCode.TemporaryRedirect or (System.Net.HttpStatusCode)308) {
                if (redirects == 5) throw new InvalidDataException("Официальное лобби выполнило слишком много перенаправлений. Повторите проверку позже.");
                var location = response.Headers.Location;
                if (location is null || !Uri.TryCreate(uri, location, out var next)) throw new InvalidDataException("Официальное лобби вернуло HTTP " + (int)response.StatusCode + " без корректного адреса перенаправления.");
                ValidateOfficialAddress(next);
                uri = next;
                continue;
            }
            // Any status other than 200 fails, including other 2xx codes.
            if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new HttpRequestException("Официальное лобби недоступно: HTTP " + (int)response.StatusCode + " при загрузке " + uri.AbsolutePath + ".").WithStatus(response.StatusCode);
            return (uri, await ReadOfficialBodyAsync(response, operation.Token));
        }
        throw new InvalidDataException("Не удалось завершить перенаправление официального лобби.");
    }

    /// <summary>
    /// Caps the body at 12 &lt;&lt; 20 = 12,582,912 bytes, checked against Content-Length when
    /// present and again while copying, because that header can be absent. The bytes are always
    /// decoded as UTF-8.
    /// </summary>
    static async Task<string> ReadOfficialBodyAsync(HttpResponseMessage response, CancellationToken token) {
        const int limit = 12 << 20;
        if (response.Content.Headers.ContentLength is > limit) throw new InvalidDataException("Размер интерфейса превышает ожидаемый.");
        using Stream stream = await response.Content.ReadAsStreamAsync(token);
        using var memory = new MemoryStream();
        var buffer = new byte[1 << 16];
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) > 0) {
            if (memory.Length + read > limit) throw new InvalidDataException("Размер интерфейса превышает ожидаемый.");
            await memory.WriteAsync(buffer.AsMemory(0, read), token);
        }
        return System.Text.Encoding.UTF8.GetString(memory.ToArray());
    }

    /// <summary>
    /// Refuses while any game process exists. It then starts the client executable directly,
    /// without the shell, from its own folder. The Process handle is disposed at once, so the
    /// launcher does not wait for the game.
    /// </summary>
    public static void Launch(Installation installation, RegionOption region, LobbySupport? support) {
        if (GameIsRunning()) throw new InvalidOperationException("Закройте PUBG перед выбором региона.");
        var startInfo = new ProcessStartInfo { FileName = installation.SteamExe, UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installation.SteamExe)! };
        foreach (var argument in Arguments(region, support)) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось передать запуск Steam.");
    }
}

internal static class Program {
    /// <summary>
    /// --apply-update runs before visual styles are set up and exits with the update's result code.
    /// --diagnose probes without launching and writes indented JSON, using the EU option (All[2])
    /// for sample arguments; on failure it writes a short error object and sets exit code 1.
    /// --render-preview saves an image of the form to args[1], with an optional state name that
    /// defaults to ready.
    /// </summary>
    [STAThread] static void Main(string[] args) {
        if (args is ["--apply-update", var target, var replacement]) {
            Environment.ExitCode = UpdateService.ApplyAndRestart(target, replacement);
            return;
        }
        ApplicationConfiguration.Initialize();
        if (args is ["--diagnose", var diagnosisPath]) {
            try {
                var installation = LauncherCore.DetectInstallation() ?? throw new InvalidOperationException("Steam/PUBG не найдены.");
                // Blocks until the probe finishes; GetResult rethrows the original exception,
                // which the catch below records.
                var support = LauncherCore.ProbeAsync(installation, CancellationToken.None).GetAwaiter().GetResult();
                File.WriteAllText(diagnosisPath, JsonSerializer.Serialize(new { Ok = true, installation.Build, support.Entry, support.Bundle, Args = LauncherCore.Arguments(RegionOption.All[2], support), Launched = false }, new JsonSerializerOptions { WriteIndented = true }));
            } catch (Exception exception) {
                File.WriteAllText(diagnosisPath, JsonSerializer.Serialize(new { Ok = false, Message = exception.Message }));
                Environment.ExitCode = 1;
            }
            return;
        }
        if (args is ["--render-preview", _] or ["--render-preview", _, _]) {
            // Opacity 0 and no taskbar entry keep the form invisible even though Show creates its
            // windows. DoEvents and PerformLayout then let layout settle before DrawToBitmap
            // captures it.
            using var form = new MainForm(false) { ShowInTaskbar = false, Opacity = 0 };
            form.PreviewState(args.Length == 3 ? args[2] : "ready");
            form.Show();
            Application.DoEvents();
            form.PerformLayout();
            using var screenshot = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(screenshot, new Rectangle(Point.Empty, screenshot.Size));
            screenshot.Save(args[1]);
            return;
        }
        Application.Run(new MainForm(true));
    }
}
