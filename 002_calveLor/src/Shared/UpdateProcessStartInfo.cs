/*
 * Builds ProcessStartInfo for the two launches of an update. One is the updater, given the
 * package, target directory, a process id, the executable to relaunch, the new version and a ready
 * file. The other is the client relaunch, given an optional version flag and a launch-ready file.
 * Both use shell execute and fill ArgumentList, so each value is passed as its own argument.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace calveLor.Shared;

internal static class UpdateProcessStartInfo
{
    internal static ProcessStartInfo CreateUpdater(
        string updaterExecutable,
        string packagePath,
        string targetDirectory,
        int processId,
        string launchExecutable,
        string updatedVersion,
        string readyFile)
        {
            // The working directory is the updater's folder, or empty when the path names no
            // directory.
            ProcessStartInfo startInfo = new()
            {
                FileName = updaterExecutable,
                WorkingDirectory = Path.GetDirectoryName(updaterExecutable) ?? string.Empty,
                UseShellExecute = true
            };

            // Flags and values alternate in pairs; the process id is formatted with the invariant
            // culture so its digits never depend on the locale.
            string[] arguments =
            [
                "--package", packagePath,
                "--target-dir", targetDirectory,
                "--process-id", processId.ToString(CultureInfo.InvariantCulture),
                "--launch-exe", launchExecutable,
                "--updated-version", updatedVersion,
                "--ready-file", readyFile
            ];

            // Each entry is quoted on its own, so a path with spaces stays a single argument.
            foreach (string argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            return startInfo;
        }

    internal static ProcessStartInfo CreateClientLaunch(
        string launchExecutable,
        string targetDirectory,
        string updatedVersion,
        string launchReadyFile)
    {
        // A bare executable name has no directory part, so the target directory is used as the
        // working directory.
        ProcessStartInfo startInfo = new()
        {
            FileName = launchExecutable,
            WorkingDirectory =
                Path.GetDirectoryName(launchExecutable) is { Length: > 0 } launchDirectory ? launchDirectory :
                targetDirectory,
            UseShellExecute = true
        };

        // The version flag is left out when the version is blank, but the ready-file pair is
        // always added.
        if (!string.IsNullOrWhiteSpace(updatedVersion))
        {
            startInfo.ArgumentList.Add("--updated-version");
            startInfo.ArgumentList.Add(updatedVersion);
        }

        startInfo.ArgumentList.Add("--launch-ready-file");
        startInfo.ArgumentList.Add(launchReadyFile);
        return startInfo;
    }
}
