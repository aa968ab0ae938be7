// Stand-in for Windows' Task Scheduler, compiled in only off Windows. A task is its XML file in
// Task Scheduler's own schema under <LocalApplicationData>/WindowsStandIn/Tasks/, with a subfolder
// for each task folder, as Windows keeps them in System32\Tasks.
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler;

public enum TaskCreation { CreateOrUpdate }

public enum TaskLogonType { S4U }

public sealed class TaskService : IDisposable
{
    internal static string Folder => Path.Combine(WindowsStandIn.Root, "Tasks");

    public TaskFolder RootFolder { get; } = new();

    public IEnumerable<Task> AllTasks =>
        Directory.Exists(Folder)
            ? Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories).Select(f => new Task(f))
            : [];

    public Task? GetTask(string path)
    {
        var file = TaskFolder.FileOf(path);
        return File.Exists(file) ? new Task(file) : null;
    }

    public void Dispose() { }
}

public sealed class TaskFolder
{
    internal static string FileOf(string path) => Path.Combine(TaskService.Folder, Path.Combine(path.Split('\\', StringSplitOptions.RemoveEmptyEntries)));

    public void DeleteTask(string name, bool exceptionOnNotExists)
    {
        var file = FileOf(name);
        if (File.Exists(file)) File.Delete(file);
        else if (exceptionOnNotExists) throw new FileNotFoundException("The task does not exist.", name);
    }

    public Task RegisterTask(string path, string xmlText, TaskCreation createType, string? userId, string? password, TaskLogonType logonType)
    {
        var file = FileOf(path);
        // Parsing first refuses text that is not a task definition.
        XDocument.Parse(xmlText);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, xmlText);
        return new Task(file);
    }
}

public sealed class Task
{
    private readonly string _file;

    internal Task(string file) => _file = file;

    public string Name => System.IO.Path.GetFileName(_file);

    public string Path => "\\" + System.IO.Path.GetRelativePath(TaskService.Folder, _file).Replace('/', '\\');

    public string Xml => File.ReadAllText(_file);

    // Parsed from text, so a file saved as UTF-8 under Windows' UTF-16 declaration still reads.
    public TaskDefinition Definition => new(XDocument.Parse(Xml));
}

public sealed class TaskDefinition
{
    internal TaskDefinition(XDocument xml) =>
        Actions = xml.Descendants().Where(e => e.Name.LocalName == "Exec")
            .Select(e => new ExecAction(Child(e, "Command"), Child(e, "Arguments"))).ToList();

    private static string? Child(XElement e, string name) => e.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value;

    public List<ExecAction> Actions { get; }
}

public sealed record ExecAction(string? Path, string? Arguments);
