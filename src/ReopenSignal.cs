/*
 * Lets a second instance tell the running one to reopen, through a per-user named event on
 * Windows, with an optional link carried in a file beside it. Send opens the existing event,
 * writes the link through Leave, and then sets the event. Watch, in the running copy, creates the
 * auto-reset event and registers a thread-pool wait that posts Deliver to the UI thread. Deliver
 * takes the link with TakeLink and passes it to onLink, or calls onReopen when there is none.
 */
using System;
using System.IO;
using System.Threading;
using Avalonia.Threading;

namespace FenneFen;

/// <summary>
/// A named signal event: a second FenneFen instance sends and exits, the running instance reopens (ReopenSignal.swift). A fennefen:// link travels beside it in a file.
/// </summary>
public static class ReopenSignal
{
    private static EventWaitHandle? handle;
    private static RegisteredWaitHandle? registration;

    /// <summary>
    /// A fennefen:// link is at most a checkout or resume URL; reject oversized files rather than reading them fully.
    /// </summary>
    public const int LinkLimit = 2048;

    /// <summary>Per-user, so two accounts on a machine stay independent.</summary>
    public static string Name => "Local\\FenneFen-reopen-" + Environment.UserName;

    /// <summary>
    /// The link the sending copy leaves. Named events carry no payload, so the link travels here.
    /// </summary>
    public static string LinkFile => Path.Combine(AppEnvironment.DataDirectory, "reopen-link.txt");

    /// <summary>
    /// Returns false off Windows, when no running copy has created the event, or on any exception;
    /// the link is written before Set so the receiver finds it.
    /// </summary>
    public static bool Send(string? link = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            if (!EventWaitHandle.TryOpenExisting(Name, out EventWaitHandle ev))
            {
                return false;
            }
            using (ev)
            {
                if (link != null)
                {
                    Leave(link);
                }

                ev.Set();
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void Leave(string link)
    {
        // A link longer than LinkLimit is dropped without error; the event is still set, so the
        // receiver sees a plain reopen.
        if (link.Length <= LinkLimit)
        {
            File.WriteAllText(LinkFile, link);
        }
    }

    public static string? TakeLink()
    {
        try
        {
            string file = LinkFile;
            if (!File.Exists(file))
            {
                return null;
            }

            // A file larger than 8192 bytes is deleted unread.
            if (new FileInfo(file).Length > 8192)
            {
                File.Delete(file);
                return null;
            }

            // The file is deleted after reading; trimmed text that is empty or longer than
            // LinkLimit yields null.
            string text = File.ReadAllText(file).Trim();
            File.Delete(file);
            return text.Length is > 0 and <= LinkLimit ? text : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void Deliver(Action onReopen, Action<string>? onLink)
    {
        if (onLink is not null)
        {
            // A link left by the sender goes to onLink instead of a plain reopen.
            if (TakeLink() is { } link)
            {
                onLink(link);
                return;
            }
        }

        onReopen();
    }

    public static void Watch(Action onReopen, Action<string>? onLink = null)
    {
        // Runs at most once per process, and is skipped in tests.
        if (!OperatingSystem.IsWindows() || AppEnvironment.IsTest || registration is not null)
        {
            return;
        }

        try
        {
            // Clear any link an earlier instance left behind before listening.
            TakeLink();
            // Auto-reset: each Set releases one wait and then resets itself.
            handle = new EventWaitHandle(false, EventResetMode.AutoReset, Name);
            // With executeOnlyOnce set to false, the wait re-arms after each signal, so repeated
            // launches each trigger a delivery.
            registration = ThreadPool.RegisterWaitForSingleObject(handle, (_, _) =>
            {
                Dispatcher.UIThread.Post(() => Deliver(onReopen, onLink));
            }, null, Timeout.Infinite, false);
        }
        catch (Exception e)
        {
            // A failure is only logged, and the app runs on without reopen handling.
            Console.Error.WriteLine("FenneFen reopen watch failed: " + e.Message);
        }
    }
}
