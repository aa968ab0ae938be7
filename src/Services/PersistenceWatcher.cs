/*
 * Keeps a baseline of persistence item ids from one full scan, then rescans and reports only items
 * whose ids were not in it. A rescan is started in two ways: by file events in the system Tasks
 * folder and the per-user and all-users Startup folders, which are debounced to 800 ms, and by a
 * poll every 3 s. Each rescan first reports its duration through Scanned. New items then get a
 * signature check and a risk score and are raised together through Detected. The _checking flag,
 * set and cleared under _gate, lets only one rescan run at a time.
 */
using TalsaVio.Models;
using System.Diagnostics;

namespace TalsaVio.Services;

public sealed class PersistenceWatcher : IDisposable
{
    private readonly List<FileSystemWatcher> _fileWatchers = new();
    /// <summary>
    /// Repeating 3000 ms poll that catches changes outside the watched folders.
    /// </summary>
    private readonly System.Timers.Timer _poll = new(3000) { AutoReset = true };
    /// <summary>
    /// One-shot 800 ms timer: because Trigger restarts it on each event, a burst of file events
    /// leads to a single rescan 800 ms after the last event.
    /// </summary>
    private readonly System.Timers.Timer _debounce = new(800) { AutoReset = false };
    private readonly object _gate = new();
    /// <summary>
    /// Ids are added and never removed while running, so an item that is removed and then re-added
    /// is not reported again.
    /// </summary>
    private HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);
    private bool _checking;

    public event EventHandler<IReadOnlyList<AutostartFinding>>? Detected;
    /// <summary>
    /// Carries the elapsed milliseconds of each rescan, and is raised even when nothing new is
    /// found.
    /// </summary>
    public event EventHandler<long>? Scanned;

    public bool IsRunning { get; private set; }

    public void Start()
    {
        if (IsRunning) return;
        // The baseline is taken before the watchers and timers start, so items already present at
        // Start are never reported as new.
        lock (_gate)
            _known = PersistenceScanner.ScanAll().Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

        WatchFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks"));
        WatchFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup));
        WatchFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));

        _debounce.Elapsed += (_, _) => CheckNow();
        _poll.Elapsed += (_, _) => CheckNow();
        _poll.Start();
        IsRunning = true;
    }

    public void Stop()
    {
        if (!IsRunning) return;
        _poll.Stop();
        _debounce.Stop();
        // Events are turned off before Dispose, and the list is cleared so that a later Start
        // builds new watchers.
        foreach (var w in _fileWatchers) { w.EnableRaisingEvents = false; w.Dispose(); }
        _fileWatchers.Clear();
        IsRunning = false;
    }

    private void WatchFolder(string folder)
    {
        // A missing folder or a failure to create the watcher is skipped silently, so one
        // unwatched folder does not stop Start.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
        try
        {
            var watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };
            watcher.Created += (_, _) => Trigger();
            watcher.Changed += (_, _) => Trigger();
            watcher.Renamed += (_, _) => Trigger();
            watcher.EnableRaisingEvents = true;
            _fileWatchers.Add(watcher);
        }
        catch { }
    }

    private void Trigger()
    {
        _debounce.Stop();
        _debounce.Start();
    }

    private void CheckNow()
    {
        lock (_gate)
        {
            // A call that arrives while a rescan runs (a poll tick overlapping a debounce tick)
            // returns at once instead of queuing.
            if (_checking) return;
            _checking = true;
        }
        try
        {
            var sw = Stopwatch.StartNew();
            var all = PersistenceScanner.ScanAll();
            sw.Stop();
            Scanned?.Invoke(this, sw.ElapsedMilliseconds);

            List<PersistenceItem> fresh;
            lock (_gate)
            {
                // The new items are found before the ids of this scan are merged in, so fresh
                // holds only what was absent beforehand.
                fresh = all.Where(x => !_known.Contains(x.Id)).ToList();
                foreach (var item in all) _known.Add(item.Id);
            }
            if (fresh.Count == 0) return;

            var findings = fresh.Select(x =>
            {
                var sig = SignatureChecker.Check(x.ExecutablePath);
                return new AutostartFinding(x, sig, RiskEngine.Score(x, sig), DateTime.Now);
            }).ToList();

            // Both timers raise Elapsed on thread-pool threads, so handlers run off the UI thread;
            // exceptions from handlers are swallowed by the catch below.
            Detected?.Invoke(this, findings);
        }
        catch { }
        finally
        {
            // Runs on every path, including the early return, so the next tick can scan again.
            lock (_gate) _checking = false;
        }
    }

    public void Dispose()
    {
        Stop();
        _poll.Dispose();
        _debounce.Dispose();
    }
}
