/*
 * Supplies the application's window icon, loaded once from an icon file next to the running
 * assembly and kept in a static field. Get does a single file lookup through TryLoadFromFiles and
 * afterwards returns the stored icon; when no file produced an icon, every call throws.
 */
using System;
using System.Drawing;

namespace IXNORIA
{
    public static class AppIcon
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        private static Icon filePreloaded;
        /// <summary>
        /// Set after the first lookup so the icon files are not searched again; once it is set with
        /// no icon loaded, later calls go straight to the throw.
        /// </summary>
        private static bool filesChecked = false;

        public static Icon Get()
        {
            if (filePreloaded != null)
                return filePreloaded;

            if (!filesChecked)
            {
                filePreloaded = TryLoadFromFiles();
                filesChecked = true;
                if (filePreloaded != null)
                    return filePreloaded;
            }

            throw new Exception("Corrupted files, cant find the icon!");
        }

        /// <summary>
        /// Tries icon.png before icon.ico and returns the first that loads. Any exception,
        /// including a bad image in icon.png, ends the whole search and yields null.
        /// </summary>
        private static Icon TryLoadFromFiles()
        {
            try
            {
                string exeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string[] candidateNames = { "icon.png", "icon.ico" };

                foreach (var candidate in candidateNames)
                {
                    string path = System.IO.Path.Combine(exeDir, candidate);
                    if (!System.IO.File.Exists(path))
                        continue;

                    using (var fileStream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        if (string.Equals(candidate, "icon.ico", StringComparison.OrdinalIgnoreCase))
                        {
                            // Asks the icon file for its 64x64 image; the clone is what leaves the
                            // method, since this instance is disposed when the using block ends.
                            using (var ico = new Icon(fileStream, new Size(64, 64)))
                            {
                                return (Icon)ico.Clone();
                            }
                        }
                        else
                        {
                            using (var source = Image.FromStream(fileStream))
                            using (var bmp = new Bitmap(source))
                            {
                                // GetHicon creates an unmanaged icon handle that Icon.FromHandle
                                // does not take ownership of, so it is released explicitly with
                                // DestroyIcon once the clone exists.
                                IntPtr hIcon = bmp.GetHicon();
                                var temp = Icon.FromHandle(hIcon);
                                var clone = (Icon)temp.Clone();
                                temp.Dispose();
                                DestroyIcon(hIcon);
                                return clone;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
