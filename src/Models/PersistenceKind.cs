namespace TalsaVio.Models;

/// <summary>The autostart mechanisms that the scanner reads.</summary>
public enum PersistenceKind
{
    RunKey,
    ScheduledTask,
    StartupFolder,
    PrintMonitor,
    LsaPackage,
    WmiSubscription,
    ImageFileExecutionOptions,
}
