/*
 * Installs game packages into a folder without overwriting anything that differs, and holds the
 * launcher's helpers for progress reporting, dependency results, remote settings, dialogs and
 * colours. InspectPackageSafely reads only entry headers. It rejects unsafe archives and returns a
 * PackageLayout whose totals drive the progress and completeness checks.
 * ExtractPackageDirectlySafely takes such a layout and works in two passes: it verifies every
 * existing file first, then writes only the missing ones. ExtractPackageSafely runs the inspection
 * itself and then creates every entry as a new file. CopyWithoutReplacing applies the same
 * no-overwrite rules to a plain folder. The instance helpers post their UI updates through
 * BeginInvoke and ignore any exceptions.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using Guna.UI2.WinForms;

namespace IXNORIA
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Holds the scanner created by the latest RunForensicListing call; each call replaces it.
        /// </summary>
        private ForensicScanner _forensicScanner;
        /// <summary>
        /// While false, ReportTransferProgress drops every report.
        /// </summary>
        private bool _isLaunching;

        /// <summary>
        /// Reads the archive twice. The first pass writes no files and aborts on any conflict, such
        /// as a folder in a file's place or an existing file whose content differs. The second pass
        /// creates only the files that are still missing. Existing files add their declared size to
        /// the byte count, so the final comparison with layout.TotalBytes still holds. Both
        /// progress callbacks are throttled, and each gets one final report after its pass.
        /// </summary>
        private static void ExtractPackageDirectlySafely(
            string archive,
            string destination,
            PackageLayout layout,
            System.Threading.CancellationToken token,
            Action<int> existingCheckProgress,
            Action<long, long, int, int> progress)
        {
            Directory.CreateDirectory(destination);
            DirectoryInfo destinationDirectory = new DirectoryInfo(destination);
            // A destination that is itself a junction or symbolic link is refused, so entries
            // cannot land wherever the link points.
            if ((destinationDirectory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("La carpeta elegida es un enlace y no se puede usar para la instalación.");
            // The full path gets exactly one trailing separator and is passed to both helpers as
            // the root that every entry path is resolved against.
            string destinationRoot = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int checkedFiles = 0;
            Stopwatch existingCheckClock = Stopwatch.StartNew();
            // Starting at -250 makes the first throttle check pass at once, so progress is
            // reported for the first file.
            long lastExistingCheckUpdate = -250;

            using (SharpCompress.Readers.IReader verifier =
                SharpCompress.Readers.ReaderFactory.OpenReader(archive))
            {
                // Verification pass: a conflict anywhere throws before the second pass writes a
                // single file.
                while (verifier.MoveToNextEntry())
                {
                    token.ThrowIfCancellationRequested();
                    SharpCompress.Common.IEntry verifyEntry = verifier.Entry;
                    // This counts every entry, directories included, although only file entries
                    // trigger a progress report.
                    checkedFiles++;
                    string verifyPath =
                        GetSafeArchiveDestination(destinationRoot, verifyEntry.Key);
                    if (!verifyEntry.IsDirectory)
                    {
                        EnsureSafeDestinationParent(destinationRoot, verifyPath);
                        // A directory sitting at a file's target path is never replaced; the
                        // install stops instead.
                        if (Directory.Exists(verifyPath))
                            throw new IOException("Ya existe una carpeta con el mismo nombre: " + verifyPath + ". No se sobrescribió.");
                        // An existing file is accepted only if EntryMatchesFile finds its content
                        // equal to the entry's. A different file aborts.
                        if (File.Exists(verifyPath))
                        {
                            using (SharpCompress.Common.EntryStream entry =
                                verifier.OpenEntryStream())
                            {
                                if (!EntryMatchesFile(entry, verifyPath, token))
                                    throw new IOException(
                                        "Ya existe un archivo diferente: " + verifyPath +
                                        ". No se sobrescribió.");
                            }
                        }
                        // Reports at most once per 250 ms, so large archives do not flood the
                        // callback.
                        if (existingCheckProgress != null &&
                            existingCheckClock.ElapsedMilliseconds - lastExistingCheckUpdate >= 250)
                        {
                            lastExistingCheckUpdate = existingCheckClock.ElapsedMilliseconds;
                            existingCheckProgress(checkedFiles);
                        }
                    }
                }
            }
            // A final unthrottled report delivers the exact count of checked entries.
            if (existingCheckProgress != null) existingCheckProgress(checkedFiles);

            // Writing pass. Its counters are separate from the verification pass, so progress
            // restarts from zero.
            long written = 0;
            int writtenFiles = 0;
            Stopwatch clock = Stopwatch.StartNew();
            long lastUpdate = -250;
            using (SharpCompress.Readers.IReader reader =
                SharpCompress.Readers.ReaderFactory.OpenReader(archive))
            {
                while (reader.MoveToNextEntry())
                {
                    token.ThrowIfCancellationRequested();
                    SharpCompress.Common.IEntry entry = reader.Entry;
                    // Directories count here too, which matches TotalFiles from
                    // InspectPackageSafely, since that also counts every entry.
                    writtenFiles++;
                    string directPath =
                        GetSafeArchiveDestination(destinationRoot, entry.Key);
                    if (entry.IsDirectory)
                    {
                        EnsureSafeDestinationParent(destinationRoot, directPath);
                        Directory.CreateDirectory(directPath);
                        continue;
                    }
                    EnsureSafeDestinationParent(destinationRoot, directPath);
                    // The first pass has already shown this file to be identical, so it is
                    // skipped. Only its size is counted. Example: entries of 10, 20 and 30 bytes
                    // where the first exists give 10, then 30, then 60, which equals TotalBytes.
                    if (File.Exists(directPath))
                    {
                        written += Math.Max(0, entry.Size);
                    }
                    else
                    {
                        // FileMode.CreateNew throws if the file appeared since the first pass, so
                        // nothing is ever overwritten.
                        Directory.CreateDirectory(Path.GetDirectoryName(directPath));
                        using (SharpCompress.Common.EntryStream stream = reader.OpenEntryStream())
                        using (FileStream output = new FileStream(
                            directPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[128 * 1024];
                            int read;
                            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                written += read;
                                output.Write(buffer, 0, read);
                                // Reports during a copy are throttled to one per 200 ms.
                                if (progress != null &&
                                    clock.ElapsedMilliseconds - lastUpdate >= 200)
                                {
                                    lastUpdate = clock.ElapsedMilliseconds;
                                    progress(written, layout.TotalBytes, writtenFiles,
                                        layout.TotalFiles);
                                }
                            }
                        }
                    }
                    // There is a second throttled check after each entry, so small files and
                    // skipped files also move the progress on.
                    if (progress != null &&
                        clock.ElapsedMilliseconds - lastUpdate >= 200)
                    {
                        lastUpdate = clock.ElapsedMilliseconds;
                        progress(written, layout.TotalBytes, writtenFiles,
                            layout.TotalFiles);
                    }
                }
            }
            // The final report passes TotalFiles as the done count, so the display ends complete.
            if (progress != null)
                progress(written, layout.TotalBytes, layout.TotalFiles,
                    layout.TotalFiles);
            // Bytes counted must equal the inspected total. If an entry yields more or fewer bytes
            // than its declared size, the install is rejected after writing.
            if (written != layout.TotalBytes)
                throw new InvalidDataException(
                    "La extracción terminó incompleta. No se dio por instalada.");
        }

        /// <summary>
        /// Walks every entry header without extracting anything. It rejects encrypted entries, link
        /// entries, unsafe or repeated paths, more than 30000 entries, more than 30 GiB of declared
        /// file data, and an empty archive. TotalFiles counts all entries. TotalBytes sums only
        /// file entries, and a negative size counts as zero.
        /// </summary>
        private static PackageLayout InspectPackageSafely(
            string archive,
            System.Threading.CancellationToken token,
            Action<int> progress)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            int files = 0;
            Stopwatch clock = Stopwatch.StartNew();
            long lastUpdate = -500;
            using (SharpCompress.Readers.IReader reader =
                SharpCompress.Readers.ReaderFactory.OpenReader(archive))
            {
                while (reader.MoveToNextEntry())
                {
                    token.ThrowIfCancellationRequested();
                    SharpCompress.Common.IEntry entry = reader.Entry;
                    // files is incremented before the comparison, so the 30001st entry is the
                    // first one rejected.
                    if (++files > 30000 || entry.IsEncrypted ||
                        !string.IsNullOrEmpty(entry.LinkTarget))
                        throw new InvalidDataException(
                            "El paquete contiene entradas no permitidas.");
                    // Forward slashes become backslashes so the checks below see one separator. A
                    // null key becomes empty and is rejected.
                    string raw = (entry.Key ?? "").Replace('/', '\\');
                    // Rejects rooted paths, any colon (drive letters and stream names), and any
                    // ".." segment. Example: "a/../b" becomes "a\..\b", whose split contains "..".
                    if (string.IsNullOrWhiteSpace(raw) || Path.IsPathRooted(raw) ||
                        raw.Contains(":") || raw.Split('\\').Any(p => p == ".."))
                        throw new InvalidDataException("El paquete contiene una ruta insegura.");
                    // The comparison ignores case. "Data\x.txt" and "data/X.TXT" collide, just as
                    // they would on a Windows file system.
                    if (!keys.Add(raw))
                        throw new InvalidDataException(
                            "El paquete contiene rutas repetidas o fuera de su carpeta.");
                    if (!entry.IsDirectory)
                    {
                        // checked turns a long overflow into an OverflowException instead of
                        // letting the sum wrap to a small value.
                        total = checked(total + Math.Max(0, entry.Size));
                        // The limit is 30 × 1024³ = 32,212,254,720 bytes, the sum of sizes each
                        // file entry declares.
                        if (total > 30L * 1024 * 1024 * 1024)
                            throw new InvalidDataException(
                                "El paquete descomprimido supera el tamaño permitido.");
                        // Throttled to one report per 500 ms, and only for file entries.
                        if (progress != null && clock.ElapsedMilliseconds - lastUpdate >= 500)
                        {
                            lastUpdate = clock.ElapsedMilliseconds;
                            progress(files);
                        }
                    }
                }
            }
            // An archive with no entries at all is rejected.
            if (files == 0) throw new InvalidDataException("El paquete está vacío.");
            if (progress != null) progress(files);
            return new PackageLayout { TotalBytes = total, TotalFiles = files };
        }

        /// <summary>
        /// Inspects first, then creates every entry with FileMode.CreateNew, so any file already
        /// present makes the extraction throw. Files written before that point remain. Containment
        /// is enforced by resolving each path and comparing prefixes. The byte limit is also
        /// applied to the data actually written.
        /// </summary>
        private static void ExtractPackageSafely(
            string archive,
            string destination,
            System.Threading.CancellationToken token,
            Action<long, long, int, int> progress,
            Action<int> inspectionProgress)
        {
            PackageLayout layout = InspectPackageSafely(archive, token, inspectionProgress);
            // The trailing backslash keeps the prefix test below from matching a sibling folder,
            // such as "C:\Game2" when the root is "C:\Game".
            string destinationRoot =
                Path.GetFullPath(destination).TrimEnd('\\') + "\\";
            long written = 0;
            int writtenFiles = 0;
            Stopwatch clock = Stopwatch.StartNew();
            long lastUpdate = -250;
            using (SharpCompress.Readers.IReader reader =
                SharpCompress.Readers.ReaderFactory.OpenReader(archive))
            {
                while (reader.MoveToNextEntry())
                {
                    token.ThrowIfCancellationRequested();
                    SharpCompress.Common.IEntry entry = reader.Entry;
                    writtenFiles++;
                    string raw = (entry.Key ?? "").Replace('/', '\\');
                    // GetFullPath collapses any ".." left in the key, so the prefix test runs on
                    // the real target path.
                    string full = Path.GetFullPath(Path.Combine(destinationRoot, raw));
                    if (!full.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("El paquete contiene una ruta insegura.");
                    if (entry.IsDirectory) { Directory.CreateDirectory(full); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    using (SharpCompress.Common.EntryStream stream = reader.OpenEntryStream())
                    using (FileStream output = new FileStream(
                        full, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[128 * 1024];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            written += read;
                            // This repeats the 30 GiB limit on bytes actually read, since declared
                            // entry sizes checked during inspection may differ from the data.
                            if (written > 30L * 1024 * 1024 * 1024)
                                throw new InvalidDataException(
                                    "El paquete descomprimido supera el tamaño permitido.");
                            output.Write(buffer, 0, read);
                            if (progress != null &&
                                (clock.ElapsedMilliseconds - lastUpdate >= 200))
                            {
                                lastUpdate = clock.ElapsedMilliseconds;
                                progress(written, layout.TotalBytes, writtenFiles,
                                    layout.TotalFiles);
                            }
                        }
                    }
                }
            }
            // The final report marks all entries done. No comparison of written against TotalBytes
            // follows.
            if (progress != null)
                progress(written, layout.TotalBytes, layout.TotalFiles, layout.TotalFiles);
        }

        /// <summary>
        /// Copies every file under source into destination and refuses to replace anything. The
        /// first loop checks each target and throws if a directory is in the way or any existing
        /// ancestor is a reparse point. It also throws if an existing file is a link or has a
        /// different SHA-256. Identical files are remembered, and the second loop skips them.
        /// Progress is reported as a whole percentage from 0 to 100.
        /// </summary>
        private static void CopyWithoutReplacing(
            string source,
            string destination,
            System.Threading.CancellationToken token,
            Action<int> progress)
        {
            // The enumeration is recursive and lists files only, so empty source directories are
            // not recreated.
            string[] files = Directory.GetFiles(
                source, "*", SearchOption.AllDirectories);
            if (files.Length == 0)
                throw new InvalidDataException("El paquete no contiene archivos.");
            // Relative paths are cut from each file by length. Example: source "C:\pkg" gives root
            // "C:\pkg\", so "C:\pkg\cef\x.dll" becomes "cef\x.dll".
            string sourceRoot = source.TrimEnd('\\') + "\\";
            HashSet<string> existingFiles =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // All source sizes are summed up front so the percentage has a fixed denominator.
            long totalBytes = files.Sum(file => new FileInfo(file).Length);
            long written = 0;
            Stopwatch clock = Stopwatch.StartNew();
            long lastUpdate = -250;

            foreach (string file in files)
            {
                string target = Path.Combine(
                    destination, file.Substring(sourceRoot.Length));
                if (Directory.Exists(target))
                    throw new IOException(
                        "Ya existe una carpeta con el mismo nombre: " + target +
                        ". No se sobrescribió.");
                // Walks every ancestor up to the drive root, including folders above destination,
                // and checks those that exist for links.
                for (string parent = Path.GetDirectoryName(target);
                     !string.IsNullOrEmpty(parent);
                     parent = Path.GetDirectoryName(parent))
                {
                    if (Directory.Exists(parent) &&
                        (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("La carpeta de destino contiene un enlace y no se puede instalar con seguridad.");
                }
                if (File.Exists(target))
                {
                    if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("El archivo existente es un enlace: " + target);
                    // Both files are hashed in full. Equal content is accepted as already
                    // installed.
                    using (SHA256 sha = SHA256.Create())
                    using (FileStream fi = File.OpenRead(target))
                    using (FileStream fs = File.OpenRead(file))
                    {
                        if (!sha.ComputeHash(fi).SequenceEqual(sha.ComputeHash(fs)))
                            throw new IOException(
                                "Ya existe un archivo diferente: " + target +
                                ". No se sobrescribió.");
                    }
                    existingFiles.Add(file);
                }
            }

            foreach (string file in files)
            {
                token.ThrowIfCancellationRequested();
                string target = Path.Combine(destination, file.Substring(sourceRoot.Length));
                // Bytes of identical files are still counted, so the percentage can reach 100.
                if (existingFiles.Contains(file)) { written += new FileInfo(file).Length; continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (FileStream input = File.OpenRead(file))
                using (FileStream output = new FileStream(
                    target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[128 * 1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                        written += read;
                        // A report also fires when written reaches totalBytes, so the final 100 is
                        // not lost to the 200 ms throttle. Example: 50 of 200 bytes gives 25.
                        if (progress != null && (clock.ElapsedMilliseconds - lastUpdate >= 200 || written == totalBytes))
                        {
                            lastUpdate = clock.ElapsedMilliseconds;
                            // A zero total reports 0 instead of dividing by zero.
                            progress(totalBytes > 0
                                ? (int)Math.Min(100, written * 100 / totalBytes)
                                : 0);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Creates a fresh scanner, keeps it in _forensicScanner, and returns the text its scan
        /// produces.
        /// </summary>
        private string RunForensicListing()
        {
            _forensicScanner = new ForensicScanner();
            return _forensicScanner.ScanRecentExecutables(60);
        }

        /// <summary>
        /// Copies each result into a new DepResult before posting to the UI thread, so the UI works
        /// on a snapshot that is separate from the caller's objects. Any exception is swallowed,
        /// including one from BeginInvoke when the form has no handle.
        /// </summary>
        private void ApplyDependencyResults(List<DependencyChecker.DepResult> current)
        {
            try
            {
                if (IsDisposed)
                    return;

                List<DependencyChecker.DepResult> snapshot = current.Select(d => new DependencyChecker.DepResult
                {
                    Name = d.Name,
                    Description = d.Description,
                    Status = d.Status,
                    Details = d.Details
                }).ToList();
                BeginInvoke((MethodInvoker)(() => ApplyDependencyResultsToUi(snapshot)));
            }
            catch { }
        }

        /// <summary>
        /// Maps a transfer report onto the launch progress bar. received values -1, -2 and -3 stand
        /// for verify, permission and install stages, shown at fixed percentages 8, 9 and 10.
        /// Otherwise the download percentage is squeezed into 3–8 as 3 + p/20. Example: 50 of 100
        /// bytes gives 50%, shown as 5; a finished download shows as 8.
        /// </summary>
        private void ReportTransferProgress(string name, long received, long total)
        {
            if (!_isLaunching) return;
            int percent;
            string stage;
            if (received == -1L)
            {
                stage = "Verificando el instalador oficial: " + name;
                percent = 8;
            }
            else if (received == -2L)
            {
                stage = "Solicitando permiso de Windows para instalar: " + name;
                percent = 9;
            }
            else if (received == -3L)
            {
                stage = "Instalando componente de Windows: " + name;
                percent = 10;
            }
            else
            {
                // A zero or negative total yields 0 instead of dividing by zero.
                percent = total > 0
                    ? (int)Math.Min(100, received * 100 / total)
                    : 0;
                stage = "Descargando componente oficial: " + name +
                    " · " + percent + "%";
                percent = 3 + percent / 20;
            }
            try
            {
                // The update is posted to the UI thread. A failure, for example after the form has
                // closed, is ignored.
                BeginInvoke((MethodInvoker)(() => SetLaunchStage(stage, percent)));
            }
            catch { }
        }

        #region Remote Configuration

        /// <summary>
        /// Shape of the remote launcher settings. Its properties use snake_case names rather than
        /// PascalCase.
        /// </summary>
        private sealed class LauncherRemoteConfig
        {
            public string version { get; set; }
            public bool force_update { get; set; }
            public bool maintenance_mode { get; set; }
            public string maintenance_message { get; set; }
            public string launcher_w7_hash_x86 { get; set; }
            public string launcher_w7_url_x86 { get; set; }
            public string gta_sa_hash_x86 { get; set; }
            public string gta_download_url { get; set; }
            public string gta_download_sha256 { get; set; }
            public string enb_download_url { get; set; }
            public string enb_download_sha256 { get; set; }
        }
        #endregion

        #region Suspended DLL Launch Helpers

        /// <summary>
        /// Pairs a started process with the native handle of its primary thread.
        /// </summary>
        private sealed class SuspendedLaunchContext
        {
            public System.Diagnostics.Process Process { get; set; }
            public IntPtr PrimaryThreadHandle { get; set; }
        }
        #endregion
        #region Update Consent Helpers

        /// <summary>
        /// Version, address, hash and channel describing one launcher package.
        /// </summary>
        private sealed class LauncherPackageInfo
        {
            public string Version { get; set; }
            public string Url { get; set; }
            public string Hash { get; set; }
            public string Channel { get; set; }
        }
        #endregion

        /// <summary>
        /// A borderless, fixed-size notice dialog centred on the given parent bounds. It holds a
        /// title, a message and one button that closes it.
        /// </summary>
        public class CustomAlertBox : Form
        {
            public CustomAlertBox(string title, string message, Point parentLoc, Size parentSize)
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                Size = new System.Drawing.Size(440, 270);
                StartPosition = FormStartPosition.Manual;
                BackColor = PalBgDeep;
                // Centring example: a parent at (100,100) sized 1000×600 gives X = 100 +
                // (1000−440)/2 = 380 and Y = 100 + (600−270)/2 = 265.
                Location = new Point(parentLoc.X + (parentSize.Width - Width) / 2, parentLoc.Y + (parentSize.Height - Height) / 2);

                Guna2BorderlessForm borderless = new Guna2BorderlessForm();
                borderless.ContainerControl = this;
                borderless.BorderRadius = 18;
                borderless.ShadowColor = PalMagenta;

                Guna2Panel leftLine = new Guna2Panel { Dock = DockStyle.Left, Width = 4, FillColor = PalCyan };
                Controls.Add(leftLine);

                // A null title shows "AVISO". The title is always upper-cased.
                Label titleLbl = new Label
                {
                    Text = (title ?? "AVISO").ToUpper(), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.White,
                    Location = new Point(24, 22), AutoSize = true, BackColor = Color.Transparent
                };
                Controls.Add(titleLbl);

                // A null message shows as empty text. The fixed 390×135 box limits how much of a
                // long message is visible.
                Label messageLbl = new Label
                {
                    Text = message ?? "", Font = new Font("Segoe UI", 9.0f), ForeColor = PalTextMuted,
                    Location = new Point(24, 54), Size = new System.Drawing.Size(390, 135), BackColor = Color.Transparent
                };
                Controls.Add(messageLbl);

                Guna2GradientButton okBtn = new Guna2GradientButton
                {
                    Text = "ENTENDIDO", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), FillColor = PalCyan, FillColor2 = PalMagenta,
                    ForeColor = Color.White, BorderRadius = 16, Size = new System.Drawing.Size(110, 32), Location = new Point(305, 210), Cursor = Cursors.Hand
                };
                // The button only closes the form; no DialogResult is set.
                okBtn.Click += (s, e) => Close();
                Controls.Add(okBtn);
            }
        }

        /// <summary>
        /// Totals from InspectPackageSafely. TotalFiles counts every entry, directories included,
        /// while TotalBytes counts file data only.
        /// </summary>
        private sealed class PackageLayout
        {
            public long TotalBytes;
            public int TotalFiles;
        }

        /// <summary>
        /// Backslash-separated paths, relative to a base folder, for the cef.asi file and the files
        /// under cef\.
        /// </summary>
        private static readonly string[] CefRequiredRelativePaths =
        {
            "cef.asi", "cef\\chrome_100_percent.pak", "cef\\chrome_200_percent.pak", "cef\\chrome_elf.dll",
            "cef\\client.dll", "cef\\d3dcompiler_47.dll", "cef\\icudtl.dat", "cef\\libcef.dll",
            "cef\\libEGL.dll", "cef\\libGLESv2.dll", "cef\\renderer.exe", "cef\\resources.pak",
            "cef\\v8_context_snapshot.bin", "cef\\vk_swiftshader_icd.json", "cef\\vk_swiftshader.dll",
            "cef\\vulkan-1.dll", "cef\\locales\\en-US.pak", "cef\\locales\\es.pak", "cef\\locales\\es-419.pak",
        };

        // Launcher UI colors
        private static readonly Color PalBgDeep     = Color.FromArgb(9, 12, 24);   // #090C18
        private static readonly Color PalBgPanel    = Color.FromArgb(15, 19, 36);  // #0F1324
        private static readonly Color PalBgCard     = Color.FromArgb(18, 23, 44);  // #12172C
        private static readonly Color PalBgInput    = Color.FromArgb(23, 29, 54);  // #171D36
        private static readonly Color PalBgInputFocus = Color.FromArgb(28, 36, 64); // #1C2440
        private static readonly Color PalBorder     = Color.FromArgb(40, 50, 80);  // #283250
        private static readonly Color PalBorderSoft = Color.FromArgb(32, 40, 66);  // #202842
        private static readonly Color PalCyan       = Color.FromArgb(0, 224, 209); // #00E0D1
        private static readonly Color PalCyanBright = Color.FromArgb(94, 255, 240);// #5EFFF0
        private static readonly Color PalMagenta    = Color.FromArgb(232, 51, 199);// #E833C7
        private static readonly Color PalMagentaDeep= Color.FromArgb(150, 32, 212);// #9620D4
        private static readonly Color PalTextPrimary= Color.White;                  // #FFFFFF
        private static readonly Color PalTextMuted  = Color.FromArgb(150, 163, 186);// #96A3BA
        private static readonly Color PalTextFaint  = Color.FromArgb(100, 112, 140);// #64708C
        private static readonly Color PalOnline     = Color.FromArgb(0, 232, 170); // #00E8AA
        private static readonly Color PalWarning    = Color.FromArgb(255, 184, 77);// #FFB84D

        /// <summary>
        /// Two shared HttpClient instances are built once, when the class is first used, and reused
        /// for every request.
        /// </summary>
        private static readonly HttpClient _http = CreateHttpClient();
        private static readonly HttpClient _fileTransferHttp = CreateFileTransferHttpClient();

        /// <summary>
        /// A case-insensitive set of two account names.
        /// </summary>
        private static readonly HashSet<string> DevAccountsExemptFromProcessForensicLog = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "DevUserAlpha", "DevUserBeta"
        };

        /// <summary>
        /// Forces three module scans after waits of 100, 750 and 1500 ms, that is about 100, 850
        /// and 2350 ms after the call. Failures are ignored, and a null _processMonitor is skipped.
        /// </summary>
        private async Task PeriodicForceScanAsync()
        {
            int[] intervals = new int[] { 100, 750, 1500 };
            foreach (int delay in intervals)
            {
                try   { await System.Threading.Tasks.Task.Delay(delay); }
                catch { }
                try   { _processMonitor?.ForceTargetModuleScan(); }
                catch { }
            }
        }

        #region Theme Colors

        /// <summary>
        /// A second palette. Several entries share values: the four background slots are equal, and
        /// GLThemeGreen and GLThemeCyanBright equal GLThemeCyan.
        /// </summary>
        private static readonly Color GLThemeBg            = Color.FromArgb(0, 9, 31);          // #00091F
        private static readonly Color GLThemeNavRail      = Color.FromArgb(0, 9, 31);
        private static readonly Color GLThemeTopBar       = Color.FromArgb(0, 9, 31);
        private static readonly Color GLThemeFooter       = Color.FromArgb(0, 9, 31);
        private static readonly Color GLThemeCard         = Color.FromArgb(2, 12, 36);          // #020C24
        private static readonly Color GLThemeCardHover    = Color.FromArgb(5, 20, 52);       // #051434
        private static readonly Color GLThemeCardBorder   = Color.FromArgb(227, 63, 197);        // #E33FC5
        /// <summary>
        /// The first argument is alpha 60, so this is a translucent version of GLThemeCardBorder.
        /// </summary>
        private static readonly Color GLThemeCardBorderSoft = Color.FromArgb(60, 227, 63, 197);    // #3CE33FC5
        private static readonly Color GLThemeInput        = Color.FromArgb(0, 9, 31);        // #00091F
        private static readonly Color GLThemeInputFocus   = Color.FromArgb(5, 20, 52); // #051434
        private static readonly Color GLThemeCyan         = Color.FromArgb(1, 244, 216);         // #01F4D8
        private static readonly Color GLThemeCyanBright   = Color.FromArgb(1, 244, 216);
        private static readonly Color GLThemeMagenta      = Color.FromArgb(255, 0, 255);         // #FF00FF
        private static readonly Color GLThemePurple       = Color.FromArgb(148, 0, 205);         // #9400CD
        private static readonly Color GLThemeBlue         = Color.FromArgb(57, 157, 233);         // #399DE9
        private static readonly Color GLThemeCream        = Color.FromArgb(253, 234, 228);         // #FDEAE4
        private static readonly Color GLThemeGreen        = Color.FromArgb(1, 244, 216);         // #01F4D8
        private static readonly Color GLThemeWarning      = Color.FromArgb(255, 184, 77);       // #FFB84D
        private static readonly Color GLThemeTextPrimary  = Color.White;                       // #FFFFFF
        private static readonly Color GLThemeTextMuted    = Color.FromArgb(184, 196, 219);      // #B8C4DB
        private static readonly Color GLThemeTextFaint    = Color.FromArgb(110, 127, 158);      // #6E7F9E
        #endregion
    }
}
