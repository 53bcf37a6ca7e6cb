/*
 * Downloads, verifies and stages a newer executable, then swaps it in for the running one and
 * relaunches. Stage and Fill build a stage in an Updates folder and finish with a two-line ready
 * marker, which Staged reads back. Install uses that stage: it saves an attempt key in Defaults
 * before any file moves, then watches the relaunched child. On the next start, ResolveAttempt
 * compares the running version with that key, and Settle removes leftover copies. A failed version
 * is saved with a timestamp so it is not retried for RetryAfter seconds.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace FenneFen;

public sealed class UpdateInstaller
{
    /// <summary>
    /// ExeName is also the zip entry Unpack looks for, the staged file name and the name CanInstall
    /// requires of the running file; the other three are side copies kept next to it during Swap
    /// and Restore.
    /// </summary>
    public const string ExeName = "FenneFen.exe";
    public const string OldName = "FenneFen.old.exe";
    public const string NewName = "FenneFen.new.exe";
    public const string BadName = "FenneFen.bad.exe";

    /// <summary>
    /// AttemptKey holds the version being installed across the restart; FailedKey and FailedAtKey
    /// hold the last failed version and its Stamp in seconds.
    /// </summary>
    public const string AttemptKey = "updateInstall.attempt";
    public const string FailedKey = "updateInstall.failedVersion";
    public const string FailedAtKey = "updateInstall.failedAt";
    /// <summary>
    /// Seconds, compared with Stamp differences in RecentlyFailed: 86,400 seconds keeps a failed
    /// version blocked for 24 hours.
    /// </summary>
    public const double RetryAfter = 86_400;
    public const double SettleDelay = 60;
    /// <summary>
    /// Milliseconds Install waits on the relaunched child; a child still running when this runs out
    /// counts as started.
    /// </summary>
    public const int WatchMilliseconds = 30_000;
    /// <summary>
    /// Upper bound on the unpacked executable: 600 × 1024 × 1024 bytes.
    /// </summary>
    public const long MaxExeSize = 600L * 1024 * 1024;
    public const string StateFile = "update-state.json";
    /// <summary>
    /// Seconds a single read in Download may wait for data before the transfer is cancelled.
    /// </summary>
    public const int StallSeconds = 60;

    private readonly string exe;

    private readonly string directory;
    private readonly Defaults defaults;

    private readonly Func<DateTimeOffset> now;

    /// <summary>
    /// Seams for downloading, reading a file's product version and starting a process; the
    /// constructor falls back to Download, ProductVersion and Start when they are null.
    /// </summary>
    private readonly Func<UpdatePackage, string, Task> fetch;
    private readonly Func<string, string?> versionOf;
    private readonly Func<string, IUpdateChild?> launch;
    private readonly string tempRoot;
    private readonly int watch;

    /// <summary>
    /// Puts staging in an Updates subfolder and the Defaults in a state file, both under the data
    /// directory, and uses the real clock.
    /// </summary>
    public static UpdateInstaller ForApp(
        string exe,
        string dataDirectory,
        string currentVersion,
        Func<UpdatePackage, string, Task>? fetch = null,
        Func<string, string?>? versionOf = null,
        Func<string, IUpdateChild?>? launch = null,
        string? tempRoot = null,
        int watchMilliseconds = WatchMilliseconds) =>
        new(exe, Path.Combine(dataDirectory, "Updates"), new(Path.Combine(dataDirectory, StateFile)),
            currentVersion, fetch: fetch, versionOf: versionOf, launch: launch, tempRoot: tempRoot,
            watchMilliseconds: watchMilliseconds);

    /// <summary>
    /// Built on first access and cached; null when network use is off or the process path is
    /// unknown, so callers must handle a missing installer.
    /// </summary>
    private static readonly Lazy<UpdateInstaller?> SharedInstance = new(() =>
    {
        if (!UpdateCheck.MayReachNetwork || Environment.ProcessPath is not { } path)
        {
            return null;
        }
        return ForApp(path, AppEnvironment.DataDirectory, AppInfo.Version);
    });

    public static UpdateInstaller? Shared => SharedInstance.Value;

    public UpdateInstaller(
        string exe,
        string folder,
        Defaults defaults,
        string currentVersion,
        Func<DateTimeOffset>? now = null,
        Func<UpdatePackage, string, Task>? fetch = null,
        Func<string, string?>? versionOf = null,
        Func<string, IUpdateChild?>? launch = null,
        string? tempRoot = null,
        int watchMilliseconds = WatchMilliseconds)
    {
        // Normalised to a full path so the derived Folder and the temp-root prefix test work on
        // absolute paths.
        this.exe = Path.GetFullPath(exe);
        directory = folder;
        this.defaults = defaults;
        // Null when the version text does not parse, which makes CanInstall, CanStage,
        // HasReadyUpdate, ResolveAttempt and Install all decline to act.
        Current = AppVersion.Parse(currentVersion);
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.fetch = fetch ?? Download;
        this.versionOf = versionOf ?? ProductVersion;
        this.launch = launch ?? Start;
        this.tempRoot = Path.GetFullPath(tempRoot ?? Path.GetTempPath());
        watch = watchMilliseconds;
    }

    public AppVersion? Current { get; }

    /// <summary>
    /// Set by RequestInstallOnExit and cleared at the start of Install.
    /// </summary>
    public bool InstallOnExit { get; private set; }

    public string Exe => exe;
    private string Folder => Path.GetDirectoryName(exe) ?? "";
    /// <summary>
    /// Staging paths: the downloaded zip, the unpacked executable and the marker, which is written
    /// only once everything is verified.
    /// </summary>
    private string Archive => Path.Combine(directory, "update.zip");
    private string StagedExe => Path.Combine(directory, ExeName);
    private string Marker => Path.Combine(directory, "ready");

    /// <summary>
    /// Side copies sit in the executable's own folder, so every File.Move stays within one folder.
    /// </summary>
    public string OldExe => Path.Combine(Folder, OldName);
    private string NewExe => Path.Combine(Folder, NewName);
    private string BadExe => Path.Combine(Folder, BadName);

    /// <summary>True when the running copy sits somewhere this user may replace.</summary>
    public bool CanInstall
    {
        get
        {
            // Requires a parsed version, the expected file name and an existing file before any
            // disk probe.
            if (Current is null || !string.Equals(Path.GetFileName(exe), ExeName, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(exe)) { return false; }
            // The trailing separator makes the prefix test match whole folder names, so with a
            // temp root of C:\Temp an exe under C:\Temp2 is not refused.
            var here = tempRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            if (exe.StartsWith(here, StringComparison.OrdinalIgnoreCase)) { return false; }
            // Writing and deleting an empty file, named with the process id, tests write access to
            // the folder; any exception means the executable cannot be replaced there.
            var probe = Path.Combine(Folder, ".fennefen-write-" + Environment.ProcessId);
            try
            {
                File.WriteAllBytes(probe, []);
                File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Unix time in seconds with a millisecond fraction: 1,500 ms after the epoch gives 1.5.
    /// </summary>
    private static double Stamp(DateTimeOffset date) => (date.ToUnixTimeMilliseconds()) / 1000.0;

    public bool RecentlyFailed(AppVersion version)
    {
        // Only the version stored under FailedKey is blocked, and only while under RetryAfter
        // seconds old; a negative age, from a clock set back, lifts the block. Example: failed at
        // 1,000, now 4,600, age 3,600, still blocked.
        if (AppVersion.Parse(defaults.String(FailedKey)) != version) { return false; }
        var age = Stamp(now()) - defaults.Double(FailedAtKey, 0);
        return age >= 0 && age < RetryAfter;
    }

    /// <summary>
    /// Needs a package, a version newer than the running one, a replaceable install and no recent
    /// failure of that version.
    /// </summary>
    public bool CanStage(UpdateRelease release) => Current is { } current && release.Package is not null
        && release.Version > current && CanInstall && !RecentlyFailed(release.Version);

    public StagedUpdate? Staged()
    {
        try
        {
            // The marker is capped at 256 bytes before it is read, and the staged executable must
            // also exist.
            if (Marker is not { } file || !File.Exists(file) || new FileInfo(file).Length > 256 || !File.Exists(StagedExe))
            {
                return null;
            }
            var lines = File.ReadAllLines(file);
            // Exactly two lines: version text and a 64-character SHA-256 hex; only the hash length
            // is checked here, and Swap compares its value.
            return lines.Length == 2 && AppVersion.Parse(lines[0]) is { } version && lines[1].Length == 64
                ? new StagedUpdate(version, StagedExe, lines[1]) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Same conditions as CanStage, applied to what is already staged on disk.
    /// </summary>
    public bool HasReadyUpdate => Current is { } current && Staged() is { } ready && ready.Version > current
        && CanInstall && !RecentlyFailed(ready.Version);

    public void ClearStage()
    {
        try
        {
            if (Directory.Exists(directory))
            {
                // Removes the whole Updates folder, including zip, staged executable and marker;
                // errors are ignored.
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception) { /* best effort */ }
    }

    /// <summary>
    /// Stores the version with the current Stamp and drops the pending attempt, so RecentlyFailed
    /// blocks it for RetryAfter seconds; the stage is then deleted.
    /// </summary>
    public void MarkFailed(AppVersion version)
    {
        defaults.Set(FailedKey, version.Text);
        defaults.Set(FailedAtKey, Stamp(now()));
        defaults.Remove(AttemptKey);
        defaults.Flush();
        ClearStage();
    }

    /// <summary>Downloads and verifies the release into the staging folder. A finished stage with the same
    /// version is reused; anything else is cleared first.</summary>
    public async Task<UpdateStage> Stage(UpdateRelease release)
    {
        if (release.Package is not { } package || !CanStage(release))
        {
            return UpdateStage.NotInstallable;
        }
        // A verified stage for the same version is reused without downloading again.
        if (Staged() is { Version: var version } && version == release.Version)
        {
            return UpdateStage.Ready;
        }

        // A stage for another version, or a half-finished one, is removed before filling.
        ClearStage();
        // Fill runs on the thread pool because hashing and unpacking block on file I/O.
        var result = await Task.Run(() => Fill(release, package));
        if (result != UpdateStage.Ready)
        {
            // Any result other than Ready leaves nothing staged.
            ClearStage();
        }
        return result;
    }

    /// <summary>
    /// Checks run in order: download, size, hash, unpack, version, each with its own result. Any
    /// exception outside the fetch, such as failing to create the folder, is reported as Unpack.
    /// </summary>
    private async Task<UpdateStage> Fill(UpdateRelease release, UpdatePackage package)
    {
        try
        {
            Directory.CreateDirectory(directory);
            try
            {
                await fetch(package, Archive);
            }
            catch (Exception) { return UpdateStage.Download; }
            // The size must match the package exactly before the costlier hash runs.
            if (!File.Exists(Archive) || new FileInfo(Archive).Length != package.Size)
            {
                return UpdateStage.Size;
            }
            // Compared as text against lowercase hex from Sha256, so the package hash only matches
            // in that form.
            if (Sha256(Archive) != package.Sha256)
            {
                return UpdateStage.Hash;
            }
            if (!Unpack(Archive, StagedExe))
            {
                return UpdateStage.Unpack;
            }
            // The unpacked file's product version must equal the release version, so a correctly
            // hashed archive holding another build is still rejected.
            if (AppVersion.Parse(AppInfo.AssemblyVersion(versionOf(StagedExe))) != release.Version)
            {
                return UpdateStage.Version;
            }
            File.Delete(Archive);
            // Written last, with the hash of the unpacked executable rather than the zip; Staged
            // ignores the folder until this file exists.
            File.WriteAllLines(Marker!, [release.Version.Text, Sha256(StagedExe)]);
            return UpdateStage.Ready;
        }
        catch (Exception) { return UpdateStage.Unpack; }
    }

    /// <summary>Pulls the executable out of a release zip, bounded by entry count and size.</summary>
    public static bool Unpack(string archive, string target)
    {
        try
        {
            using var zip = ZipFile.OpenRead(archive);
            // FullName matching counts only a root-level entry; a copy inside a subfolder is
            // ignored. Several matches, an empty entry or one above MaxExeSize fail.
            var entries = zip.Entries.Where(entry => string.Equals(entry.FullName, ExeName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (entries.Count != 1 || entries[0].Length <= 0 || entries[0].Length > MaxExeSize)
            {
                return false;
            }
            entries[0].ExtractToFile(target, overwrite: true);
            // The extracted size must equal the entry's declared length.
            return new FileInfo(target).Length == entries[0].Length;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Lowercase hex, 64 characters: the form stored in the marker and compared in Fill and Swap.
    /// </summary>
    public static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Runs before anything else, from <c>Main</c>. Settles a pending attempt and clears staging
    /// leftovers; returns false when the attempted version did not take.</summary>
    public bool ResolveAttempt()
    {
        // With no pending attempt, or no parsed running version, there is nothing to settle.
        if (Current is not { } current || AppVersion.Parse(defaults.String(AttemptKey)) is not { } attempt)
        {
            return true;
        }
        // Running at or above the attempted version means the new build started, so every attempt
        // and failure record is cleared. Example: attempt 2.1 with 2.1 running settles; with 2.0
        // running, the old copy came back and 2.1 is marked failed.
        if (current >= attempt)
        {
            defaults.Remove(AttemptKey);
            defaults.Remove(FailedKey);
            defaults.Remove(FailedAtKey);
            defaults.Flush();
            ClearStage();
            return true;
        }

        MarkFailed(attempt);
        return false;
    }

    /// <summary>Runs on the live build once it starts cleanly. Drops a stage for a since-settled version
    /// and clears old exe copies.</summary>
    public void Settle()
    {
        // Does nothing while an attempt is pending, so ResolveAttempt must run first and clear
        // AttemptKey.
        if (Current is not { } current || defaults.String(AttemptKey) is not null) { return; }
        if (Staged() is { } ready && ready.Version <= current)
        {
            ClearStage();
        }
        // A delete can fail while that copy is still running; the loop moves on and a later Settle
        // retries.
        foreach (var file in new[] { OldExe, BadExe, NewExe })
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception) { /* still running, get it next time */ }
        }
    }

    /// <summary>True once this process should install over itself on the way out.</summary>
    public bool RequestInstallOnExit()
    {
        // Only sets InstallOnExit; no file is touched here.
        if (!HasReadyUpdate)
        {
            return false;
        }
        InstallOnExit = true;
        return true;
    }

    /// <summary>Applies the staged update and relaunches. Assemblies are loaded first, then the
    /// running one moves aside and the new one moves in. A failed start puts the old one back.</summary>
    public bool Install()
    {
        // Cleared first, so the request is used up even when the install stops early.
        InstallOnExit = false;
        if (Current is not { } current || Staged() is not { } ready)
        {
            return false;
        }
        // A stage not newer than the running build is stale and removed.
        if (ready.Version <= current)
        {
            ClearStage();
            return false;
        }
        if (!CanInstall || RecentlyFailed(ready.Version))
        {
            return false;
        }

        // Saved before any file moves, so the next start's ResolveAttempt can tell whether the new
        // build took.
        defaults.Set(AttemptKey, ready.Version.Text);
        defaults.Flush();
        // Loads referenced assemblies while the current executable is still at its path.
        LoadBundledAssemblies();
        if (!Swap(ready))
        {
            MarkFailed(ready.Version);
            return false;
        }

        IUpdateChild? child = null;
        try
        {
            // A throwing launch is treated like a null child.
            child = launch(exe);
        }
        catch (Exception) { /* no child, handled below */ }
        // Failure means no child, or one that exits within watch with a nonzero code. A child
        // still running after watch, or exiting 0, counts as started, and the attempt record is
        // left for its ResolveAttempt.
        if (child is null || (child.WaitForExit(watch) && child.ExitCode != 0))
        {
            Restore();
            MarkFailed(ready.Version);
            return false;
        }
        return true;
    }

    /// <summary>
    /// First phase: copy the stage beside the exe as NewExe, recheck its hash and product version,
    /// and move the running file to OldExe. Second phase: move NewExe into place, and on failure
    /// try to move OldExe back.
    /// </summary>
    private bool Swap(StagedUpdate ready)
    {
        try
        {
            if (File.Exists(NewExe))
            {
                File.Delete(NewExe);
            }
            File.Copy(ready.Exe, NewExe, true);
            if (Sha256(NewExe) != ready.Sha256
                || AppVersion.Parse(AppInfo.AssemblyVersion(versionOf(NewExe))) != ready.Version)
            {
                File.Delete(NewExe);
                return false;
            }
            if (File.Exists(OldExe))
            {
                File.Delete(OldExe);
            }
            File.Move(exe, OldExe);
        }
        catch (Exception) { TryDelete(NewExe); return false; }

        try
        {
            File.Move(NewExe, exe);
            return true;
        }
        catch (Exception)
        {
            try
            {
                File.Move(OldExe, exe);
            }
            catch (Exception) { }
            TryDelete(NewExe);
            return false;
        }
    }

    /// <summary>
    /// Moves the failed build aside as BadExe, returns OldExe to the executable path, then deletes
    /// BadExe. Without an OldExe nothing is touched, so the current file is never removed without a
    /// backup.
    /// </summary>
    private void Restore()
    {
        try
        {
            if (!File.Exists(OldExe))
            {
                return;
            }
            TryDelete(BadExe);
            if (File.Exists(exe))
            {
                File.Move(exe, BadExe);
            }
            File.Move(OldExe, exe);
            TryDelete(BadExe);
        }
        catch (Exception) { /* both copies left for the next run to sort out */ }
    }

    /// <summary>Loads every assembly reachable from those already in memory before the executable is replaced,
    /// so the handoff never needs a file that has moved. Returns how many were loaded.</summary>
    public static int LoadBundledAssemblies()
    {
        // Breadth-first walk from every assembly in the domain; seen holds simple names
        // case-insensitively, so each name is loaded at most once.
        var queue = new Queue<System.Reflection.Assembly>(AppDomain.CurrentDomain.GetAssemblies());
        var seen = new HashSet<string>(queue.Select(a => a.GetName().Name ?? ""), StringComparer.OrdinalIgnoreCase);
        var missed = 0;
        while (queue.TryDequeue(out var assembly))
        {
            foreach (var name in assembly.GetReferencedAssemblies())
            {
                // Nameless references and names already seen are skipped, which also ends cycles.
                if (name.Name is not { } n || !seen.Add(n))
                {
                    continue;
                }
                try
                {
                    queue.Enqueue(System.Reflection.Assembly.Load(name));
                    // Counts successful loads only; a reference that fails to load adds nothing.
                    missed++;
                }
                catch (Exception) { /* not part of this install */ }
            }
        }
        return missed;
    }

    private static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch (Exception) { /* left for Settle */ }
    }

    /// <summary>After a failed watch: open whichever build is left, best effort.</summary>
    public void Relaunch()
    {
        try
        {
            launch(exe);
        }
        catch (Exception) { /* nothing left to start */ }
    }

    public static Task Download(UpdatePackage package, string file) => Download(package, file, StallSeconds);

    /// <summary>Streams to disk with a stall timeout, so a dead connection ends the attempt.</summary>
    public static async Task Download(UpdatePackage package, string file, int stallSeconds)
    {
        // A fresh client with no cookies, credentials or automatic decompression, so the bytes
        // written are the raw bytes Fill measures and hashes.
        using (var client = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(30),
            UseCookies = false,
            Credentials = null,
            PreAuthenticate = false,
            AutomaticDecompression = DecompressionMethods.None,
        }))
        {
            client.Timeout = TimeSpan.FromMinutes(15);
            // Caps the whole transfer at 15 minutes next to the client timeout; each read also
            // gets its own stall limit below.
            using var overall = new CancellationTokenSource(TimeSpan.FromMinutes(15));
            // Returns once headers arrive, so the body streams rather than buffering in memory.
            using var response = await client.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, overall.Token);
            // Only 200 is accepted; any other status ends the download before a file is created.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new HttpRequestException("Bad server response");
            }
            // A declared Content-Length must equal the package size; a missing header is allowed,
            // and the running total checks the size instead.
            if (response.Content.Headers.ContentLength is { } size && size != package.Size)
            {
                throw new HttpRequestException("Unexpected size");
            }
            await using var input = await response.Content.ReadAsStreamAsync(overall.Token);
            await using var output = File.Create(file);
            var buffer = new byte[64 * 1024];
            long total = 0;
            while (true)
            {
                // A new linked source per read restarts the stall timer, so only a read waiting
                // past stallSeconds is cancelled, while the overall limit still applies.
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(overall.Token);
                stall.CancelAfter(TimeSpan.FromSeconds(stallSeconds));
                int read = await input.ReadAsync(buffer, stall.Token);
                if (read == 0)
                {
                    break;
                }
                total += read;
                // Stops as soon as the stream passes the declared size, before the excess is
                // written.
                if (total > package.Size)
                {
                    throw new HttpRequestException("Too large");
                }
                await output.WriteAsync(buffer.AsMemory(0, read));
            }
        }
    }

    public static string? ProductVersion(string file)
    {
        try
        {
            // Any failure reading version info yields null instead of an exception.
            return FileVersionInfo.GetVersionInfo(file).ProductVersion;
        }
        catch (Exception) { return null; }
    }

    public static IUpdateChild? Start(string file)
    {
        // Starts the file directly, not through the shell, with its own folder as working
        // directory; a null process becomes a null child.
        if (Process.Start(new ProcessStartInfo(file) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file) ?? "" }) is not { } process)
        {
            return null;
        }
        return new Child(process);
    }

    /// <summary>
    /// Adapts Process to IUpdateChild, the shape Install waits on.
    /// </summary>
    private sealed class Child(Process process) : IUpdateChild
    {
        public bool WaitForExit(int milliseconds) => process.WaitForExit(milliseconds);
        public int ExitCode => process.ExitCode;
    }
}
