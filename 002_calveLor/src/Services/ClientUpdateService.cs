/*
 * Checks a JSON feed for a newer client version and applies it, either by opening a download link
 * through the shell or by downloading a zip package, checking its size and SHA-256 hash, and
 * starting an updater process that reports readiness by creating a signal file.
 * CheckForUpdateAsync builds the ClientUpdateInfo that StartUpdateAsync or
 * StartAutomaticUpdateAsync then consume. The automatic path lets one run proceed at a time and,
 * once the updater is ready, keeps the resulting handoff under a lock so
 * ConfirmAutomaticUpdateHandoff and RevokeAutomaticUpdateHandoffAsync can act on it later. While a
 * handoff is held, new automatic runs are refused until it is revoked. CheckForUpdateAsync,
 * StartUpdateAsync, OpenDownload and StartAutomaticUpdateAsync all return early or throw when the
 * internal-preview check is true.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using calveLor.Shared;

namespace calveLor.Services;

internal sealed class ClientUpdateService
{
    /// <summary>
    /// Shared client with a five-minute timeout; the default constructor injects it, and
    /// DownloadFileAsync uses it directly whatever client was injected.
    /// </summary>
    private static readonly HttpClient DefaultHttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(5)
    };

    private readonly HttpClient httpClient;
    private readonly Func<bool> isInternalPreview;
    private readonly string applicationDirectory;
    private readonly string updateCacheRoot;
    /// <summary>
    /// Count of one, taken with a zero timeout, so a second concurrent automatic update fails at
    /// once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim automaticUpdateGate = new(1, 1);
    /// <summary>
    /// Launches the updater and waits until it is ready; the arguments are updater path, package
    /// path, application directory, display version and token, in that order.
    /// </summary>
    private readonly Func<string, string, string, string, CancellationToken, Task<PreparedClientUpdateHandoff>> startUpdaterAndWait;
    /// <summary>
    /// Guards preparedHandoff and automaticHandoffPrepared, which are set together and cleared
    /// together only while the stored handoff is still the same instance.
    /// </summary>
    private readonly object handoffGate = new();
    private PreparedClientUpdateHandoff? preparedHandoff;
    private bool automaticHandoffPrepared;

    /// <summary>
    /// Uses the shared client, the environment's preview flag, the application base directory, a
    /// cache folder under the user temp path and the real process launcher.
    /// </summary>
    public ClientUpdateService()
        : this(
            DefaultHttpClient,
            static () => ClientEnvironment.IsInternalPreview,
            AppContext.BaseDirectory,
            Path.Combine(Path.GetTempPath(), "CalveLor", "Updates"),
            StartUpdaterAndWaitAsync)
    {
    }

    /// <summary>
    /// Null checks cover the client and the two delegates only; the directory strings are stored as
    /// given.
    /// </summary>
    internal ClientUpdateService(
        HttpClient httpClient,
        Func<bool> isInternalPreview,
        string applicationDirectory,
        string updateCacheRoot,
        Func<string, string, string, string, CancellationToken, Task<PreparedClientUpdateHandoff>> startUpdaterAndWait)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.isInternalPreview = isInternalPreview ?? throw new ArgumentNullException(nameof(isInternalPreview));
        this.applicationDirectory = applicationDirectory;
        this.updateCacheRoot = updateCacheRoot;
        this.startUpdaterAndWait = startUpdaterAndWait
            ?? throw new ArgumentNullException(nameof(startUpdaterAndWait));
    }

    /// <summary>
    /// Returns null in preview builds, when the feed has no usable version, or when the feed
    /// version is not newer; a non-success HTTP status throws instead.
    /// </summary>
    public async Task<ClientUpdateInfo?> CheckForUpdateAsync(
        string currentVersion,
        CancellationToken cancellationToken = default)
    {
        if (isInternalPreview())
        {
            return null;
        }

        using var response = await httpClient.GetAsync("https://updates.example/RalteVel-Windows-latest.json", cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var payload = await JsonSerializer.DeserializeAsync<FeedPayload>(stream, cancellationToken: cancellationToken);
        if (payload == null || string.IsNullOrWhiteSpace(payload.version))
        {
            return null;
        }

        var latestVersion = payload.version.Trim();
        // For example, feed "1.2.10" against current "1.2.9" compares 10 with 9 and yields a
        // positive result, so an update is returned; equal versions give 0 and return null.
        if (CompareVersions(latestVersion, currentVersion) <= 0)
        {
            return null;
        }

        // Missing fields take defaults: the display version falls back to the version, the update
        // type to "full_setup", required to false, the size to 0 and strings to empty.
        return new ClientUpdateInfo
        {
            Version = latestVersion,
            DisplayVersion = string.IsNullOrWhiteSpace(payload.display_version) ? latestVersion : payload.display_version.Trim(),
            UpdateType = string.IsNullOrWhiteSpace(payload.update_type) ? "full_setup" : payload.update_type.Trim(),
            IsRequired = payload.required ?? false,
            SetupUrl = payload.setup_url?.Trim() ?? string.Empty,
            PackageUrl = payload.package_url?.Trim() ?? string.Empty,
            PackageSha256 = payload.package_sha256?.Trim() ?? string.Empty,
            PackageSize = payload.package_size ?? 0,
            FallbackSetupUrl = payload.fallback_setup_url?.Trim() ?? string.Empty,
            Notes = payload.notes?.Trim() ?? string.Empty,
            PublishedAt = payload.published_at?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// Only a "light" update that has a package URL tries the in-process updater; every other case
    /// opens the download link and reports BrowserDownload.
    /// </summary>
    public async Task<ClientUpdateLaunchMode> StartUpdateAsync(
        ClientUpdateInfo updateInfo,
        IProgress<ClientUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (isInternalPreview())
        {
            return ClientUpdateLaunchMode.None;
        }

        if (string.Equals(updateInfo.UpdateType, "light", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(updateInfo.PackageUrl))
        {
            try
            {
                await StartLightUpdateAsync(updateInfo, progress, cancellationToken);
                return ClientUpdateLaunchMode.LightUpdater;
            }
            catch
            {
                // Any failure of the light path falls back to the browser when either setup link
                // is present; otherwise the original exception is rethrown.
                if (!string.IsNullOrWhiteSpace(updateInfo.FallbackSetupUrl) || !string.IsNullOrWhiteSpace(updateInfo.SetupUrl))
                {
                    OpenDownload(updateInfo);
                    return ClientUpdateLaunchMode.BrowserDownload;
                }

                throw;
            }
        }

        OpenDownload(updateInfo);
        return ClientUpdateLaunchMode.BrowserDownload;
    }

    public void OpenDownload(ClientUpdateInfo updateInfo)
    {
        if (isInternalPreview())
        {
            return;
        }

        // Which link is opened is decided by the update info's DownloadUrl, and nothing starts
        // when HasDownload is false.
        if (!updateInfo.HasDownload)
        {
            return;
        }

        // Shell execution hands the URL to the system's default handler instead of running it as a
        // program.
        Process.Start(new ProcessStartInfo
        {
            FileName = updateInfo.DownloadUrl,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Validates the info, reuses or downloads the package into a folder keyed by version and hash,
    /// checks the zip layout, copies or extracts the updater and waits for it to signal ready, then
    /// stores the handoff. Any failure after the updater starts revokes that handoff before the
    /// exception is rethrown.
    /// </summary>
    public async Task StartAutomaticUpdateAsync(
        ClientUpdateInfo updateInfo,
        IProgress<ClientUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (isInternalPreview()) throw new InvalidOperationException("内部测试版暂不提供在线更新。");
        ArgumentNullException.ThrowIfNull(updateInfo);
        // Validation and all later steps use the value Snapshot returns instead of the caller's
        // instance.
        updateInfo = updateInfo.Snapshot();
        ValidateAutomaticUpdate(updateInfo);

        // The whole preparation ends on caller cancellation or after five minutes, whichever comes
        // first.
        using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        operationCancellation.CancelAfter(TimeSpan.FromMinutes(5));
        var operationToken = operationCancellation.Token;
        if (!await automaticUpdateGate.WaitAsync(0, operationToken))
        {
            throw new InvalidOperationException("更新正在进行，请稍候。");
        }

        PreparedClientUpdateHandoff? candidateHandoff = null;
        try
        {
            lock (handoffGate)
            {
                // Refuses a second run while an earlier handoff is still held, because the gate
                // alone is released once each run ends.
                if (automaticHandoffPrepared) throw new InvalidOperationException("更新已就绪，正在重启。");
            }
            operationToken.ThrowIfCancellationRequested();
            // The length-12 slice is valid because validation required 64 hex characters; for
            // example version "1.4 beta" with a hash starting "ABCDEF012345" gives the folder
            // "1.4_beta-abcdef012345".
            var updateRoot = Path.Combine(
                updateCacheRoot,
                $"{SanitizeVersion(updateInfo.Version)}-{updateInfo.PackageSha256[..12].ToLowerInvariant()}");
            Directory.CreateDirectory(updateRoot);
            var packagePath = Path.Combine(updateRoot, "app-update.zip");
            // A cached package whose size and hash already match is reused without downloading.
            if (!await IsVerifiedPackageAsync(packagePath, updateInfo, operationToken))
            {
                await DownloadVerifiedPackageAsync(updateInfo, packagePath, progress, operationToken);
            }

            ReportProgress(progress, "正在校验更新包…", true, 1);
            // Checked again after any download so the file handed to the updater always matches
            // the expected size and hash.
            if (!await IsVerifiedPackageAsync(packagePath, updateInfo, operationToken))
            {
                throw new InvalidDataException("更新包校验失败，请重试。");
            }

            ReportProgress(progress, "正在准备更新器…", true, 1);
            // Zip reading and file copying are synchronous, so they run on the thread pool under
            // the same token.
            var updaterPath = await Task.Run(() =>
            {
                ValidateAutomaticPackageLayout(packagePath, operationToken);
                return PrepareUpdaterExecutable(packagePath, updateRoot, applicationDirectory);
            }, operationToken);
            operationToken.ThrowIfCancellationRequested();
            candidateHandoff = await startUpdaterAndWait(
                updaterPath,
                packagePath,
                applicationDirectory,
                string.IsNullOrWhiteSpace(updateInfo.DisplayVersion) ? updateInfo.Version : updateInfo.DisplayVersion,
                operationToken);
            // Only a handoff that reached the ready state is stored, and the flag then blocks
            // further automatic runs.
            lock (handoffGate) { preparedHandoff = candidateHandoff; automaticHandoffPrepared = true; }
            // The caller's own token is passed here rather than the linked one, which is disposed
            // when this method returns and carries the five-minute cap.
            candidateHandoff.WatchCancellation(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (Exception exception)
        {
            // Revokes including confirmed state, and clears the fields only if they still refer to
            // this handoff, so a newer handoff stored meanwhile is left alone.
            if (candidateHandoff != null)
            {
                await candidateHandoff.RevokeAsync(includeConfirmed: true);
                lock (handoffGate)
                {
                    if (ReferenceEquals(preparedHandoff, candidateHandoff))
                    {
                        preparedHandoff = null;
                        automaticHandoffPrepared = false;
                    }
                }
            }

            // Rethrows the caught exception with its original stack trace even though the catch
            // block awaited.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }
        finally
        {
            // Released on every path, so a failed or cancelled run lets the next one start.
            automaticUpdateGate.Release();
        }
    }

    /// <summary>
    /// Throws when no handoff is stored; Confirm runs while the lock is held.
    /// </summary>
    internal void ConfirmAutomaticUpdateHandoff()
    {
        lock (handoffGate)
        {
            (preparedHandoff ?? throw new InvalidOperationException("更新器尚未就绪。")).Confirm();
        }
    }

    /// <summary>
    /// Reads the handoff under the lock but awaits RevokeAsync outside it, since an await is not
    /// allowed inside a lock. The fields are cleared only when RevokeAsync returns true and the
    /// same handoff is still stored.
    /// </summary>
    internal async Task RevokeAutomaticUpdateHandoffAsync(bool includeConfirmed = false)
    {
        PreparedClientUpdateHandoff? prepared;
        lock (handoffGate) prepared = preparedHandoff;
        if (prepared == null) return;
        if (!await prepared.RevokeAsync(includeConfirmed)) return;

        lock (handoffGate)
        {
            if (ReferenceEquals(preparedHandoff, prepared))
            {
                preparedHandoff = null;
                automaticHandoffPrepared = false;
            }
        }
    }

    /// <summary>
    /// Requires the "light" type, a non-blank version, a positive size, exactly 64 hex characters
    /// of hash and a package URL that passes the HTTPS check.
    /// </summary>
    internal static void ValidateAutomaticUpdate(ClientUpdateInfo updateInfo)
    {
        ArgumentNullException.ThrowIfNull(updateInfo);
        if (!string.Equals(updateInfo.UpdateType, "light", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("此版本暂不支持自动更新。");
        }
        if (string.IsNullOrWhiteSpace(updateInfo.Version) ||
            updateInfo.PackageSize <= 0 ||
            !Regex.IsMatch(updateInfo.PackageSha256 ?? string.Empty, @"\A[0-9a-fA-F]{64}\z") ||
            !IsHttpsPackageUri(updateInfo.PackageUrl))
        {
            throw new InvalidDataException("更新信息不完整，请稍后重试。");
        }
    }

    private static bool IsHttpsPackageUri(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
            value == value.Trim() &&
            Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            uri.IsWellFormedOriginalString() &&
            uri.Scheme == Uri.UriSchemeHttps &&
            !string.IsNullOrWhiteSpace(uri.Host) &&
            string.IsNullOrEmpty(uri.UserInfo) &&
            string.IsNullOrEmpty(uri.Fragment);
    }

    /// <summary>
    /// Walks every zip entry and throws on names that are unusable as Windows paths, on duplicates,
    /// on file and directory clashes, and when the root launcher or assembly is missing or empty.
    /// </summary>
    internal static void ValidateAutomaticPackageLayout(
        string packagePath,
        CancellationToken cancellationToken = default)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hasApplicationLauncher = false;
        var hasApplicationAssembly = false;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Backslash separators are treated as forward slashes, so "a\\b" and "a/b" count as
            // the same path.
            var fullName = entry.FullName.Replace('\\', '/');
            var isDirectory = fullName.EndsWith("/", StringComparison.Ordinal);
            var normalized = isDirectory ? fullName[..^1] : fullName;
            var segments = normalized.Split('/');
            // Rejects empty names, empty segments such as "a//b", "." or "..", trailing spaces or
            // dots, control and reserved characters, and Windows device names tested on the part
            // before the first dot, so "con.txt" fails. It also rejects case-insensitive
            // duplicates and entries flagged by either external-attribute test.
            if (string.IsNullOrEmpty(normalized) ||
                segments.Any(segment => string.IsNullOrEmpty(segment) || segment is "." or ".." ||
                    segment.EndsWith(' ') || segment.EndsWith('.') || segment.Any(character =>
                        character < ' ' || "<>:\"|?*".Contains(character)) ||
                    Regex.IsMatch(segment.Split('.')[0], @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z", RegexOptions.IgnoreCase)) ||
                !entries.Add(normalized) ||
                ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 ||
                (entry.ExternalAttributes & 0x400) != 0)
            {
                throw new InvalidDataException("更新包目录无效，请重试。");
            }
            // Every parent path is recorded as a directory; for "lib/x/y.dll" the parents are
            // "lib" and "lib/x", and an earlier file with either name is a conflict.
            for (var index = 1; index < segments.Length; index++)
            {
                var ancestor = string.Join("/", segments.Take(index));
                if (files.Contains(ancestor)) throw new InvalidDataException("更新包目录冲突，请重试。");
                directories.Add(ancestor);
            }
            // The layout check works in one pass, so a file listed after a same-named directory
            // fails here, and the reverse order fails in the ancestor loop.
            if (isDirectory)
            {
                if (entry.Length != 0 || files.Contains(normalized)) throw new InvalidDataException("更新包目录冲突，请重试。");
                directories.Add(normalized);
            }
            else
            {
                if (directories.Contains(normalized)) throw new InvalidDataException("更新包目录冲突，请重试。");
                files.Add(normalized);
                // Only entries at the package root count, and a zero-length file leaves the flag
                // false.
                if (string.Equals(normalized, "calveLor.exe", StringComparison.OrdinalIgnoreCase)) hasApplicationLauncher = entry.Length > 0;
                if (string.Equals(normalized, "calveLor.dll", StringComparison.OrdinalIgnoreCase)) hasApplicationAssembly = entry.Length > 0;
            }
        }
        if (!hasApplicationLauncher || !hasApplicationAssembly)
        {
            throw new InvalidDataException("更新包缺少应用入口，请重试。");
        }
    }

    private static async Task<bool> IsVerifiedPackageAsync(
        string path,
        ClientUpdateInfo updateInfo,
        CancellationToken cancellationToken)
    {
        // The size is compared first so a file of the wrong length is never hashed.
        var hasExpectedSize = File.Exists(path) && new FileInfo(path).Length == updateInfo.PackageSize;
        return hasExpectedSize && await MatchesHashAsync(path, updateInfo.PackageSha256, cancellationToken);
    }

    /// <summary>
    /// Writes to a uniquely named partial file and moves it over the cached package only after size
    /// and hash are verified.
    /// </summary>
    private async Task DownloadVerifiedPackageAsync(
        ClientUpdateInfo updateInfo,
        string packagePath,
        IProgress<ClientUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        var partialPath = $"{packagePath}.part-{Guid.NewGuid():N}";
        try
        {
            ReportProgress(progress, "正在下载更新包…", false, 0);
            using var response = await httpClient.GetAsync(
                updateInfo.PackageUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();
            // The final request URI, which reflects any redirects, must still pass the same HTTPS
            // check as the advertised URL.
            if (!IsHttpsPackageUri(response.RequestMessage?.RequestUri?.AbsoluteUri ?? updateInfo.PackageUrl))
            {
                throw new InvalidDataException("更新包下载地址无效。");
            }

            // A Content-Length header that is present must equal the expected size; when it is
            // absent, the byte count in the loop enforces the limit.
            if (response.Content.Headers.ContentLength is { } expectedLength &&
                expectedLength != updateInfo.PackageSize)
            {
                throw new InvalidDataException("更新包大小不匹配，请重试。");
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // CreateNew makes the open fail if the partial file name already exists.
            await using (var destination = new FileStream(
                partialPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                81920,
                FileOptions.Asynchronous))
            {
                var buffer = new byte[81920];
                long downloadedBytes = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }

                    downloadedBytes += read;
                    // Stops as soon as more bytes arrive than expected, before writing them.
                    if (downloadedBytes > updateInfo.PackageSize)
                    {
                        throw new InvalidDataException("更新包大小不匹配，请重试。");
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // The ratio is the byte fraction; for example 40,960 of 81,920 bytes reports
                    // 0.5.
                    ReportProgress(
                        progress,
                        "正在下载更新包…",
                        false,
                        downloadedBytes / (double)updateInfo.PackageSize);
                }
            }

            ReportProgress(progress, "正在校验更新包…", true, 1);
            if (!await IsVerifiedPackageAsync(partialPath, updateInfo, cancellationToken))
            {
                throw new InvalidDataException("更新包校验失败，请重试。");
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The cancellation check before the move keeps a cancelled run from replacing the
            // cached package.
            File.Move(partialPath, packagePath, overwrite: true);
        }
        finally
        {
            // After a successful move the partial file no longer exists; otherwise it is deleted,
            // and delete failures are ignored so they cannot hide the original exception.
            try
            {
                if (File.Exists(partialPath)) File.Delete(partialPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Creates a unique ready-signal path next to the updater and passes the updater this process's
    /// ID and launcher path, then waits for the signal.
    /// </summary>
    private static async Task<PreparedClientUpdateHandoff> StartUpdaterAndWaitAsync(
        string updaterPath,
        string packagePath,
        string applicationDirectory,
        string displayVersion,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var controlDir = Path.GetDirectoryName(updaterPath)!;
        var readyFile = Path.Combine(controlDir, $"updater-ready-{Guid.NewGuid():N}.signal");
        var processStartInfo = UpdateProcessStartInfo.CreateUpdater(
            updaterPath,
            packagePath,
            applicationDirectory,
            Environment.ProcessId,
            Path.Combine(applicationDirectory, "calveLor.exe"),
            displayVersion,
            readyFile);
        var process = Process.Start(processStartInfo)
            ?? throw new InvalidOperationException("更新器未能启动，请重试。");
        // Kills the whole updater process tree if it is still running and waits up to five seconds
        // for it to exit.
        async Task CancelUpdaterStartupAsync()
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        // The handoff holds the kill routine for revocation and the process disposal as its
        // cleanup.
        var prepared = new PreparedClientUpdateHandoff(CancelUpdaterStartupAsync, process.Dispose);

        try
        {
            await WaitForUpdaterReadyAsync(process, readyFile, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            return prepared;
        }
        catch
        {
            // A failed or cancelled wait revokes the handoff, killing the updater, before
            // rethrowing.
            await prepared.RevokeAsync(includeConfirmed: true);
            throw;
        }
    }

    /// <summary>
    /// Light path used by StartUpdateAsync; its cache folder is keyed by version only, and any
    /// exception sends the caller to the browser fallback.
    /// </summary>
    private static async Task StartLightUpdateAsync(
        ClientUpdateInfo updateInfo,
        IProgress<ClientUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        ReportProgress(progress, "正在准备轻量更新...", true, 0);

        if (string.IsNullOrWhiteSpace(updateInfo.PackageSha256))
        {
            throw new InvalidOperationException("The update package has no checksum to verify against.");
        }

        var updateRoot = Path.Combine(
            Path.GetTempPath(),
            "CalveLor",
            "Updates",
            SanitizeVersion(updateInfo.Version));
        Directory.CreateDirectory(updateRoot);

        var packagePath = Path.Combine(updateRoot, "app-update.zip");
        // Short-circuits: a missing file skips the size and hash checks, and a PackageSize of 0
        // skips the size comparison so only the hash decides.
        var needsDownload = !File.Exists(packagePath) ||
            (updateInfo.PackageSize > 0 && new FileInfo(packagePath).Length != updateInfo.PackageSize) ||
            !await MatchesHashAsync(packagePath, updateInfo.PackageSha256, cancellationToken);

        if (needsDownload)
        {
            await DownloadFileAsync(updateInfo.PackageUrl, packagePath, progress, cancellationToken);
        }

        ReportProgress(progress, "正在校验更新包完整性...", true, 0.9);
        if (!await MatchesHashAsync(packagePath, updateInfo.PackageSha256, cancellationToken))
        {
            throw new InvalidOperationException("The downloaded update package failed integrity verification.");
        }

        ReportProgress(progress, "正在准备启动更新器...", true, 0.97);
        var updaterPath = PrepareUpdaterExecutable(packagePath, updateRoot);
        var appDirectory = AppContext.BaseDirectory;
        var exePath = Path.Combine(appDirectory, "calveLor.exe");
        var readyFile = Path.Combine(updateRoot, $"updater-ready-{Guid.NewGuid():N}.signal");
        var processStartInfo = UpdateProcessStartInfo.CreateUpdater(
            updaterPath,
            packagePath,
            appDirectory,
            Environment.ProcessId,
            exePath,
            updateInfo.DisplayVersion,
            readyFile);
        // Disposing the Process object releases only the handle; a ready updater keeps running
        // after this method returns.
        using var updaterProcess = Process.Start(processStartInfo)
            ?? throw new InvalidOperationException("The RalteVel updater process did not start.");

        try
        {
            await WaitForUpdaterReadyAsync(updaterProcess, readyFile, cancellationToken);
        }
        catch
        {
            // An updater that is not ready is stopped, so it cannot apply the update while the
            // caller falls back to the browser download.
            updaterProcess.Kill(entireProcessTree: true);
            throw;
        }
        ReportProgress(progress, "更新器已启动，正在应用更新...", false, 1);
    }

    /// <summary>
    /// Polls every 100 ms for up to ten seconds, returning when the signal file appears and
    /// throwing if the updater exits first or the deadline passes. The signal file is deleted
    /// afterwards on every path, ignoring errors.
    /// </summary>
    private static async Task WaitForUpdaterReadyAsync(
        Process updaterProcess,
        string readyFile,
        CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (File.Exists(readyFile))
                {
                    return;
                }

                updaterProcess.Refresh();
                if (updaterProcess.HasExited)
                {
                    throw new InvalidOperationException(
                        $"The RalteVel updater exited before it was ready (exit code {updaterProcess.ExitCode}).");
                }

                await Task.Delay(100, cancellationToken);
            }

            throw new TimeoutException("The RalteVel updater did not become ready within 10 seconds.");
        }
        finally
        {
            try
            {
                File.Delete(readyFile);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// With a known length the reported ratio is scaled into the 0 to 0.88 range; for example 44 MB
    /// of 88 MB reports 0.44. Without a length it reports an indeterminate 0.35.
    /// </summary>
    private static async Task DownloadFileAsync(
        string url,
        string destinationPath,
        IProgress<ClientUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

        using var response = await DefaultHttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // File.Create truncates any existing file, so a partial earlier download is replaced.
        await using var destination = File.Create(destinationPath);

        var totalBytes = response.Content.Headers.ContentLength ?? 0;
        var buffer = new byte[81920];
        long downloadedBytes = 0;

        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read <= 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            downloadedBytes += read;

            if (totalBytes > 0)
            {
                var ratio = Math.Clamp(downloadedBytes / (double)totalBytes, 0, 1);
                var downloadedMb = downloadedBytes / 1024d / 1024d;
                var totalMb = totalBytes / 1024d / 1024d;
                ReportProgress(progress, $"正在下载轻量更新包... {downloadedMb:F1}/{totalMb:F1} MB", false, ratio * 0.88);
            }
            else
            {
                var downloadedMb = downloadedBytes / 1024d / 1024d;
                ReportProgress(progress, $"正在下载轻量更新包... 已下载 {downloadedMb:F1} MB", true, 0.35);
            }
        }
    }

    /// <summary>
    /// Does nothing without a progress sink, and clamps the ratio into 0 to 1.
    /// </summary>
    private static void ReportProgress(
        IProgress<ClientUpdateProgress>? progress,
        string message,
        bool isIndeterminate,
        double ratio)
    {
        progress?.Report(new ClientUpdateProgress
        {
            Message = message,
            IsIndeterminate = isIndeterminate,
            ProgressRatio = Math.Clamp(ratio, 0, 1)
        });
    }

    /// <summary>
    /// Returns false for a blank expected hash or a missing file; otherwise compares the lowercase
    /// hex SHA-256 with the trimmed expected value, ignoring case.
    /// </summary>
    private static async Task<bool> MatchesHashAsync(
        string filePath,
        string? expectedHash,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            return false;
        }

        if (!File.Exists(filePath))
        {
            return false;
        }

        await using var stream = File.OpenRead(filePath);
        using var sha256 = SHA256.Create();
        var hashBytes = await sha256.ComputeHashAsync(stream, cancellationToken);
        var actualHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
        return string.Equals(actualHash, expectedHash.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the updater shipped beside the application, copying it into the update folder;
    /// otherwise extracts the first entry with that file name from any folder in the package.
    /// </summary>
    private static string PrepareUpdaterExecutable(string packagePath, string updateRoot, string? appDirectory = null)
    {
        var bundledUpdaterPath = Path.Combine(appDirectory ?? AppContext.BaseDirectory, "RalteVelUpdater.exe");
        var cachedUpdaterPath = Path.Combine(updateRoot, "RalteVelUpdater.exe");

        if (File.Exists(bundledUpdaterPath))
        {
            File.Copy(bundledUpdaterPath, cachedUpdaterPath, overwrite: true);
            return cachedUpdaterPath;
        }

        using var archive = ZipFile.OpenRead(packagePath);
        var updaterEntry = archive.Entries.FirstOrDefault(entry =>
            string.Equals(entry.Name, "RalteVelUpdater.exe", StringComparison.OrdinalIgnoreCase));
        if (updaterEntry == null)
        {
            throw new FileNotFoundException("RalteVelUpdater.exe was not found in the update package.");
        }

        updaterEntry.ExtractToFile(cachedUpdaterPath, overwrite: true);
        return cachedUpdaterPath;
    }

    private static string SanitizeVersion(string version)
    {
        // Replaces each character outside letters, digits, '.', '_' and '-'; for example
        // "2.0.0+build/7" becomes "2.0.0_build_7".
        return Regex.Replace(version, @"[^a-zA-Z0-9._-]", "_");
    }

    /// <summary>
    /// ParseVersion always yields three parts, so the loop compares major, minor and patch in that
    /// order and the zero padding never applies.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        var leftParts = ParseVersion(left);
        var rightParts = ParseVersion(right);
        var count = Math.Max(leftParts.Length, rightParts.Length);

        for (var i = 0; i < count; i++)
        {
            var leftPart = i < leftParts.Length ? leftParts[i] : 0;
            var rightPart = i < rightParts.Length ? rightParts[i] : 0;
            if (leftPart != rightPart)
            {
                return leftPart.CompareTo(rightPart);
            }
        }

        return 0;
    }

    private static int[] ParseVersion(string value)
    {
        // Takes the first x.y.z anywhere in the string, so "v1.2.3-beta" gives [1, 2, 3] and any
        // suffix is ignored; a string without that pattern counts as 0.0.0.
        var match = Regex.Match(value, @"v?(\d+)\.(\d+)\.(\d+)", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return [0, 0, 0];
        }

        return
        [
            int.Parse(match.Groups[1].Value),
            int.Parse(match.Groups[2].Value),
            int.Parse(match.Groups[3].Value)
        ];
    }

    /// <summary>
    /// Property names match the feed's snake_case keys exactly because deserialization runs with
    /// default, case-sensitive options and no naming policy.
    /// </summary>
    private sealed class FeedPayload
    {
        public string? version { get; set; }
        public string? display_version { get; set; }
        public string? update_type { get; set; }
        public bool? required { get; set; }
        public string? setup_url { get; set; }
        public string? package_url { get; set; }
        public string? package_sha256 { get; set; }
        public long? package_size { get; set; }
        public string? fallback_setup_url { get; set; }
        public string? notes { get; set; }
        public string? published_at { get; set; }
    }
}
