/*
 * Runs the API built beside the tests as its own dotnet process for the life of a test class, and
 * gives the tests synchronous helpers. Use resets the settings to that API with no session, LogIn
 * stores a fresh session for the seeded user, and Get sends an authorized GET and returns its
 * status and body. Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using RSecurityBackend.Models.Auth.ViewModels;

namespace ExcelMoaddiyan.Tests
{
    /// <summary>
    /// Starts stubs/TaxInvoiceApi (built beside this project by the solution) on a free loopback
    /// port and points the program's API root at it.
    /// </summary>
    public sealed class TaxInvoiceApiStandIn : IDisposable
    {
        readonly Process _process;

        public TaxInvoiceApiStandIn()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so the API process can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ApiRoot = $"http://127.0.0.1:{port}/";

            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder to the one holding the solution file; at the
            // file-system root GetDirectoryName gives null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "TaxInvoiceSuite.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // For a base directory ending in bin/Release/<framework>/, the parent's name is
            // Release, giving stubs/TaxInvoiceApi/bin/Release/net10.0/TaxInvoiceApi.dll.
            var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            var dll = Path.Combine(root, "stubs", "TaxInvoiceApi", "bin", configuration, "net10.0", "TaxInvoiceApi.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {ApiRoot.TrimEnd('/')}") { UseShellExecute = false });

            // Up to 100 tries 200 ms apart, about 20 seconds; if no connection succeeds, the
            // constructor goes on anyway.
            for (var i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            Use();
        }

        public string ApiRoot { get; }

        /// <summary>
        /// Points the settings at this stand-in and clears any stored session and company list.
        /// </summary>
        public void Use()
        {
            var settings = ExcelMoaddiyan.Properties.Settings.Default;
            settings["ApiRoot"] = ApiRoot;
            settings.LoggenOnUserJson = "";
            settings.Token = "";
            settings.SessionId = Guid.Empty;
            settings.WorkspacesJson = "";
            settings.WorkspaceId = Guid.Empty;
            settings.MappingId = Guid.Empty;
        }

        /// <summary>
        /// Logs the seed's user in and stores the session as the login window does.
        /// </summary>
        public LoggedOnUserModel LogIn()
        {
            using (var httpClient = new HttpClient())
            {
                var response = httpClient.PostAsync(ApiRoot + "api/users/login",
                    new StringContent("{\"username\":\"demo\",\"password\":\"demo1234\"}", Encoding.UTF8, "application/json")).Result;
                var json = response.Content.ReadAsStringAsync().Result;
                var user = JsonConvert.DeserializeObject<LoggedOnUserModel>(json);
                // Stored like the login window stores it, but without Save.
                ExcelMoaddiyan.Properties.Settings.Default.LoggenOnUserJson = json;
                ExcelMoaddiyan.Properties.Settings.Default.Token = user.Token;
                ExcelMoaddiyan.Properties.Settings.Default.SessionId = user.SessionId;
                return user;
            }
        }

        public HttpStatusCode Get(string path, string token, out string body)
        {
            using (var httpClient = new HttpClient())
            {
                // The token is sent as given, so a test can also check that an ended session's
                // token is refused.
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                var response = httpClient.GetAsync(ApiRoot + path).Result;
                body = response.Content.ReadAsStringAsync().Result;
                return response.StatusCode;
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
