using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

// The window tests share the settings file and the stand-ins' logs, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PubgRegionLauncher.Tests;

/// <summary>
/// Runs the program as a user does, and the window on a UI thread of its own. The tests run inside
/// stubs/run, which sets up the stand-ins and names their folder in STANDINS.
/// </summary>
internal static class Harness
{
    /// <summary>
    /// Removes the stand-ins' saved settings, as on a first run.
    /// </summary>
    internal static void FreshSettings() => File.Delete(Path.Combine(AppSettings.DirectoryPath, "settings.json"));

    internal static string StandIns => Environment.GetEnvironmentVariable("STANDINS") ?? throw new InvalidOperationException("Run the tests through stubs/run.");

    internal static string ProgramPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PubgRegionLauncher.exe");

    /// <summary>
    /// The lines of a stand-in's log; skip leaves out those written before a test began.
    /// </summary>
    internal static string[] LogLines(string name, int skip = 0) =>
        File.Exists(Path.Combine(StandIns, name)) ? File.ReadAllLines(Path.Combine(StandIns, name)).Skip(skip).ToArray() : [];

    internal static int RunProgram(string program, params string[] arguments) => Run("mono", null, [program, .. arguments]);

    /// <summary>
    /// Runs a command to its end; home, when given, replaces HOME for it.
    /// </summary>
    internal static int Run(string file, string? home, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(file, string.Join(" ", arguments.Select(argument => "\"" + argument + "\""))) { UseShellExecute = false };
        if (home is not null) startInfo.EnvironmentVariables["HOME"] = home;
        using var process = Process.Start(startInfo)!;
        Assert.True(process.WaitForExit(120_000), "The program did not finish.");
        return process.ExitCode;
    }

    internal static string TemporaryFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// One UI thread serves all tests: Mono's WindowsFormsSynchronizationContext posts to the thread
    /// that first made one, so a second UI thread would never see its awaits resume.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var item in work.GetConsumingEnumerable()) item();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    internal static void OnUiThread(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try { body(); }
            catch (Exception exception) { failure = exception; }
            finally { done.Set(); }
        });
        Assert.True(done.Wait(TimeSpan.FromMinutes(5)), "The window test did not finish.");
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    internal static void PumpUntil(Func<bool> done, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done(), "The window did not reach the expected state in time.");
    }

    internal static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    internal static T Find<T>(Control form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();
}
