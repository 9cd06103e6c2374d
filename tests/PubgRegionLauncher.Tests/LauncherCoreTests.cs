using System.Net;

namespace PubgRegionLauncher.Tests;

/// <summary>
/// The rules the compatibility probe and the launch rest on.
/// </summary>
public sealed class LauncherCoreTests
{
    private static readonly string Bundle = File.ReadAllText(Path.Combine(Harness.StandIns, "lobby", "app", "pc-2024-12", "main.3f9a2c1b.js"));

    [Fact]
    public void ParseEntryAndParseBundleTakeOnlyTheLobbyForms()
    {
        Assert.Equal(new Uri("https://prod-live-front.playbattlegrounds.com/app/pc-2025-3/index.html"), LauncherCore.ParseEntry("<script>location.href = '/app/pc-2025-3/index.html?'+q</script>"));
        Assert.Throws<InvalidDataException>(() => LauncherCore.ParseEntry("location.href=\"/app/pc-2025-3/index.html\""));
        Assert.Equal("main.ab12.js", LauncherCore.ParseBundle("<script src=\"vendor.js\"></script><script defer src='main.ab12.js'></script><script src=\"main.cd34.js\">"));
        Assert.Throws<InvalidDataException>(() => LauncherCore.ParseBundle("<script src=\"main.XYZ.js\"></script>"));
    }

    [Fact]
    public void SupportChecksNeedEveryMarkerAndEveryCountry()
    {
        LauncherCore.CheckSteamSupport(Bundle);
        LauncherCore.CheckCountrySupport(Bundle);
        Assert.Throws<InvalidDataException>(() => LauncherCore.CheckSteamSupport(Bundle.Replace("this.provider=\"steam\"", "this.provider=\"epic\"")));
        var mechanism = Assert.Throws<InvalidDataException>(() => LauncherCore.CheckCountrySupport(Bundle.Replace("pubg-cc", "pubg-region")));
        var mapping = Assert.Throws<InvalidDataException>(() => LauncherCore.CheckCountrySupport(Bundle.Replace("BR:x.SouthAmerica", "BR:x.Brazil")));
        Assert.NotEqual(mechanism.Message, mapping.Message);
    }

    [Fact]
    public void RegionUrlAndArgumentsRefuseWhatIsNotTheOfficialLobby()
    {
        var europe = RegionOption.All[2];
        var entry = new Uri("https://prod-live-front.playbattlegrounds.com/app/pc-2024-12/index.html?old=1#top");
        Assert.Equal("https://prod-live-front.playbattlegrounds.com/app/pc-2024-12/index.html?provider=steam&cc=DE", LauncherCore.RegionUrl(entry, europe).AbsoluteUri);
        foreach (var foreign in new[] { "http://prod-live-front.playbattlegrounds.com/app/pc-2024-12/index.html", "https://example.com/app/pc-2024-12/index.html", "https://prod-live-front.playbattlegrounds.com:8443/app/pc-2024-12/index.html", "https://user@prod-live-front.playbattlegrounds.com/app/pc-2024-12/index.html", "https://prod-live-front.playbattlegrounds.com/app/pc-2024-12/other.html" })
            Assert.Throws<InvalidDataException>(() => LauncherCore.RegionUrl(new Uri(foreign), europe));
        Assert.Throws<ArgumentException>(() => LauncherCore.RegionUrl(entry, RegionOption.All[0]));
        Assert.Throws<ArgumentException>(() => LauncherCore.RegionUrl(entry, new RegionOption("XX", "XX", "XX")));

        var support = new LobbySupport(entry, "main.3f9a2c1b.js", DateTimeOffset.UtcNow);
        Assert.Equal(["-applaunch", "578080"], LauncherCore.Arguments(RegionOption.All[0], null));
        Assert.Equal(["-applaunch", "578080", "-LobbyUrl=https://prod-live-front.playbattlegrounds.com/app/pc-2024-12/index.html?provider=steam&cc=DE"], LauncherCore.Arguments(new RegionOption("EU", "EU — Европа", "DE"), support));
        Assert.Throws<InvalidOperationException>(() => LauncherCore.Arguments(europe, null));
        Assert.Throws<ArgumentException>(() => LauncherCore.Arguments(new RegionOption("EU", "EU", "FR"), support));
    }

    [Fact]
    public void VdfValueReadsTheQuotedValueAfterItsKey()
    {
        const string manifest = "\"AppState\"\n{\n\t\"installdir\"\t\t\"PUBG\"\n\t\"path\"\t\t\"D:\\\\Games\\\\Steam\"\n}";
        Assert.Equal("PUBG", LauncherCore.VdfValue(manifest, "installdir"));
        Assert.Equal(@"D:\Games\Steam", LauncherCore.VdfValue(manifest, "path"));
        Assert.Null(LauncherCore.VdfValue(manifest, "buildid"));
    }

    [Fact]
    public void DetectInstallationSkipsAnInstallDirThatLeavesTheLibrary()
    {
        var first = Harness.TemporaryFolder();
        var second = Harness.TemporaryFolder();
        var steamExe = Path.Combine(first, "steam.exe");
        File.WriteAllText(steamExe, "");
        void AddGame(string library, string installDir, string gamePath)
        {
            Directory.CreateDirectory(Path.Combine(library, "steamapps"));
            File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_578080.acf"), $"\"AppState\"\n{{\n\t\"installdir\"\t\t\"{installDir}\"\n}}");
            Directory.CreateDirectory(Path.GetDirectoryName(gamePath)!);
            File.WriteAllText(gamePath, "");
        }
        // ".." would lead out of steamapps/common to a TslGame.exe that exists there.
        AddGame(first, "..", Path.Combine(first, "steamapps", "TslGame", "Binaries", "Win64", "TslGame.exe"));
        var game = Path.Combine(second, "steamapps", "common", "PUBG", "TslGame", "Binaries", "Win64", "TslGame.exe");
        AddGame(second, "PUBG", game);
        File.WriteAllText(Path.Combine(first, "steamapps", "libraryfolders.vdf"), $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{second}\"\n\t}}\n}}");
        using var steam = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam");
        var standIn = steam.GetValue("SteamExe");
        steam.SetValue("SteamExe", steamExe);
        try
        {
            Assert.Equal(new Installation(steamExe, game, "неизвестна"), LauncherCore.DetectInstallation());
        }
        finally
        {
            if (standIn is null) steam.DeleteValue("SteamExe");
            else steam.SetValue("SteamExe", standIn);
        }
    }

    [Fact]
    public async Task HasLobbyArgumentFindsAMarkerSplitAcrossTwoReads()
    {
        var marker = System.Text.Encoding.Unicode.GetBytes("-LobbyUrl=");
        var path = Path.Combine(Harness.TemporaryFolder(), "TslGame.exe");
        // The first read takes 256 KiB and ends inside the marker.
        var split = new byte[(1 << 18) - 7].Concat(marker).ToArray();
        File.WriteAllBytes(path, split);
        Assert.True(await LauncherCore.HasLobbyArgumentAsync(path, CancellationToken.None));
        File.WriteAllBytes(path, split.Take(split.Length - 2).ToArray());
        Assert.False(await LauncherCore.HasLobbyArgumentAsync(path, CancellationToken.None));
    }

    /// <summary>
    /// Answers each path from a table: a path to go on to, or a page.
    /// </summary>
    private sealed class Redirects(Dictionary<string, string> routes) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var route = routes[request.RequestUri!.AbsolutePath];
            var response = route.StartsWith("page:")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(route.Substring(5)) }
                : new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri(route, UriKind.RelativeOrAbsolute) } };
            return Task.FromResult(response);
        }
    }

    private static Task<(Uri Address, string Text)> Read(Dictionary<string, string> routes) =>
        LauncherCore.ReadOfficialAsync(new HttpClient(new Redirects(routes)), new Uri(LauncherCore.OfficialRoot, "/0"), CancellationToken.None);

    [Fact]
    public async Task ReadOfficialFollowsFiveRedirectsOnTheOfficialHostOnly()
    {
        var chain = Enumerable.Range(0, 5).ToDictionary(step => "/" + step, step => "/" + (step + 1));
        chain["/5"] = "page:lobby";
        Assert.Equal((new Uri(LauncherCore.OfficialRoot, "/5"), "lobby"), await Read(chain));
        chain["/5"] = "/6";
        chain["/6"] = "page:lobby";
        Assert.Contains("слишком много", (await Assert.ThrowsAsync<InvalidDataException>(() => Read(chain))).Message);
        var loop = await Assert.ThrowsAsync<InvalidDataException>(() => Read(new() { ["/0"] = "/1", ["/1"] = "/0" }));
        Assert.Contains("цикл", loop.Message);
        var foreign = await Assert.ThrowsAsync<InvalidDataException>(() => Read(new() { ["/0"] = "https://example.com/0" }));
        Assert.Equal("Отклонён посторонний адрес лобби.", foreign.Message);
    }

    [Fact]
    public void MedianOfPingsRoundsHalvesAwayFromZero()
    {
        Assert.Equal(2, PingEstimator.Median([3, 1, 2]));
        Assert.Equal(23, PingEstimator.Median([25, 20]));
        Assert.Throws<ArgumentException>(() => PingEstimator.Median([]));
    }
}
