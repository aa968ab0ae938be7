/*
 * Shows a window listing killed entries, plays a two-tone beep and closes itself after a
 * countdown. When the window opens, the siren and the countdown start together. Both share one
 * cancellation source, which the window cancels when it closes, so neither loop outlives the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace TalsaVio.Views;

public partial class AlarmWindow : Window
{
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Starts at 20, so the text shows 20 down to 1 and the window closes about 20 seconds after
    /// opening.
    /// </summary>
    private int _secondsLeft = 20;

    public AlarmWindow()
    {
        InitializeComponent();
    }

    public AlarmWindow(IReadOnlyList<KilledEntry> killed) : this()
    {
        KilledList.ItemsSource = killed;

        Opened += (_, _) =>
        {
            _ = SirenAsync(_cts.Token);
            _ = CountdownAsync(_cts.Token);
        };

        Closed += (_, _) => _cts.Cancel();
    }

    private async Task SirenAsync(CancellationToken ct)
    {
        await Task.Run(async () =>
        {
            try
            {
                // Plays 14 beeps that alternate between 1050 Hz and 720 Hz, each lasting 260 ms
                // with a 140 ms gap.
                for (var i = 0; i < 14 && !ct.IsCancellationRequested; i++)
                {
                    var freq = i % 2 == 0 ? 1050 : 720;
                    Console.Beep(freq, 260);
                    await Task.Delay(140, ct);
                }
            }
            catch { }
        }, ct);
    }

    private async Task CountdownAsync(CancellationToken ct)
    {
        try
        {
            while (_secondsLeft > 0 && !ct.IsCancellationRequested)
            {
                await Dispatcher.UIThread.InvokeAsync(() => CountdownText.Text = $"Bu pəncərə {_secondsLeft} saniyəyə bağlanacaq");
                await Task.Delay(1000, ct);
                _secondsLeft--;
            }
            // Skips the automatic close when the user has already closed the window.
            if (!ct.IsCancellationRequested)
            {
                await Dispatcher.UIThread.InvokeAsync(Close);
            }
        }
        catch { }
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
