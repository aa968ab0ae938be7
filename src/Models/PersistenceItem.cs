namespace TalsaVio.Models;

/// <summary>One autostart entry as the scanner found it.</summary>
public sealed record PersistenceItem(PersistenceKind Kind, string Name, string Location, string Command, string ExecutablePath)
{
    // Kind, location and name stay the same from scan to scan, so the watcher can tell new
    // entries from known ones.
    public string Id => $"{Kind}|{Location}|{Name}";

    public string KindLabel => Kind switch
    {
        PersistenceKind.RunKey => "Run açarı",
        PersistenceKind.ScheduledTask => "Planlı tapşırıq",
        PersistenceKind.StartupFolder => "Başlanğıc qovluğu",
        PersistenceKind.PrintMonitor => "Çap monitoru",
        PersistenceKind.LsaPackage => "LSA paketi",
        PersistenceKind.WmiSubscription => "WMI abunəsi",
        _ => "IFEO debugger",
    };

    public bool RunsFromUserWritableArea =>
        IsUnder(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) || IsUnder(Path.GetTempPath());

    private bool IsUnder(string folder) =>
        !string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(ExecutablePath) &&
        ExecutablePath.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
