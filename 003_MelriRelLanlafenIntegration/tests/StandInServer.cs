/*
 * An xUnit collection fixture that launches a database server process from the test output folder.
 * The process runs on a free loopback port with its own temporary data folder. The fixture exposes
 * the server address and hands tests a connected TDbBrowser; Dispose kills the process and deletes
 * the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MelriRel.LanlafenIntegration.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in once for the test run, on a free port with a fresh data
    /// folder.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        public const string User = "sa";
        public const string Password = "StandIn#2026";
        readonly Process _process;
        readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N"));

        public StandInServer()
        {
            // Binding to port 0 lets the operating system pick a free port. The listener is
            // stopped at once so the child process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The comma form carries the port inside the server name passed to Connect.
            Server = $"127.0.0.1,{port}";
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "SqlServer.dll")}\" {port} \"{_dataFolder}\"")
            {
                RedirectStandardOutput = true,
            });
            // Blocks until the child writes its first line of output, so the constructor does not
            // return before that point.
            _process.StandardOutput.ReadLine();
        }

        public string Server { get; }

        /// <summary>
        /// Asserts that the connection succeeded, so a failed connect fails the calling test
        /// instead of returning an unconnected browser.
        /// </summary>
        public TDbBrowser Connect(string database = "")
        {
            var browser = new TDbBrowser("", "", "", "", "__Sys__");
            Assert.True(browser.Connect(Server, database, User, Password));
            return browser;
        }

        public void Dispose()
        {
            // Waits for the process to exit after the kill, so it no longer holds files in the
            // data folder when that folder is deleted recursively.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_dataFolder, true);
        }
    }

    /// <summary>
    /// All test classes placed in this collection share one StandInServer, created before the first
    /// of them runs and disposed after the last.
    /// </summary>
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInServer>
    {
    }
}
