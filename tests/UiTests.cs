/*
 * Headless UI tests. AlarmWindow shows each KilledEntry and closes from its button. MainViewModel
 * counts, orders and filters its start-up scan. A suspicious Run value added while watching ends
 * up quarantined with an alert.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalsaVio.Services;
using TalsaVio.ViewModels;
using TalsaVio.Views;

namespace TalsaVio.Tests;

public class UiTests
{
    [AvaloniaFact]
    public void AlarmWindow_lists_every_entry_and_closes_on_its_button()
    {
        var window = new AlarmWindow(new[] { new KilledEntry("Run açarı: A", "a"), new KilledEntry("LSA paketi: B", "b") });
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Run açarı: A", texts);
        Assert.Contains("LSA paketi: B", texts);

        // Raising Click directly stands in for a user pressing the button.
        window.FindControl<Button>("CloseButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(closed);
    }

    [AvaloniaFact]
    public void MainViewModel_fills_its_list_at_start_and_filters_it()
    {
        var dir = StandIn.Fresh();
        File.WriteAllText(Path.Combine(dir, "beta.sh"), "#!/bin/sh");
        StandIn.Write(StandIn.Run + "Alpha", "/usr/bin/env");
        // Beta points at a script in the temp folder, so it scores as suspicious; Alpha at
        // /usr/bin/env does not.
        StandIn.Write(StandIn.Run + "Beta", dir + "/beta.sh");
        var vm = new MainViewModel();
        // The asserts rely on the list being filled by the time IsWatching is true. Turning
        // watching off stops the list from changing under them.
        StandIn.Until(() => vm.IsWatching);
        vm.IsWatching = false;

        Assert.Equal((2, 1), (vm.TotalCount, vm.SuspiciousCount));
        Assert.Equal("2 avtostart · 1 ŞÜBHƏLİ", vm.StatusText);
        // Beta, the suspicious entry, is listed before Alpha.
        Assert.Equal(new[] { "Beta", "Alpha" }, vm.Items.Select(x => x.Name));
        // ENV matches Alpha only through its /usr/bin/env path, so search ignores case and looks
        // beyond the name.
        vm.SearchText = "ENV";
        Assert.Equal("Alpha", Assert.Single(vm.Items).Name);
        // A blank search shows every entry again, leaving only the suspicious filter in effect.
        vm.SearchText = " ";
        vm.OnlySuspicious = true;
        Assert.Equal("Beta", Assert.Single(vm.Items).Name);
    }

    [AvaloniaFact]
    public void A_suspicious_entry_added_while_watching_ends_quarantined_with_an_alert()
    {
        var dir = StandIn.Fresh();
        var vm = new MainViewModel();
        StandIn.Until(() => vm.IsWatching);

        // An unsigned script in the temp folder scores 4.
        File.WriteAllText(Path.Combine(dir, "evil.sh"), "#!/bin/sh");
        var value = StandIn.Write(StandIn.Run + "Evil", dir + "/evil.sh --hidden");
        StandIn.Until(() => vm.HasAlerts);
        vm.IsWatching = false;

        var alert = Assert.Single(vm.Alerts);
        Assert.Equal(("Run açarı: Evil", "YÜKSƏK"), (alert.Title, alert.RiskLabel));
        // The Run value's file is gone because the watcher quarantined it.
        Assert.False(File.Exists(value));
        Assert.Equal("Evil", Assert.Single(Quarantine.List()).Name);
    }
}
