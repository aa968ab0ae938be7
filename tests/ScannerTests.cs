using TalsaVio.Models;
using TalsaVio.Services;

namespace TalsaVio.Tests;

public class ScannerTests
{
    /// <summary>
    /// This relative prefix under WindowsStandIn is where HKLM values live.
    /// </summary>
    private const string Hklm = "Registry/HKEY_LOCAL_MACHINE/";

    [Fact]
    public void ScanAll_reads_every_kind_that_has_stand_in_data()
    {
        var dir = StandIn.Fresh();
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // A quoted path with a space and a variable. It resolves to dir/my app/app.sh, which lies
        // in the temp area and so counts as user-writable.
        StandIn.Write(StandIn.Run + "App", "\"%XDG_DATA_HOME%/my app/app.sh\" --min");
        StandIn.Write("Tasks/Vendor/Daily", StandIn.TaskXml("/usr/bin/env", "-i"));
        StandIn.Write(Hklm + "SYSTEM/CurrentControlSet/Control/Print/Monitors/Mon/Driver", "mon.dll");
        // A multi-line value: kerberos and a literal "" entry, of which only kerberos should be
        // kept.
        StandIn.Write(Hklm + "SYSTEM/CurrentControlSet/Control/Lsa/Security Packages", "kerberos\n\"\"\n");
        StandIn.Write(Hklm + "SOFTWARE/Microsoft/Windows NT/CurrentVersion/Image File Execution Options/sethc.exe/Debugger", @"C:\tools\dbg.exe -p");
        // An IFEO key with GlobalFlag but no Debugger must not appear.
        StandIn.Write(Hklm + "SOFTWARE/Microsoft/Windows NT/CurrentVersion/Image File Execution Options/calc.exe/GlobalFlag", "2");
        StandIn.Write("WMI/root/subscription/CommandLineEventConsumer/Up", "Name=Updater\nExecutablePath=/usr/bin/up");

        // Sorted by Kind, because ScanAll returns entries in source order.
        var found = PersistenceScanner.ScanAll()
            .Select(x => (x.Kind, x.Location, x.Name, x.Command, x.ExecutablePath, x.RunsFromUserWritableArea))
            .OrderBy(x => x.Kind);
        Assert.Equal(new[]
        {
            (PersistenceKind.RunKey, @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "App",
                "\"%XDG_DATA_HOME%/my app/app.sh\" --min", dir + "/my app/app.sh", true),
            (PersistenceKind.ScheduledTask, @"\Vendor\Daily", "Daily", "/usr/bin/env -i", "/usr/bin/env", false),
            (PersistenceKind.PrintMonitor, @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Monitors\Mon", "Mon",
                "mon.dll", Path.Combine(system, "mon.dll"), false),
            (PersistenceKind.LsaPackage, @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Lsa\Security Packages", "kerberos",
                "kerberos", Path.Combine(system, "kerberos.dll"), false),
            (PersistenceKind.WmiSubscription, @"root\subscription\CommandLineEventConsumer", "Updater", "/usr/bin/up", "/usr/bin/up", false),
            (PersistenceKind.ImageFileExecutionOptions,
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\sethc.exe", "sethc.exe",
                @"C:\tools\dbg.exe -p", @"C:\tools\dbg.exe", false),
        }, found);

        // A source that can't be read adds nothing and does not stop the others.
        StandIn.Write("Tasks/Broken", "<Task");
        // The malformed task makes parsing throw during enumeration. Since Add reads a source
        // whole, the valid Vendor\Daily task is lost too, and only the other five kinds remain.
        var kinds = PersistenceScanner.ScanAll().Select(x => x.Kind).ToList();
        Assert.DoesNotContain(PersistenceKind.ScheduledTask, kinds);
        Assert.Equal(5, kinds.Count);
    }

    [Fact]
    public void Watcher_reports_a_run_value_added_after_start_once()
    {
        StandIn.Fresh();
        // Known exists before Start, so it must never be reported.
        StandIn.Write(StandIn.Run + "Known", "/usr/bin/env");
        var reports = new List<AutostartFinding>();
        using var watcher = new PersistenceWatcher();
        // The handler locks the list because it runs on whichever thread raises Detected.
        watcher.Detected += (_, findings) => { lock (reports) reports.AddRange(findings); };
        watcher.Start();

        StandIn.Write(StandIn.Run + "New", "/usr/bin/true");
        Assert.True(SpinWait.SpinUntil(() => reports.Count > 0, 10_000));
        Thread.Sleep(4_000); // a later poll must not report it again
        // Single proves both that Known was never reported and that New came only once.
        Assert.Equal("New", Assert.Single(reports).Item.Name);
    }
}
