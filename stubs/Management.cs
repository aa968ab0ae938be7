// Stand-in for WMI queries through System.Management, compiled in only off Windows. An instance
// is a file of Property=Value lines under <LocalApplicationData>/WindowsStandIn/WMI/<scope>/<Class>/.
using Microsoft.Win32;

namespace System.Management;

public sealed class ManagementObjectSearcher : IDisposable
{
    private readonly string _folder;

    /// <summary>Takes a scope such as root\subscription and a query "SELECT * FROM Class".</summary>
    public ManagementObjectSearcher(string scope, string queryString)
    {
        var className = queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries)[^1];
        _folder = Path.Combine(WindowsStandIn.Root, "WMI", Path.Combine(scope.Split('\\')), className);
    }

    public List<ManagementObject> Get() =>
        Directory.Exists(_folder) ? Directory.GetFiles(_folder).Select(f => new ManagementObject(f)).ToList() : [];

    public void Dispose() { }
}

public sealed class ManagementObject
{
    private readonly Dictionary<string, string> _properties = new(StringComparer.OrdinalIgnoreCase);

    internal ManagementObject(string file)
    {
        foreach (var line in File.ReadAllLines(file))
        {
            var eq = line.IndexOf('=');
            if (eq > 0) _properties[line[..eq].Trim()] = line[(eq + 1)..];
        }
    }

    // A property that the instance does not set is null, as an unset WMI property is.
    public object? this[string propertyName] => _properties.GetValueOrDefault(propertyName);
}
