using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IXNORIA;
using Xunit;

namespace NorvoLia.Tests
{
    // Login, heartbeat and logout of MainForm against the launcher API stand-in (stubs/launcher_api.py) on this machine.
    public class SessionTests : IDisposable
    {
        private readonly Process _api;

        public SessionTests()
        {
            int port;
            var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start(); port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            _api = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "launcher_api.py")}\" --port {port}") { UseShellExecute = false, RedirectStandardOutput = true });
            _api.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("NORVOLIA_API_URL", $"http://127.0.0.1:{port}/");
        }

        public void Dispose() { try { _api.Kill(); } catch { } }

        private static object Call(object form, string name, params object[] args) =>
            typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);

        private static string Field(object form, string name) =>
            (string)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        [Fact]
        public async Task KnownPlayerLogsInKeepsSessionAndLogsOut()
        {
            var form = FormatterServices.GetUninitializedObject(typeof(MainForm));
            typeof(MainForm).GetField("_sessionToken", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, "");

            Assert.False(await (Task<bool>)Call(form, "AuthenticateWebAsync", "Pedro_Ruiz"));
            Assert.Equal("", Field(form, "_sessionToken"));

            Assert.True(await (Task<bool>)Call(form, "AuthenticateWebAsync", "Carlos_Perez"));
            string token = Field(form, "_sessionToken");
            Assert.False(string.IsNullOrEmpty(token));
            Assert.Equal("1001", Field(form, "_activePlayerId"));

            await (Task)Call(form, "RegisterSessionHeartbeatAsync");
            Assert.Equal(token, Field(form, "_sessionToken"));

            await (Task)Call(form, "LogoutAsync");
            Assert.Equal("", Field(form, "_sessionToken"));

            // The stand-in no longer knows the session: a heartbeat with the old token ends it.
            typeof(MainForm).GetField("_sessionToken", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, token);
            await (Task)Call(form, "RegisterSessionHeartbeatAsync");
            Assert.Equal("", Field(form, "_sessionToken"));
        }
    }
}
