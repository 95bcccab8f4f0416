/*
 * Builds a text report of ready removable drives, giving each drive's label, format and size in
 * MB. It also lists any file whose extension is in a fixed set of executable, script and archive
 * types. The search covers only the drive root and its immediate subfolders. ScanConnectedDrives
 * returns null when no ready removable drive exists, and a "Scan failed" message if drive
 * enumeration or a property read throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace IXNORIA {
    public class UsbScanner {
        /// <summary>
        /// Matching ignores case, so ".EXE" matches. Path.GetExtension returns only the last
        /// extension, so "a.tar.gz" is checked as ".gz".
        /// </summary>
        private static readonly HashSet<string> SuspiciousExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".bat", ".cmd", ".ps1", ".js", ".py", ".zip", ".rar", ".7z", ".sys" };

        public async Task<string> ScanConnectedDrives() {
            StringBuilder sb = new StringBuilder();
            bool foundRemovable = false;
            try {
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives) {
                    if (drive.IsReady && drive.DriveType == DriveType.Removable) {
                        foundRemovable = true;
                        sb.AppendLine("Drive: " + drive.Name);
                        sb.AppendLine("  Label: " + drive.VolumeLabel);
                        sb.AppendLine("  Format: " + drive.DriveFormat);
                        // Integer division rounds down; for example, 1610612736 bytes gives 1536
                        // MB.
                        sb.AppendLine(string.Format("  Size: {0} MB", drive.TotalSize / 1024 / 1024));
                        sb.AppendLine("  Type: Removable (USB)");
                        sb.AppendLine("  Status: Connected");
                        List<string> suspiciousFiles = FindSuspiciousFiles(drive.RootDirectory.FullName);
                        if (suspiciousFiles.Count > 0) {
                            foreach (string file in suspiciousFiles) {
                                sb.AppendLine("  Suspicious: " + file);
                            }
                        } else {
                            sb.AppendLine("  Suspicious: None");
                        }
                        sb.AppendLine("-------------------");
                    }
                }
            } catch (Exception ex) {
                return "Scan failed: " + ex.Message;
            }
            // Null, rather than empty text, signals that no removable drive was found.
            return foundRemovable ? sb.ToString() : null;
        }

        private List<string> FindSuspiciousFiles(string rootPath) {
            List<string> result = new List<string>();
            try {
                // An unreadable root returns whatever was found so far, which may be an empty
                // list.
                string[] files = Directory.GetFiles(rootPath, "*", SearchOption.TopDirectoryOnly);
                foreach (string file in files) {
                    if (SuspiciousExtensions.Contains(Path.GetExtension(file))) {
                        result.Add(Path.GetFileName(file));
                    }
                }
                string[] directories = Directory.GetDirectories(rootPath);
                foreach (string directory in directories) {
                    try {
                        // Each subfolder is read on its own, so one unreadable folder is skipped
                        // without stopping the rest. Matches are reported as the folder name, a
                        // backslash and the file name.
                        string[] subFiles = Directory.GetFiles(directory, "*", SearchOption.TopDirectoryOnly);
                        foreach (string file in subFiles) {
                            if (SuspiciousExtensions.Contains(Path.GetExtension(file))) {
                                result.Add(Path.GetFileName(directory) + "\\" + Path.GetFileName(file));
                            }
                        }
                    } catch {
                    }
                }
                return result;
            } catch {
                return result;
            }
        }
    }
}
