/*
 * Collects the machine's autostart entries as PersistenceItem records. ScanAll reads the sources
 * in a fixed order: Run and RunOnce values under HKCU and then HKLM, scheduled tasks, both Startup
 * folders, print monitors, LSA packages, IFEO debuggers and WMI command-line consumers. It wraps
 * each source in Add, so a source that fails drops out on its own. Every source builds its records
 * through Item, which derives ExecutablePath from the command text so later checks can find the
 * file. Each call returns a new list, and nothing is kept between scans.
 */
using System.Management;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using TalsaVio.Models;

namespace TalsaVio.Services;

/// <summary>
/// Reads every autostart entry of the kinds that PersistenceKind names through Windows' own APIs.
/// </summary>
public static class PersistenceScanner
{
    private const string Lsa = @"SYSTEM\CurrentControlSet\Control\Lsa";
    private const string Monitors = @"SYSTEM\CurrentControlSet\Control\Print\Monitors";
    private const string Ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

    /// <summary>
    /// The returned list follows the order of the sources, not any sort; the tests sort by Kind
    /// before comparing.
    /// </summary>
    public static List<PersistenceItem> ScanAll()
    {
        var items = new List<PersistenceItem>();
        // This gives four Run sources. RunOnce values are read the same way and are also labelled
        // RunKey.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            foreach (var run in new[] { "Run", "RunOnce" })
                Add(items, () => RunValues(hive, @"Software\Microsoft\Windows\CurrentVersion\" + run));
        Add(items, Tasks);
        foreach (var folder in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
            Add(items, () => StartupFiles(Environment.GetFolderPath(folder)));
        Add(items, () => SubKeys(Monitors, "Driver", PersistenceKind.PrintMonitor));
        Add(items, LsaPackages);
        Add(items, () => SubKeys(Ifeo, "Debugger", PersistenceKind.ImageFileExecutionOptions));
        Add(items, WmiConsumers);
        return items;
    }

    // A source is read whole before it is added, so one that fails (for want of access, say) adds
    // nothing and does not stop the others.
    private static void Add(List<PersistenceItem> items, Func<IEnumerable<PersistenceItem>> source)
    {
        // The bare catch swallows every exception type, so a failing source is never reported,
        // only missing from the result.
        try { items.AddRange(source().ToList()); }
        catch { }
    }

    private static IEnumerable<PersistenceItem> RunValues(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(path);
        if (key is null) yield break;
        // Location is the key's full name, such as
        // HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run. A value whose data is
        // null becomes an empty command.
        foreach (var name in key.GetValueNames())
            yield return Item(PersistenceKind.RunKey, name, key.Name, key.GetValue(name)?.ToString() ?? "");
    }

    private static IEnumerable<PersistenceItem> Tasks()
    {
        using var ts = new TaskService();
        foreach (var task in ts.AllTasks)
        {
            // Only the first exec action counts, and tasks with no exec action are skipped. Path
            // and arguments are joined and trimmed, so a task with no arguments has no trailing
            // space: /usr/bin/env with -i gives "/usr/bin/env -i".
            var exec = task.Definition.Actions.OfType<ExecAction>().FirstOrDefault();
            if (exec is not null)
                yield return Item(PersistenceKind.ScheduledTask, task.Name, task.Path, $"{exec.Path} {exec.Arguments}".Trim());
        }
    }

    /// <summary>
    /// Every file directly in the folder except desktop.ini becomes an entry whose Command is the
    /// file's full path. An empty or missing folder makes EnumerateFiles throw, which Add absorbs.
    /// </summary>
    private static IEnumerable<PersistenceItem> StartupFiles(string folder) =>
        Directory.EnumerateFiles(folder)
            .Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
            .Select(f => Item(PersistenceKind.StartupFolder, Path.GetFileName(f), folder, f));

    /// <summary>Each subkey of an HKLM key that has the named value, which is its command.</summary>
    private static IEnumerable<PersistenceItem> SubKeys(string path, string valueName, PersistenceKind kind)
    {
        using var key = Registry.LocalMachine.OpenSubKey(path);
        if (key is null) yield break;
        foreach (var name in key.GetSubKeyNames())
        {
            using var sub = key.OpenSubKey(name);
            // Subkeys without the value, or with it empty, are skipped. So under IFEO a key
            // holding only GlobalFlag, like calc.exe in the tests, is not listed.
            if (sub?.GetValue(valueName)?.ToString() is { Length: > 0 } command)
                yield return Item(kind, name, sub.Name, command);
        }
    }

    private static IEnumerable<PersistenceItem> LsaPackages()
    {
        using var key = Registry.LocalMachine.OpenSubKey(Lsa);
        if (key is null) yield break;
        foreach (var value in new[] { "Security Packages", "Authentication Packages" })
            foreach (var name in (key.GetValue(value) as string[] ?? []).Select(n => n.Trim()).Where(n => n.Length > 0 && n != "\"\""))
                yield return Item(PersistenceKind.LsaPackage, name, $@"{key.Name}\{value}", name);
    }

    private static IEnumerable<PersistenceItem> WmiConsumers()
    {
        using var searcher = new ManagementObjectSearcher(@"root\subscription", "SELECT * FROM CommandLineEventConsumer");
        foreach (var consumer in searcher.Get())
        {
            // The command is CommandLineTemplate when it is set, else ExecutablePath, else an
            // empty string.
            var command = (consumer["CommandLineTemplate"] ?? consumer["ExecutablePath"])?.ToString() ?? "";
            yield return Item(PersistenceKind.WmiSubscription, consumer["Name"]?.ToString() ?? "", @"root\subscription\CommandLineEventConsumer", command);
        }
    }

    private static PersistenceItem Item(PersistenceKind kind, string name, string location, string command) =>
        new(kind, name, location, command, ExecutablePath(kind, command));

    /// <summary>
    /// The quoted path where the command starts with a quote, else the text up to and including
    /// ".exe", else up to the first space; a print monitor's bare driver name and an LSA package's
    /// &lt;name&gt;.dll lie in System.
    /// </summary>
    private static string ExecutablePath(PersistenceKind kind, string command)
    {
        // %VAR% references are expanded before parsing. For example, "%XDG_DATA_HOME%/my
        // app/app.sh" --min yields that folder followed by /my app/app.sh.
        var c = Environment.ExpandEnvironmentVariables(command).Trim();
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // An LSA package names a DLL without its extension, so kerberos becomes kerberos.dll in
        // the System folder.
        if (kind == PersistenceKind.LsaPackage) return Path.Combine(system, c + ".dll");
        // Only a bare driver file name such as mon.dll is placed in System. A driver name that
        // includes a folder falls through to the general rules below.
        if (kind == PersistenceKind.PrintMonitor && Path.GetFileName(c) == c) return Path.Combine(system, c);
        if (c.StartsWith('"'))
        {
            var end = c.IndexOf('"', 1);
            // If the closing quote is missing, everything after the opening quote is the path.
            return end < 0 ? c[1..] : c[1..end];
        }
        // Cutting at the first ".exe", in any case, keeps spaces in the path: C:\Program
        // Files\a.exe -x gives C:\Program Files\a.exe.
        var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe >= 0) return c[..(exe + 4)];
        // Otherwise the path is the first word: /usr/bin/env -i gives /usr/bin/env.
        var space = c.IndexOf(' ');
        return space < 0 ? c : c[..space];
    }
}
