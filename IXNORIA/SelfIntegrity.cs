/*
 * Checks at runtime that this process's own executable image, and two system DLLs loaded into it,
 * still match their files on disk, and ends the process when they do not. BootstrapCheck runs
 * first: it checks the MZ and PE signatures, exits on a bad header, and caches the disk bytes of
 * the executable's .text section in static fields that VerifyOwnTextSection later compares with
 * memory. Start launches one background loop that, after 10 s and then every 45 s, runs three
 * checks: own .text bytes, import address table ranges, and system DLL .text bytes. On any finding
 * the loop logs, raises OnCorruptionDetected and calls SecurityTerminator.Terminate. A check that
 * cannot run (unreadable file, failed memory read, exception) reports nothing rather than
 * corruption.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Windows.Forms;

namespace IXNORIA
{
    /// <summary>
    /// Auto-integridade nativa do executável em runtime.
    /// Compara os bytes da secção .text residentes na memória com os bytes do
    /// ficheiro em disco, verifica a plausibilidade das entradas do IAT e compara
    /// DLLs críticas do sistema com as suas cópias em disco. Se a diferença
    /// ultrapassar o limiar, executa terminação nativa.
    /// </summary>
    public static class SelfIntegrity
    {
        /// <summary>
        /// Used with the current-process handle to copy bytes of mapped images into managed arrays;
        /// callers skip a check when the read fails or returns too few bytes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, Byte[] lpBuffer, Int32 dwSize, out Int32 lpNumberOfBytesRead);

        /// <summary>
        /// With null this returns the executable's own module handle, which is its load address;
        /// with a DLL name it returns zero unless that DLL is already loaded in this process.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetModuleHandle(String lpModuleName);

        /// <summary>
        /// Fills MODULEINFO for a loaded module; only lpBaseOfDll is read by the shown code.
        /// </summary>
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern Boolean GetModuleInformation(IntPtr hProcess, IntPtr hModule, out MODULEINFO lpModuleInfo, UInt32 cb);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern Int32 GetCurrentProcessId();

        [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, StringBuilder lpFilename, UInt32 nSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean VirtualQuery(IntPtr lpAddress, out MEMORY_BASIC_INFORMATION lpBuffer, UInt32 dwLength);

        private const UInt32 kHeaderReadSize = 4096;
        private const UInt32 kMaxImageSize = 16 * 1024 * 1024;

        /// <summary>
        /// _Cts and _MonitorTask are created by Start and torn down by Stop; _Started is a 0/1 flag
        /// that lets only one loop run at a time.
        /// </summary>
        private static CancellationTokenSource _Cts;
        private static Task _MonitorTask;
        private static Int32 _Started;
        /// <summary>
        /// Holds the executable path after the first non-empty lookup, so later calls skip the
        /// lookup.
        /// </summary>
        private static String _CaminhoExeCache;
        /// <summary>
        /// These three are written together by LoadTextSectionFromDisk; _TextSectionVirtualSize
        /// holds the number of bytes actually copied, not the header's VirtualSize field.
        /// </summary>
        private static Byte[] _TextSectionExpected;
        private static UInt32 _TextSectionRva;
        private static UInt32 _TextSectionVirtualSize;

        /// <summary>
        /// Receives the reason text before the process is ended, both from BootstrapCheck and from
        /// the monitor loop.
        /// </summary>
        public static Action<String> OnCorruptionDetected;

        /// <summary>
        /// Verificação bloqueante executada ANTES de qualquer outra inicialização.
        /// Se o cabeçalho PE do executável for inválido, fecha imediatamente.
        /// </summary>
        public static Boolean BootstrapCheck()
        {
            // Any exception makes this return true, so a failure to perform the check does not
            // stop startup.
            try
            {
                String path = GetSelfPath();
                // An unknown or missing path passes without caching .text; VerifyOwnTextSection
                // retries the load later.
                if (String.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return true;

                if (!IsValidPeHeader(path))
                {
                    // Handler exceptions are swallowed so that the exit below still happens.
                    try { OnCorruptionDetected?.Invoke(SelfIntegrityText.InvalidPeHeader); } catch { }
                    // Exits with code 0; the false result is only for the signature, since the
                    // process is ending.
                    Environment.Exit(0);
                    return false;
                }

                // Caches the disk .text bytes for later comparisons; if parsing fails the cached
                // fields stay unset.
                LoadTextSectionFromDisk(path);
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The CompareExchange makes only the first call after load, or after Stop, start a loop;
        /// the logger is optional and only used for the critical log line.
        /// </summary>
        public static void Start(Logger logger = null)
        {
            if (Interlocked.CompareExchange(ref _Started, 1, 0) != 0)
                return;

            // The source is captured in a local so the running loop keeps its own token even after
            // Stop clears the field.
            CancellationTokenSource cts = _Cts = new CancellationTokenSource();
            _MonitorTask = Task.Run(async () =>
            {
                // Waits 10 s before the first round; cancellation during the wait throws and ends
                // the task.
                try { await Task.Delay(10000, cts.Token); } catch { return; }

                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        String path = GetSelfPath();
                        if (String.IsNullOrWhiteSpace(path) || !File.Exists(path))
                            continue;

                        // Gathers the non-empty message from each check; all three run every round
                        // so one report can name several findings.
                        List<String> criticalFindings = new List<String>();

                        // 1) .text byte-a-byte (memória vs disco dentro das seções .text)
                        String textFinding = VerifyOwnTextSection();
                        if (!String.IsNullOrWhiteSpace(textFinding))
                            criticalFindings.Add(textFinding);

                        // 2) Verificação IAT: ponteiros de importação no mapped image
                        String iatFinding = VerifyOwnIatIntegrity();
                        if (!String.IsNullOrWhiteSpace(iatFinding))
                            criticalFindings.Add(iatFinding);

                        // 3) Verificação de integridade de DLLs do sistema carregadas na nossa
                        //    address space.
                        String sysDllFinding = VerifyCriticalSystemDlls();
                        if (!String.IsNullOrWhiteSpace(sysDllFinding))
                            criticalFindings.Add(sysDllFinding);

                        // One finding of any kind is enough: log it, notify, then end the process
                        // through SecurityTerminator.
                        if (criticalFindings.Count > 0)
                        {
                            String corruptionReason = "Integridade nativa comprometida: " + String.Join(" ; ", criticalFindings);
                            if (logger != null)
                                await logger.LogCriticalAsync("[SelfIntegrity] " + corruptionReason);

                            OnCorruptionDetected?.Invoke(corruptionReason);

                            // Terminate normally ends the process; the return stops the loop if
                            // control ever comes back.
                            SecurityTerminator.Terminate(corruptionReason);
                            return;
                        }
                    }
                    catch
                    {
                    }

                    // 45 s between rounds; cancellation during this wait ends the task, while
                    // exceptions in a round are swallowed and the loop carries on.
                    try { await Task.Delay(45000, cts.Token); } catch { return; }
                }
            });
        }

        /// <summary>
        /// Order matters: cancel first so the pending delay wakes, wait up to 500 ms for the task,
        /// dispose the source, and only then clear the flag so Start can begin a new loop.
        /// </summary>
        public static void Stop()
        {
            try { _Cts?.Cancel(); } catch { }
            try { _MonitorTask?.Wait(500); } catch { }
            try { _Cts?.Dispose(); } catch { }
            _Cts = null;
            _MonitorTask = null;
            Interlocked.Exchange(ref _Started, 0);
        }

        /// <summary>
        /// Reads at most the first 4096 bytes and requires "MZ" at the start and "PE" followed by
        /// two zero bytes at the offset stored at 0x3C; for example, a stored offset of 0x80 means
        /// bytes 0x80 to 0x83 are checked.
        /// </summary>
        private static Boolean IsValidPeHeader(String path)
        {
            try
            {
                Byte[] file = new Byte[4096];
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Files shorter than 64 bytes cannot hold the 0x3C offset field and are
                    // rejected.
                    if (fs.Length < 64) return false;
                    fs.Read(file, 0, file.Length);
                }

                if (file[0] != (Byte)'M' || file[1] != (Byte)'Z')
                    return false;

                Int32 peOffset = BitConverter.ToInt32(file, 0x3C);
                // The signature must lie inside the 4096-byte buffer, so offsets above 4092 fail.
                if (peOffset <= 0 || peOffset + 4 > file.Length) return false;
                if (file[peOffset] != (Byte)'P' || file[peOffset + 1] != (Byte)'E'
                    || file[peOffset + 2] != 0 || file[peOffset + 3] != 0) return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parses the COFF header from the whole file: section count at PE offset + 6, optional
        /// header size at + 20, and 40-byte section headers starting right after the optional
        /// header.
        /// </summary>
        private static void LoadTextSectionFromDisk(String path)
        {
            try
            {
                Byte[] file;
                Int32 peOffset;
                Int32 optSize;
                UInt16 numberOfSections;

                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    file = new Byte[fs.Length];
                    fs.Read(file, 0, file.Length);
                }

                peOffset = BitConverter.ToInt32(file, 60);
                if (peOffset <= 0) return;

                numberOfSections = BitConverter.ToUInt16(file, peOffset + 6);
                optSize = BitConverter.ToUInt16(file, peOffset + 20);
                // Example: PE offset 0x80 with a 0xE0-byte optional header gives a section table
                // at 0x80 + 24 + 0xE0 = 0x178.
                Int32 sectionTable = peOffset + 24 + optSize;

                for (Int32 i = 0; i < numberOfSections; i++)
                {
                    Int32 off = sectionTable + i * 40;
                    if (off + 40 > file.Length) break;
                    // Section names are 8 bytes padded with zeros, hence the trim; only the first
                    // section named exactly ".text" is used.
                    String name = Encoding.ASCII.GetString(file, off, 8).TrimEnd('\0');
                    if (name != ".text") continue;

                    UInt32 virtSize = BitConverter.ToUInt32(file, off + 8);
                    UInt32 virtAddr = BitConverter.ToUInt32(file, off + 12);
                    UInt32 rawSize = BitConverter.ToUInt32(file, off + 16);
                    UInt32 rawPtr = BitConverter.ToUInt32(file, off + 20);

                    // Copies the smaller of VirtualSize and SizeOfRawData, e.g. 0x1200 when they
                    // are 0x1200 and 0x1400, so only bytes present both on disk and in the mapped
                    // section are compared.
                    UInt32 toCopy = Math.Min(virtSize, rawSize);
                    if (toCopy == 0) return;
                    // Clamps to the file's end: raw pointer 0x400 with 0x1200 bytes in a
                    // 0x1000-byte file copies 0xC00 bytes.
                    if ((UInt64)rawPtr + toCopy > (UInt64)file.Length)
                        toCopy = (UInt32)(file.Length - rawPtr);

                    _TextSectionExpected = new Byte[toCopy];
                    Array.Copy(file, (Int32)rawPtr, _TextSectionExpected, 0, (Int32)toCopy);
                    _TextSectionRva = virtAddr;
                    _TextSectionVirtualSize = toCopy;
                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a message when at least 20% of the compared .text bytes differ between memory
        /// and disk, and null when they match closely enough or when the comparison cannot be made.
        /// </summary>
        public static String VerifyOwnTextSection()
        {
            // Loads the disk copy on demand if BootstrapCheck did not cache it; still missing
            // means no check.
            if (_TextSectionExpected == null || _TextSectionVirtualSize == 0)
            {
                // Lazy: re-tenta carregar se ainda não estava disponível
                String p = GetSelfPath();
                if (!String.IsNullOrWhiteSpace(p) && File.Exists(p))
                    LoadTextSectionFromDisk(p);

                if (_TextSectionExpected == null)
                    return null;
            }

            try
            {
                IntPtr processHandle = GetCurrentProcess();
                IntPtr moduleBase = GetMainModuleBase();
                if (moduleBase == IntPtr.Zero) return null;

                // The live section sits at the module's load address plus the section's RVA from
                // the header.
                IntPtr liveAddr = new IntPtr(moduleBase.ToInt64() + _TextSectionRva);
                Byte[] liveCopy = new Byte[_TextSectionVirtualSize];
                Int32 bytesRead;
                // Fewer than 512 bytes read is treated as no comparison rather than as corruption.
                if (!ReadProcessMemory(processHandle, liveAddr, liveCopy, (Int32)_TextSectionVirtualSize, out bytesRead) || bytesRead < 512)
                    return null;

                // Conta os bytes diferentes; a partir de 20% considera adulterado.
                Int32 diff = 0;
                Int32 firstDiff = -1;
                // Compares only bytes both available in memory and cached from disk.
                Int32 limit = Math.Min(bytesRead, _TextSectionExpected.Length);
                for (Int32 i = 0; i < limit; i++)
                {
                    if (_TextSectionExpected[i] != liveCopy[i])
                    {
                        diff++;
                        if (firstDiff < 0) firstDiff = i;
                    }
                }

                // Example: 2500 differing bytes out of 10000 gives 25% and a report; 1500 gives
                // 15% and null; firstDiff is the offset inside the section of the first mismatch.
                Double pctDiff = limit > 0 ? diff * 100.0 / limit : 0;
                if (pctDiff >= 20.0)
                {
                    return String.Format(SelfIntegrityText.TextSectionModified, diff, limit)
                         + String.Format(SelfIntegrityText.PercentSuffix, pctDiff)
                         + String.Format(SelfIntegrityText.FirstChangeSuffix, firstDiff);
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Verifica o IAT do próprio executável em memória.
        /// Verificação simplificada: cada entrada do IAT em memória deve apontar para
        /// um endereço dentro de uma faixa plausível. Mais de dois descritores de
        /// importação com entradas fora da faixa indicam adulteração.
        /// </summary>
        public static String VerifyOwnIatIntegrity()
        {
            try
            {
                String path = GetSelfPath();
                if (String.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return null;

                // Lê o PE do disco para referência
                Byte[] file;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    file = new Byte[fs.Length];
                    fs.Read(file, 0, file.Length);
                }

                Int32 peOffset = BitConverter.ToInt32(file, 60);
                if (peOffset <= 0 || peOffset + 100 > file.Length) return null;

                // RVA e tamanho do diretório de importação (entrada 1 dos data directories: PE32 +96, PE32+ +112)
                Int32 dataDirOffset = peOffset + 24 + (BitConverter.ToUInt16(file, peOffset + 24) == 0x20B ? 112 : 96) + 8;
                Int32 importDirRVA = BitConverter.ToInt32(file, dataDirOffset);
                Int32 importDirSize = BitConverter.ToInt32(file, dataDirOffset + 4);
                // An image without an import directory has nothing to check.
                if (importDirRVA == 0 || importDirSize == 0) return null;

                UInt16 numberOfSections = BitConverter.ToUInt16(file, peOffset + 6);
                UInt16 optSize = BitConverter.ToUInt16(file, peOffset + 20);
                Int32 sectionTable = peOffset + 24 + optSize;

                IntPtr processHandle = GetCurrentProcess();
                IntPtr moduleBase = GetMainModuleBase();
                if (moduleBase == IntPtr.Zero) return null;

                // Percorre as import descriptors
                Int32 invalidCount = 0;
                // A file offset of 0 means the RVA lies in no section, so the walk is skipped.
                Int32 pos = (Int32)RvaToFileOffset((UInt32)importDirRVA, file, sectionTable, numberOfSections);
                if (pos == 0) return null;

                // Each import descriptor is 20 bytes with the DLL name RVA at +12 and FirstThunk
                // (the IAT RVA) at +16; both zero marks the end of the list.
                while (pos + 20 <= file.Length)
                {
                    UInt32 nameRva = BitConverter.ToUInt32(file, pos + 12);
                    UInt32 firstThunkRva = BitConverter.ToUInt32(file, pos + 16); // IAT RVA

                    if (nameRva == 0 && firstThunkRva == 0)
                        break; // terminator

                    if (firstThunkRva != 0)
                    {
                        // The IAT is read from memory, not from disk, because after loading it
                        // holds the resolved addresses of imported functions.
                        IntPtr liveIatAddr = new IntPtr(moduleBase.ToInt64() + firstThunkRva);
                        Int32 ptrSize = IntPtr.Size;
                        Int32 index = 0;

                        // Percorre os thunks do IAT no processo vivo (no máximo 1000 por DLL)
                        while (index < 1000)
                        {
                            IntPtr liveThunkAddr = new IntPtr(liveIatAddr.ToInt64() + index * ptrSize);
                            Byte[] thunkBytes = new Byte[ptrSize];
                            Int32 rd;
                            if (!ReadProcessMemory(processHandle, liveThunkAddr, thunkBytes, ptrSize, out rd) || rd < ptrSize)
                                break;

                            IntPtr liveValue = IntPtr.Size == 4
                                ? (IntPtr)BitConverter.ToInt32(thunkBytes, 0)
                                : (IntPtr)BitConverter.ToInt64(thunkBytes, 0);

                            if (liveValue == IntPtr.Zero)
                                break; // fim dos thunks desta DLL

                            // Em 32-bit, pula entradas com o bit alto ligado
                            if (IntPtr.Size == 4 && (liveValue.ToInt64() & 0x80000000L) != 0)
                            {
                                index++;
                                continue;
                            }

                            Int64 liveVa = liveValue.ToInt64();

                            // Accepted range is 0x400000 up to 0x7FFFFFFF for 32-bit or
                            // 0x7FFFFFFFFFFF for 64-bit; the first entry outside it counts its
                            // descriptor once and ends that descriptor's walk, so invalidCount
                            // counts descriptors, not entries.
                            if (liveVa < 0x400000L || liveVa > (IntPtr.Size == 4 ? 0x7FFFFFFFL : 0x7FFFFFFFFFFFL)) // user space range (conservador)
                            {
                                invalidCount++;
                                break;
                            }

                            index++;
                        }
                    }

                    pos += 20;
                    if (pos >= file.Length)
                        break;
                }

                // Three or more descriptors with an out-of-range entry produce a report; one or
                // two return null.
                if (invalidCount > 2)
                {
                    return String.Format(SelfIntegrityText.InvalidImportEntries, invalidCount) + SelfIntegrityText.ImportTableAltered;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Verifica integridade de DLLs críticas do sistema carregadas em NOSSA
        /// process address space, comparando a memória com a secção .text em disco.
        /// </summary>
        public static String VerifyCriticalSystemDlls()
        {
            try
            {
                List<String> findings = new List<String>();

                String firstFinding = VerifySystemDllTextSection(SelfIntegrityText.Ntdll);
                if (!String.IsNullOrWhiteSpace(firstFinding))
                    findings.Add(firstFinding);

                String secondFinding = VerifySystemDllTextSection(SelfIntegrityText.Kernel32);
                if (!String.IsNullOrWhiteSpace(secondFinding))
                    findings.Add(secondFinding);

                return findings.Count > 0 ? String.Join(SelfIntegrityText.FindingSeparator, findings) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compares the start of a loaded DLL's .text in memory with the same bytes from its file,
        /// using the same 20% threshold as the executable check.
        /// </summary>
        private static String VerifySystemDllTextSection(String dllName)
        {
            try
            {
                // Encontra o path da DLL
                String sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                // Looks in the System folder first and falls back to the folder named by
                // SelfIntegrityText.SysWow64 under the Windows folder.
                String dllPath = Path.Combine(sysDir, dllName);

                if (!File.Exists(dllPath))
                {
                    String winDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), SelfIntegrityText.SysWow64);
                    dllPath = Path.Combine(winDir, dllName);
                }

                if (!File.Exists(dllPath))
                    return null;

                // Lê os bytes da cópia em disco
                Byte[] originalBytes = ReadSystemDllTextSection(dllPath, out UInt32 textRva);
                if (originalBytes == null)
                    return null;

                // A DLL not loaded in this process gives zero here and is not checked.
                IntPtr dllHandle = GetModuleHandle(dllName);
                if (dllHandle == IntPtr.Zero)
                    return null;

                MODULEINFO modInfo;
                if (!GetModuleInformation(GetCurrentProcess(), dllHandle, out modInfo, (UInt32)Marshal.SizeOf(typeof(MODULEINFO))))
                    return null;

                // Lê os bytes do módulo que está na nossa memória
                UInt32 readSize = Math.Min(originalBytes.Length != 0 ? (UInt32)originalBytes.Length : 65536, 65536);
                Byte[] liveBytes = new Byte[readSize];
                Int32 rd;
                // Live address is the loaded base plus the .text RVA from the disk header; fewer
                // than 512 bytes read skips the check.
                if (!ReadProcessMemory(GetCurrentProcess(), new IntPtr(modInfo.lpBaseOfDll.ToInt64() + textRva), liveBytes, (Int32)readSize, out rd) || rd < 512)
                    return null;

                Int32 diff = 0;
                Int32 firstDiff = -1;
                Int32 limit = Math.Min(rd, originalBytes.Length);
                for (Int32 i = 0; i < limit; i++)
                {
                    if (originalBytes[i] != liveBytes[i])
                    {
                        diff++;
                        if (firstDiff < 0) firstDiff = i;
                    }
                }

                // Example: 16384 differing bytes out of 65536 gives 25% and a report naming the
                // DLL; fewer than 13108 differences give null.
                Double pctDiff = limit > 0 ? diff * 100.0 / limit : 0;
                if (pctDiff >= 20.0)
                {
                    return String.Format(SelfIntegrityText.SystemDllTextSectionModified, dllName, diff, limit)
                         + String.Format(SelfIntegrityText.SystemDllDiffSuffix, pctDiff, firstDiff);
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs the same three checks synchronously in the loop's order and returns false at the
        /// first finding, without notifying or terminating; checks that cannot run report nothing,
        /// so they pass.
        /// </summary>
        public static Boolean VerifyIntegrityNow()
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(VerifyOwnTextSection()))
                    return false;

                if (!String.IsNullOrWhiteSpace(VerifyOwnIatIntegrity()))
                    return false;

                if (!String.IsNullOrWhiteSpace(VerifyCriticalSystemDlls()))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same section-table walk as LoadTextSectionFromDisk but returns the bytes with the .text
        /// RVA through textRva instead of storing them in fields.
        /// </summary>
        private static Byte[] ReadSystemDllTextSection(String dllPath, out UInt32 textRva)
        {
            textRva = 0;
            try
            {
                Byte[] file;
                // FileShare.ReadWrite lets the file be opened even when another handle has it open
                // for writing.
                using (FileStream fs = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    file = new Byte[fs.Length];
                    fs.Read(file, 0, file.Length);
                }

                Int32 peOffset = BitConverter.ToInt32(file, 60);
                if (peOffset <= 0) return null;

                UInt16 numberOfSections = BitConverter.ToUInt16(file, peOffset + 6);
                UInt16 optSize = BitConverter.ToUInt16(file, peOffset + 20);
                Int32 sectionTable = peOffset + 24 + optSize;

                for (Int32 i = 0; i < numberOfSections; i++)
                {
                    Int32 off = sectionTable + i * 40;
                    if (off + 40 > file.Length) break;
                    String name = Encoding.ASCII.GetString(file, off, 8).TrimEnd('\0');
                    if (name != ".text") continue;

                    UInt32 virtSize = BitConverter.ToUInt32(file, off + 8);
                    textRva = BitConverter.ToUInt32(file, off + 12);
                    UInt32 rawSize = BitConverter.ToUInt32(file, off + 16);
                    UInt32 rawPtr = BitConverter.ToUInt32(file, off + 20);

                    UInt32 toCopy = Math.Min(virtSize, rawSize);
                    if (toCopy == 0) return null;
                    if ((UInt64)rawPtr + toCopy > (UInt64)file.Length)
                        toCopy = (UInt32)(file.Length - rawPtr);

                    Byte[] text = new Byte[toCopy];
                    Array.Copy(file, (Int32)rawPtr, text, 0, (Int32)toCopy);
                    return text;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries Application.ExecutablePath, then the entry assembly's location; an empty result is
        /// not kept as cached, so the lookup repeats on the next call.
        /// </summary>
        private static String GetSelfPath()
        {
            if (!String.IsNullOrWhiteSpace(_CaminhoExeCache))
                return _CaminhoExeCache;

            try
            {
                _CaminhoExeCache = Application.ExecutablePath;
                if (String.IsNullOrWhiteSpace(_CaminhoExeCache))
                    _CaminhoExeCache = Assembly.GetEntryAssembly()?.Location ?? String.Empty;
            }
            catch
            {
            }

            return _CaminhoExeCache;
        }

        /// <summary>
        /// GetModuleHandle(null) gives the executable's load address; Process.MainModule is the
        /// fallback, and zero makes every caller skip its check.
        /// </summary>
        private static IntPtr GetMainModuleBase()
        {
            try
            {
                IntPtr h = GetModuleHandle(null);
                if (h == IntPtr.Zero)
                {
                    using (Process p = Process.GetCurrentProcess())
                        return p.MainModule == null ? IntPtr.Zero : p.MainModule.BaseAddress;
                }
                return h;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Finds the section whose [VirtualAddress, VirtualAddress + VirtualSize) range holds the
        /// RVA and maps it to a file offset. Example: RVA 0x3050 in a section at 0x3000 with raw
        /// data at 0x1400 gives 0x1450; 0 means no section matched.
        /// </summary>
        private static UInt32 RvaToFileOffset(UInt32 rva, Byte[] file, Int32 sectionTable, Int32 numberOfSections)
        {
            for (Int32 i = 0; i < numberOfSections; i++)
            {
                Int32 off = sectionTable + i * 40;
                if (off + 40 > file.Length) break;

                UInt32 virtSize = BitConverter.ToUInt32(file, off + 8);
                UInt32 virtAddr = BitConverter.ToUInt32(file, off + 12);
                UInt32 rawPtr = BitConverter.ToUInt32(file, off + 20);

                if (rva >= virtAddr && rva < virtAddr + virtSize)
                    return rva - virtAddr + rawPtr;
            }
            return 0;
        }
    }

    /// <summary>
    /// Sequential layout mirrors the psapi MODULEINFO fields in order, and its marshalled size is
    /// passed as the cb argument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MODULEINFO
    {
        public IntPtr lpBaseOfDll;
        public UInt32 SizeOfImage;
        public IntPtr EntryPoint;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MEMORY_BASIC_INFORMATION
    {
        public IntPtr BaseAddress;
        public IntPtr AllocationBase;
        public UInt32 AllocationProtect;
        public IntPtr RegionSize;
        public UInt32 State;
        public UInt32 Protect;
        public UInt32 Type;
    }
}
