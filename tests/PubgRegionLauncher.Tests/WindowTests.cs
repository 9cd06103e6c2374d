using System.Diagnostics;

namespace PubgRegionLauncher.Tests;

/// <summary>
/// The window as a player uses it, against the stand-ins.
/// </summary>
public sealed class WindowTests
{
    private static List<RegionTile> Tiles(Form form) => Harness.Descendants(form).OfType<RegionTile>().ToList();

    private static RegionTile Tile(Form form, string id) => Tiles(form).Single(tile => tile.Option.Id == id);

    private static string Status(Form form) => Harness.Find<Label>(form, "StatusTitle").Text + "\n" + Harness.Find<Label>(form, "StatusMessage").Text;

    private static bool HasLabel(Form form, string text) => Harness.Descendants(form).OfType<Label>().Any(label => label.Text == text);

    /// <summary>
    /// Clicks a button and waits for the window to leave its busy state.
    /// </summary>
    private static void Click(Form form, string button)
    {
        var target = Harness.Find<Button>(form, button);
        target.PerformClick();
        Harness.PumpUntil(() => target.Enabled && Harness.Find<Button>(form, "LaunchButton").Text == "Запустить PUBG");
    }

    private static void WaitForReport(int skip, string report) =>
        Harness.PumpUntil(() => Harness.LogLines("stats.log", skip).Any(line => line.Contains(report)));

    /// <summary>
    /// The Steam stand-in writes its log line shortly after it was started.
    /// </summary>
    private static void WaitForLaunch(string arguments) =>
        Harness.PumpUntil(() => Harness.LogLines("steam.log").LastOrDefault() == arguments);

    [Fact]
    public void CheckAndLaunchForRegionAndAutoAndTheRegionSurvivesARestart()
    {
        Harness.FreshSettings();
        var reports = Harness.LogLines("stats.log").Length;
        Harness.OnUiThread(() =>
        {
            using (var form = new MainForm(false))
            {
                form.Show();
                // The first run has no saved region, so the top tile is the only checked one.
                Assert.Equal("AUTO", Assert.Single(Tiles(form), tile => tile.Checked).Option.Id);
                Tile(form, "EU").PerformClick();
                Assert.Equal("EU", Assert.Single(Tiles(form), tile => tile.Checked).Option.Id);
                Assert.True(HasLabel(form, "EU выбран"));
                Click(form, "CheckButton");
                Assert.StartsWith("Проверка пройдена", Status(form));
                WaitForReport(reports, "\"compatibility_success\",\"region\":\"EU\",");
            }
            using (var form = new MainForm(false))
            {
                form.Show();
                Assert.Equal("EU", Assert.Single(Tiles(form), tile => tile.Checked).Option.Id);
                Click(form, "LaunchButton");
                Assert.StartsWith("Запуск передан Steam", Status(form));
                WaitForLaunch("-applaunch 578080 -LobbyUrl=https://prod-live-front.playbattlegrounds.com/app/pc-2024-12/index.html?provider=steam&cc=DE");
                Tile(form, "AUTO").PerformClick();
                Assert.True(HasLabel(form, "Автовыбор"));
                Click(form, "LaunchButton");
                WaitForLaunch("-applaunch 578080");
                WaitForReport(reports, "\"launch_success\",\"region\":\"AUTO\",");
            }
        });
    }

    [Fact]
    public void FailuresShowTheirCodeAndAreReported()
    {
        Harness.FreshSettings();
        var reports = Harness.LogLines("stats.log").Length;
        var lobbyPage = Path.Combine(Harness.StandIns, "lobby", "index.html");
        var original = File.ReadAllText(lobbyPage);
        var game = Path.Combine(Harness.TemporaryFolder(), "TslGame");
        File.Copy("/bin/sleep", game);
        Harness.OnUiThread(() =>
        {
            using var form = new MainForm(false);
            form.Show();
            Tile(form, "EU").PerformClick();
            using (var running = Process.Start(game, "60"))
            {
                Click(form, "LaunchButton");
                running.Kill();
            }
            Assert.Equal("PUBG уже запущен", Harness.Find<Label>(form, "StatusTitle").Text);
            Assert.Contains("Код: KB-GAME-RUNNING", Status(form));
            WaitForReport(reports, "\"error\",\"region\":\"EU\",\"errorCode\":\"KB-GAME-RUNNING\"");
            try
            {
                File.WriteAllText(lobbyPage, "<html>a new lobby</html>");
                Click(form, "CheckButton");
            }
            finally
            {
                File.WriteAllText(lobbyPage, original);
            }
            Assert.Contains("Код: KB-COMPAT-CHANGED", Status(form));
            WaitForReport(reports, "\"error\",\"region\":\"EU\",\"errorCode\":\"KB-COMPAT-CHANGED\"");
            var bundle = Path.Combine(Harness.StandIns, "lobby", "app", "pc-2024-12", "main.3f9a2c1b.js");
            File.Move(bundle, bundle + ".away");
            try { Click(form, "CheckButton"); }
            finally { File.Move(bundle + ".away", bundle); }
            Assert.Contains("Код: KB-NET-HTTP-404", Status(form));
            var gameFile = Directory.GetFiles(Path.Combine(Harness.StandIns, "steam"), "TslGame.exe", SearchOption.AllDirectories).Single();
            var gameBytes = File.ReadAllBytes(gameFile);
            File.WriteAllText(gameFile, "a build without the lobby argument");
            try { Click(form, "CheckButton"); }
            finally { File.WriteAllBytes(gameFile, gameBytes); }
            Assert.Contains("Код: KB-COMPAT-LOBBYURL", Status(form));
            using (var steam = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true)!)
            {
                var steamExe = steam.GetValue("SteamExe")!;
                steam.SetValue("SteamExe", "/nonexistent/steam.exe");
                try { Click(form, "CheckButton"); }
                finally { steam.SetValue("SteamExe", steamExe); }
            }
            Assert.Contains("Код: KB-INSTALL-NOT-FOUND", Status(form));
        });
    }

    [Fact]
    public void PingsReachTheTilesAndTheMapButtonNamesItsPage()
    {
        Harness.FreshSettings();
        Harness.OnUiThread(() =>
        {
            using var form = new MainForm(true);
            form.Show();
            Harness.PumpUntil(() => Tiles(form).Count(tile => tile.AccessibleDescription is not null) == 6);
            Assert.Null(Tile(form, "AUTO").AccessibleDescription);
            Assert.Matches("^≈ [0-9]+ мс$", Tile(form, "EU").AccessibleDescription);
            Harness.Find<Button>(form, "MapButton").PerformClick();
            // Mono reaches no browser here, so the fallback status names the page.
            Assert.Equal("Не удалось открыть страницу\nОткройте https://kostinlab.example/other/pubgmap/ в браузере.", Status(form));
        });
    }

    [Fact]
    public async Task TheFirstRunIsReportedOnceAndNotAgain()
    {
        Harness.FreshSettings();
        var reports = Harness.LogLines("stats.log").Length;
        await PrivateStatistics.ReportFirstRunAsync(CancellationToken.None);
        await PrivateStatistics.ReportFirstRunAsync(CancellationToken.None);
        Assert.Equal("{\"event\":\"first_run\",\"region\":null,\"errorCode\":null,\"version\":\"1.0.0\"}", Assert.Single(Harness.LogLines("stats.log", reports)));
    }
}
