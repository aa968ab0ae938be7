/*
 * Stops autostart entries from launching by removing the Run registry value, deleting the
 * scheduled task or moving the startup-folder file. It logs enough to undo each removal in a JSON
 * file under local app data. TryNeutralize picks a Remove method by kind. That method's return
 * value becomes the entry's Payload: the old registry value, the task XML, or the path the file
 * was moved to. TryRestore uses the Payload to put the entry back and then drops its log record.
 * The log is always read whole through List and rewritten whole through Save.
 */
using TalsaVio.Models;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System.Text.Json;

namespace TalsaVio.Services;

/// <summary>
/// Id together with When identifies one log record, since the same item can be quarantined more
/// than once.
/// </summary>
public sealed record QuarantineEntry(
    string Id,
    PersistenceKind Kind,
    string Name,
    string Location,
    string Command,
    string? Payload,
    DateTime When);

public static class Quarantine
{
    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalsaVio", "Quarantine");
    private static string LogFile => Path.Combine(Dir, "quarantine.json");

    /// <summary>Başlanğıc qeydini zərərsizləşdirir — faylı silmir, başlanmanı dayandırır.</summary>
    public static bool TryNeutralize(PersistenceItem item, out string? error)
    {
        error = null;
        try
        {
            // Created first so a moved startup file has a destination folder.
            Directory.CreateDirectory(Dir);
            string? payload = item.Kind switch
            {
                PersistenceKind.RunKey => RemoveRunKey(item),
                PersistenceKind.ScheduledTask => RemoveTask(item),
                PersistenceKind.StartupFolder => RemoveStartupFile(item),
                _ => throw new NotSupportedException(item.KindLabel + " avtomatik karantinə alınmır (admin tələb edir)"),
            };
            // The log record is written only after the removal succeeded; if writing fails, the
            // method still returns false with that error.
            Append(new QuarantineEntry(item.Id, item.Kind, item.Name, item.Location, item.Command, payload, DateTime.Now));
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string? RemoveRunKey(PersistenceItem item)
    {
        // Location is a full path that starts with the hive name, such as
        // "HKEY_CURRENT_USER\Software\...".
        var (hive, sub) = SplitHive(item.Location);
        using var key = hive.OpenSubKey(sub, true) ?? throw new InvalidOperationException("Registry açarı açılmadı");
        // The value is read before it is deleted, so it can be restored. If the value is missing,
        // the payload is null and DeleteValue does not throw.
        var value = key.GetValue(item.Name)?.ToString();
        key.DeleteValue(item.Name, throwOnMissingValue: false);
        return value;
    }

    private static string? RemoveTask(PersistenceItem item)
    {
        using var ts = new TaskService();
        // Location is the task's full path; a null result becomes an exception.
        var task = ts.GetTask(item.Location) ?? throw new InvalidOperationException("Tapşırıq tapılmadı");
        // The XML is captured before deletion; TryRestore refuses a task entry without it.
        var xml = task.Xml;
        // The leading backslash is removed so the path is relative to the root folder.
        ts.RootFolder.DeleteTask(item.Location.TrimStart('\\'), false);
        return xml;
    }

    private static string? RemoveStartupFile(PersistenceItem item)
    {
        // For startup-folder items, Command holds the file path itself.
        var path = item.Command;
        // A missing file still gets logged with a null payload, and TryRestore then fails for that
        // entry with its "file missing" error.
        if (!File.Exists(path)) return null;
        // The time stamp and a unique id keep files of the same name apart, even when two arrive
        // within the same second.
        var dest = Path.Combine(Dir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}-{Path.GetFileName(path)}");
        File.Move(path, dest);
        return dest;
    }

    public static List<QuarantineEntry> List()
    {
        try
        {
            if (!File.Exists(LogFile)) return new List<QuarantineEntry>();
            // A missing, empty or unreadable log reads as an empty list, so the next Append starts
            // a new log holding only the new entry.
            return JsonSerializer.Deserialize<List<QuarantineEntry>>(File.ReadAllText(LogFile)) ?? new();
        }
        catch { return new List<QuarantineEntry>(); }
    }

    public static bool TryRestore(QuarantineEntry entry, out string? error)
    {
        error = null;
        try
        {
            switch (entry.Kind)
            {
                case PersistenceKind.RunKey:
                    var (hive, sub) = SplitHive(entry.Location);
                    // CreateSubKey also recreates the key if it was deleted in the meantime.
                    using (var key = hive.CreateSubKey(sub, true))
                        key?.SetValue(entry.Name, entry.Payload ?? entry.Command);
                    break;
                case PersistenceKind.ScheduledTask:
                    if (string.IsNullOrWhiteSpace(entry.Payload)) throw new InvalidOperationException("XML yoxdur");
                    using (var ts = new TaskService())
                        ts.RootFolder.RegisterTask(entry.Location.TrimStart('\\'), entry.Payload, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.S4U);
                    break;
                case PersistenceKind.StartupFolder:
                    if (entry.Payload is null || !File.Exists(entry.Payload)) throw new InvalidOperationException("Fayl yoxdur");
                    // overwrite replaces any file that has since appeared at the original path.
                    File.Move(entry.Payload, entry.Command, overwrite: true);
                    break;
                default:
                    throw new NotSupportedException();
            }
            var all = List();
            // The log record is removed only after the restore succeeded, so a failed restore
            // keeps it for another try.
            all.RemoveAll(x => x.Id == entry.Id && x.When == entry.When);
            Save(all);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static (RegistryKey Hive, string Sub) SplitHive(string location)
    {
        // The split is at the first backslash: "HKEY_LOCAL_MACHINE\Software\X" gives
        // "HKEY_LOCAL_MACHINE" and "Software\X". With no backslash, the whole string is the root
        // and the subkey is empty. Short forms such as "HKCU" throw.
        var slash = location.IndexOf('\\');
        var root = slash < 0 ? location : location[..slash];
        var rest = slash < 0 ? "" : location[(slash + 1)..];
        var hive = root.ToUpperInvariant() switch
        {
            "HKEY_CURRENT_USER" => Registry.CurrentUser,
            "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
            "HKEY_USERS" => Registry.Users,
            _ => throw new InvalidOperationException("Naməlum registry kökü: " + root),
        };
        return (hive, rest);
    }

    private static void Append(QuarantineEntry entry)
    {
        var all = List();
        // Inserted at index 0, so the log lists the newest entry first.
        all.Insert(0, entry);
        Save(all);
    }

    private static void Save(List<QuarantineEntry> all)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(LogFile, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
    }
}
