using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;

namespace Glimp.Services;

/// <summary>
/// Checks for a new Glimp release and installs it.
///
/// Glimp is distributed outside any store, so updating it is our job. The release is a
/// plain installer that can upgrade the app in place.
///
/// How it works:
///   1. Fetch <c>latest.json</c> (see <see cref="UpdateManifest"/>).
///   2. If nothing, or nothing newer, say so and stop.
///   3. Download the installer into a temporary folder.
///   4. Check its SHA-256 against the manifest, so a bad mirror or a truncated
///      download is never run.
///   5. Start it with <c>/SILENT /RELAUNCH=1</c>, which installs silently and starts
///      Glimp again.
///
/// "Something went wrong" is worse than no update at all, so every failure path shows
/// an error with the reason and leaves the current version untouched. The check never
/// throws out of its own caller: a failed check on boot must not stop Glimp starting.
///
/// Checks run once a day while Glimp is open, and the first one is 90 seconds after
/// boot so it does not compete with things that must be on screen quickly.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// The release feed. Overridable with UpdateFeedUrl in the settings.
    /// </summary>
    public const string DefaultFeedUrl = "https://updates.example/downloads/glimp/latest.json";

    /// <summary>
    /// Its message is shown to the user. A failed check is routine (offline, flaky
    /// mirror), not a bug, and deserves a one-line reason rather than a stack trace.
    /// </summary>
    private sealed class UpdateException(string message) : Exception(message);

    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(24);
    /// <summary>
    /// After a failed check, LastCheckUtc stays old, so the check is still due, but this gap holds
    /// it back. A failure at 10:00 means hourly ticks skip until 16:00.
    /// </summary>
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(6);
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(90);
    /// <summary>
    /// 262,144 bytes, far above any real manifest.
    /// </summary>
    private const int MaxManifestBytes = 256 * 1024;

    // One shared client: HttpClient is built to be long lived and reuses connections.
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Null means background checking is off. Stop and ApplySettings only ever null it or assign a
    /// fresh timer.
    /// </summary>
    private static DispatcherTimer? _timer;
    /// <summary>
    /// Kept only in memory, so after a restart the same version is offered once more.
    /// </summary>
    private static string? _notifiedVersion;

    public static UpdateState State { get; private set; } = UpdateState.Idle;
    public static string StatusText { get; private set; } = string.Empty;

    /// <summary>The release we found, while one is available and not installed yet.</summary>
    public static UpdateManifest? Available { get; private set; }

    /// <summary>
    /// Fires whenever <see cref="State"/> or <see cref="StatusText"/> changes, so the
    /// settings window can update without polling.
    /// </summary>
    public static event Action? Changed;

    /// <summary>True while a check or download is running, in which case a manual click does nothing.</summary>
    public static bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing;

    /// <summary>When the installed version last checked for updates, if ever.</summary>
    public static DateTime? LastCheckUtc => StateFile.Load().LastCheckUtc;

    /// <summary>
    /// Call once during startup. The timer itself waits; this only notices that the
    /// previous run updated successfully and announces it, since the app restarts by
    /// itself after an install and a message box would be in the way.
    /// </summary>
    public static void Start()
    {
        // Runs whether or not background checking is enabled.
        AnnounceIfJustUpdated();
        ApplySettings();
    }

    /// <summary>
    /// Starts or stops background checking to match <see cref="AppSettings.CheckForUpdates"/>,
    /// so turning the checkbox on takes effect without restarting.
    /// </summary>
    public static void ApplySettings()
    {
        if (!App.Settings.CheckForUpdates)
        {
            // Dropping the timer means re-enabling builds a fresh one that waits the first delay
            // again.
            _timer?.Stop();
            _timer = null;
            return;
        }
        // Already running: a second timer would attach a second handler and double the checks.
        if (_timer is not null) return;

        // Background priority lets the tick wait behind input and rendering work on the
        // dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = FirstCheckDelay };
        _timer.Tick += async (_, _) =>
        {
            // Switch from the short first delay to an hourly look once it has fired.
            if (_timer is not null) _timer.Interval = TimeSpan.FromHours(1);

            // Reloaded on every tick, so checks made by a manual click or a previous run count
            // too.
            var state = StateFile.Load();
            var now = DateTime.UtcNow;

            // Respect the interval even across restarts: opening and closing the app
            // repeatedly must not produce a request every time.
            var due = state.LastCheckUtc is null || now - state.LastCheckUtc.Value >= CheckEvery;
            // LastAttemptUtc is written at the start of every check, successful or not, so any
            // attempt blocks the next one for six hours.
            var tooSoonAfterFailure = state.LastAttemptUtc is not null
                && now - state.LastAttemptUtc.Value < RetryAfterFailure;
            if (due && !tooSoonAfterFailure)
                await CheckAsync(manual: false);
        };
        _timer.Start();
    }

    public static void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    /// <summary>
    /// Checks for a newer release. <paramref name="manual"/> suppresses the tray
    /// notification, since the user is already looking at the result.
    /// </summary>
    public static async Task CheckAsync(bool manual)
    {
        // The timer and a manual click can both get here; only the first one proceeds.
        if (IsBusy) return;

        SetState(UpdateState.Checking, "Checking for updates...");
        // Written before the request, so a check that hangs or crashes still counts as an attempt.
        StateFile.Update(s => s.LastAttemptUtc = DateTime.UtcNow);

        try
        {
            var manifest = await FetchManifestAsync();
            // Only reached once the manifest has passed validation and the signature check, which
            // throw otherwise.
            StateFile.Update(s => s.LastCheckUtc = DateTime.UtcNow);

            // A version string that does not parse counts as not newer and ends up as "latest
            // version".
            if (IsNewer(manifest.Version))
            {
                Available = manifest;
                SetState(UpdateState.Available, $"Glimp {manifest.Version} is available (you have {App.Version}).");
                Log.Info($"Update {manifest.Version} available");

                // Quiet about a version that was already offered, however often the
                // background check runs; Settings keeps showing it until it is installed.
                if (!manual && _notifiedVersion != manifest.Version)
                {
                    _notifiedVersion = manifest.Version;
                    App.Tray?.Notify(
                        $"Glimp {manifest.Version} is available",
                        "Click here to install it. Glimp restarts by itself.",
                        false,
                        () => _ = InstallAsync());
                }
            }
            else
            {
                // Clears an earlier offer, so InstallAsync then returns without doing anything.
                Available = null;
                SetState(UpdateState.UpToDate, $"Glimp {App.Version} is the latest version.");
            }
        }
        catch (Exception ex)
        {
            // A failed check is routine: no connection, DNS or feed hiccup. Say why and keep going.
            if (IsExpected(ex)) Log.Info($"Update check failed: {Friendly(ex)}");
            else Log.Error("Update check failed", ex);

            SetState(UpdateState.Failed, $"Could not check for updates: {Friendly(ex)}");
        }
    }

    /// <summary>
    /// These are logged without a stack trace. TaskCanceledException is covered because it derives
    /// from OperationCanceledException.
    /// </summary>
    private static bool IsExpected(Exception ex) =>
        ex is UpdateException or HttpRequestException or OperationCanceledException
             or System.Text.Json.JsonException;

    private static async Task<UpdateManifest> FetchManifestAsync()
    {
        var uri = FeedUri();

        // A moderately long timeout: the file is a few hundred bytes, but mobile data
        // and the first request after wake can be slow.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        // A distinct URL each time, so a cache on the way cannot serve a stale copy
        // and hide a new release until it expires.
        var cacheBusted = new UriBuilder(uri) { Query = "t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() }.Uri;

        using var request = new HttpRequestMessage(HttpMethod.Get, cacheBusted);
        // Asks caches on the way to revalidate, on top of the changing query string.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };

        // ResponseHeadersRead keeps HttpClient from buffering the body itself, so the size limit
        // below is what bounds memory. The same token covers both headers and body.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new UpdateException($"the server answered {(int)response.StatusCode} {response.ReasonPhrase}.");

        // A manifest is a few hundred bytes. Reading without a limit would let a
        // hostile or misconfigured mirror make this allocate whatever it sends back.
        var json = await ReadLimitedAsync(response, MaxManifestBytes, timeout.Token);

        // The JSON literal null deserializes to null, which is treated as an empty manifest.
        var manifest = System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(
            json, UpdateManifest.JsonOptions)
            ?? throw new UpdateException("latest.json is empty.");

        if (manifest.Problem() is { } problem)
            throw new UpdateException("latest.json is not valid: " + problem);

        // The signature is part of getting a release, because version, sha256 and url
        // together decide both what is downloaded and what is executed. Refusing an
        // unsigned file is what makes "a compromised feed cannot push code" true.
        if (!manifest.HasValidSignature(UpdateKey.PublicKey))
            throw new UpdateException("latest.json is not signed with the Glimp release key, so it was ignored.");

        return manifest;
    }

    /// <summary>
    /// Downloads the available release and hands it to the installer, which restarts
    /// Glimp when done. Does nothing if there is no update or one is already running.
    /// </summary>
    public static async Task InstallAsync()
    {
        // Taken once, so a check that replaces Available during the download cannot change what
        // gets installed.
        var manifest = Available;
        if (manifest is null || IsBusy) return;

        try
        {
            SetState(UpdateState.Downloading, "Downloading...");

            var folder = Path.Combine(Path.GetTempPath(), "Glimp-update");
            // The download opens the file with CreateNew, which fails if a file is already there.
            // Removing the whole folder clears leftovers from an earlier or aborted attempt.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            Directory.CreateDirectory(folder);
            var installer = Path.Combine(folder, manifest.File);

            // Resolved relative to the feed, so the last path segment is replaced. With a feed of
            // .../glimp/latest.json and a File of "GlimpSetup.exe", this gives
            // .../glimp/GlimpSetup.exe.
            var source = new Uri(FeedUri(), manifest.File);
            // Progress<T> captures the synchronization context at construction, so reports run on
            // the UI thread even though the download runs on the thread pool.
            var progress = new Progress<double>(p =>
            {
                // A report that arrives late must not overwrite "Installing..." or a failure
                // message.
                if (State == UpdateState.Downloading)
                    SetState(UpdateState.Downloading, $"Downloading... {p:P0}");
            });
            // Hashing and file writes stay off the UI thread.
            await Task.Run(() => DownloadAsync(source, installer, manifest, progress));

            // Check every editor first, so a failure always leaves the app running and
            // the reason is shown. /SILENT or /VERYSILENT closes Glimp itself whenever
            // an editor would block the install; with /RELAUNCH=1 that means the
            // editor contents are lost and Glimp may not start again at all.
            if (!((App)Application.Current).TryCloseEditors())
            {
                // Available is still set, so the same install can be started again.
                SetState(UpdateState.Available, "Update postponed: save or close the open editor first, then try again.");
                return;
            }

            SetState(UpdateState.Installing, "Installing...");

            // Keep the autostart choice across the update: /MERGETASKS edits the
            // saved task list instead of replacing it, so without this an update
            // would switch autostart back to the installer's default.
            var autostart = StartupManager.IsEnabled ? "startup" : "!startup";

            // /CLOSEAPPLICATIONS (in the installer script) makes it close Glimp and wait,
            // instead of failing because the old Glimp.exe is running and blocking the
            // files it is about to replace. That is the normal case: updating happens
            // while the app is on screen.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer)
            {
                Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=1 /MERGETASKS=\"" + autostart + "\"",
                UseShellExecute = true,
            });

            Log.Info($"Installing update {manifest.Version}");
            // Glimp has to exit so the installer can replace its files.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Log.Error("Update failed", ex);
            // Available stays set after a failure, so the install can be retried without a new
            // check.
            SetState(UpdateState.Failed, $"The update failed: {Friendly(ex)}");
            App.Tray?.Notify("Update failed", Friendly(ex) + " (details in glimp.log)", error: true);
        }
    }

    private static async Task DownloadAsync(Uri source, string path, UpdateManifest manifest,
        IProgress<double>? progress)
    {
        // The installer is tens of megabytes and this runs while the user waits, so a
        // long timeout, but one that still ends if the connection stalls for good.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        using var response = await Http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new UpdateException($"the download answered {(int)response.StatusCode} {response.ReasonPhrase}.");

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        // Starting below zero makes the first chunk always report.
        double lastReported = -1;

        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        // CreateNew, not Create: refuse to write through a file or a symlink that is
        // already there. Create truncates whatever it finds, which combined with a
        // predictable path is a classic local file clobbering trick.
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);

        // Under the 85,000-byte large object heap threshold, and the same size as the FileStream
        // buffer.
        var buffer = new byte[81920];
        int count;
        while ((count = await input.ReadAsync(buffer, timeout.Token)) > 0)
        {
            total += count;
            // Checked before writing, so the overflowing chunk never reaches the file. What was
            // written so far stays until the next attempt deletes the folder.
            if (total > manifest.Size)
                throw new UpdateException("the download is bigger than expected.");

            hash.AppendData(buffer, 0, count);
            await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token);

            // For a 30 MB installer, reports come about every 300 KB, roughly 100 in total.
            var ratio = (double)total / manifest.Size;
            if (ratio - lastReported >= 0.01) // UI, not every 80 KB chunk
            {
                lastReported = ratio;
                progress?.Report(ratio);
            }
        }
        // Hashing the file afterwards re-reads it from disk, which on the installer is
        // enough time for a misbehaving scanner or sync tool to change it under us.
        // The hash is of the bytes actually received, so the installer that gets
        // verified and run later is exactly this file.

        var actual = Convert.ToHexStringLower(hash.GetHashAndReset());
        // The size comparison catches a body that ended early. The hash comparison ignores case
        // because the manifest may give the hex in upper case.
        if (total != manifest.Size || !string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Closed first: Windows refuses to delete a file that our FileShare.None handle holds.
            await output.DisposeAsync();
            File.Delete(path);
            throw new UpdateException("the downloaded file does not match the signed release, so it was not installed.");
        }
    }

    private static void AnnounceIfJustUpdated()
    {
        var previous = StateFile.Load().LastRunVersion;
        // Same version as last run: nothing to record or announce.
        if (previous == App.Version) return;

        // Recorded before announcing, so the notice appears on one start only.
        StateFile.Update(s => s.LastRunVersion = App.Version);

        // Only announce an upgrade. A fresh install has no previous version recorded,
        // and a downgrade should be a deliberate choice rather than something a tooltip reports.
        if (previous is not null && IsNewer(App.Version, previous))
        {
            Log.Info($"Updated from {previous} to {App.Version}");
            App.Tray?.Notify($"Glimp is updated to {App.Version}", "See what's new in Settings > About.", error: false);
        }
    }

    /// <summary>True when <paramref name="version"/> is greater than the running build.</summary>
    private static bool IsNewer(string version) => IsNewer(version, App.Version);

    /// <summary>Compares dotted versions, ignoring any build we ship with four parts.</summary>
    private static bool IsNewer(string version, string than)
    {
        // If either side does not parse, the result is false, so nothing is offered or announced.
        return System.Version.TryParse(version, out var a)
            && System.Version.TryParse(than, out var b)
            && Normalize(a) > Normalize(b);
    }

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>The feed to use: the user's UpdateFeedUrl, or <see cref="DefaultFeedUrl"/>.</summary>
    private static Uri FeedUri()
    {
        var text = string.IsNullOrWhiteSpace(App.Settings.UpdateFeedUrl)
            ? DefaultFeedUrl
            : App.Settings.UpdateFeedUrl;

        // Only https is accepted. The UpdateException ends up as the status text in both
        // CheckAsync and InstallAsync.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : throw new UpdateException($"UpdateFeedUrl \"{text}\" must be an https:// address.");
    }

    /// <summary>
    /// Reads the body, but only up to <paramref name="limit"/> bytes. A manifest is a
    /// few hundred bytes; without this limit a hostile or misconfigured feed could make
    /// Glimp allocate whatever the server decides to send.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage response, int limit, CancellationToken token)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var memory = new MemoryStream();

        var buffer = new byte[16 * 1024];
        int count;
        while ((count = await stream.ReadAsync(buffer, token)) > 0)
        {
            // Checked before writing, so memory never holds more than the limit. With 262,144
            // bytes, a body one byte larger is refused.
            if (memory.Length + count > limit)
                throw new UpdateException("latest.json is too big.");
            memory.Write(buffer, 0, count);
        }
        return memory.ToArray();
    }

    /// <summary>
    /// UpdateException comes first because its message is already written for the user. Both
    /// timeouts here surface as cancellation, so they read as "took too long".
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        UpdateException e => e.Message,
        TaskCanceledException or OperationCanceledException => "the server took too long to answer.",
        HttpRequestException => "no connection to the update server.",
        System.Text.Json.JsonException => "latest.json could not be read.",
        _ => ex.Message,
    };

    private static void SetState(UpdateState state, string text)
    {
        State = state;
        StatusText = text;
        Changed?.Invoke(); // subscribers know the dispatcher
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient
        {
            // Download speed is the user's connection, so no overall deadline here;
            // each call above decides how long it is willing to wait.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // App.Version is read once, when the shared client is first created.
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Glimp/{App.Version}");
        return client;
    }

    /// <summary>
    /// Every Update is load, change, save. A file that cannot be read loads as all nulls, which
    /// makes a check due at once and suppresses the upgrade notice.
    /// </summary>
    private sealed class StateFile
    {
        public DateTime? LastCheckUtc { get; set; }
        public DateTime? LastAttemptUtc { get; set; }
        public string? LastRunVersion { get; set; }

        private static string FilePath => Path.Combine(AppSettings.Dir, "update.json");

        public static StateFile Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return System.Text.Json.JsonSerializer.Deserialize<StateFile>(File.ReadAllText(FilePath)) ?? new StateFile();
            }
            catch (Exception ex)
            {
                Log.Error("Could not read update.json", ex);
            }
            // Missing or unreadable: no check recorded, and no previous version known.
            return new StateFile();
        }

        public static void Update(Action<StateFile> change)
        {
            var s = Load();
            change(s);
            try
            {
                Directory.CreateDirectory(AppSettings.Dir);
                // A failed write is only logged, so the next Load still sees the old values.
                File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(s));
            }
            catch (Exception ex)
            {
                Log.Error("Could not save update.json", ex);
            }
        }
    }
}

/// <summary>Where the in-app updater is on its update-check lifecycle.</summary>
public enum UpdateState
{
    /// <summary>
    /// Idle is the default zero value, before any check has started.
    /// </summary>
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Installing,
    Failed,
}

/// <summary>
/// Hardcoded public key used to verify signed update manifests, as a
/// Base64-DER X.509 SubjectPublicKeyInfo.
/// </summary>
internal static class UpdateKey
{
    /// <summary>
    /// This must match the key that signs update manifests. Changing it requires the matching
    /// private key.
    /// </summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECB6bt8VuAu0KUzxZxE03zVs1CJYu5AuU4MH05DB5LTYYFjg6adeGRZ8GNT3SuYsrGBKhlcW34f6WDFj6IVIB+A==";
}
