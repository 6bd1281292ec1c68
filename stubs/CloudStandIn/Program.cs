/*
 * Stand-in for the RemotePrint cloud: serves the API and the update feed on this machine until
 * Enter is pressed or the process is stopped. One-time codes, which the cloud would send by
 * e-mail, are written to standard output.
 *   mono CloudStandIn.exe [--url http://127.0.0.1:5080/] [--update-version 1.0.5]
 */
using System;
using System.Threading;

namespace RemotePrint.CloudStandIn;

internal static class Program
{
    private static void Main(string[] args)
    {
        string url = "http://127.0.0.1:5080/", updateVersion = "1.0.5";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--url") url = args[i + 1];
            else if (args[i] == "--update-version") updateVersion = args[i + 1];
        }

        using var server = new CloudServer(url, updateVersion, Console.Out);
        server.Start();
        Console.WriteLine($"RemotePrint cloud stand-in listening on {url} (update feed offers {updateVersion}).");
        if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite);
        Console.ReadLine();
    }
}
