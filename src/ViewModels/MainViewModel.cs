/*
 * Scans autostart locations, shows them in a searchable, risk-sorted list and reacts to live
 * detections from a watcher. Construction subscribes to the watcher's events, runs a first scan
 * and then sets IsWatching, whose change handler starts the watcher. Each detection batch becomes
 * alert rows and may be passed to Quarantine.TryNeutralize; any attempt, successful or not, opens
 * an alarm window; then the list is rescanned. The full scan result is kept in _all, and
 * ApplyFilter rebuilds Items from it whenever the search text or the suspicious-only toggle
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalsaVio.Models;
using TalsaVio.Services;
using TalsaVio.Views;

namespace TalsaVio.ViewModels;

/// <summary>
/// Əsas ViewModel — avtostart yollarını skan edir, canlı izləməni idarə edir və şübhəli yazıları söndürür.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Its Detected and Scanned events are wired in the constructor; Start and Stop are called only
    /// from OnIsWatchingChanged.
    /// </summary>
    private readonly PersistenceWatcher _watcher = new();
    /// <summary>
    /// Unfiltered result of the last successful scan; Items is only a filtered, sorted view of it.
    /// </summary>
    private List<AutostartItemViewModel> _all = new();

    [ObservableProperty] private ObservableCollection<AutostartItemViewModel> _items = new();
    [ObservableProperty] private ObservableCollection<AlertViewModel> _alerts = new();
    [ObservableProperty] private bool _hasAlerts;
    [ObservableProperty] private string _statusText = "Skan üçün hazırdır";
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private bool _isWatching;
    /// <summary>
    /// On by default, so suspicious detections are passed to neutralization as soon as they arrive.
    /// </summary>
    [ObservableProperty] private bool _autoNeutralize = true;
    [ObservableProperty] private string _watchStatus = "Canlı izləmə söndürülüb";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _onlySuspicious;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _suspiciousCount;

    public MainViewModel()
    {
        _watcher.Detected += OnDetected;
        _watcher.Scanned += OnScanned;
        // Fire-and-forget because a constructor cannot await; scan errors end up in StatusText.
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        // The watcher only starts once this first scan has finished, since setting IsWatching is
        // what starts it.
        await ScanAsync();
        // Canlı izləmə də başlayır.
        IsWatching = true;
    }

    /// <summary>
    /// Post queues the status update on the UI thread.
    /// </summary>
    private void OnScanned(object? sender, long ms)
        => Dispatcher.UIThread.Post(() => WatchStatus = $"Canlı izləmə AKTİV · son yoxlama {ms} ms");

    private void OnDetected(object? sender, IReadOnlyList<AutostartFinding> findings)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var killedNow = new List<KilledEntry>();
            var at = 0;
            foreach (var f in findings.OrderByDescending(x => x.Risk))
            {
                // Newest alerts go on top, highest risk first within a batch, so trimming from the
                // end keeps at most 20 and drops the oldest, then the lowest risk.
                Alerts.Insert(at++, new AlertViewModel(f, DismissAlert));
                // A failed attempt is still recorded, with its error text, so the alarm lists
                // every attempt and not only the successes.
                if (f.IsSuspicious && AutoNeutralize)
                {
                    if (Quarantine.TryNeutralize(f.Item, out var err))
                        killedNow.Add(new KilledEntry($"{f.Item.KindLabel}: {f.Item.Name}", $"{f.Reason}\n{f.Item.Command}"));
                    else
                        killedNow.Add(new KilledEntry($"{f.Item.KindLabel}: {f.Item.Name}  —  SÖNDÜRÜLMƏDİ", $"Səbəb: {err}\n{f.Item.Command}"));
                }
            }
            while (Alerts.Count > 20) Alerts.RemoveAt(Alerts.Count - 1);
            HasAlerts = Alerts.Count > 0;

            // No window opens when nothing was attempted, such as when AutoNeutralize is off.
            if (killedNow.Count > 0) ShowAlarm(killedNow);

            // Siyahını yenilə ki, yeni yazılar görünsün.
            _ = ScanAsync();
        });
    }

    /// <summary>Söndürülmüş avtostartları ayrı pəncərədə göstərir.</summary>
    private void ShowAlarm(IReadOnlyList<KilledEntry> killed)
    {
        // Window failures are swallowed so the detection handler still reaches the rescan.
        try
        {
            var aw = new AlarmWindow(killed);
            aw.Show();
            aw.Activate();
        }
        catch { }
    }

    private void DismissAlert(AlertViewModel alert)
    {
        Alerts.Remove(alert);
        HasAlerts = Alerts.Count > 0;
    }

    [RelayCommand]
    private void ClearAlerts()
    {
        Alerts.Clear();
        HasAlerts = false;
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        // A call made while a scan is running returns at once, so a detection that arrives during
        // a scan does not get a second refresh.
        if (IsScanning) return;
        IsScanning = true;
        StatusText = "Avtostart yolları taranır…";
        try
        {
            // Scanning and signature checks run off the UI thread, with at least two workers: 8
            // processors give 7, 1 processor gives 2.
            var items = await Task.Run(() =>
                PersistenceScanner.ScanAll()
                    .AsParallel().WithDegreeOfParallelism(Math.Max(2, Environment.ProcessorCount - 1))
                    .Select(x => new AutostartItemViewModel(x, SignatureChecker.Check(x.ExecutablePath)))
                    .ToList());

            // _all is replaced before ApplyFilter runs so the filter sees the new items.
            _all = items;
            TotalCount = items.Count;
            SuspiciousCount = items.Count(x => x.IsSuspicious);
            ApplyFilter();
            StatusText = SuspiciousCount == 0
                ? $"{TotalCount} avtostart — şübhəli yoxdur"
                : $"{TotalCount} avtostart · {SuspiciousCount} ŞÜBHƏLİ";
        }
        catch (Exception ex)
        {
            StatusText = "Skan xətası: " + ex.Message;
        }
        finally
        {
            IsScanning = false;
        }
    }

    /// <summary>
    /// Both filter inputs rebuild the view immediately.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnOnlySuspiciousChanged(bool value) => ApplyFilter();

    private void ApplyFilter()
    {
        IEnumerable<AutostartItemViewModel> q = _all;
        if (OnlySuspicious) q = q.Where(x => x.IsSuspicious);
        // A null or whitespace-only search becomes no text filter.
        var s = SearchText?.Trim();
        if (!string.IsNullOrEmpty(s))
            q = q.Where(x => x.Name.Contains(s, StringComparison.OrdinalIgnoreCase) ||
                             x.Command.Contains(s, StringComparison.OrdinalIgnoreCase));
        // A new collection is assigned rather than the old one changed. Example: items scored 70
        // named "beta" and "Alpha" sort as Alpha, then beta.
        Items = new ObservableCollection<AutostartItemViewModel>(
            q.OrderByDescending(x => x.RiskScore).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase));
    }

    // ------------------------------------------------------------------
    //   Canlı izləmənin açılıb-söndürülməsi
    // ------------------------------------------------------------------
    partial void OnIsWatchingChanged(bool value)
    {
        if (value) { _watcher.Start(); WatchStatus = "Canlı izləmə AKTİV"; }
        else { _watcher.Stop(); WatchStatus = "Canlı izləmə söndürülüb"; }
    }
}

public partial class AlertViewModel : ObservableObject
{
    /// <summary>
    /// Supplied by MainViewModel; it removes this alert and updates HasAlerts.
    /// </summary>
    private readonly Action<AlertViewModel> _dismiss;

    public AutostartFinding Finding { get; }

    public AlertViewModel(AutostartFinding finding, Action<AlertViewModel> dismiss)
    {
        Finding = finding;
        _dismiss = dismiss;
    }

    public string Title => $"{Finding.Item.KindLabel}: {Finding.Item.Name}";
    public string Reason => Finding.Reason;
    public string Command => Finding.Item.Command;
    public string RiskLabel => Finding.RiskLabel;
    /// <summary>
    /// Time of the finding in 24-hour form.
    /// </summary>
    public string TimeText => Finding.When.ToString("HH:mm:ss");
    public bool IsSuspicious => Finding.IsSuspicious;

    [RelayCommand]
    private void Dismiss() => _dismiss(this);

    [RelayCommand]
    private void OpenLocation()
    {
        var exe = Finding.Item.ExecutablePath;
        // Only an existing file is shown: explorer.exe opens its folder with the file selected,
        // and launch errors are ignored.
        if (string.IsNullOrWhiteSpace(exe) || !System.IO.File.Exists(exe)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{exe}\"") { UseShellExecute = true }); }
        catch { }
    }
}

public partial class AutostartItemViewModel : ObservableObject
{
    public PersistenceItem Model { get; }
    public SignatureInfo Signature { get; }

    public AutostartItemViewModel(PersistenceItem model, SignatureInfo signature)
    {
        Model = model;
        Signature = signature;
        // The score is computed once; IsSuspicious and RiskLabel are derived from it.
        RiskScore = RiskEngine.Score(model, signature);
    }

    public int RiskScore { get; }
    public string Name => Model.Name;
    public string Command => Model.Command;
    public string Location => Model.Location;
    public string KindLabel => Model.KindLabel;
    public string SignatureLabel => Signature.Label;
    public string ExecutablePath => Model.ExecutablePath;

    public bool IsSuspicious => RiskEngine.IsSuspicious(RiskScore);
    public string RiskLabel => RiskEngine.Label(RiskScore);

    [RelayCommand]
    private void OpenLocation()
    {
        var exe = ExecutablePath;
        if (string.IsNullOrWhiteSpace(exe) || !System.IO.File.Exists(exe)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{exe}\"") { UseShellExecute = true }); }
        catch { }
    }
}
