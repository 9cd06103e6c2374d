using System.Diagnostics;
using System.Drawing;
using System.Text.Json;

namespace PubgRegionLauncher.Tests;

/// <summary>
/// The command-line modes, run as a user runs them.
/// </summary>
public sealed class ProgramTests
{
    [Fact]
    public void RenderPreviewWritesTheWindowInEachStateAndRefusesAnUnknownOne()
    {
        var folder = Harness.TemporaryFolder();
        var size = Size.Empty;
        Harness.OnUiThread(() =>
        {
            using var form = new MainForm(false);
            size = form.Size;
        });
        foreach (var state in new[] { "ready", "busy", "success", "error" })
        {
            var png = Path.Combine(folder, state + ".png");
            Assert.Equal(0, Harness.RunProgram(Harness.ProgramPath, "--render-preview", png, state));
            using var image = Image.FromFile(png);
            Assert.Equal(size, image.Size);
        }
        Assert.NotEqual(0, Harness.RunProgram(Harness.ProgramPath, "--render-preview", Path.Combine(folder, "unknown.png"), "unknown"));
        Assert.False(File.Exists(Path.Combine(folder, "unknown.png")));
    }

    [Fact]
    public void DiagnoseProbesTheLobbyAndReportsWhenSteamIsMissing()
    {
        var folder = Harness.TemporaryFolder();
        var report = Path.Combine(folder, "diagnosis.json");
        Assert.Equal(0, Harness.RunProgram(Harness.ProgramPath, "--diagnose", report));
        using (var diagnosis = JsonDocument.Parse(File.ReadAllText(report)))
        {
            var root = diagnosis.RootElement;
            Assert.True(root.GetProperty("Ok").GetBoolean());
            Assert.Equal("16725512", root.GetProperty("Build").GetString());
            Assert.Equal("https://prod-live-front.playbattlegrounds.com/app/pc-2024-12/index.html", root.GetProperty("Entry").GetString());
            Assert.Equal("main.3f9a2c1b.js", root.GetProperty("Bundle").GetString());
            Assert.Equal(
                ["-applaunch", "578080", "-LobbyUrl=https://prod-live-front.playbattlegrounds.com/app/pc-2024-12/index.html?provider=steam&cc=DE"],
                root.GetProperty("Args").EnumerateArray().Select(argument => argument.GetString()));
            Assert.False(root.GetProperty("Launched").GetBoolean());
        }
        // An empty home holds no Steam registry entry, as on a machine without Steam.
        Assert.Equal(1, Harness.Run("mono", Harness.TemporaryFolder(), Harness.ProgramPath, "--diagnose", report));
        using (var diagnosis = JsonDocument.Parse(File.ReadAllText(report)))
        {
            Assert.False(diagnosis.RootElement.GetProperty("Ok").GetBoolean());
            Assert.Equal("Steam/PUBG не найдены.", diagnosis.RootElement.GetProperty("Message").GetString());
        }
    }

    [Fact]
    public void ApplyUpdateReplacesTheTargetAndStartsItOrWritesTheError()
    {
        var installed = Harness.TemporaryFolder();
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            File.Copy(file, Path.Combine(installed, Path.GetFileName(file)));
        var target = Path.Combine(installed, "PubgRegionLauncher.exe");
        File.WriteAllText(target, "the old build");
        using (var parent = Process.Start("sleep", "1"))
            Assert.Equal(0, Harness.RunProgram(Harness.ProgramPath, "--apply-update", target, parent.Id.ToString()));
        Assert.Equal(File.ReadAllBytes(Harness.ProgramPath), File.ReadAllBytes(target));
        Assert.False(File.Exists(target + ".new"));
        // The replaced build is started; the test ends it again.
        Harness.PumpUntil(() => Harness.Run("pgrep", null, "-f", target) == 0);
        Harness.Run("pkill", null, "-f", target);

        Assert.Equal(1, Harness.RunProgram(target, "--apply-update", Path.Combine(installed, "missing.exe"), "1"));
        Assert.Equal("Недопустимый путь обновляемой программы.", File.ReadAllText(Path.Combine(installed, "update-error.txt")));
    }
}
