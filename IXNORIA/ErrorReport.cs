using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IXNORIA
{
    public static class ErrorReport
    {
        private static readonly object syncRoot = new object();
        private static readonly Dictionary<string, long> lastReportTicks = new Dictionary<string, long>();
        private const long DuplicateWindowMilliseconds = 300000;
        private const long MaximumLogBytes = 262144;
        private static string logPath;
        public static Action<string, string> Sink;

        public static void Report(Exception ex, string context)
        {
            if (ex == null) return;
            Report(context, ex.GetType().Name + ": " + ex.Message);
        }

        public static void Report(string context, string message)
        {
            try
            {
                context = string.IsNullOrWhiteSpace(context) ? "Unspecified operation" : context.Trim();
                message = message ?? RuntimeText.AuthenticationMessageEmpty;

                long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                lock (syncRoot)
                {
                    long previous;
                    if (lastReportTicks.TryGetValue(context, out previous) && now - previous < DuplicateWindowMilliseconds)
                        return;
                    lastReportTicks[context] = now;
                    if (lastReportTicks.Count > 200) lastReportTicks.Clear();
                }

                AppendLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + context + "] " + message);
                try { Sink?.Invoke(context, message); } catch { }
            }
            catch { }
        }

        private static void AppendLog(string line)
        {
            try
            {
                if (logPath == null)
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELVINIX", "Logs");
                    Directory.CreateDirectory(dir);
                    logPath = Path.Combine(dir, "errors.log");
                }

                var info = new FileInfo(logPath);
                if (info.Exists && info.Length > MaximumLogBytes)
                    File.WriteAllText(logPath, string.Empty);

                File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }
}
