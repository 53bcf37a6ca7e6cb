/*
 * Drives a Visual's opacity with a render-priority DispatcherTimer. Each tick computes progress
 * from GameSession.Uptime rather than counting ticks, so a late tick still lands on the right
 * value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace FenneFen;

/// Fades a visual between two opacities on a clock. One fade runs at a time;
/// starting another replaces it. Stop lands the opacity where it is, so a
/// caller can cut the fade short and put the visual where it should have
/// ended.
public sealed class Fader
{
    // 60 Hz.
    public static double Step { get; } = 1.0 / 60.0;

    private DispatcherTimer? timer;

    public bool IsRunning => timer is not null;

    public void Run(Visual target, double to, double seconds, Action? done = null)
    {
        // Stopping first lets a new fade replace a running one, and the replaced fade's done
        // callback is never called.
        Stop();
        var from = target.Opacity;
        var began = GameSession.Uptime;
        // A zero or negative duration sets the target opacity at once and calls done
        // synchronously.
        if (seconds <= 0)
        {
            target.Opacity = to;
            done?.Invoke();
            return;
        }
        timer = new DispatcherTimer(TimeSpan.FromSeconds(Step), DispatcherPriority.Render, (_, _) =>
        {
            // Progress clamps to 1, so the last tick sets exactly the target before stopping and
            // calling done.
            var progress = Math.Min(1, (GameSession.Uptime - began) / seconds);
            target.Opacity = from + (to - from) * progress;
            if (progress < 1)
            {
                return;
            }
            Stop();
            done?.Invoke();
        });
        timer.Start();
    }

    public void Stop()
    {
        timer?.Stop();
        timer = null;
    }
}
