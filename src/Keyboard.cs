/*
 * Keeps a bounded log of input notices and watches two keys. InputMonitor.Start must run before
 * its callbacks can fire. It adds a tunnelling KeyDown class handler on TopLevel for Escape in app
 * windows, and subscribes to the desktop's global key event for Return. Stop removes the global
 * hook and the key watch. The class handler stays registered, and its started check is what
 * silences it.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace FenneFen;

/// <summary>Recent input notices, newest last, capped at 200.</summary>
public static class InputLog
{
    private static readonly Queue<string> recent = new();

    public static IReadOnlyCollection<string> Recent => recent;

    /// <summary>While set, notices are dropped.</summary>
    public static bool Quiet { get; set; }

    /// <summary>Receives each notice as it is logged.</summary>
    public static Action<string>? Sink { get; set; }

    public static void Notice(string message)
    {
        // A quiet notice is neither queued nor passed to Sink.
        if (Quiet) return;
        // The queue is trimmed from the front after each enqueue, so the 201st notice evicts the
        // oldest.
        recent.Enqueue(message);
        while (recent.Count > 200) recent.Dequeue();
        Sink?.Invoke(message);
    }
}

/// <summary>Watches the keyboard: Return anywhere on the desktop through the platform's key watch,
/// Escape inside the app's own windows.</summary>
public sealed class InputMonitor : Observable
{
    /// <summary>
    /// Compared with GlobalKey.VirtualKey in HandleKey.
    /// </summary>
    private const int ReturnKey = 13;

    private bool returnKeyReady;
    private bool started;
    private bool localKeyHooked;

    public bool ReturnKeyReady
    {
        get => returnKeyReady;
        private set => SetField(ref returnKeyReady, value);
    }

    /// <summary>Called on Escape in an app window; returning true marks the key handled.</summary>
    public Func<bool>? OnEscape { get; set; }

    /// <summary>Called on each fresh Return press seen by the key watch.</summary>
    public Action? OnEnter { get; set; }

    public void Start()
    {
        // Makes repeated Start calls harmless, so the handler and event are never added twice.
        if (started) return;
        started = true;
        // Tunnel routing lets this see Escape before the focused control does.
        if (!localKeyHooked)
        {
            InputElement.KeyDownEvent.AddClassHandler<TopLevel>(HandleLocalKey, RoutingStrategies.Tunnel);
            localKeyHooked = true;
        }
        Desktop.Current.GlobalKeyDown += HandleKey;
        // When the platform cannot watch keys, this stays false and the notice below explains it.
        ReturnKeyReady = Desktop.Current.StartKeyWatch();
        if (!ReturnKeyReady) InputLog.Notice("key watch unavailable, Return will not spin the critter");
    }

    public void Stop()
    {
        if (!started) return;
        started = false;
        Desktop.Current.GlobalKeyDown -= HandleKey;
        Desktop.Current.StopKeyWatch();
        ReturnKeyReady = false;
    }

    private void HandleLocalKey(TopLevel top, KeyEventArgs e)
    {
        // A key already handled by an earlier handler is left alone.
        if (!started || e.Key != Key.Escape || e.Handled) return;
        // A null OnEscape, or one returning false, leaves the key unhandled for other handlers.
        if (OnEscape?.Invoke() ?? false) e.Handled = true;
    }

    private void HandleKey(GlobalKey key)
    {
        // Auto-repeats are ignored, so holding Return calls OnEnter once.
        if (key.IsRepeat || key.VirtualKey != ReturnKey) return;
        OnEnter?.Invoke();
    }
}
