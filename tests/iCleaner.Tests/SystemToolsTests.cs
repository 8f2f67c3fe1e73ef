/*
 * Runs SystemToolsService duplicate search and cloud cache lookup over files made in fresh test
 * folders. Progress goes through a synchronous IProgress, so the reported messages are already
 * collected when the call returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using iCleaner.Services;
using Xunit;

namespace iCleaner.Tests;

public class SystemToolsTests
{
    [Fact]
    public async Task Duplicates_GroupIdenticalContentOnly_AndKeepOneCopyUnselected()
    {
        using var folder = new TestFolder();
        // There are three identical 11-byte files in nested folders. One file has the same size
        // but different content, and one is unique. Only the identical three may form a group.
        folder.File("a.txt", "hello world");
        folder.File("sub/b.txt", "hello world");
        folder.File("sub/deeper/c.txt", "hello world");
        folder.File("same-size.txt", "HELLO WORLD");
        folder.File("unique.txt", "something else entirely");
        var messages = new System.Collections.Generic.List<string>();

        var groups = await new SystemToolsService().FindDuplicatesAsync(folder.Path, new SyncProgress(messages.Add), CancellationToken.None);

        var group = Assert.Single(groups);
        Assert.Equal(11, group.SizeBytes);
        // The group hash is the uppercase hex SHA-256 of the shared content.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("hello world"))), group.Hash);
        Assert.Equal(3, group.Files.Count);
        // All copies but one are selected, so one copy of each group stays unselected.
        Assert.Equal(2, group.Files.Count(f => f.IsSelected));
        Assert.DoesNotContain(group.Files, f => f.FilePath.EndsWith("same-size.txt"));
        Assert.NotEmpty(messages);
    }

    [Fact]
    public void CloudCaches_FindPresentCacheFolders_AndReportAbsentOnesAsNotFound()
    {
        using var userData = new TestFolder("XDG_DATA_HOME");
        // This creates a 40-byte log under the redirected XDG_DATA_HOME.
        userData.File("Microsoft/OneDrive/logs/sync.log", new string('l', 40));

        var caches = new SystemToolsService().GetCloudDriveCaches();

        // The OneDrive logs folder is found under the redirected root, and its size is the sum of
        // its files.
        var oneDrive = caches.Single(c => c.Path == Path.Combine(userData.Path, "Microsoft", "OneDrive", "logs"));
        Assert.True(oneDrive.IsFound);
        Assert.Equal(40, oneDrive.SizeBytes);
        // An absent cache is still listed, with IsFound false.
        Assert.False(caches.Single(c => c.Path == Path.Combine(userData.Path, "Google", "DriveFS", "Logs")).IsFound);
    }

    /// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SyncProgress : IProgress<string>
    {
        /// <summary>
        /// Report calls this delegate directly, so messages are added in order before
        /// FindDuplicatesAsync completes.
        /// </summary>
        private readonly Action<string> _report;
        public SyncProgress(Action<string> report) => _report = report;
        public void Report(string value) => _report(value);
    }
}
