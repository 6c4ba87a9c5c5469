/*
 * Test helpers that run python3 scripts from a stubs folder. The folder is found by walking up
 * from the test binaries, and a constructor returns only once the script's TCP port accepts
 * connections. Dispose kills the process. SqlServerStandIn runs on fixed port 1433, and the
 * collection fixture shares one instance across the "StandIns" test classes. Parallel runs are
 * disabled assembly-wide, so tests never compete for that port or for HttpContext.Current.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs a stand-in from stubs/ until disposed.
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly Process _process;

        public StandIn(string script, int port, string arguments = "")
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // If no parent has stubs, GetDirectoryName eventually returns null, and Path.Combine
            // then throws ArgumentNullException.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            // Extra arguments are appended as given, so callers quote any paths themselves, as the
            // tests do.
            var start = new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", script)}\" --port {port} {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            _process = Process.Start(start);
            // Redirected stderr is drained asynchronously, so the script cannot block on a full
            // pipe.
            _process.BeginErrorReadLine();
            // The loop tries 101 times, 100 ms apart, which is about ten seconds. Once i reaches
            // 100 the filter fails, and the SocketException leaves the constructor.
            for (var i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the OS assign a free loopback port, which is read and released at once
            // for the script to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // WaitForExit follows Kill so the port is free before the next test starts another
            // script.
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }

    /// <summary>
    /// The SQL Server stand-in on the port and login that the shipped DB.config names, over a
    /// fresh data folder.
    /// </summary>
    public sealed class SqlServerStandIn : StandIn
    {
        public SqlServerStandIn()
            : base("sqlserver.py", 1433, "--data \"" + Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N")) + "\"")
        {
        }
    }

    /// <summary>
    /// xUnit creates one SqlServerStandIn for every class in this collection and disposes it after
    /// the last one finishes.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public sealed class StandInsCollection : ICollectionFixture<SqlServerStandIn>
    {
    }
}
