/*
 * Applies a zip update package to an installed client folder as a separate updater process, then
 * starts the updated client and waits for it to report that it is ready. Main turns the paired
 * arguments into UpdateOptions, checks the inputs and writes an optional ready file for the
 * caller. It then calls ExecuteUpdate, which waits for the old client to exit, extracts the
 * package into a per-run staging folder, backs up each file it will overwrite and copies in the
 * new files. If the updated client fails to start or exits early, the copies are rolled back, the
 * old client is relaunched, and the error is logged and, unless suppressed, shown in a message
 * box.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using calveLor.Shared;

internal sealed class Program
{
    /// <summary>
    /// Win32 MessageBox type flags for a single OK button and the error icon, OR-ed together in
    /// ShowError.
    /// </summary>
    private const uint MbOk = 0x00000000;
    private const uint MbIconError = 0x00000010;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// Returns 0 when the package was applied and the updated client reported ready, and 1 on any
    /// failure; a self-test run returns its own code before any update argument is read.
    /// </summary>
    private static int Main(string[] args)
    {
        if (TryRunSelfTest(args, out var selfTestExitCode))
        {
            return selfTestExitCode;
        }

        UpdateOptions? options = null;
        // This is set just before ExecuteUpdate, so only failures after the ready signal trigger a
        // recovery launch; a bad argument or failed validation leaves the running client alone.
        var launchAttempted = false;
        try
        {
            options = UpdateOptions.Parse(args);
            WriteLog($"Updater started for target {options.TargetDirectory}.");
            // Validation runs before SignalReady, so the caller is not told the updater is ready
            // when the package, target folder or executable is missing or the target is not
            // writable.
            ValidateUpdateInputs(options);
            SignalReady(options.ReadyFile);
            launchAttempted = true;
            ExecuteUpdate(options);
            WriteLog("Update completed and the client relaunch was requested.");
            return 0;
        }
        catch (Exception ex)
        {
            WriteLog(ex.ToString());
            if (launchAttempted && options is not null)
            {
                TryRelaunchExistingClient(options);
            }

            // Setting RALTEVEL_UPDATER_NO_UI to exactly "1" suppresses the message box, so the
            // failure is reported only through the log and the exit code.
            if (!string.Equals(
                Environment.GetEnvironmentVariable("RALTEVEL_UPDATER_NO_UI"),
                "1",
                StringComparison.Ordinal))
            {
                ShowError(ex.Message);
            }

            return 1;
        }
    }

    /// <summary>
    /// Handles the form "--self-test &lt;marker path&gt;" by writing a marker file and logging
    /// success. It returns true whenever the first argument is --self-test, even if the test fails,
    /// so Main exits with exitCode (1 on failure) instead of parsing update options.
    /// </summary>
    private static bool TryRunSelfTest(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || !string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            if (args.Length != 2 || string.IsNullOrWhiteSpace(args[1]))
            {
                throw new ArgumentException("Self-test requires a marker file path.");
            }

            var markerPath = Path.GetFullPath(args[1]);
            // The marker's parent folder is created first, so a path into a folder that does not
            // exist yet still works.
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
            File.WriteAllText(markerPath, "RalteVelUpdater self-test passed.");
            WriteLog("Self-test completed.");
        }
        catch (Exception ex)
        {
            WriteLog(ex.ToString());
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// An empty path, which Parse produces when --ready-file is absent or blank, skips the signal;
    /// otherwise the file holds the current UTC time in round-trip format.
    /// </summary>
    private static void SignalReady(string readyFile)
    {
        if (string.IsNullOrWhiteSpace(readyFile))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(readyFile)!);
        File.WriteAllText(readyFile, DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// The order of steps matters: the old client must exit before files are replaced, each
    /// existing target is backed up before it is overwritten, and new targets are recorded so
    /// rollback can delete them. Any exception stops the launched client, rolls back and rethrows.
    /// The staging folder is deleted afterwards unless rollback was incomplete, in which case the
    /// backups in it are kept for recovery.
    /// </summary>
    private static void ExecuteUpdate(UpdateOptions options)
    {
        if (options.ProcessId > 0)
        {
            WaitForProcessExit(options.ProcessId);
        }

        // A local yyyyMMddHHmmss timestamp plus a fresh GUID gives each run its own staging folder
        // under the temp path, so repeated runs do not share extracted or backup files.
        var stagingRoot = Path.Combine(
            Path.GetTempPath(),
            "CalveLorUpdater",
            DateTime.Now.ToString("yyyyMMddHHmmss"),
            Guid.NewGuid().ToString("N"));
        var extractDirectory = Path.Combine(stagingRoot, "extract");
        var backupDirectory = Path.Combine(stagingRoot, "backup");
        Directory.CreateDirectory(extractDirectory);
        Directory.CreateDirectory(backupDirectory);

        var newFiles = new List<string>();
        Process? process = null;
        var recoveryFilesRetained = false;
        try
        {
            ZipFile.ExtractToDirectory(options.PackagePath, extractDirectory, overwriteFiles: true);

            foreach (var filePath in Directory.GetFiles(extractDirectory, "*", SearchOption.AllDirectories))
            {
                // The same relative path is used under the target and the backup folders. A
                // package entry foo\bar.dll replaces <target>\foo\bar.dll, and its old copy goes
                // to backup\foo\bar.dll, where RollbackChanges finds it again.
                var relativePath = Path.GetRelativePath(extractDirectory, filePath);
                var targetPath = Path.Combine(options.TargetDirectory, relativePath);
                var targetDirectory = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrWhiteSpace(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }

                if (File.Exists(targetPath))
                {
                    var backupPath = Path.Combine(backupDirectory, relativePath);
                    var backupDirectoryPath = Path.GetDirectoryName(backupPath);
                    if (!string.IsNullOrWhiteSpace(backupDirectoryPath))
                    {
                        Directory.CreateDirectory(backupDirectoryPath);
                    }

                    File.Copy(targetPath, backupPath, overwrite: true);
                }
                else
                {
                    // Files that did not exist before have no backup, so rollback deletes them
                    // instead.
                    newFiles.Add(targetPath);
                }

                CopyWithRetry(filePath, targetPath);
            }

            // This is checked again after copying; a missing entry point here leads to rollback
            // like any other failure.
            if (!File.Exists(options.LaunchExecutable))
            {
                throw new FileNotFoundException("Updated app entry was not found after applying the package.", options.LaunchExecutable);
            }

            // The client gets a unique signal path inside the staging folder, and
            // WaitForUpdatedClientReady watches for that file to appear.
            var launchReadyFile = Path.Combine(
                stagingRoot,
                $"client-ready-{Guid.NewGuid():N}.signal");
            var clientStartInfo = UpdateProcessStartInfo.CreateClientLaunch(
                options.LaunchExecutable,
                options.TargetDirectory,
                options.UpdatedVersion,
                launchReadyFile);
            process = Process.Start(clientStartInfo)
                ?? throw new InvalidOperationException("The updated RalteVel client process did not start.");
            WaitForUpdatedClientReady(process, launchReadyFile);
        }
        catch
        {
            TryStopProcess(process);
            if (!RollbackChanges(backupDirectory, options.TargetDirectory, newFiles))
            {
                recoveryFilesRetained = true;
                WriteLog($"Rollback was incomplete. Recovery files were retained at {stagingRoot}.");
            }
            // The original exception is rethrown so Main logs it, tries a recovery launch and
            // returns 1.
            throw;
        }
        finally
        {
            // Disposing releases only the handle; a client that became ready keeps running.
            process?.Dispose();
            if (!recoveryFilesRetained)
            {
                TryDeleteDirectory(stagingRoot);
            }
        }
    }

    /// <summary>
    /// Polls every 100 ms for up to 20 seconds. Seeing the signal file is not enough: the client
    /// must then stay alive for 2 more seconds, so a client that signals and then crashes still
    /// fails the update. An exit at any point throws with the client's exit code, and no signal
    /// within 20 seconds throws TimeoutException; each of these makes ExecuteUpdate roll back.
    /// </summary>
    private static void WaitForUpdatedClientReady(Process process, string launchReadyFile)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            // Refresh discards cached process information before each check.
            process.Refresh();
            if (process.HasExited)
            {
                throw new InvalidOperationException(
                    $"The updated RalteVel client exited before it was ready (exit code {process.ExitCode}).");
            }

            if (File.Exists(launchReadyFile))
            {
                var stableUntil = DateTime.UtcNow.AddSeconds(2);
                while (DateTime.UtcNow < stableUntil)
                {
                    Thread.Sleep(100);
                    process.Refresh();
                    if (process.HasExited)
                    {
                        throw new InvalidOperationException(
                            $"The updated RalteVel client exited during startup (exit code {process.ExitCode}).");
                    }
                }

                return;
            }

            Thread.Sleep(100);
        }

        throw new TimeoutException("The updated RalteVel client did not become ready within 20 seconds.");
    }

    /// <summary>
    /// Best effort only: kills the whole process tree of the rejected client and waits up to 5
    /// seconds for it to end before rollback starts. Failures are only logged, so rollback still
    /// runs.
    /// </summary>
    private static void TryStopProcess(Process? process)
    {
        if (process is null)
        {
            return;
        }

        try
        {
            process.Refresh();
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch (Exception ex)
        {
            WriteLog($"Failed to stop the rejected updated client: {ex}");
        }
    }

    /// <summary>
    /// The probe writes and then deletes a uniquely named temp file in the target folder, so
    /// missing write access shows up here as an exception rather than partway through copying. The
    /// delete runs even if the write failed, and its own errors are ignored.
    /// </summary>
    private static void ValidateUpdateInputs(UpdateOptions options)
    {
        if (!File.Exists(options.PackagePath))
        {
            throw new FileNotFoundException("Update package not found.", options.PackagePath);
        }

        if (!Directory.Exists(options.TargetDirectory))
        {
            throw new DirectoryNotFoundException("Target directory not found: " + options.TargetDirectory);
        }

        if (!File.Exists(options.LaunchExecutable))
        {
            throw new FileNotFoundException("RalteVel Windows executable not found.", options.LaunchExecutable);
        }

        var probePath = Path.Combine(options.TargetDirectory, $".raltevel-update-write-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(probePath, "RalteVel update write probe.");
        }
        finally
        {
            try { File.Delete(probePath); } catch { }
        }
    }

    /// <summary>
    /// Waits up to 45 seconds, then throws TimeoutException. GetProcessById throws
    /// ArgumentException when no process has that ID, and that case is treated as already exited.
    /// </summary>
    private static void WaitForProcessExit(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.HasExited)
            {
                return;
            }

            if (!process.WaitForExit(45000))
            {
                throw new TimeoutException("Timed out waiting for RalteVel Windows to close before applying the update.");
            }
        }
        catch (ArgumentException)
        {
            // Process has already exited.
        }
    }

    /// <summary>
    /// Retries only IOException and UnauthorizedAccessException, which a file still locked by an
    /// exiting process can raise; other exceptions propagate at once. After 8 attempts, with 250 ms
    /// after each failure (about 2 seconds in all), it throws an IOException that wraps the last
    /// error.
    /// </summary>
    private static void CopyWithRetry(string sourcePath, string targetPath)
    {
        Exception? lastError = null;

        for (var attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                File.Copy(sourcePath, targetPath, overwrite: true);
                return;
            }
            catch (IOException ex)
            {
                lastError = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                lastError = ex;
            }

            Thread.Sleep(250);
        }

        throw new IOException($"Failed to replace file: {targetPath}", lastError);
    }

    /// <summary>
    /// Undoes the copies made by ExecuteUpdate: first it deletes files that did not exist before,
    /// then it copies each backed-up file back to the same relative path under targetRoot. Each
    /// failure is logged and the loop continues, so one locked file does not stop the rest; the
    /// result is false if any delete or restore failed.
    /// </summary>
    private static bool RollbackChanges(
        string backupRoot,
        string targetRoot,
        IReadOnlyCollection<string> newFiles)
    {
        var succeeded = true;

        foreach (var newFile in newFiles)
        {
            try
            {
                if (File.Exists(newFile))
                {
                    File.Delete(newFile);
                }
            }
            catch (Exception ex)
            {
                succeeded = false;
                WriteLog($"Failed to remove new file during rollback ({newFile}): {ex}");
            }
        }

        // With no backup folder there is nothing to restore, so only the deletions above decide
        // the result.
        if (!Directory.Exists(backupRoot))
        {
            return succeeded;
        }

        foreach (var backupPath in Directory.GetFiles(backupRoot, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(backupRoot, backupPath);
            var targetPath = Path.Combine(targetRoot, relativePath);
            var targetDirectory = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            try
            {
                CopyWithRetry(backupPath, targetPath);
            }
            catch (Exception ex)
            {
                succeeded = false;
                WriteLog($"Failed to restore backup during rollback ({targetPath}): {ex}");
            }
        }

        return succeeded;
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Keep the update result even if temporary cleanup fails.
        }
    }

    private static void ShowError(string message)
    {
        _ = MessageBoxW(IntPtr.Zero, message, "RalteVel Windows Updater", MbOk | MbIconError);
    }

    /// <summary>
    /// If the original process is still alive, nothing is started. Otherwise LaunchExecutable is
    /// started through the shell with no update arguments. Every error is logged and swallowed so
    /// Main still reaches its error report.
    /// </summary>
    private static void TryRelaunchExistingClient(UpdateOptions options)
    {
        try
        {
            if (options.ProcessId > 0)
            {
                try
                {
                    using var process = Process.GetProcessById(options.ProcessId);
                    if (!process.HasExited)
                    {
                        WriteLog("The original client is still running; a recovery launch is not needed.");
                        return;
                    }
                }
                catch (ArgumentException)
                {
                    // The original process is gone; fall through to the recovery launch.
                }
            }

            if (!File.Exists(options.LaunchExecutable))
            {
                WriteLog("Recovery launch skipped because the client executable is missing.");
                return;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = options.LaunchExecutable,
                WorkingDirectory = Path.GetDirectoryName(options.LaunchExecutable) ?? options.TargetDirectory,
                UseShellExecute = true
            };

            Process.Start(startInfo);
            WriteLog("The previous client was relaunched after an update failure.");
        }
        catch (Exception ex)
        {
            WriteLog($"Recovery launch failed: {ex}");
        }
    }

    private static void WriteLog(string message)
    {
        try
        {
            var logsDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RalteVel",
                "Logs");
            Directory.CreateDirectory(logsDirectory);

            var logPath = Path.Combine(logsDirectory, "updater.log");
            File.AppendAllText(logPath, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Do not fail the update because logging failed.
        }
    }
    private sealed record UpdateOptions(
        string PackagePath,
        string TargetDirectory,
        int ProcessId,
        string LaunchExecutable,
        string UpdatedVersion,
        string ReadyFile)
    {
        /// <summary>
        /// Arguments arrive as --name value pairs; keys match case-insensitively, and a repeated
        /// key keeps its last value. --package, --target-dir and --launch-exe are required and made
        /// absolute. --process-id becomes 0 when absent or not an integer, which skips the wait for
        /// exit, and --updated-version defaults to empty.
        /// </summary>
        public static UpdateOptions Parse(string[] args)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < args.Length; index += 2)
            {
                // An odd argument count, or a value where a name is expected, fails the whole
                // parse. For example, "--package a.zip extra" throws at index 2.
                if (index + 1 >= args.Length || !args[index].StartsWith("--", StringComparison.Ordinal))
                {
                    throw new ArgumentException("Invalid updater arguments.");
                }

                values[args[index]] = args[index + 1];
            }

            if (!values.TryGetValue("--package", out var packagePath)
                || !values.TryGetValue("--target-dir", out var targetDirectory)
                || !values.TryGetValue("--launch-exe", out var launchExecutable))
            {
                throw new ArgumentException("Missing required updater arguments.");
            }

            _ = int.TryParse(values.GetValueOrDefault("--process-id"), out var processId);
            return new UpdateOptions(
                Path.GetFullPath(packagePath),
                Path.GetFullPath(targetDirectory),
                processId,
                Path.GetFullPath(launchExecutable),
                values.GetValueOrDefault("--updated-version") ?? string.Empty,
                values.TryGetValue("--ready-file", out var readyFile) && !string.IsNullOrWhiteSpace(readyFile)
                    ? Path.GetFullPath(readyFile)
                    : string.Empty);
        }
    }
}
