using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXNORIA.Services;

namespace IXNORIA
{
    // The launcher's log: %LocalAppData%\NorvoLia\logs\launcher.log (the folder openLogs opens);
    // critical entries are handed on to the log relay when one is set.
    public sealed class Logger
    {
        private static readonly SemaphoreSlim s_gate = new SemaphoreSlim(1, 1);
        private readonly LogRelayService _relay;

        public Logger(LogRelayService relay = null) { _relay = relay; }

        public static string LogDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoLia", "logs");

        public async Task LogCriticalAsync(string message)
        {
            await WriteAsync("CRITICAL", message).ConfigureAwait(false);
            try { _relay?.Enqueue("security", "CRITICAL", message ?? "", "FF4D4D", priority: true); } catch { }
        }

        private static async Task WriteAsync(string level, string message)
        {
            await s_gate.WaitAsync().ConfigureAwait(false);
            try
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, "launcher.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}", Encoding.UTF8);
            }
            catch { }
            finally { s_gate.Release(); }
        }
    }
}
