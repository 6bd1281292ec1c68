/*
 * Shared test helpers: a cloud stand-in on a free local port that RemoteApiClient is pointed at
 * through REMOTEPRINT_API_URL, and small PDFs with one "Page N" line per page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RemotePrint.CloudStandIn;
using RemotePrint.Server.Services;
using Xunit;

namespace RemotePrint.Server.Tests;

/// <summary>
/// Base for tests that need a running CloudServer and a RemoteApiClient talking to it; each test
/// instance gets its own port and server, both released in Dispose.
/// </summary>
public abstract class CloudTest : IDisposable
{
    /// <summary>
    /// Passed to CloudServer wrapped in TextWriter.Synchronized, so writes from server threads do
    /// not interleave.
    /// </summary>
    internal readonly StringWriter Mail = new();
    internal readonly CloudServer Cloud;
    internal readonly RemoteApiClient Api;

    protected CloudTest(string updateVersion = "1.0.5")
    {
        // Port 0 lets the OS pick a free port; the listener is stopped again so CloudServer can
        // bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        // Set before RemoteApiClient is constructed, so the client is created with this test's URL
        // in place.
        Environment.SetEnvironmentVariable("REMOTEPRINT_API_URL", url);
        Cloud = new CloudServer(url, updateVersion, TextWriter.Synchronized(Mail));
        Cloud.Start();
        Api = new RemoteApiClient();
    }

    internal async Task<Account> RegisterAsync(string serverId, string password = "secret-1")
    {
        var (status, _) = await Api.PostJsonAsync("api/register", new { email = serverId + "@example.test", server_name = serverId, password });
        Assert.Equal(HttpStatusCode.Created, status);
        // Single throws unless exactly one account has this ServerId, so registering the same id
        // twice in one test fails here.
        return Cloud.Accounts.Single(account => account.ServerId == serverId);
    }

    public void Dispose()
    {
        Api.Dispose();
        Cloud.Dispose();
    }
}

internal static class TestPdf
{
    public static string Write(int pages)
    {
        // Object numbers are the list index plus one: 1 is the catalog, 2 the page tree (filled in
        // after the loop, once the kids are known), 3 the Helvetica font.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var kids = new List<string>();
        for (int page = 1; page <= pages; page++)
        {
            var content = $"BT /F1 36 Tf 72 700 Td (Page {page}) Tj ET";
            // Each page object and its content stream take the next two numbers; with pages=1 the
            // page is object 4 and its contents object 5.
            kids.Add($"{objects.Count + 1} 0 R");
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages} >>";

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            // These are character counts, which equal byte offsets because every character is
            // ASCII.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // The count includes the free entry 0, so three pages (9 objects) give 10; each entry line
        // is 20 bytes long, as the xref format requires.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        var path = Path.Combine(Path.GetTempPath(), $"remoteprint-test-{Guid.NewGuid():N}.pdf");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }
}
