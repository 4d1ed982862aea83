/*
 * Loopback helpers shared by the tests: an OS-chosen free port and a polling wait with a time
 * limit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TCPServerClient.Tests;

static class Loopback
{
    public const string Host = "127.0.0.1";

    public static int FreePort()
    {
        // Port 0 makes the OS pick an unused port, and the listener is stopped at once so the code
        // under test can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Polls until the condition holds; false once the seconds have passed.</summary>
    public static bool Until(Func<bool> condition, double seconds = 10)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is checked before the clock, so it runs at least once even with zero
            // seconds, and polls are 10 ms apart.
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(10);
        }
        return true;
    }
}
