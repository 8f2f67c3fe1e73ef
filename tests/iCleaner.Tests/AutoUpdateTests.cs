/*
 * Drives AutoUpdateService.CheckAndApplyUpdateAsync against loopback HTTP servers that play the
 * update panel and the download host. Each case points TMPDIR at a fresh folder. It expects false
 * and an empty folder, so no installer is left behind. The cases cover a panel that cannot be
 * reached, an installer whose hash differs, and a download link on another host.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using iCleaner.Services;
using Xunit;

namespace iCleaner.Tests;

public class AutoUpdateTests
{
    [Fact]
    public async Task ServerUnreachable_StartsNothingAndDownloadsNothing()
    {
        using var temp = new TestFolder("TMPDIR");
        // FreePort returns a port that nothing listens on, so the update check fails to connect.
        var updater = new AutoUpdateService(new IcleanerApiService($"http://127.0.0.1:{LoopbackServer.FreePort()}/api"));

        Assert.False(await updater.CheckAndApplyUpdateAsync(true));
        Assert.Empty(Directory.GetFileSystemEntries(temp.Path));
    }

    [Fact]
    public async Task InstallerWhoseHashDoesNotMatch_IsDeletedAndNotStarted()
    {
        using var temp = new TestFolder("TMPDIR");
        // The variable is declared first and assigned later because the handler needs the server's
        // own BaseUrl. The lambda reads it only when a request arrives, and by then the assignment
        // has run.
        LoopbackServer? server = null;
        server = new LoopbackServer(request => request.Url!.AbsolutePath.EndsWith("check-update")
            ? (200, Encoding.UTF8.GetBytes($"{{\"has_update\":true,\"latest_version\":\"9.9.9\",\"download_url\":\"{server!.BaseUrl}setup.exe\",\"sha256_hash\":\"{new string('0', 64)}\"}}"))
            : (200, Encoding.UTF8.GetBytes("MZ instalador falso")));
        using (server)
        {
            var updater = new AutoUpdateService(new IcleanerApiService(server.BaseUrl + "api"));

            Assert.False(await updater.CheckAndApplyUpdateAsync(true));
            // The installer was fetched, so the hash check happens after the download. The empty
            // temp folder below shows the downloaded file was removed.
            Assert.Contains("/setup.exe", server.Requests);
            Assert.Empty(Directory.GetFileSystemEntries(temp.Path));
        }
    }

    [Fact]
    public async Task DownloadLinkOnAnotherHostOverPlainHttp_IsNotRequested()
    {
        using var temp = new TestFolder("TMPDIR");
        using var other = new LoopbackServer(_ => (200, Encoding.UTF8.GetBytes("MZ instalador falso")));
        // The download URL points at a second loopback server on its own port, over plain http.
        using var panel = new LoopbackServer(_ => (200, Encoding.UTF8.GetBytes($"{{\"has_update\":true,\"latest_version\":\"9.9.9\",\"download_url\":\"{other.BaseUrl}setup.exe\",\"sha256_hash\":\"{new string('0', 64)}\"}}")));
        var updater = new AutoUpdateService(new IcleanerApiService(panel.BaseUrl + "api"));

        Assert.False(await updater.CheckAndApplyUpdateAsync(true));
        // The second server recorded no requests, so the link was refused before any download
        // started.
        Assert.Empty(other.Requests);
        Assert.Empty(Directory.GetFileSystemEntries(temp.Path));
    }
}
