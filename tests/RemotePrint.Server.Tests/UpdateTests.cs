/*
 * Checks UpdateService against a CloudServer that advertises release 1.0.10: the release is
 * offered only to an older version, versions are compared numerically, and download progress ends
 * at the full file size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using RemotePrint.Server.Services;
using Xunit;

namespace RemotePrint.Server.Tests;

public class UpdateTests : CloudTest
{
    public UpdateTests() : base("1.0.10")
    {
    }

    [Fact]
    public async Task ANumericallyNewerReleaseIsOfferedAndDownloaded()
    {
        var updates = new UpdateService();
        Assert.Null(await updates.CheckAsync("1.0.10"));
        // As text, "1.0.5" sorts after "1.0.10", so getting an update here shows the comparison is
        // numeric.
        var update = await updates.CheckAsync("1.0.5");
        Assert.Equal("1.0.10", update!.Version);

        var reports = new List<(long Bytes, long Total)>();
        var path = await updates.DownloadInstallerAsync(update, new SynchronousProgress(reports.Add));

        var size = new FileInfo(path).Length;
        Assert.True(size > 0);
        Assert.Equal((size, size), reports[reports.Count - 1]);
    }

    /// <summary>
    /// Calls the delegate on the reporting thread, unlike Progress&lt;T&gt;, so every report is in
    /// the list before the download returns.
    /// </summary>
    private sealed class SynchronousProgress : IProgress<(long Bytes, long Total)>
    {
        private readonly Action<(long Bytes, long Total)> _report;
        public SynchronousProgress(Action<(long Bytes, long Total)> report) => _report = report;
        public void Report((long Bytes, long Total) value) => _report(value);
    }
}
