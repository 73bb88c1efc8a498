/*
 * Runs the client's update check and install through ClientUpdateService against an in-memory feed
 * handler, with the cache and application folders under a fresh temporary root for each test. Each
 * test publishes a package built from files written under root/files, then checks, installs or
 * tampers with the offered update. A counting hand-off stands in for the updater launch wherever
 * the test needs to prove that a refusal came before any hand-off. One test wraps the service's
 * own private hand-off so that a real updater process runs. The light-update test reads /proc, so
 * it needs Linux.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using calveLor.Services;
using calveLor.Stubs;

namespace calveLor.Tests;

/// <summary>
/// The client's update check and install against the feed and package host stand-in, in
/// temporary cache and application folders.
/// </summary>
public sealed class ClientUpdateTests : IDisposable
{
    /// <summary>
    /// Feed versions are compared against this value: the tests expect v0.1.106 to be offered over
    /// it, and 0.1.105 and v0.0.999 not to be.
    /// </summary>
    private const string Current = WindowsClientVersion.DisplayVersion;

    /// <summary>The service's own hand-off, which starts the prepared updater and waits for it.</summary>
    private static readonly Func<string, string, string, string, CancellationToken, Task<PreparedClientUpdateHandoff>> RealHandoff =
        typeof(ClientUpdateService)
            .GetMethod("StartUpdaterAndWaitAsync", BindingFlags.NonPublic | BindingFlags.Static)!
            .CreateDelegate<Func<string, string, string, string, CancellationToken, Task<PreparedClientUpdateHandoff>>>();

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root, and Dispose
    /// removes it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("raltevel-client-update-").FullName;
    /// <summary>
    /// The service's HttpClient sends every request to this handler, so each Publish replaces what
    /// the next check and download see.
    /// </summary>
    private readonly UpdateFeedStandIn feed = new();
    /// <summary>
    /// CountingHandoff adds one to this on each call; a value of 0 shows that the service refused
    /// before any hand-off.
    /// </summary>
    private int handoffs;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private string Cache => Path.Combine(root, "cache");

    private string AppDirectory => Path.Combine(root, "app");

    [Fact]
    public async Task TheFeedOffersOnlyAVersionNewerThanTheClient()
    {
        // CountingHandoff returns no-op callbacks, so no updater process is started here.
        var service = CreateService(CountingHandoff);

        feed.Publish("v0.1.106", GoodPackage());
        var update = await service.CheckForUpdateAsync(Current);
        Assert.NotNull(update);
        Assert.Equal("v0.1.106", update.Version);
        // This must not throw for a well-formed light update offered by the feed.
        ClientUpdateService.ValidateAutomaticUpdate(update);

        // Republishing replaces the feed entry; neither the version without the v prefix nor the
        // older version is offered.
        feed.Publish("0.1.105", GoodPackage());
        Assert.Null(await service.CheckForUpdateAsync(Current));
        feed.Publish("v0.0.999", GoodPackage());
        Assert.Null(await service.CheckForUpdateAsync(Current));
    }

    [Fact]
    public async Task InstallingAGoodPackageHandsOffToTheUpdaterItCarries()
    {
        feed.Publish("v0.1.106", GoodPackage());
        string? updaterPath = null;
        string? packagePath = null;
        // Records the paths the service hands over, then passes the call on to the real hand-off,
        // which starts the updater.
        var service = CreateService((updater, package, app, version, token) =>
        {
            (updaterPath, packagePath) = (updater, package);
            return RealHandoff(updater, package, app, version, token);
        });
        var restarted = false;
        // The restart callback only sets a flag, so the test can see that the coordinator asked
        // for a restart.
        using var coordinator = new ClientUpdateCoordinator(service, Current, () => restarted = true);
        try
        {
            await coordinator.CheckAsync();
            Assert.Equal("更新至 v0.1.106", coordinator.ButtonText);

            await coordinator.InstallAsync();

            // The real updater started from the prepared copy and wrote its ready file.
            Assert.Equal("正在重启…", coordinator.ButtonText);
            Assert.True(restarted);
            // The updater is run from a copy one folder below the cache, not from the package as
            // published.
            Assert.Equal(Cache, Path.GetDirectoryName(Path.GetDirectoryName(updaterPath)));
            Assert.Equal("RalteVelUpdater.exe", Path.GetFileName(updaterPath));
            var update = (await service.CheckForUpdateAsync(Current))!;
            // A second check returns the same feed entry, so a matching hash shows that the
            // package file passed to the hand-off holds exactly the bytes the feed described.
            Assert.Equal(update.PackageSha256, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(packagePath!))));
        }
        finally
        {
            // Runs whether or not an assertion failed, and undoes the hand-off even after it was
            // confirmed.
            await service.RevokeAutomaticUpdateHandoffAsync(includeConfirmed: true);
        }
    }

    [Fact]
    public async Task APackageThatDoesNotMatchTheFeedIsRefusedBeforeTheHandoff()
    {
        feed.Publish("v0.1.106", GoodPackage());
        var service = CreateService(CountingHandoff);
        var update = (await service.CheckForUpdateAsync(Current))!;

        // Snapshot gives a copy to alter, so update itself keeps the feed's values for the next
        // case.
        var otherHash = update.Snapshot();
        // Any hash other than the package's real one must be refused.
        otherHash.PackageSha256 = new string('0', 64);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => service.StartAutomaticUpdateAsync(otherHash));
        Assert.Equal("更新包校验失败，请重试。", error.Message);

        var otherSize = update.Snapshot();
        // The size is one larger than the published package, while the hash still matches.
        otherSize.PackageSize++;
        error = await Assert.ThrowsAsync<InvalidDataException>(() => service.StartAutomaticUpdateAsync(otherSize));
        Assert.Equal("更新包大小不匹配，请重试。", error.Message);

        Assert.Equal(0, handoffs);
        // A refused download leaves no file behind in the cache.
        Assert.Empty(Directory.GetFiles(Cache, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task APackageWithoutTheAppOrWithAClimbingPathIsRefused()
    {
        var service = CreateService(CountingHandoff);

        // This package lacks calveLor.dll, and the service reports it as missing the app entry
        // even though calveLor.exe is present.
        feed.Publish("v0.1.106", PackageFile("calveLor.exe"), Updater());
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => InstallLatestAsync(service));
        Assert.Equal("更新包缺少应用入口，请重试。", error.Message);

        // A new version is needed so that the check offers this package; the entry name
        // "../outside.txt" would resolve outside the extraction folder.
        feed.Publish("v0.1.107", [.. GoodPackage(), PackageFile("../outside.txt")]);
        error = await Assert.ThrowsAsync<InvalidDataException>(() => InstallLatestAsync(service));
        Assert.Equal("更新包目录无效，请重试。", error.Message);

        Assert.Equal(0, handoffs);
    }

    [Fact]
    public async Task TheCoordinatorReportsAFailedInstallAndThrottlesChecks()
    {
        var service = CreateService(CountingHandoff);
        using var coordinator = new ClientUpdateCoordinator(service, Current, () => { });

        // The same package without calveLor.dll is used so that the install fails after a
        // successful check.
        feed.Publish("v0.1.106", PackageFile("calveLor.exe"), Updater());
        await coordinator.CheckAsync();
        Assert.True(coordinator.CanInstall);
        Assert.Equal("更新至 v0.1.106", coordinator.ButtonText);
        Assert.Equal("点击更新 · 自动重启", coordinator.DetailText);

        // The failure is not thrown from InstallAsync: the coordinator shows the retry state and
        // keeps CanInstall true.
        await coordinator.InstallAsync();
        Assert.Equal("重试更新", coordinator.ButtonText);
        Assert.Equal("更新失败，可重试", coordinator.DetailText);
        Assert.True(coordinator.CanInstall);
        Assert.Equal(0, handoffs);

        // A second check within five minutes of the first does not ask the feed.
        feed.Publish("v0.1.107", GoodPackage());
        await coordinator.CheckAsync();
        // The label still shows the earlier version because the throttled check never fetched
        // v0.1.107.
        Assert.Equal("v0.1.106", coordinator.TargetVersionLabel);
        Assert.Equal("重试更新", coordinator.ButtonText);
    }

    [Fact]
    public void TheBrowserDownloadTakesTheNewestSetupBeforeTheFallback()
    {
        // DownloadUrl returns SetupUrl when it has text, and FallbackSetupUrl when SetupUrl is
        // empty.
        var update = new ClientUpdateInfo { SetupUrl = "https://updates.example/setup.exe", FallbackSetupUrl = "https://updates.example/fallback.exe" };
        Assert.Equal("https://updates.example/setup.exe", update.DownloadUrl);
        update.SetupUrl = string.Empty;
        Assert.Equal("https://updates.example/fallback.exe", update.DownloadUrl);
    }

    [Fact]
    public async Task ALightUpdateStopsAnUpdaterThatWasCancelledBeforeItWasReady()
    {
        // The package's updater records its id and never signals ready.
        var pidFile = Path.Combine(root, "updater.pid");
        var updater = PackageFile("RalteVelUpdater.exe");
        // The pid is written to a .tmp file and then moved into place, so the poller never reads a
        // partial file. exec keeps that same pid for the sleep.
        File.WriteAllText(updater.Path, $"#!/bin/sh\necho $$ > \"{pidFile}.tmp\" && mv \"{pidFile}.tmp\" \"{pidFile}\"\nexec sleep 30\n");
        // The execute bit travels into the zip with the entry, so the extracted updater can run.
        File.SetUnixFileMode(updater.Path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        feed.Publish("v0.1.106", PackageFile("calveLor.exe"), PackageFile("calveLor.dll"), updater);
        var service = CreateService(CountingHandoff);
        var update = (await service.CheckForUpdateAsync(Current))!;
        // The light path reads its package from its own cache under the temporary folder.
        update.Version = "v0.1.106-" + Guid.NewGuid().ToString("N");
        var lightCache = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CalveLor", "Updates", update.Version)).FullName;
        // The package bytes are fetched through the feed handler itself and placed where the light
        // path looks for them.
        File.WriteAllBytes(Path.Combine(lightCache, "app-update.zip"), await new HttpClient(feed).GetByteArrayAsync(update.PackageUrl));
        using var cancellation = new CancellationTokenSource();
        // Polls every 20 ms for the pid file and then cancels, so the cancellation lands after the
        // updater has started but before it could signal ready.
        _ = Task.Run(async () =>
        {
            while (!File.Exists(pidFile)) await Task.Delay(20);
            cancellation.Cancel();
        });
        var pid = 0;
        // A process counts as stopped when it is a zombie or when its /proc entry is gone; a
        // missing file raises a subclass of IOException.
        bool Stopped()
        {
            try
            {
                var stat = File.ReadAllText($"/proc/{pid}/stat");
                // The state letter comes two characters after the last ')', because the command
                // name in parentheses may itself contain ')'. For example, in "812 (sleep) S 1"
                // that letter is 'S'.
                return stat[stat.LastIndexOf(')') + 2] == 'Z';
            }
            catch (IOException)
            {
                return true;
            }
        }
        try
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.StartUpdateAsync(update, null, cancellation.Token));
            pid = int.Parse(File.ReadAllText(pidFile));
            // Gives the service about five seconds, in 50 polls of 100 ms, to stop the updater.
            for (var wait = 0; wait < 50 && !Stopped(); wait++) await Task.Delay(100);
            Assert.True(Stopped());
        }
        finally
        {
            // Kills the updater if it is still running, so the test leaves no process behind; a
            // pid of 0 means the pid file was never read.
            if (pid != 0 && !Stopped()) Process.GetProcessById(pid).Kill();
            // The light cache is outside root, in the system temporary folder, so Dispose would
            // not remove it.
            Directory.Delete(lightCache, recursive: true);
        }
    }

    private ClientUpdateService CreateService(
        Func<string, string, string, string, CancellationToken, Task<PreparedClientUpdateHandoff>> handoff)
    {
        // The updater checks that the client it is to relaunch exists.
        Directory.CreateDirectory(AppDirectory);
        // The content "old" marks the current client, as distinct from the "new ..." files in the
        // package.
        File.WriteAllText(Path.Combine(AppDirectory, "calveLor.exe"), "old");
        return new ClientUpdateService(new HttpClient(feed), () => false, AppDirectory, Cache, handoff);
    }

    private Task<PreparedClientUpdateHandoff> CountingHandoff(
        string updaterPath, string packagePath, string applicationDirectory, string version, CancellationToken token)
    {
        handoffs++;
        // Returns callbacks that do nothing, so a test using this hand-off never starts an
        // updater.
        return Task.FromResult(new PreparedClientUpdateHandoff(() => Task.CompletedTask, () => { }));
    }

    private static async Task InstallLatestAsync(ClientUpdateService service) =>
        await service.StartAutomaticUpdateAsync((await service.CheckForUpdateAsync(Current))!);

    private (string Name, string Path)[] GoodPackage() =>
        [PackageFile("calveLor.exe"), PackageFile("calveLor.dll"), Updater()];

    private (string Name, string Path) PackageFile(string name)
    {
        // Each source file gets a unique name on disk, and the package entry name is passed
        // separately, so the same name can be published with different content.
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "files")).FullName, Guid.NewGuid().ToString("N"));
        File.WriteAllText(path, "new " + name);
        return (name, path);
    }

    /// <summary>
    /// The package's updater: a script that runs the built updater program (Windows executables do
    /// not run here), executable so that its mode goes into the package.
    /// </summary>
    private (string Name, string Path) Updater()
    {
        var (name, path) = PackageFile("RalteVelUpdater.exe");
        // The script turns off the updater's UI, points its data home under root, and passes its
        // arguments on to the built updater DLL. It uses DOTNET_HOST_PATH when that is set and
        // otherwise dotnet from the PATH.
        File.WriteAllText(path, $"""
            #!/bin/sh
            export RALTEVEL_UPDATER_NO_UI=1 XDG_DATA_HOME="{Path.Combine(root, "data-home")}"
            exec "{Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet"}" "{Path.Combine(AppContext.BaseDirectory, "RalteVelUpdater.dll")}" "$@"

            """);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return (name, path);
    }
}
