using System;
using System.Threading;

namespace IXNORIA
{
    /// <summary>
    /// Encerramento de emergência: quando é detetada adulteração,
    /// termina o processo completo.
    /// </summary>
    public static class SecurityTerminator
    {
        public static Action<String> OnBeforeExit;

        private static Int32 _Terminating;

        /// <summary>
        /// Termina imediatamente. Não retorna. Chama OnBeforeExit e espera
        /// brevemente (no máximo 1500 ms) antes de matar o processo.
        /// </summary>
        public static void Terminate(String reason, Int32 graceMs = 500)
        {
            if (Interlocked.Exchange(ref _Terminating, 1) == 1)
            {
                // Outra thread já está a terminar o processo: esta espera por ele.
                Thread.Sleep(Timeout.Infinite);
                return;
            }

            try
            {
                Action<String> handler = OnBeforeExit;
                if (handler != null)
                    handler(reason);
            }
            catch
            {
            }

            try
            {
                Thread.Sleep(Math.Max(0, Math.Min(graceMs, 1500)));
            }
            catch
            {
            }

            Environment.Exit(0);
        }
    }
}
