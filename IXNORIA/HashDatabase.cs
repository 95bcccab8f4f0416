/*
 * Keeps a set of allowed SHA-256 values as 64 hex digits, stored uppercase and compared without
 * regard to case. The set is filled from a local text file, from a URL backed by a disk cache and
 * ETag revalidation, or from an embedded resource, and all of these parse lines through
 * ReadFromTextReader. Loading a file or resource adds to existing entries, while a successful
 * download replaces them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace IXNORIA
{
    public class HashDatabase
    {
        public HashSet<string> AllowedHashes { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void LoadFromFile(string filePath)
        {
            // A blank or missing path is a silent no-op that leaves the set unchanged.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return;

            using (FileStream sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(sourceStream, System.Text.Encoding.UTF8))
            {
                ReadFromTextReader(reader);
            }
        }

        /// <summary>
        /// Loads the cache first so that a failed or unchanged download still leaves data. Returns
        /// true on a 304 reply or a non-blank download, and otherwise only when the set ends up
        /// non-empty.
        /// </summary>
        public async Task<bool> LoadOnlineAsync(string url, string localCachePath, HttpClient httpClient = null)
        {
            if (!string.IsNullOrWhiteSpace(localCachePath) && File.Exists(localCachePath))
            {
                try { LoadFromFile(localCachePath); } catch { }
            }

            if (string.IsNullOrWhiteSpace(url))
                return AllowedHashes.Count > 0;

            try
            {
                var client = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var req = new HttpRequestMessage(HttpMethod.Get, url);

                string etagFile = localCachePath + ".etag";
                // The ETag is sent only when the cache produced entries, so a Not Modified reply
                // can rely on the entries already read.
                if (File.Exists(etagFile) && AllowedHashes.Count > 0)
                {
                    try
                    {
                        var etag = File.ReadAllText(etagFile).Trim();
                        if (!string.IsNullOrEmpty(etag))
                            req.Headers.TryAddWithoutValidation("If-None-Match", etag);
                    }
                    catch { }
                }

                // A client passed in by the caller is left open. Only the one created here is
                // disposed, because using on a null expression does nothing.
                using (httpClient == null ? client : null)
                using (var resp = await client.SendAsync(req))
                {
                    if (resp.StatusCode == System.Net.HttpStatusCode.NotModified)
                        return true;

                    if (resp.IsSuccessStatusCode)
                    {
                        string content = await resp.Content.ReadAsStringAsync();
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            // The downloaded list replaces the cached entries rather than merging
                            // with them. True is returned even if no line in it parses as a hash.
                            AllowedHashes.Clear();
                            using (var reader = new StringReader(content)) ReadFromTextReader(reader);
                            if (!string.IsNullOrWhiteSpace(localCachePath))
                            {
                                try
                                {
                                    var dir = Path.GetDirectoryName(localCachePath);
                                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                                    File.WriteAllText(localCachePath, content, System.Text.Encoding.UTF8);
                                    if (resp.Headers.ETag != null)
                                        File.WriteAllText(etagFile, resp.Headers.ETag.Tag, System.Text.Encoding.UTF8);
                                }
                                catch { }
                            }
                            return true;
                        }
                    }
                }
            }
            catch { }

            // Reached after an error, a non-success status or a blank body. The embedded list is
            // used only when nothing has been loaded.
            if (AllowedHashes.Count == 0)
            {
                try { LoadFromEmbeddedResource(); } catch { }
            }

            return AllowedHashes.Count > 0;
        }

        public void LoadFromEmbeddedResource()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var all = asm.GetManifestResourceNames();
                string found = null;
                foreach (var name in all)
                {
                    // The first resource whose name ends with hashes.txt is used, whatever prefix
                    // it carries.
                    if (name.EndsWith("hashes.txt", System.StringComparison.OrdinalIgnoreCase))
                    {
                        found = name;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(found))
                    return;

                using (var stream = asm.GetManifestResourceStream(found))
                {
                    if (stream == null) return;
                    using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                        ReadFromTextReader(reader);
                }
            }
            catch { }
        }

        private void ReadFromTextReader(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                string trimmed = line.Trim();
                // Only the first 64 characters of the trimmed line count, so a hash followed by a
                // space and a file name is accepted. A 63-digit value followed by " x" is
                // rejected: its first 64 characters end in a space, the second Trim removes it,
                // and 63 remain.
                if (trimmed.Length < 64) continue;

                string candidate = trimmed.Substring(0, 64).Trim();
                if (candidate.Length != 64) continue;

                if (IsHex(candidate))
                {
                    AllowedHashes.Add(candidate.ToUpperInvariant());
                }
            }
        }

        public bool IsHashAllowed(string sha256Hex)
        {
            if (string.IsNullOrWhiteSpace(sha256Hex))
                return false;

            // The input is trimmed and uppercased to match how entries are stored.
            return AllowedHashes.Contains(sha256Hex.Trim().ToUpperInvariant());
        }

        public void AddHash(string sha256Hex)
        {
            // Values whose trimmed length is not 64 are ignored; the rest are stored trimmed and
            // uppercase.
            if (!string.IsNullOrWhiteSpace(sha256Hex) && sha256Hex.Trim().Length == 64)
                AllowedHashes.Add(sha256Hex.Trim().ToUpperInvariant());
        }

        /// <summary>
        /// Accepts only ASCII digits and the letters a to f in either case.
        /// </summary>
        private static bool IsHex(string value)
        {
            foreach (char ch in value)
            {
                bool isDigit = ch >= '0' && ch <= '9';
                bool isUpper = ch >= 'A' && ch <= 'F';
                bool isLower = ch >= 'a' && ch <= 'f';
                if (!isDigit && !isUpper && !isLower)
                    return false;
            }
            return true;
        }
    }
}
