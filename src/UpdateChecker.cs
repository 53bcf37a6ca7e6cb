/*
 * Polls a remote version document on a timer, compares its release with the running version, and
 * brings a newer package onto the disk through the installer before raising a notice through
 * Present. Start arms a launch poll and hooks system resume. Schedule cancels any pending poll and
 * starts Run, which calls CheckIfDue and then re-arms itself: Interval after an answered check,
 * RetryDelay after a failure. CheckIfDue and CheckNow both go through Perform, which shares one
 * in-flight fetch and writes the time of each answered check to defaults. UpdatePackage and
 * UpdateFeed vet what the document advertises, namely its size, its digest form and where its
 * archive may be fetched from.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FenneFen;

/// <summary>
/// Checks the server's version file once soon after launch and then each day
/// the app is left running. Each answered check is recorded in defaults, so
/// the interval survives a restart. A manual check shares this code and
/// ignores the interval.
///
/// A poll is also scheduled shortly after the system resumes. A failed
/// attempt is retried after an hour rather than waiting out the day.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>
    /// One day in seconds: 60 × 60 × 24 = 86400; all delays here are seconds and pass through
    /// TimeSpan.FromSeconds.
    /// </summary>
    public const double Interval = 60 * 60 * 24;
    public const double LaunchDelay = 5;
    public const double WakeDelay = 10;
    public const double RetryDelay = 60 * 60;

    public const string LastCheckKey = "updateCheck.lastCheck";
    /// <summary>
    /// Holds the version text that Later stored; CheckIfDue compares the parsed form with each
    /// newer release.
    /// </summary>
    public const string LaterKey = "updateCheck.laterVersion";

    /// <summary>
    /// A fetcher exists only when the network may be reached, so otherwise CanCheck is false and
    /// the shared checker never polls; loopback archive addresses are accepted only when the test
    /// override supplied the feed.
    /// </summary>
    static readonly Lazy<UpdateChecker> SharedInstance = new(() => new UpdateChecker(
        UpdateCheck.MayReachNetwork
            ? new HttpUpdateFetcher { Url = UpdateFeed.TestFeed() ?? "https://updates.example/version.json" }
            : null,
        Defaults.Standard,
        AppInfo.Version,
        () => AppSettings.Shared.CheckForUpdates,
        null,
        null,
        present: kind => UpdateNotice.Show(kind),
        UpdateInstaller.Shared,
        allowLoopback: UpdateFeed.TestFeed() != null,
        quit: ShellApp.Quit));

    readonly IUpdateFetching? fetcher;
    readonly Defaults defaults;
    readonly string currentText;
    readonly Func<bool> isEnabled;
    readonly Func<DateTimeOffset> now;
    readonly Action<string> opener;
    readonly UpdateInstaller? installer;
    readonly bool allowLoopback;
    readonly Action quit;

    /// <summary>
    /// The fetch being awaited, so that overlapping Perform calls share one request instead of
    /// starting a second.
    /// </summary>
    Task<UpdateOutcome>? inFlight;
    /// <summary>
    /// The token of the armed poll; Schedule replaces it, and Run checks its own token so a
    /// superseded run stops.
    /// </summary>
    CancellationTokenSource? pending;
    /// <summary>
    /// Guards the resume handler so repeated Start calls attach it only once.
    /// </summary>
    bool watchingWake;

    // The archive transfer in flight, with the release it is for, so that
    // callers of Stage(release) share one. Cleared once it settles, and only
    // by the work that set it.
    (AppVersion Version, Task<bool> Work)? staging;

    // The release read from the last successful fetch.
    UpdateRelease? fetched;

    public static UpdateChecker Shared => SharedInstance.Value;

    /// <summary>Shows a notice. Defaults to nothing; the shared checker
    /// shows one.</summary>
    public Action<UpdateNoticeKind> Present { get; set; }

    /// <summary>
    /// Each optional dependency falls back to a default: always enabled, the UTC clock, the desktop
    /// URL opener, a silent Present and a quit that does nothing, so a test can inject a fixed
    /// clock and observe notices.
    /// </summary>
    public UpdateChecker(
        IUpdateFetching? fetcher,
        Defaults defaults,
        string currentVersion,
        Func<bool>? isEnabled = null,
        Func<DateTimeOffset>? now = null,
        Action<string>? opener = null,
        Action<UpdateNoticeKind>? present = null,
        UpdateInstaller? installer = null,
        bool allowLoopback = false,
        Action? quit = null)
    {
        this.fetcher = fetcher;
        this.defaults = defaults;
        this.currentText = currentVersion;
        this.isEnabled = isEnabled ?? (() => true);
        this.now = now ?? (() => DateTimeOffset.UtcNow);

        this.opener = opener ?? (url => Desktop.Current.OpenUrl(url));
        Present = present ?? (_ => { });
        this.installer = installer;
        this.allowLoopback = allowLoopback;
        this.quit = quit ?? (() => { });
    }

    /// <summary>
    /// The running version, or null if it did not parse — an unreadable
    /// version cannot be compared against one that was.
    /// </summary>
    public AppVersion? Current => AppVersion.Parse(currentText);

    /// <summary>
    /// Every scheduling entry point returns early when this is false, so a missing fetcher or an
    /// unparseable running version means no polls at all.
    /// </summary>
    public bool CanCheck => fetcher is not null && Current is not null;

    /// <summary>True once a poll has been armed.</summary>
    public bool IsScheduled => pending is not null;

    /// <summary>Seconds since 1970 (Unix epoch), to the millisecond.</summary>
    static double Stamp(DateTimeOffset date) =>
        date.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>Null when no check has been recorded.</summary>
    public DateTimeOffset? LastCheck =>
        defaults.Double(LastCheckKey) is var seconds && seconds > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(
                (long)Math.Round(seconds * 1000))
            : null;

    /// <summary>
    /// Parsed from the text Later stored, so it changes only when the user puts off a release.
    /// </summary>
    public AppVersion? LaterVersion => AppVersion.Parse(defaults.String(LaterKey));

    /// <summary>True once the last check is a day old. A missing or future
    /// check counts as overdue, so a fresh start checks at once and one with
    /// a changed clock does not wait.</summary>
    public bool IsDue(DateTimeOffset date)
    {
        // The stored value is seconds as a double; for example 1700000000.5 rounds to
        // 1700000000500 ms, and a value of zero or below reads as no check.
        if (LastCheck is not { } last)
        {
            return true;
        }

        // Example: last check at 10:00, date at 09:00 next day gives 82800 s, not due; at 10:00 it
        // is 86400 s and due.
        var since = (date - last).TotalSeconds;
        return since >= Interval || since < 0;
    }

    /// <summary>Seconds left until the interval runs out — zero when the
    /// last check is missing or in the future, the cases IsDue treats as
    /// overdue.</summary>
    public double DueIn(DateTimeOffset date)
    {
        if (LastCheck is not { } last)
        {
            return 0;
        }

        var since = (date - last).TotalSeconds;
        // Example: a check 20 hours ago gives since = 72000, so 86400 − 72000 = 14400 s (4 h)
        // remain; past the interval Max clamps to zero.
        return since < 0 ? 0 : Math.Max(0, Interval - since);
    }

    /// <summary>
    /// Poll once soon after launch and again from then on, and shortly after
    /// each system resume. A no-op when there is nowhere to poll.
    /// </summary>
    public void Start()
    {
        if (!CanCheck)
        {
            return;
        }

        // The launch wait is at least LaunchDelay, but Schedule lengthens it to whatever the
        // interval still has left.
        Schedule(LaunchDelay);

        if (watchingWake)
        {
            return;
        }

        watchingWake = true;
        // The handler posts Schedule to the UI thread, so pending and the other fields are touched
        // there whichever thread raises the event.
        Desktop.Current.SystemResumed += () => Avalonia.Threading.Dispatcher
            .UIThread.Post(() => Schedule(WakeDelay));
    }

    /// <summary>
    /// Arm the next poll to run after the given wait, or later if the
    /// interval has not yet run out. A poll that has not run yet is
    /// cancelled, so only one is ever pending.
    /// </summary>
    public void Schedule(double delay)
    {
        if (!CanCheck)
        {
            return;
        }

        // Cancelling the old token makes its Run return, either from the delay or at one of its
        // token checks.
        pending?.Cancel();
        // Example: a wake with WakeDelay 10 two hours after a check gives DueIn 79200, so the poll
        // waits 22 hours rather than 10 seconds.
        var wait = Math.Max(delay, DueIn(now()));
        var token = new CancellationTokenSource();
        pending = token;
        // Run is not awaited; its outcome only matters through the next Schedule it arms.
        _ = Run(wait, token);
    }

    async Task Run(double wait, CancellationTokenSource token)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(wait), token.Token);
        }
        catch (TaskCanceledException)
        {
            // Task.Delay throws when the token is cancelled; that means a newer Schedule took
            // over, so the run ends quietly.
            return;
        }

        // Covers a cancellation that lands after the delay has already finished.
        if (token.IsCancellationRequested)
        {
            return;
        }

        var done = await CheckIfDue();
        // A Schedule made during the check has already armed the next poll, so re-arming here
        // would cancel that one.
        if (token.IsCancellationRequested)
        {
            return;
        }

        // Schedule still takes the larger of this and DueIn, so after a failure, with LastCheck
        // unchanged and already due, the retry is one hour out.
        Schedule(done ? Interval : RetryDelay);
    }

    /// <summary>
    /// A check that runs only once the last one is a day old. The scheduled
    /// clock calls this; a manual check calls CheckNow, which ignores it.
    /// Returns false only when the check failed, so the clock knows to
    /// come back shortly rather than in a day.
    /// </summary>
    public async Task<bool> CheckIfDue()
    {
        // Returning true when disabled or not yet due makes Run re-arm at the normal interval
        // instead of retrying within the hour.
        if (!CanCheck || !isEnabled() || !IsDue(now()))
        {
            return true;
        }

        var (outcome, release) = await Perform();
        if (outcome == UpdateOutcome.Failed)
        {
            return false;
        }

        if (outcome != UpdateOutcome.Newer || release is null)
        {
            return true;
        }

        // Staging comes before the Later check, so a release the user put off is still downloaded,
        // just not announced.
        var staged = await Stage(release);

        if (LaterVersion == release.Version)
        {
            // The user has already put this release off.
            return true;
        }

        // Ready when the package was staged; otherwise Available, which offers the download page.
        Present(staged ? new UpdateNoticeKind.Ready(release) : new UpdateNoticeKind.Available(release));
        return true;
    }

    /// <summary>
    /// Check at once, whether or not a day has passed since the last check,
    /// and show the result.
    /// </summary>
    public async Task CheckNow()
    {
        // No CanCheck or isEnabled test here; without a fetcher or a parseable version Perform
        // reports Failed, which is shown, and the Later choice is not consulted.
        var (outcome, release) = await Perform();

        switch (outcome)
        {
            case UpdateOutcome.Newer when release is not null:
                // Say the archive is downloading when there is archive work
                // to do.
                if (installer?.CanStage(release) == true)
                {
                    Present(new UpdateNoticeKind.Downloading(release));
                }
                var staged = await Stage(release);
                Present(staged ? new UpdateNoticeKind.Ready(release) : new UpdateNoticeKind.Available(release));
                break;
            case UpdateOutcome.UpToDate:
                if (Current is { } version)
                {
                    Present(new UpdateNoticeKind.UpToDate(version));
                }
                break;
            // NoRelease, and Newer without a release, match no case, so a manual check shows
            // nothing for them.
            case UpdateOutcome.Failed:
                Present(new UpdateNoticeKind.Failed());
                break;
        }
    }

    /// <summary>Keep the automatic check from offering this release again.</summary>
    public void Later(UpdateRelease release)
    {
        // Only the version text is kept, so a later, newer release no longer matches and is
        // offered again.
        defaults.Set(LaterKey, release.Version.Text);
    }

    /// <summary>
    /// Open the download page in the browser, and put the release off as
    /// Later does.
    /// </summary>
    public void Download(UpdateRelease release)
    {
        // Put off first, so the automatic check stops offering this release once the page is
        // opened.
        Later(release);
        opener(release.Url);
    }

    /// <summary>
    /// Bring the release's package onto the disk, doing the work once.
    ///
    /// A second caller for the same release joins the transfer already
    /// running. A caller for a different release waits for the running
    /// transfer to settle and then starts its own.
    /// </summary>
    public async Task<bool> Stage(UpdateRelease release)
    {
        var updater = installer;
        // Callers treat false as "not staged" and fall back to the Available notice.
        if (updater is null || !updater.CanStage(release))
        {
            return false;
        }

        // Each running transfer is awaited in turn; the loop repeats because another caller may
        // have started a new transfer while this one waited.
        while (staging is (var running, var work))
        {
            var reached = await work;

            // Clear the handle once it finishes, but only if no newer
            // transfer has replaced it.
            if (ReferenceEquals(staging?.Work, work))
            {
                staging = null;
            }

            // A caller for the same release takes that result instead of downloading again.
            if (running == release.Version)
            {
                return reached;
            }
        }

        var task = StageOnce(updater, release);
        // Set right after the call, so a caller arriving during the transfer finds it and joins.
        staging = (release.Version, task);

        try
        {
            return await task;
        }
        finally
        {
            // The finally clears the handle even when the transfer throws, so later callers are
            // not left waiting on it.
            if (ReferenceEquals(staging?.Work, task))
            {
                staging = null;
            }
        }
    }

    static async Task<bool> StageOnce(UpdateInstaller updater, UpdateRelease release)
    {
        // Only UpdateStage.Ready counts as staged; any other stage reports false.
        return await updater.Stage(release) == UpdateStage.Ready;
    }

    /// <summary>
    /// Ask for the staged build to be installed on exit, and quit. If that
    /// cannot be arranged, offer the download instead.
    /// </summary>
    public void Restart(UpdateRelease release)
    {
        // A missing installer yields null, which is not true, so it takes the same fallback as a
        // refused request, and the app does not quit.
        if (installer?.RequestInstallOnExit() != true)
        {
            Present(new UpdateNoticeKind.Available(release));
            return;
        }

        quit();
    }

    /// <summary>
    /// A minute from now, let the installer settle what a previous update
    /// left behind.
    /// </summary>
    public void SettleSoon()
    {
        var updater = installer;
        if (updater is null)
        {
            return;
        }

        // Nothing cancels this; once called, Settle runs a minute later and its result is not
        // observed.
        _ = Task.Delay(TimeSpan.FromSeconds(60))
            .ContinueWith(_ => updater.Settle());
    }

    async Task<(UpdateOutcome Outcome, UpdateRelease? Release)> Perform()
    {
        if (inFlight is { } running)
        {
            // A joining caller reads fetched after the shared fetch ends, so it gets the release
            // that fetch set; only the first caller writes LastCheck.
            return (await running, fetched);
        }

        if (fetcher is null || Current is not { } current)
        {
            return (UpdateOutcome.Failed, null);
        }

        var work = Fetch(fetcher, current);
        inFlight = work;
        var outcome = await work;
        inFlight = null;

        // Only an answered check counts toward the interval; a failure
        // leaves it unset so the retry tries again.
        if (outcome != UpdateOutcome.Failed)
        {
            // UpToDate, NoRelease and Newer all stamp the time, so each of them pushes the next
            // poll a full day out.
            defaults.Set(LastCheckKey, Stamp(now()));
        }

        return (outcome, fetched);
    }

    async Task<UpdateOutcome> Fetch(IUpdateFetching source, AppVersion current)
    {
        // Cleared first, so a failed fetch leaves no earlier release for Perform to return.
        fetched = null;
        byte[] data;
        try
        {
            data = await source.Fetch();
        }
        catch (Exception)
        {
            // Any exception from the fetcher becomes Failed, which Run answers with the one-hour
            // retry.
            return UpdateOutcome.Failed;
        }

        var (feed, release) = UpdateRelease.Read(data, allowLoopback);
        // Newer only when strictly greater; an equal or older release is UpToDate, and Release
        // with no parsed release falls to Failed.
        return feed switch
        {
            UpdateRelease.Feed.Release when release is not null =>
                (fetched = release).Version > current
                    ? UpdateOutcome.Newer
                    : UpdateOutcome.UpToDate,
            UpdateRelease.Feed.NoRelease => UpdateOutcome.NoRelease,
            _ => UpdateOutcome.Failed,
        };
    }
}

/// <summary>
/// A build's downloadable archive, with the SHA-256 digest and size that the
/// version document gives for it.
/// </summary>
public sealed record UpdatePackage(string Url, string Sha256, long Size)
{
    /// <summary>
    /// Sanity ceiling on the advertised size.
    /// </summary>
    public const long MaxSize = 400L * 1024 * 1024;

    /// <summary>
    /// Returns null for any missing field, or a size of zero or below, or one above MaxSize, which
    /// is 400 × 1024 × 1024 = 419430400 bytes.
    /// </summary>
    public static UpdatePackage? From(string? zip, string? sha256, long? size, bool allowLoopback)
    {
        if (zip is null || sha256 is null || size is not { } advertised
            || advertised <= 0 || advertised > MaxSize)
        {
            return null;
        }

        if (UpdateFeed.PackageUrl(zip, allowLoopback) is not { } url)
        {
            return null;
        }

        // Surrounding space and upper case are tolerated; after that it must be exactly 64 hex
        // digits, the length of a SHA-256 digest in hex.
        var digest = sha256.Trim().ToLowerInvariant();
        if (digest.Length != 64 || !digest.All(Uri.IsHexDigit))
        {
            return null;
        }

        return new UpdatePackage(url, digest, advertised);
    }
}

/// <summary>
/// Which addresses a checker may be pointed at: the app's own update host,
/// or a loopback test feed named by the override.
/// </summary>
public static class UpdateFeed
{
    /// <summary>
    /// Points the checker at a fixture on loopback.
    /// </summary>
    public const string OverrideKey = "FENNEFEN_UPDATE_FEED";

    /// <summary>True for an address on the machine itself, over plain http,
    /// with an explicit port and no userinfo.</summary>
    public static bool IsLoopback(Uri url)
    {
        // Example: localhost over http with port 8080 passes; the same address with no port fails
        // because the default port counts as default, and https fails the scheme test.
        return url.IsAbsoluteUri
            && url.Scheme == Uri.UriSchemeHttp
            && url.UserInfo.Length == 0
            && !url.IsDefaultPort
            && url.Host is "127.0.0.1" or "localhost";
    }

    /// <summary>The override, if it names a parseable loopback address.</summary>
    public static string? TestFeed(Func<string, string?>? environment = null)
    {
        environment ??= Environment.GetEnvironmentVariable;
        // Returns the trimmed text as given, not the Uri's normalised form.
        return environment(OverrideKey) is { } value
            && Uri.TryCreate(value.Trim(), UriKind.Absolute, out var url)
            && IsLoopback(url)
            ? value.Trim()
            : null;
    }

    /// <summary>
    /// The address a version document's archive downloads from, or null when
    /// the text is not one this app is allowed to point the updater at.
    ///
    /// The document is an unsigned network input, so its archive address is
    /// confined to https on the app's own update host. A loopback address is
    /// allowed only when the test override is what put the feed there.
    /// </summary>
    public static string? PackageUrl(string text, bool allowLoopback)
    {
        var trimmed = text.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var url))
        {
            return null;
        }

        // Tested before the https rule, since a loopback feed is plain http and would otherwise be
        // refused.
        if (allowLoopback && IsLoopback(url))
        {
            return trimmed;
        }

        if (url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length > 0)
        {
            return null;
        }

        var host = url.Host.ToLowerInvariant();
        // A subdomain passes through the dot-prefixed suffix test, while a host that only starts
        // with the update host's name, or ends with it without a dot, fails.
        if (host is not ("updates.example") && !host.EndsWith(".updates.example", StringComparison.Ordinal))
        {
            return null;
        }

        // The trimmed text, not a rebuilt address, is handed on to the package.
        return trimmed;
    }
}

/// <summary>
/// A build that is on the disk, waiting for the app to quit so it can be
/// swapped in, with the digest of its archive.
/// </summary>
public sealed record StagedUpdate(AppVersion Version, string Exe, string Sha256);
