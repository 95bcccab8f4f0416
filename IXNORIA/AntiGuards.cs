using System;
using System.Diagnostics;
using System.Threading;

namespace IXNORIA
{
    // Periodic self-protection checks of the launcher process; each reports what it saw through its callback.
    internal sealed class PeriodicCheck
    {
        private Timer _timer;
        private int _reported;

        public void Start(Func<string> check, Action<string> onDetected, int intervalMs)
        {
            Stop();
            _timer = new Timer(_ =>
            {
                string finding = null;
                try { finding = check(); } catch { }
                if (!string.IsNullOrEmpty(finding) && Interlocked.Exchange(ref _reported, 1) == 0)
                    try { onDetected?.Invoke(finding); } catch { }
            }, null, intervalMs, intervalMs);
        }

        public void Stop() { Interlocked.Exchange(ref _timer, null)?.Dispose(); }
    }

    /// <summary>A managed or native debugger attached to the launcher.</summary>
    public static class AntiDebug
    {
        private static readonly PeriodicCheck s_check = new PeriodicCheck();
        public static void Start(Action<string> onDetected) =>
            s_check.Start(() => Debugger.IsAttached ? "Depurador adjunto al launcher." : null, onDetected, 3000);
        public static void Stop() => s_check.Stop();
    }

    /// <summary>The launcher's executable changed on disk while it runs.</summary>
    public static class AntiTamper
    {
        private static readonly PeriodicCheck s_check = new PeriodicCheck();

        public static void Start(Action<string> onDetected)
        {
            string path = Process.GetCurrentProcess().MainModule?.FileName;
            string initial = StringProtector.Sha256FileHex(path);
            if (initial.Length == 0) return;
            s_check.Start(() =>
            {
                string now = StringProtector.Sha256FileHex(path);
                return now.Length > 0 && now != initial ? "El ejecutable del launcher fue modificado mientras se ejecutaba." : null;
            }, onDetected, 15000);
        }

        public static void Stop() => s_check.Stop();
    }

    /// <summary>Another process holding a handle that can read or write the launcher's memory (a dumper).</summary>
    public static class AntiDump
    {
        private static readonly PeriodicCheck s_check = new PeriodicCheck();
        public static void Start(Action<string> onDetected)
        {
            int self = Process.GetCurrentProcess().Id;
            s_check.Start(() => MemoryGuard.ScanOpenHandles(self), onDetected, 20000);
        }
        public static void Shutdown() => s_check.Stop();
    }
}
