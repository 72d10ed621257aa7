using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MasterCalculator.Tests
{
    // Finds the repository folders and starts the stand-ins of stubs/ for the tests.
    static class Stubs
    {
        public static string Repository
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port;
        }

        // Starts a python stand-in from stubs/ on a free port and waits until it accepts connections.
        public static Process Start(string script, out int port, string arguments = "")
        {
            port = FreePort();
            var process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repository, "stubs", script) + "\" " + port + " " + arguments) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return process; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException(script + " não respondeu.");
        }
    }
}
