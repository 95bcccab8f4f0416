using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace IXNORIA
{
    // Memory scans of a process (the game or the launcher itself). Each returns a description of
    // what it found, or null when the process looks clean or cannot be opened.
    public static class MemoryGuard
    {
        private const uint PROCESS_QUERY_INFORMATION = 0x0400, PROCESS_VM_READ = 0x0010, PROCESS_DUP_HANDLE = 0x0040;
        private const uint MEM_COMMIT = 0x1000, MEM_PRIVATE = 0x20000, MEM_IMAGE = 0x1000000;
        private const uint PAGE_EXECUTE = 0x10, PAGE_EXECUTE_READ = 0x20, PAGE_EXECUTE_READWRITE = 0x40, PAGE_EXECUTE_WRITECOPY = 0x80;
        private const uint THREAD_QUERY_INFORMATION = 0x0040;

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORY_BASIC_INFORMATION
        {
            public IntPtr BaseAddress, AllocationBase; public uint AllocationProtect;
            public IntPtr RegionSize; public uint State, Protect, Type;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_HANDLE_ENTRY
        {
            public IntPtr Object, OwnerPid, Handle; public uint GrantedAccess; public ushort CreatorBackTraceIndex, ObjectTypeIndex; public uint HandleAttributes, Reserved;
        }

        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenThread(uint access, bool inherit, int tid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] private static extern IntPtr VirtualQueryEx(IntPtr process, IntPtr address, out MEMORY_BASIC_INFORMATION info, IntPtr length);
        [DllImport("kernel32.dll")] private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, int size, out int read);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("ntdll.dll")] private static extern int NtQueryInformationThread(IntPtr thread, int infoClass, out IntPtr info, int length, IntPtr returned);
        [DllImport("ntdll.dll")] private static extern int NtQuerySystemInformation(int infoClass, IntPtr buffer, int length, out int returned);
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)] private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);

        private static bool IsExecutable(uint protect) =>
            (protect & (PAGE_EXECUTE | PAGE_EXECUTE_READ | PAGE_EXECUTE_READWRITE | PAGE_EXECUTE_WRITECOPY)) != 0;

        private static string WithRegions(int pid, Func<IntPtr, MEMORY_BASIC_INFORMATION, string> inspect)
        {
            IntPtr process = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder();
                long address = 0;
                while (VirtualQueryEx(process, new IntPtr(address), out var mbi, (IntPtr)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION))) != IntPtr.Zero)
                {
                    if (mbi.State == MEM_COMMIT)
                    {
                        string finding = inspect(process, mbi);
                        if (!string.IsNullOrEmpty(finding)) sb.AppendLine(finding);
                    }
                    long next = mbi.BaseAddress.ToInt64() + mbi.RegionSize.ToInt64();
                    if (next <= address) break;
                    address = next;
                }
                return sb.Length > 0 ? sb.ToString().TrimEnd() : null;
            }
            finally { CloseHandle(process); }
        }

        private static bool StartsWithMz(IntPtr process, IntPtr address)
        {
            var header = new byte[2];
            return ReadProcessMemory(process, address, header, 2, out int read) && read == 2 && header[0] == (byte)'M' && header[1] == (byte)'Z';
        }

        // The process has exited, or its modules and threads cannot be read (protected, other bitness).
        private static bool IsGoneOrDenied(Exception e) =>
            e is ArgumentException || e is InvalidOperationException || e is System.ComponentModel.Win32Exception;

        private static List<KeyValuePair<long, long>> ModuleRanges(int pid)
        {
            var ranges = new List<KeyValuePair<long, long>>();
            try
            {
                using (var p = Process.GetProcessById(pid))
                    foreach (ProcessModule m in p.Modules)
                        ranges.Add(new KeyValuePair<long, long>(m.BaseAddress.ToInt64(), m.BaseAddress.ToInt64() + m.ModuleMemorySize));
            }
            catch (Exception e) when (IsGoneOrDenied(e)) { return null; }
            return ranges;
        }

        private static bool InModules(List<KeyValuePair<long, long>> ranges, long address) =>
            ranges.Exists(r => address >= r.Key && address < r.Value);

        /// <summary>Private memory that is writable and executable at once (shellcode, manual maps).</summary>
        public static string ScanProcessMemory(int pid) => WithRegions(pid, (process, mbi) =>
            mbi.Type == MEM_PRIVATE && (mbi.Protect & (PAGE_EXECUTE_READWRITE | PAGE_EXECUTE_WRITECOPY)) != 0
                ? $"Región RWX privada 0x{mbi.BaseAddress.ToInt64():X} ({mbi.RegionSize.ToInt64()} bytes)" : null);

        /// <summary>A PE image (MZ) at the start of private executable memory: a manually mapped DLL.</summary>
        public static string ScanForPeInNonImageMemory(int pid) => WithRegions(pid, (process, mbi) =>
            mbi.Type != MEM_IMAGE && IsExecutable(mbi.Protect) && mbi.BaseAddress == mbi.AllocationBase && StartsWithMz(process, mbi.BaseAddress)
                ? $"PE en memoria no-imagen 0x{mbi.BaseAddress.ToInt64():X} ({mbi.RegionSize.ToInt64()} bytes)" : null);

        /// <summary>Image mappings with a PE header that the loader's module list (PEB Ldr) does not name.</summary>
        public static string VerifyPebLdrIntegrity(int pid)
        {
            var modules = ModuleRanges(pid);
            if (modules == null) return null;
            return WithRegions(pid, (process, mbi) =>
                mbi.Type == MEM_IMAGE && mbi.BaseAddress == mbi.AllocationBase && !InModules(modules, mbi.BaseAddress.ToInt64()) && StartsWithMz(process, mbi.BaseAddress)
                    ? $"Módulo desenlazado del PEB en 0x{mbi.BaseAddress.ToInt64():X}" : null);
        }

        private static IEnumerable<KeyValuePair<int, long>> ThreadStarts(int pid)
        {
            ProcessThreadCollection threads;
            try { using (var p = Process.GetProcessById(pid)) threads = p.Threads; }
            catch (Exception e) when (IsGoneOrDenied(e)) { yield break; }
            foreach (ProcessThread t in threads)
            {
                IntPtr thread = OpenThread(THREAD_QUERY_INFORMATION, false, t.Id);
                if (thread == IntPtr.Zero) continue;
                try
                {
                    // ThreadQuerySetWin32StartAddress = 9
                    if (NtQueryInformationThread(thread, 9, out IntPtr start, IntPtr.Size, IntPtr.Zero) == 0)
                        yield return new KeyValuePair<int, long>(t.Id, start.ToInt64());
                }
                finally { CloseHandle(thread); }
            }
        }

        /// <summary>Threads whose start address lies outside every loaded module.</summary>
        public static string ScanThreadStartAddresses(int pid)
        {
            var modules = ModuleRanges(pid);
            if (modules == null) return null;
            var sb = new StringBuilder();
            foreach (var t in ThreadStarts(pid))
                if (t.Value != 0 && !InModules(modules, t.Value))
                    sb.AppendLine($"Hilo {t.Key} inicia fuera de módulos en 0x{t.Value:X}");
            return sb.Length > 0 ? sb.ToString().TrimEnd() : null;
        }

        /// <summary>Threads that start in private executable memory (not backed by any image).</summary>
        public static string ScanHiddenThreads(int pid)
        {
            IntPtr process = OpenProcess(PROCESS_QUERY_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder();
                foreach (var t in ThreadStarts(pid))
                    if (t.Value != 0 && VirtualQueryEx(process, new IntPtr(t.Value), out var mbi, (IntPtr)Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION))) != IntPtr.Zero && mbi.Type != MEM_IMAGE)
                        sb.AppendLine($"Hilo oculto {t.Key} en memoria privada 0x{t.Value:X}");
                return sb.Length > 0 ? sb.ToString().TrimEnd() : null;
            }
            finally { CloseHandle(process); }
        }

        /// <summary>Jumps patched over the first bytes of loader functions (system DLLs share their base across processes).</summary>
        public static string ScanForInlineHooks(int pid)
        {
            IntPtr process = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder();
                foreach (var fn in new[] { "kernel32.dll!LoadLibraryA", "kernel32.dll!LoadLibraryW", "kernel32.dll!CreateRemoteThread", "ntdll.dll!LdrLoadDll", "ntdll.dll!NtProtectVirtualMemory" })
                {
                    var parts = fn.Split('!');
                    IntPtr address = GetProcAddress(GetModuleHandle(parts[0]), parts[1]);
                    if (address == IntPtr.Zero) continue;
                    var own = new byte[8]; var remote = new byte[8];
                    Marshal.Copy(address, own, 0, 8);
                    if (!ReadProcessMemory(process, address, remote, 8, out int read) || read != 8) continue;
                    bool jump = remote[0] == 0xE9 || remote[0] == 0xEB || (remote[0] == 0xFF && remote[1] == 0x25) || (remote[0] == 0x68 && remote[5] == 0xC3);
                    if (jump && !BitConverter.ToString(own).Equals(BitConverter.ToString(remote)))
                        sb.AppendLine($"Hook en {fn}: {BitConverter.ToString(remote)}");
                }
                return sb.Length > 0 ? sb.ToString().TrimEnd() : null;
            }
            finally { CloseHandle(process); }
        }

        /// <summary>Other processes holding a handle to the target with write, inject or read-memory rights.</summary>
        public static string ScanOpenHandles(int pid)
        {
            int length = 1 << 20;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int status;
                while (true)
                {
                    buffer = Marshal.AllocHGlobal(length);
                    status = NtQuerySystemInformation(64, buffer, length, out int needed); // SystemExtendedHandleInformation
                    if (status != unchecked((int)0xC0000004)) break; // STATUS_INFO_LENGTH_MISMATCH
                    Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero;
                    length = Math.Max(length * 2, needed + 65536);
                    if (length > 256 << 20) return null;
                }
                if (status != 0) return null;

                IntPtr target = OpenProcess(PROCESS_QUERY_INFORMATION, false, pid);
                if (target == IntPtr.Zero) return null;
                try
                {
                    // The kernel object of the game process: our own handle to it, found in the table.
                    long count = Marshal.ReadIntPtr(buffer).ToInt64();
                    int entrySize = Marshal.SizeOf(typeof(SYSTEM_HANDLE_ENTRY));
                    var entries = new List<SYSTEM_HANDLE_ENTRY>();
                    IntPtr gameObject = IntPtr.Zero;
                    int self = Process.GetCurrentProcess().Id;
                    for (long i = 0; i < count; i++)
                    {
                        var e = (SYSTEM_HANDLE_ENTRY)Marshal.PtrToStructure(buffer + 2 * IntPtr.Size + (int)(i * entrySize), typeof(SYSTEM_HANDLE_ENTRY));
                        if (e.OwnerPid.ToInt64() == self && e.Handle == target) gameObject = e.Object;
                        entries.Add(e);
                    }
                    if (gameObject == IntPtr.Zero) return null;

                    const uint dangerous = 0x0002 | 0x0008 | 0x0020 | 0x0010; // CREATE_THREAD, VM_OPERATION, VM_WRITE, VM_READ
                    var sb = new StringBuilder();
                    foreach (var e in entries)
                    {
                        int ownerPid = (int)e.OwnerPid.ToInt64();
                        if (e.Object != gameObject || ownerPid == self || ownerPid == pid || (e.GrantedAccess & dangerous) == 0) continue;
                        string owner = "?", ownerPath = null;
                        try { using (var p = Process.GetProcessById(ownerPid)) { owner = p.ProcessName; ownerPath = ImagePath(ownerPid) ?? p.MainModule?.FileName; } } catch { }
                        if (owner.Equals("csrss", StringComparison.OrdinalIgnoreCase) || owner.Equals("lsass", StringComparison.OrdinalIgnoreCase) || owner.Equals("System", StringComparison.OrdinalIgnoreCase)) continue;
                        // Microsoft-signed system and security software (Defender, Task Manager) opens such handles too.
                        if (ownerPath != null && IsTrustedSignedFile(ownerPath) && IsMicrosoftSigned(ownerPath)) continue;
                        sb.AppendLine($"{owner} (PID {ownerPid}) acceso 0x{e.GrantedAccess:X}");
                    }
                    return sb.Length > 0 ? sb.ToString().TrimEnd() : null;
                }
                finally { CloseHandle(target); }
            }
            finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
        }

        // The image path of a process, also for elevated and protected ones whose main module cannot be read.
        private static string ImagePath(int pid)
        {
            IntPtr process = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
            if (process == IntPtr.Zero) return null;
            try
            {
                var name = new StringBuilder(1024); int size = name.Capacity;
                return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString() : null;
            }
            finally { CloseHandle(process); }
        }

        private static bool IsMicrosoftSigned(string path)
        {
            try { return System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path).Subject.Contains("O=Microsoft Corporation"); }
            catch { return false; }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO { public int cbStruct; public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public int cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData; public int dwUIChoice, fdwRevocationChecks, dwUnionChoice;
            public IntPtr pFile; public int dwStateAction; public IntPtr hWVTStateData; public IntPtr pwszURLReference; public int dwProvFlags, dwUIContext;
        }

        /// <summary>Authenticode check of a file (WinVerifyTrust, WINTRUST_ACTION_GENERIC_VERIFY_V2).</summary>
        public static bool IsTrustedSignedFile(string path)
        {
            var file = new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = path };
            IntPtr pFile = Marshal.AllocHGlobal(file.cbStruct);
            IntPtr pData = IntPtr.Zero;
            bool copied = false;
            try
            {
                Marshal.StructureToPtr(file, pFile, false);
                copied = true;
                var data = new WINTRUST_DATA { cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                pData = Marshal.AllocHGlobal(data.cbStruct);
                Marshal.StructureToPtr(data, pData, false);
                return WinVerifyTrust(new IntPtr(-1), new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), pData) == 0;
            }
            finally
            {
                if (copied) Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
                if (pData != IntPtr.Zero) Marshal.FreeHGlobal(pData);
            }
        }
    }
}
