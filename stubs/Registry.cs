// Stand-in for the Windows registry, compiled in only off Windows (the framework's Registry does
// nothing there). A key is a folder under <LocalApplicationData>/WindowsStandIn/Registry/, a value
// is a file in it holding its data as text; a value of several lines is a multi-string.
namespace Microsoft.Win32;

/// <summary>The folder that every stand-in in stubs/ keeps its data under.</summary>
internal static class WindowsStandIn
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsStandIn");
}

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", true);
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE", true);
    public static readonly RegistryKey Users = new("HKEY_USERS", true);
}

public sealed class RegistryKey : IDisposable
{
    private readonly bool _writable;

    internal RegistryKey(string name, bool writable)
    {
        Name = name;
        _writable = writable;
    }

    public string Name { get; }

    private string Folder => Path.Combine(WindowsStandIn.Root, "Registry", Path.Combine(Name.Split('\\')));

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var key = Child(name, writable);
        return Directory.Exists(key.Folder) ? key : null;
    }

    public RegistryKey CreateSubKey(string name, bool writable)
    {
        var key = Child(name, writable);
        Directory.CreateDirectory(key.Folder);
        return key;
    }

    private RegistryKey Child(string name, bool writable) =>
        new(name.Length == 0 ? Name : Name + "\\" + name.Trim('\\'), writable);

    public string[] GetSubKeyNames() => Directory.GetDirectories(Folder).Select(Path.GetFileName).ToArray()!;

    public string[] GetValueNames() => Directory.GetFiles(Folder).Select(Path.GetFileName).ToArray()!;

    public object? GetValue(string name)
    {
        var file = Path.Combine(Folder, name);
        if (!File.Exists(file)) return null;
        // The newline that echo ends a file with is not part of the data.
        var text = File.ReadAllText(file);
        if (text.EndsWith('\n')) text = text[..^1];
        return text.Contains('\n') ? text.Split('\n') : text;
    }

    public void SetValue(string name, object value)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        File.WriteAllText(Path.Combine(Folder, name), value is string[] lines ? string.Join('\n', lines) : value.ToString());
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        var file = Path.Combine(Folder, name);
        if (File.Exists(file)) File.Delete(file);
        else if (throwOnMissingValue) throw new ArgumentException("No value exists with that name.");
    }

    public void Dispose() { }
}
