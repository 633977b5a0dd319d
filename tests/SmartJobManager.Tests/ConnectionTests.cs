/*
 * Drives the real session code against the fixture's stub servers. It covers connecting as the
 * machine user, loading jobs, the UDP keep-alive, choosing a server by subnet, and registering API
 * keys again after the server refuses one. Tests change static settings and event handlers, so
 * each one that does restores them in a finally block. The checks read the results through
 * SessionManager, UniversalSettings, ApiCallerAccessor and the fixture's view of server state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;
using Xunit;

namespace FennoNo.SmartJobManager.Tests
{
    [Collection("Program")]
    public class ConnectionTests
    {
        private readonly ProgramFixture _fixture;

        public ConnectionTests(ProgramFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void MachineSessionConnectsLoadsItsUserAndJobsAndIsKeptAlive()
        {
            // A job is created and seen while connected, then the session is dropped. The job
            // count after the next Connect shows that connecting loads the jobs.
            _fixture.ConnectWithNoJobs();
            _fixture.AddJob("waiting.pdf");
            ProgramFixture.WaitUntil(() => JobManager.JobCount == 1);
            SessionManager.Disconnect();
            // The stub UDP server answers each PingLogin keep-alive by sending PingLogin back to
            // that user. Seeing that reply for the machine's user name proves the keep-alive
            // reached the server.
            var pings = new ManualResetEventSlim();
            EventHandler<Packet> onPacket = (sender, packet) =>
            {
                if (packet.PacketType == Packet.MessageTypes.PingLogin && packet.UserName == Environment.UserName)
                {
                    pings.Set();
                }
            };
            UdpClientHandler.PacketReceived += onPacket;

            try
            {
                SessionManager.Connect().Wait();

                Assert.True(SessionManager.IsConnected);
                Assert.Equal(Environment.UserName, SessionManager.MachineSession.User.Username);
                Assert.Equal(3, SessionManager.MachineSession.User.Accounts.Count);
                Assert.Equal("Test print server", SessionManager.CurrentServerInfo.Text);
                Assert.Equal(1, JobManager.JobCount);
                Assert.True(pings.Wait(TimeSpan.FromSeconds(10)), "the keep-alive was not answered");
            }
            finally
            {
                // PacketReceived is static, so a handler left attached would keep firing during
                // later tests.
                UdpClientHandler.PacketReceived -= onPacket;
            }
        }

        [Fact]
        public void UnknownMachineUserStaysDisconnected()
        {
            // Settings are rewritten, then the server settings and the caller are reset so the
            // next Connect reads them afresh. The test expects the client to register at the other
            // server but not to connect.
            _fixture.WriteSettings(alterServer: false);
            try
            {
                SessionManager.Disconnect();
                UniversalSettings.ResetServerSettings();
                ApiCallerAccessor.RefreshCaller();

                SessionManager.Connect().Wait();

                Assert.Equal($"https://localhost:{_fixture.OtherServerPort}", ApiCallerAccessor.Caller.BaseAddress);
                Assert.Contains(_fixture.State(_fixture.OtherServerPort)["clients"], x => (string)x["clientId"] == UniversalSettings.ApiKey);
                Assert.False(SessionManager.IsConnected);
            }
            finally
            {
                // Puts back the fixture's normal settings and rebuilds the caller from them for
                // the tests that follow.
                _fixture.WriteSettings(alterServer: true);
                UniversalSettings.ResetServerSettings();
                ApiCallerAccessor.RefreshCaller();
            }
        }

        [Fact]
        public void ServerIsSelectedBySubnetAndConnectMovesToIt()
        {
            _fixture.ConnectWithNoJobs();
            Assert.Equal(_fixture.ServerPort, UniversalSettings.Port);
            // Points the client at the other server. The test expects Connect to switch back to
            // the server picked by subnet and to rebuild the caller's address.
            UniversalSettings.SelectedServerInfo = new ServerInfo { Host = "localhost", Port = _fixture.OtherServerPort };
            ApiCallerAccessor.RefreshCaller();

            SessionManager.Connect().Wait();

            Assert.True(SessionManager.IsConnected);
            Assert.Equal(_fixture.ServerPort, UniversalSettings.SelectedServerInfo.Port);
            Assert.Equal($"https://localhost:{_fixture.ServerPort}", ApiCallerAccessor.Caller.BaseAddress);
        }

        [Fact]
        public void ClientRegistersWithoutAKeyAndAgainAfterTheServerRefusesIt()
        {
            _fixture.ConnectWithNoJobs();
            // Clearing the server settings leaves no API key, so the next call must register a new
            // client first.
            UniversalSettings.ResetServerSettings();
            ApiCallerAccessor.RefreshCaller();

            Assert.NotNull(ApiCallerAccessor.Caller.GetServerInfo().Result);

            var registered = UniversalSettings.ApiKey;
            Assert.Contains(_fixture.State()["clients"], x => (string)x["clientId"] == registered);
            // The key file holds "key:secret" encrypted with the program's entropy.
            Assert.Equal($"{registered}:{UniversalSettings.ApiSecret}", File.ReadAllText(_fixture.ApiKeyFile).Decrypt(UniversalSettings.Entropy));

            UniversalSettings.UpdateApiKeyAndSecret("forgotten", "by the server");
            ApiCallerAccessor.RefreshCaller();
            // Result wraps the failure in an AggregateException; its inner exception carries the
            // server's error code.
            var refused = Assert.ThrowsAny<AggregateException>(() => ApiCallerAccessor.Caller.GetServerInfo().Result);

            Assert.Equal("invalid_api_key", ((SmartJobManagerApiException)refused.InnerException).ErrorResponse.Error);
            // After the refusal, the key file is expected to be gone and the session dropped. The
            // next call registers a new key and writes the file again.
            Assert.False(File.Exists(_fixture.ApiKeyFile));
            Assert.False(SessionManager.IsConnected);
            Assert.NotNull(ApiCallerAccessor.Caller.GetServerInfo().Result);
            Assert.NotEqual(registered, UniversalSettings.ApiKey);
            Assert.True(File.Exists(_fixture.ApiKeyFile));
        }
    }
}
