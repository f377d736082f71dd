/*
 * Updater.NewerThan reads the JSON of a release feed's latest release and gives a Manifest only
 * when the tag is a parseable version above the installed one and an executable asset is listed.
 * Text that is not JSON, a missing tag or a tag such as "nightly" gives null. UpdateCheckTests
 * runs Updater.CheckAsync end to end against a feed served by an HttpListener on the loopback
 * address, whose URL is saved as the ReleasesUrl setting.
 */
using MegaMudManager.Core;
using Xunit;

namespace MegaMudManager.Tests;

/// <summary>The version check over the body of the release feed's "latest release".</summary>
public class UpdaterTests
{
    /// <summary>
    /// A tag of 1.3.9 equals this version, and so it is not offered.
    /// </summary>
    private static readonly Version Installed = new(1, 3, 9);

    [Fact]
    public void NewerReleaseOffersItsSetupInstaller()
    {
        const string json = """
            {"tag_name": "v1.4.0", "body": "Fixes the monitor.", "assets": [
              {"name": "notes.txt", "browser_download_url": "https://downloads.test/notes.txt"},
              {"name": "MegaMudManager.exe", "browser_download_url": "https://downloads.test/app.exe"},
              {"name": "MegaMudManager-Setup.exe", "browser_download_url": "https://downloads.test/setup.exe"}]}
            """;

        // The leading "v" is dropped from the tag, the body becomes the notes, and the Setup
        // installer is chosen over the plain executable.
        Assert.Equal(new Updater.Manifest("1.4.0", "https://downloads.test/setup.exe", "Fixes the monitor."),
            Updater.NewerThan(json, Installed));
    }

    /// <summary>Only a newer, parseable version with an installer is offered.</summary>
    [Theory]
    [InlineData("""{"tag_name": "1.3.9", "assets": [{"name": "setup.exe", "browser_download_url": "u"}]}""", null)]
    [InlineData("""{"tag_name": "V2.0", "assets": [{"name": "app.zip", "browser_download_url": "u"}]}""", null)]
    [InlineData("""{"tag_name": "V2.0", "assets": [{"name": "APP.EXE", "browser_download_url": "u"}]}""", "u")]
    [InlineData("""{"tag_name": "nightly", "assets": [{"name": "setup.exe", "browser_download_url": "u"}]}""", null)]
    [InlineData("""{"assets": []}""", null)]
    [InlineData("<html>rate limited</html>", null)]
    public void OnlyANewerReleaseWithAnInstallerIsOffered(string json, string? url) =>
        Assert.Equal(url, Updater.NewerThan(json, Installed)?.Url);
}

/// <summary>The check itself, against a release feed served on this machine through the setting.</summary>
[Collection(DataFolderCollection.Name)]
public class UpdateCheckTests : DataFolderScope
{
    [Fact]
    public async Task CheckAsksTheConfiguredFeedAndSaysWhenItCannot()
    {
        // FreePort only picks a port number; the listener binds it on the next lines.
        var port = FreePort();
        using var feed = new System.Net.HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        // The background task answers a single request, which is all the first check needs.
        _ = Task.Run(async () =>
        {
            var context = await feed.GetContextAsync();
            var body = System.Text.Encoding.UTF8.GetBytes(
                """{"tag_name": "v99.0", "assets": [{"name": "setup.exe", "browser_download_url": "http://127.0.0.1/setup.exe"}]}""");
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            context.Response.Close();
        });

        // The settings are saved into this test's data folder, where CheckAsync reads the feed
        // address.
        new AppSettings { ReleasesUrl = $"http://127.0.0.1:{port}/latest" }.Save();
        var found = await Updater.CheckAsync();
        Assert.Equal(Updater.CheckStatus.UpdateAvailable, found.Status);
        Assert.Equal("99.0", found.Update!.Version);

        // A second free port has no listener behind it, so the request cannot connect and the
        // status is Unreachable.
        new AppSettings { ReleasesUrl = $"http://127.0.0.1:{FreePort()}/latest" }.Save();
        Assert.Equal(Updater.CheckStatus.Unreachable, (await Updater.CheckAsync()).Status);
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose an unused port, which is read back and released for the
        // caller.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
