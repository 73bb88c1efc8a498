/*
 * Builds the ProcessStartInfo for the two launches in an update: the updater itself and the
 * updated client it then starts. Both run through the shell, with the working directory set to the
 * executable's folder.
 */
using System.Diagnostics;
using System.Globalization;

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
        var startInfo = new ProcessStartInfo
        {
            FileName = updaterExecutable,
            WorkingDirectory = Path.GetDirectoryName(updaterExecutable) ?? string.Empty,
            UseShellExecute = true
        };

        // The names match the pairs that UpdateOptions.Parse reads. Each value is its own
        // ArgumentList entry, so paths with spaces need no manual quoting. The process ID is
        // formatted with the invariant culture.
        foreach (var argument in new[]
        {
            "--package", packagePath,
            "--target-dir", targetDirectory,
            "--process-id", processId.ToString(CultureInfo.InvariantCulture),
            "--launch-exe", launchExecutable,
            "--updated-version", updatedVersion,
            "--ready-file", readyFile
        })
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
        var startInfo = new ProcessStartInfo
        {
            FileName = launchExecutable,
            WorkingDirectory = Path.GetDirectoryName(launchExecutable) ?? targetDirectory,
            UseShellExecute = true
        };

        // The version pair is left out when blank, but the ready-file pair is always added because
        // the updater waits for that file.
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
