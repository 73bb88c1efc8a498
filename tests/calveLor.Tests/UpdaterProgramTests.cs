/*
 * Runs the updater DLL as a separate dotnet process and checks its exit code and the files it
 * leaves in a temporary app folder. Each test gets its own temporary root, which Dispose deletes
 * with everything in it. PrepareUpdate builds the app folder, a shell-script client and a zip
 * package. RunUpdater passes the arguments through and waits for the updater to exit.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace calveLor.Tests;

/// <summary>The updater's real Main, run as its own process in temporary folders.</summary>
public sealed class UpdaterProgramTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so no two tests share this folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("raltevel-updater-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void SelfTestWritesTheMarkerAndNeedsAPath()
    {
        var marker = Path.Combine(root, "out", "marker.txt");

        Assert.Equal(0, RunUpdater("--self-test", marker));
        Assert.True(File.Exists(marker));
        // Without the marker path after the flag, the updater must fail with exit code 1.
        Assert.Equal(1, RunUpdater("--self-test"));
    }

    [Fact]
    public void UpdateReplacesFilesAndWaitsForTheClient()
    {
        var (target, package, launch) = PrepareUpdate(clientWritesReady: true);
        var ready = Path.Combine(root, "updater-ready.signal");

        var exitCode = RunUpdater(
            "--package", package, "--target-dir", target, "--launch-exe", launch,
            "--updated-version", "v0.1.106", "--ready-file", ready);

        Assert.Equal(0, exitCode);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "calveLor.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(target, "data", "added.txt")));
        Assert.True(File.Exists(ready));
    }

    [Fact]
    public void UpdateRollsBackWhenTheClientExitsBeforeReady()
    {
        var (target, package, launch) = PrepareUpdate(clientWritesReady: false);

        // No ready-file argument is passed here, and the client script exits with code 3 at once,
        // so the updater is expected to restore the old files.
        var exitCode = RunUpdater("--package", package, "--target-dir", target, "--launch-exe", launch);

        Assert.Equal(1, exitCode);
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "calveLor.dll")));
        Assert.False(File.Exists(Path.Combine(target, "data", "added.txt")));
    }

    [Fact]
    public void BadArgumentsExitWithoutChanges()
    {
        var (target, package, launch) = PrepareUpdate(clientWritesReady: true);

        // "--launch-exe" is the last argument and has no value after it.
        Assert.Equal(1, RunUpdater("--package", package, "--target-dir", target, "--launch-exe"));
        // "--package" is left out.
        Assert.Equal(1, RunUpdater("--target-dir", target, "--launch-exe", launch));
        Assert.Equal("old", File.ReadAllText(Path.Combine(target, "calveLor.dll")));
        // The data folder exists only inside the package, so its absence shows nothing was
        // extracted.
        Assert.False(Directory.Exists(Path.Combine(target, "data")));
    }

    private (string Target, string Package, string Launch) PrepareUpdate(bool clientWritesReady)
    {
        var target = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        File.WriteAllText(Path.Combine(target, "calveLor.dll"), "old");

        // The launched client writes the ready file it is given and stays up, or exits at once.
        var launch = Path.Combine(target, "client.sh");
        // The script shifts one argument at a time, so "$2" is the value that follows the flag.
        // The "sleep 4" keeps that client running after it writes the file.
        File.WriteAllText(launch, clientWritesReady
            ? "#!/bin/sh\nwhile [ $# -gt 0 ]; do if [ \"$1\" = --launch-ready-file ]; then echo ok > \"$2\"; fi; shift; done\nsleep 4\n"
            : "#!/bin/sh\nexit 3\n");
        // The shell script needs the execute bit, and this call works only on Unix, so these tests
        // assume a Unix host.
        File.SetUnixFileMode(launch, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var package = Path.Combine(root, "app-update.zip");
        // The archive is written out when this block disposes it, before the updater reads it.
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            Write(zip, "calveLor.dll", "new");
            // The slash in the entry name creates a nested "data" folder on extraction.
            Write(zip, "data/added.txt", "added");
        }

        return (target, package, launch);
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        // Disposing the writer closes the entry stream; in Create mode only one entry can be open
        // at a time.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }

    private int RunUpdater(params string[] arguments)
    {
        // DOTNET_HOST_PATH is set when running under the dotnet test host; otherwise "dotnet" is
        // looked up on PATH.
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RalteVelUpdater.dll"));
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        startInfo.Environment["RALTEVEL_UPDATER_NO_UI"] = "1";
        // Points the user data folder into the temporary root, so Dispose also removes it.
        startInfo.Environment["XDG_DATA_HOME"] = Path.Combine(root, "data-home");
        using var process = Process.Start(startInfo)!;
        // The output pipes are drained so a child that writes a lot cannot block before it exits.
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }
}
