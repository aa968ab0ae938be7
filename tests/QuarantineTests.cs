using TalsaVio.Models;
using TalsaVio.Services;

namespace TalsaVio.Tests;

public class QuarantineTests
{
    [Fact]
    public void Neutralizes_lists_newest_first_and_restores_run_value_task_and_startup_file()
    {
        // Each test gets its own empty data folder, so scans see only what it writes.
        var dir = StandIn.Fresh();
        var runFile = StandIn.Write(StandIn.Run + "Updater", "\"/opt/up/up.exe\" -q");
        var taskXml = StandIn.TaskXml("/usr/bin/env", "-i");
        var taskFile = StandIn.Write("Tasks/Vendor/Daily", taskXml);
        // The Run and task items come from a real scan, so their Location and Command match the
        // data on disk.
        var scanned = PersistenceScanner.ScanAll();
        var run = scanned.Single(x => x.Kind == PersistenceKind.RunKey);
        var task = scanned.Single(x => x.Kind == PersistenceKind.ScheduledTask);
        // There is no Startup folder off Windows: any file named by Command stands in.
        var startupFile = Path.Combine(dir, "evil.lnk");
        File.WriteAllText(startupFile, "link");
        var startup = new PersistenceItem(PersistenceKind.StartupFolder, "evil.lnk", dir, startupFile, startupFile);
        // The same name in the common folder, quarantined within the same second.
        var commonFile = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "common")).FullName, "evil.lnk");
        File.WriteAllText(commonFile, "common link");
        // Only Location and Command differ from the other startup item. Id (Kind|Location|Name)
        // therefore differs while the file name is the same, and both entries must survive.
        var common = startup with { Location = Path.GetDirectoryName(commonFile)!, Command = commonFile };

        foreach (var item in new[] { run, task, startup, common })
            Assert.True(Quarantine.TryNeutralize(item, out var error), error);
        Assert.False(File.Exists(runFile));
        Assert.False(File.Exists(taskFile));
        Assert.False(File.Exists(startupFile));
        Assert.Empty(PersistenceScanner.ScanAll());

        var entries = Quarantine.List();
        // The list is newest first, the reverse of the order in which the entries were
        // neutralized.
        Assert.Equal(new[] { common.Id, startup.Id, task.Id, run.Id }, entries.Select(x => x.Id));

        foreach (var entry in entries)
            Assert.True(Quarantine.TryRestore(entry, out var error), error);
        Assert.Equal("\"/opt/up/up.exe\" -q", File.ReadAllText(runFile));
        // The task file comes back with the trailing newline that Write added, so it is restored
        // exactly as it was stored.
        Assert.Equal(taskXml + "\n", File.ReadAllText(taskFile));
        Assert.Equal("link", File.ReadAllText(startupFile));
        Assert.Equal("common link", File.ReadAllText(commonFile));
        // Each restore also removes its entry from the list.
        Assert.Empty(Quarantine.List());
    }

    [Fact]
    public void Refuses_a_kind_it_does_not_handle_and_logs_nothing()
    {
        StandIn.Fresh();
        var lsa = new PersistenceItem(PersistenceKind.LsaPackage, "evilssp", "HKEY_LOCAL_MACHINE\\SYSTEM", "evilssp", "evilssp.dll");

        Assert.False(Quarantine.TryNeutralize(lsa, out var error));
        // The refusal reason is returned as text and no list entry is written.
        Assert.Equal("LSA paketi avtomatik karantinə alınmır (admin tələb edir)", error);
        Assert.Empty(Quarantine.List());
    }
}
