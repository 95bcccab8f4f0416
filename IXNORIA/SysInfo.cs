/*
 * Decides once per process whether the machine counts as low end: two or fewer logical processors,
 * or at most 4 GiB of physical memory as reported by GlobalMemoryStatusEx. The answer is cached,
 * so later calls skip both checks.
 */
using System;
using System.Runtime.InteropServices;

namespace IXNORIA {
public static class SysInfo {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatusEx {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError=true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    /// <summary>
    /// -1 means not yet computed, 0 means not low end and 1 means low end.
    /// </summary>
    private static int cachedResult = -1;

    public static bool IsLowEnd() {
        if (cachedResult >= 0) {
            return cachedResult == 1;
        }
        try {
            bool lowEnd = Environment.ProcessorCount <= 2;
            if (!lowEnd) {
                MemoryStatusEx status = default(MemoryStatusEx);
                status.Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
                // 4294967296 bytes is 4 GiB. A zero TotalPhys is ignored so an empty report does
                // not mark the machine low end, and if the call fails the processor count alone
                // decides.
                if (GlobalMemoryStatusEx(ref status) && status.TotalPhys > 0UL && status.TotalPhys <= 4294967296UL) {
                    lowEnd = true;
                }
            }
            cachedResult = lowEnd ? 1 : 0;
        } catch {
            // Any exception caches "not low end", so the check is never retried.
            cachedResult = 0;
        }
        return cachedResult == 1;
    }
}
}
