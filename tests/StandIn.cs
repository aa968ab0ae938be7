using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(TalsaVio.Tests.StandIn))]
// Each test points XDG_DATA_HOME at its own folder, which is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalsaVio.Tests;

/// <summary>Gives each test its own stand-in data and quarantine, and the headless app.</summary>
public static class StandIn
{
    public const string Run = "Registry/HKEY_CURRENT_USER/Software/Microsoft/Windows/CurrentVersion/Run/";

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>A new, existing XDG_DATA_HOME under the temp folder; returns its path.</summary>
    public static string Fresh()
    {
        var dir = Directory.CreateTempSubdirectory("talsavio-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        return dir;
    }

    /// <summary>Writes a file below WindowsStandIn/ as a user would with mkdir -p and echo.</summary>
    public static string Write(string relative, string text)
    {
        var file = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "WindowsStandIn", relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text + "\n");
        return file;
    }

    public static string TaskXml(string command, string arguments) =>
        $"<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Actions><Exec>" +
        $"<Command>{command}</Command><Arguments>{arguments}</Arguments></Exec></Actions></Task>";

    /// <summary>Runs the UI thread's jobs until the condition holds; fails after the timeout.</summary>
    public static void Until(Func<bool> done, int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(50);
        }
    }
}
