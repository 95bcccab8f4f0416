/*
 * Entry point for the launcher. It takes a per-session named mutex, waiting up to five seconds for
 * a closing instance to release it, and deletes a leftover DLL from the executable's folder. It
 * then uses a restart flag file to refuse starting after too many rapid consecutive starts.
 * Finally it installs crash logging to a temp file and runs MainForm.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace IXNORIA
{
    internal static class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex stays alive and held for the whole process lifetime.
        /// </summary>
        private static System.Threading.Mutex? _singleInstanceMutex;

        // Anti-loop por instalaciones residuales: el flag guarda "contador|ticks_UTC_inicio_intento|ISO".
        // Solo cuenta como "arranque rápido" el que ocurre antes de MinSurviveSecs tras el anterior;
        // si no, la cuenta se reinicia. Con más de MaxRapidStarts arranques rápidos seguidos
        // dentro de RapidWindowSecs, corta el loop y avisa.
        internal static readonly string RestartFlagPath =
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "NorvoLia", "launcher_restart.flag");
        private const int    MaxRapidStarts   = 4;
        private const int    RapidWindowSecs  = 60;
        private const int    MinSurviveSecs   = 30;

        /// <summary>
        /// Errors are ignored: a locked or missing file simply leaves things as they are.
        /// </summary>
        private static void RemoveResidualCoreAssembly()
        {
            try
            {
                string? appDir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
                if (string.IsNullOrWhiteSpace(appDir)) return;
                string melvinixPath = System.IO.Path.Combine(appDir, "MELVINIX.dll");
                if (System.IO.File.Exists(melvinixPath)) System.IO.File.Delete(melvinixPath);
            }
            catch { }
        }

        /// <summary>
        /// Records this start and returns true once the rapid-start count exceeds MaxRapidStarts.
        /// Any I/O or parse failure returns false, so startup is never blocked by the flag file
        /// itself.
        /// </summary>
        private static bool ShouldStopForLoop()
        {
            try
            {
                const long ticksInMin = TimeSpan.TicksPerSecond * RapidWindowSecs;
                int    count = 0;
                long   lastTicksUtc = 0L;
                long   now = DateTime.UtcNow.Ticks;

                if (File.Exists(RestartFlagPath))
                {
                    string raw = File.ReadAllText(RestartFlagPath) ?? "";
                    // Caps the amount of flag content parsed; a malformed file leaves the count at
                    // 0 and the timestamp at 0.
                    if (raw.Length > 256) raw = raw.Substring(0, 256);
                    string[] parts = raw.Split('|');
                    if (parts.Length >= 3)
                    {
                        int.TryParse(parts[0], out count);
                        long.TryParse(parts[1], out lastTicksUtc);
                    }
                }

                // A start counts as rapid only if the previous one was less than MinSurviveSecs
                // ago. Example: the last start was 10 s ago with count 2, so the file gets 3 and
                // startup continues. The last start was 45 s ago, so the count resets and the file
                // gets 1.
                bool survivedBefore = lastTicksUtc > 0L
                    && (now - lastTicksUtc) < TimeSpan.FromSeconds(MinSurviveSecs).Ticks;
                bool recent = (now - lastTicksUtc) <= ticksInMin;
                if (!survivedBefore || !recent) count = 0;

                string? dir = Path.GetDirectoryName(RestartFlagPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                File.WriteAllText(RestartFlagPath, (count + 1) + "|" + now + "|" + DateTime.UtcNow.ToString("o"));
                // The fifth rapid start in a row writes 5, which exceeds 4. The flag is then
                // deleted so the next manual start begins from zero.
                if (count + 1 > MaxRapidStarts) { File.Delete(RestartFlagPath); return true; }
                return false;
            }
            catch { return false; }
        }

        [STAThread]
        static void Main()
        {
            bool createdNew = false;
            try
            {
                // The "Local\" prefix scopes the mutex to the current user session. The
                // constructor requests initial ownership.
                _singleInstanceMutex = new System.Threading.Mutex(true, @"Local\NorvoLia.Launcher", out createdNew);
                if (!createdNew)
                {
                    // El reinicio normal del launcher hace Exit() y Start() inmediato. Esperar
                    // unos segundos evita que el proceso recién abierto muera como instancia
                    // "secundaria" mientras el anterior todavía libera los recursos.
                    try { createdNew = _singleInstanceMutex.WaitOne(TimeSpan.FromSeconds(5)); }
                    catch (System.Threading.AbandonedMutexException) { createdNew = true; }
                    if (!createdNew)
                    {
                        MessageBox.Show("NorvoLia Launcher todavía se está cerrando o ya está abierto. Espera unos segundos y usa la ventana existente.",
                            "NORVOLIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
            }
            catch { }
            RemoveResidualCoreAssembly();

            if (ShouldStopForLoop())
            {
                MessageBox.Show("El launcher se cerró varias veces seguidas al iniciar. Revisa la instalación o reinstálalo desde la web oficial.",
                    "NORVOLIA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RunApplicationAfterCoreCleanup();
        }

        /// <summary>
        /// NoInlining keeps the JIT from merging this body into Main, so it is compiled only when
        /// called, after RemoveResidualCoreAssembly has run.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunApplicationAfterCoreCleanup()
        {
            try { SelfIntegrity.BootstrapCheck(); } catch { }

            // CatchException routes UI-thread exceptions to ThreadException instead of
            // terminating. That handler logs the exception and shows a dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) =>
            {
                try { File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "melvinix_crash.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [ThreadException] " + e.Exception.ToString() + Environment.NewLine); } catch { }
                MessageBox.Show("Ocurrió un error inesperado. El launcher se reiniciará.", "NORVOLIA", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // Covers exceptions on non-UI threads; it only appends to the crash log.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try { File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "melvinix_crash.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [Unhandled] " + (e.ExceptionObject?.ToString() ?? "null") + Environment.NewLine); } catch { }
            };
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                try { File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "melvinix_crash.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [FATAL] " + ex.ToString() + Environment.NewLine); } catch { }
                MessageBox.Show("Error crítico. Por favor reinstala el launcher oficial.", "NORVOLIA", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
