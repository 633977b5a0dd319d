/*
 * Shared xUnit fixture that brings up two local HTTPS test servers and prepares this machine's
 * program settings before any test in the "Program" collection runs. The constructor finds the
 * stubs folder by climbing up from the test assembly, imports the certificate, builds the server
 * once into a temp folder, starts two processes on free ports and waits until each accepts TCP
 * connections. It then writes an encrypted server CSV that maps this machine's first IP address to
 * the primary server, clears the stored API key and settings, and writes fresh settings. Tests use
 * the Control client and the helpers to add jobs, read server state and poll for conditions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FennoNo.SmartJobManager.Tests
{
    /// <summary>
    /// Binds every class marked [Collection("Program")] to one ProgramFixture instance. xUnit runs
    /// the tests of one collection one after another, which matters because the session and job
    /// managers these tests drive are static.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>
    /// Starts the stand-in server (stubs/FennoNoServer) twice: "Server" with this project's test
    /// data, the one the subnet CSV selects, and "OtherServer" with the stand-in's sample data,
    /// which does not know this machine's user and is the one the settings name. Then it writes
    /// the settings the program reads, before any test touches the program.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Registry path of the program's settings, also used by the tests that write and delete
        /// the remembered sign-in.
        /// </summary>
        public const string SettingsKey = @"Software\FennoNo\Smart Job Manager\Settings";
        /// <summary>
        /// Every process started by Start, kept so Dispose can kill them.
        /// </summary>
        private readonly List<Process> _servers = new List<Process>();

        public ProgramFixture()
        {
            var tests = Path.GetDirectoryName(typeof(ProgramFixture).Assembly.Location);
            var root = new DirectoryInfo(tests);
            // Climbs one parent at a time from the test assembly's folder until it finds a folder
            // holding stubs/FennoNoServer, so the tests work from any depth of build output.
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "FennoNoServer")))
            {
                root = root.Parent;
            }

            var standIn = Path.Combine(root.FullName, "stubs", "FennoNoServer");
            var output = Path.Combine(Path.GetTempPath(), "sjm-standin");
            // Run fails the fixture on a non-zero exit code, so a failed certificate import or
            // server build stops the collection before any server starts.
            Run("cert-sync", $"--quiet --user \"{Path.Combine(standIn, "cert.pem")}\"");
            Run("dotnet", $"build \"{standIn}\" -o \"{output}\" -nologo -v q");

            var data = Path.Combine(output, "test-data.json");
            // Every MACHINE_USER in the copied test data becomes the current user name, so the
            // primary server's data names the account the program runs as.
            File.WriteAllText(data, File.ReadAllText(Path.Combine(tests, "standin-data.json"))
                .Replace("MACHINE_USER", Environment.UserName));
            ServerPort = FreePort();
            OtherServerPort = FreePort();
            // Only the primary server answers on the program's fixed UDP port. The second server
            // gets a free port because two processes cannot both bind the same one.
            Start(output, ServerPort, data, Constants.UdpServicePort);
            Start(output, OtherServerPort, Path.Combine(output, "sample-data.json"), FreePort());
            // Relative paths such as "jobs" resolve under /control/ of the primary server.
            Control = new HttpClient { BaseAddress = new Uri($"https://localhost:{ServerPort}/control/") };

            var csv = Path.Combine(output, "servers.csv");
            File.WriteAllText(csv, $"Host,Port,Subnet\nlocalhost,{ServerPort},{NetworkManager.IpAddresses.First()}/32\n".Encrypt(UniversalSettings.Entropy));
            CsvFile = csv;
            // No API key is stored yet: the first call registers this client.
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartJobManager");
            // File.Delete throws when the folder is missing but not when only the file is missing,
            // so the folder is created first.
            Directory.CreateDirectory(dataFolder);
            ApiKeyFile = Path.Combine(dataFolder, "SmartJobManager.dat");
            File.Delete(ApiKeyFile);
            // false makes the delete do nothing when the key does not exist yet.
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            // alterServer true turns on the CSV lookup written above. The port stored in the
            // settings names the second server.
            WriteSettings(alterServer: true);

        }

        public int ServerPort { get; }
        public int OtherServerPort { get; }
        public string CsvFile { get; }
        public string ApiKeyFile { get; }
        public HttpClient Control { get; }

        /// <summary>
        /// Settings as the setup command stores them (strings). The program reads them again on
        /// its next look for a stored sign-in, which the tests run without.
        /// </summary>
        public void WriteSettings(bool alterServer)
        {
            // Every value is written as a string, numbers and flags included, so the port and the
            // authentication mode go through ToString.
            using (var key = Registry.LocalMachine.CreateSubKey(SettingsKey))
            {
                key.SetValue("ServerAddress", "localhost");
                key.SetValue("ServerPort", OtherServerPort.ToString());
                key.SetValue("ServerSSL", "1");
                key.SetValue("AuthenticationType", ((int)UniversalSettings.AuthenticationModes.MachineSession).ToString());
                key.SetValue("LoginType", "upc");
                key.SetValue("RememberMe", "0");
                // With "0" only the server named in the settings is left, and that second server
                // does not know this machine's user.
                key.SetValue("AlterServer", alterServer ? "1" : "0");
                key.SetValue("AlterServerCsvFile", CsvFile);
            }

            // RememberMe is "0" and no sign-in was stored, so none may be found here.
            Assert.False(UniversalSettings.HasUserAuthenticationInfo);
        }

        public JObject State(int? port = null)
        {
            // The absolute URL lets the same client query either server; port defaults to the
            // primary one.
            return JObject.Parse(Control.GetStringAsync($"https://localhost:{port ?? ServerPort}/control/state").Result);
        }

        public JObject Job(int id)
        {
            // First throws when the state lists no job with this id.
            return (JObject)State()["jobs"].First(x => (int)x["id"] == id);
        }

        /// <summary>A job arrives at the server for this machine's user, as a print would.</summary>
        public int AddJob(string name, double cost = 1, object script = null)
        {
            // Newtonsoft keeps the anonymous type's member names, so the body has submitter, name,
            // pageCount, paper, cost and script. script is sent as null when it is not given.
            var job = new { submitter = Environment.UserName, name, pageCount = 2, paper = 5, cost, script };
            var response = Control.PostAsync("jobs", new StringContent(JsonConvert.SerializeObject(job), Encoding.UTF8, "application/json")).Result;
            // Returns the id the server assigned, read from the response body.
            return (int)JObject.Parse(response.Content.ReadAsStringAsync().Result)["id"];
        }

        /// <summary>Connected in machine-session mode with no jobs waiting.</summary>
        public void ConnectWithNoJobs()
        {
            // Connects only once; later test classes reuse the live session.
            if (!SessionManager.IsConnected)
            {
                SessionManager.Connect().Wait();
            }

            Assert.True(SessionManager.IsConnected);
            // Runs on every call, so each test class starts with no jobs in the manager.
            JobManager.DeleteAll();
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Polls every 50 ms for up to 15 seconds of wall clock. A condition that is already
            // true returns without sleeping.
            var deadline = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // The session ends before the servers it talks to are killed.
            SessionManager.Disconnect();
            Control.Dispose();
            foreach (var server in _servers)
            {
                server.Kill();
            }
        }

        private void Start(string output, int port, string data, int udpPort)
        {
            var server = Process.Start(StartInfo("dotnet", $"\"{Path.Combine(output, "FennoNoServer.dll")}\" --port {port} --data \"{data}\" --udp-port {udpPort}"));
            _servers.Add(server);
            // Waits until a TCP connect to the port succeeds. If the process has exited, the wait
            // fails at once instead of running out the 15 seconds.
            WaitUntil(() =>
            {
                using (var client = new TcpClient())
                {
                    try
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return true;
                    }
                    catch (SocketException)
                    {
                        Assert.False(server.HasExited, "the stand-in server stopped");
                        return false;
                    }
                }
            });
        }

        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(StartInfo(file, arguments)))
            {
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, $"{file} {arguments} failed");
            }
        }

        /// <summary>
        /// The MSBuild settings of the running test build are left out, so that the stand-in
        /// builds as a project of its own.
        /// </summary>
        private static ProcessStartInfo StartInfo(string file, string arguments)
        {
            // Changing Environment needs UseShellExecute turned off.
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            // The keys are copied with ToList before removal, because the dictionary cannot change
            // while it is being enumerated.
            foreach (var name in info.Environment.Keys.Where(x => x.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                info.Environment.Remove(name);
            }

            return info;
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port, which is read back and
            // released for a server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
