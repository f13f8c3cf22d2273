/*
 * Drives UpdateService through Velopack against a local HTTP feed and a fake Update executable,
 * inside a fresh temp directory for each test instance. The constructor builds the directory
 * layout, the script and the locator, and points BPDF_FEED_URL at the feed. Each test then
 * publishes or stages a package, starts the feed if it needs one, and installs the locator through
 * Installed() before creating the service. Dispose stops the listener and deletes the whole
 * directory.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace Bpdf.Tests;

/// <summary>
/// The update job against a feed on 127.0.0.1. Velopack's locator is process-wide, so all cases
/// stay in this one class and run one at a time.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "bpdf-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The port is probed once per instance, but only StartFeed binds it, so without that call
    /// nothing answers there.
    /// </summary>
    private readonly string _feedUrl = $"http://127.0.0.1:{FreePort()}/";
    private readonly HttpListener _feed = new();
    private readonly InstalledLocator _locator;

    public UpdateServiceTests()
    {
        Directory.CreateDirectory(Feed);
        Directory.CreateDirectory(Path.Combine(_root, "packages"));
        // The script stands in for the Update executable and writes its arguments to args.txt
        // beside it, which the restart test reads back.
        File.WriteAllText(UpdateExe, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        // Without the execute bit the script could not be started as a process.
        using (var chmod = System.Diagnostics.Process.Start("chmod", $"+x \"{UpdateExe}\""))
        {
            chmod.WaitForExit();
        }
        _locator = new InstalledLocator(_root, UpdateExe);
        Environment.SetEnvironmentVariable("BPDF_FEED_URL", _feedUrl);
    }

    private string Feed => Path.Combine(_root, "feed");
    private string UpdateExe => Path.Combine(_root, "update.sh");
    private string ArgsFile => Path.Combine(_root, "args.txt");

    public void Dispose()
    {
        _feed.Close();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task FromBuildOutputReportsNotInstalled()
    {
        // The platform default locator finds no install around the test host, so NotInstalled is
        // expected.
        VelopackApp.Build().SetLocator(VelopackLocator.CreateDefaultForPlatform()).Run();

        var result = await new UpdateService().CheckAndDownloadAsync();

        Assert.Equal(new UpdateResult(UpdateOutcome.NotInstalled, "1.0.0"), result);
    }

    [Fact]
    public async Task NewerVersionIsDownloadedAndAppliedOnRestart()
    {
        PublishToFeed("2.0.0");
        StartFeed();
        var updates = Installed();
        var progress = new List<int>();

        // progress.Add is the callback, so the list collects every reported percentage.
        var result = await updates.CheckAndDownloadAsync(progress.Add);
        updates.ApplyAndRestart();

        Assert.Equal(new UpdateResult(UpdateOutcome.Ready, "2.0.0"), result);
        Assert.NotEmpty(progress);
        var package = Path.Combine(_root, "packages", "bPDF-2.0.0-full.nupkg");
        Assert.True(File.Exists(package));
        // An exit code of 0 on the locator shows that the restart asked the process to exit.
        Assert.Equal(0, _locator.ExitCode);
        // The script runs as a separate process, so the test polls for args.txt for up to 5000 ms.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(ArgsFile), 5000));
        Assert.Contains($"--package {package}", File.ReadAllText(ArgsFile));
    }

    [Fact]
    public async Task SameVersionOnFeedIsCurrent()
    {
        PublishToFeed("1.0.0");
        StartFeed();

        var result = await Installed().CheckAndDownloadAsync();

        Assert.Equal(new UpdateResult(UpdateOutcome.Current, "1.0.0"), result);
    }

    [Fact]
    public async Task UnreachableFeedFailsAndNothingIsApplied()
    {
        // StartFeed is not called, so the feed URL has no listener and the check fails.
        var updates = Installed();

        var result = await updates.CheckAndDownloadAsync();
        updates.ApplyAndRestart();

        Assert.Equal(new UpdateResult(UpdateOutcome.Failed, "1.0.0"), result);
        // A null exit code and no args.txt show that ApplyAndRestart did nothing after the failed
        // check.
        Assert.Null(_locator.ExitCode);
        Assert.False(File.Exists(ArgsFile));
    }

    [Fact]
    public async Task StagedPackageIsReadyWithoutTheFeed()
    {
        // The package is placed in the packages directory with no feed running, so Ready can only
        // come from this file.
        WritePackage(Path.Combine(_root, "packages"), "2.0.0");

        var result = await Installed().CheckAndDownloadAsync();

        Assert.Equal(new UpdateResult(UpdateOutcome.Ready, "2.0.0"), result);
    }

    private void StartFeed()
    {
        _feed.Prefixes.Add(_feedUrl);
        _feed.Start();
        // The loop serves requests in the background until Dispose closes the listener, mapping a
        // path such as /releases.win.json to the file of that name under Feed.
        _ = Task.Run(async () =>
        {
            while (_feed.IsListening)
            {
                var context = await _feed.GetContextAsync();
                var file = Path.Combine(Feed, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });
    }

    private UpdateService Installed()
    {
        // The locator is set before the service is built, so the service sees an install of
        // version 1.0.0 under _root.
        VelopackApp.Build().SetLocator(_locator).Run();
        return new UpdateService();
    }

    private static string WritePackage(string dir, string version)
    {
        var path = Path.Combine(dir, $"bPDF-{version}-full.nupkg");
        // The package is a zip holding only a nuspec with the id bPDF and the given version.
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        using var nuspec = new StreamWriter(zip.CreateEntry("bPDF.nuspec").Open());
        nuspec.Write($"<?xml version=\"1.0\"?><package><metadata><id>bPDF</id><version>{version}</version></metadata></package>");
        return path;
    }

    private void PublishToFeed(string version)
    {
        var path = WritePackage(Feed, version);
        var bytes = File.ReadAllBytes(path);
        using var sha1 = SHA1.Create();
        using var sha256 = SHA256.Create();
        // The index lists one Full asset whose file name, hashes and size are taken from the
        // package bytes just written.
        File.WriteAllText(Path.Combine(Feed, "releases.win.json"),
            $"{{\"Assets\":[{{\"PackageId\":\"bPDF\",\"Version\":\"{version}\",\"Type\":\"Full\",\"FileName\":\"{Path.GetFileName(path)}\","
            + $"\"SHA1\":\"{Hex(sha1.ComputeHash(bytes))}\",\"SHA256\":\"{Hex(sha256.ComputeHash(bytes))}\",\"Size\":{bytes.Length}}}]}}");
    }

    /// <summary>
    /// BitConverter gives text such as AB-CD; removing the dashes leaves ABCD.
    /// </summary>
    private static string Hex(byte[] hash) => BitConverter.ToString(hash).Replace("-", string.Empty);

    private static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port, which is read back before the
        // probe is stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Velopack's own stand-in for an install, without the shell32 call Mono lacks.</summary>
    private sealed class InstalledLocator(string root, string updateExe) : TestVelopackLocator(
        "bPDF", "1.0.0", Path.Combine(root, "packages"), Path.Combine(root, "app"), root, updateExe, "win")
    {
        public override string? AppUserModelId => null;
    }
}
