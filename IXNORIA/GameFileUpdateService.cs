/*
 * Keeps a game folder in step with a remote manifest. EnsureFilesAsync fetches the manifest
 * through _http and checks its HMAC signature. It then confines each entry's path to the game
 * folder and checks its hash, and calls DownloadAndReplaceAsync for every file that is missing or
 * whose SHA-256 differs; in CEF repair mode it does so for every CEF entry. Each download goes
 * through _transferHttp into a uniquely named temp file beside the target, which is hashed, copied
 * over the target and hashed again, and the temp file is then deleted. Progress goes to an
 * optional callback, throttled to about every 120 ms. The returned UpdateResult counts checked and
 * updated files and lists the approved hashes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IXNORIA
{
    /// <summary>
    /// Actualiza los archivos del juego a partir de un manifiesto firmado descargado por HTTPS.
    /// </summary>
    internal sealed class GameFileUpdateService
    {
        /// <summary>
        /// The folder part of this URL, everything up to the last '/', is also the base that
        /// BuildDownloadUrl puts in front of every file path.
        /// </summary>
        internal const string DefaultManifestUrl = "https://dl.game-launcher.example/launchers/files/manifest.json";

        /// <summary>
        /// Anchored and exact: it matches only 64 hex digits in either case, so surrounding
        /// whitespace must be trimmed first, as NormalizeHash does.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex(
            @"^[A-Fa-f0-9]{64}$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matched case-insensitively against the final file name only, in any subfolder.
        /// ResolveTargetPath aborts the whole update on a match rather than skipping the entry.
        /// </summary>
        private static readonly HashSet<string> ForbiddenFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NorvoLia.exe",
            "NorvoLia.exe.config",
            "MELVINIX.dll",
            "MELVINIX.Updater.exe",
            "MELVINIX.Updater.exe.config"
        };

        /// <summary>
        /// Used only for the manifest request.
        /// </summary>
        private readonly HttpClient _http;

        // Cliente para las descargas de archivos. Si no se inyecta, usa el mismo cliente.
        // Los manifiestos siguen por _http.
        private readonly HttpClient _transferHttp;

        /// <summary>
        /// A null http throws at once. Leaving transferHttp out routes file downloads through the
        /// same client.
        /// </summary>
        public GameFileUpdateService(HttpClient http, HttpClient transferHttp = null)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _transferHttp = transferHttp ?? _http;
        }

        /// <summary>
        /// A new instance is created for every report. BytesReceived means bytes downloaded or
        /// bytes hashed, depending on Status. TotalBytes is null when the server sends no
        /// Content-Length, and IsDownloading is set only while a response body is being streamed.
        /// </summary>
        internal sealed class FileUpdateProgress
        {
            public string Status { get; set; }
            public string FileName { get; set; }
            public int FileIndex { get; set; }
            public int FileCount { get; set; }
            public long BytesReceived { get; set; }
            public long? TotalBytes { get; set; }
            public bool IsDownloading { get; set; }
        }

        /// <summary>
        /// IsConfigured is false only when the manifest URL answers 404; every other failure throws
        /// instead of returning a result.
        /// </summary>
        internal sealed class UpdateResult
        {
            public bool IsConfigured { get; set; }
            public int CheckedFiles { get; set; }
            public int UpdatedFiles { get; set; }
            /// <summary>
            /// Holds the uppercase hashes in manifest order. A hash is added before any download,
            /// so files that were already up to date are included too.
            /// </summary>
            public List<string> ApprovedHashes { get; } = new List<string>();
        }

        /// <summary>
        /// Fails with ArgumentException for a blank or missing folder. The order is fetch and
        /// verify the manifest, filter, apply the count limit, then resolve and process entries one
        /// at a time. Path and hash checks happen per entry inside the loop, so a bad entry late in
        /// the list throws after earlier files may already have been replaced.
        /// </summary>
        public async Task<UpdateResult> EnsureFilesAsync(
            string gameDirectory,
            Action<FileUpdateProgress> reportProgress = null,
            bool forceCefFiles = false)
        {
            if (string.IsNullOrWhiteSpace(gameDirectory) || !Directory.Exists(gameDirectory))
                throw new ArgumentException("La carpeta del juego no es válida.", nameof(gameDirectory));

            var manifest = await DownloadManifestAsync().ConfigureAwait(false);
            if (manifest == null)
            {
                return new UpdateResult
                {
                    IsConfigured = false
                };
            }

            var result = new UpdateResult
            {
                IsConfigured = true
            };

            var entries = new List<ManifestFile>();
            foreach (var entry in manifest.Files ?? new List<ManifestFile>())
            {
                // Reparacion de CEF: con el flag se procesan SOLO las entradas de la carpeta cef/
                // (o un cef.asi en la raiz) y se reinstalan aunque el SHA ya coincida.
                if (forceCefFiles && !IsCefEntry(entry))
                    continue;
                entries.Add(entry);
            }

            // The limit applies after filtering, so in repair mode only CEF entries count toward
            // the 250.
            if (entries.Count > 250)
                throw new InvalidDataException("El manifiesto supera el límite de archivos permitido.");
            // A normal run cannot reach here with zero entries, because VerifyManifestSignature
            // rejects an empty file list.
            if (forceCefFiles && entries.Count == 0)
                throw new InvalidDataException("El manifiesto oficial no contiene los archivos CEF para reparar.");

            // The trailing separator keeps the StartsWith check in ResolveTargetPath from
            // accepting a sibling folder. For example, C:\GameX\a.dll does not start with
            // C:\Game\.
            var root = EnsureTrailingSeparator(Path.GetFullPath(gameDirectory));
            // The set compares fully resolved paths case-insensitively, so "Cef/a.dll" and
            // "cef\a.dll" count as the same target.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (var index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                var targetPath = ResolveTargetPath(root, entry);
                if (!seenPaths.Add(targetPath))
                    throw new InvalidDataException("El manifiesto contiene una ruta duplicada.");

                result.CheckedFiles++;
                // The hash was already validated in ResolveTargetPath. This call produces the
                // uppercase form used in comparisons.
                var expectedHash = NormalizeHash(entry.Sha256);
                result.ApprovedHashes.Add(expectedHash);

                var label = entry.Path.Replace('/', '\\');
                string currentHash = null;
                // A missing file leaves currentHash null, which never equals a valid hash, so the
                // file is always downloaded.
                if (File.Exists(targetPath))
                {
                    var totalBytes = new FileInfo(targetPath).Length;
                    reportProgress?.Invoke(new FileUpdateProgress
                    {
                        Status = "Verificando SHA-256",
                        FileName = label,
                        FileIndex = index + 1,
                        FileCount = entries.Count,
                        TotalBytes = totalBytes
                    });
                    // ComputeSha256 calls the callback synchronously, so the captured loop
                    // variable index still holds this iteration's value when it fires.
                    currentHash = ComputeSha256(
                        targetPath,
                        (processed, total) => reportProgress?.Invoke(new FileUpdateProgress
                        {
                            Status = "Verificando SHA-256",
                            FileName = label,
                            FileIndex = index + 1,
                            FileCount = entries.Count,
                            BytesReceived = processed,
                            TotalBytes = total
                        }));
                }

                // forceCefFiles: la reparacion siempre reinstala, haya o no coincidencia.
                if (!forceCefFiles && string.Equals(currentHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Any exception here propagates out and abandons the remaining entries.
                await DownloadAndReplaceAsync(
                    entry,
                    targetPath,
                    expectedHash,
                    index + 1,
                    entries.Count,
                    reportProgress).ConfigureAwait(false);
                result.UpdatedFiles++;
            }

            return result;
        }

        public Task<UpdateResult> RepairCefAsync(
            string gameDirectory,
            Action<FileUpdateProgress> reportProgress = null)
        {
            return EnsureFilesAsync(gameDirectory, reportProgress, forceCefFiles: true);
        }

        /// <summary>
        /// Una entrada pertenece a los archivos CEF si vive en la carpeta cef/ del juego
        /// o si es el cef.asi (loader CEF) en la raiz.
        /// </summary>
        private static bool IsCefEntry(ManifestFile entry)
        {
            // Trims the path and turns backslashes into slashes, so "Cef\x.dll" matches. A null
            // entry or path becomes "" and is not CEF. "sub/cef.asi" is also not CEF, because only
            // a root-level cef.asi matches.
            var path = (entry?.Path ?? "").Trim().Replace('\\', '/');
            return string.Equals(path, "cef.asi", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("cef/", StringComparison.OrdinalIgnoreCase);
        }

        private async Task<Manifest> DownloadManifestAsync()
        {
            // The second-resolution timestamp makes the query string differ from one second to the
            // next.
            var stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var url = $"{DefaultManifestUrl}?t={stamp}";

            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                // A 404 means no manifest is published. The caller then reports IsConfigured =
                // false and touches no files.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;

                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"No se pudo consultar los archivos del juego (HTTP {(int)response.StatusCode}).");

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A JSON body of "null" deserializes to null, which is rejected on the next line.
                var manifest = JsonConvert.DeserializeObject<Manifest>(json);
                if (manifest == null)
                    throw new InvalidDataException("El manifiesto de archivos no es válido.");
                // The signature is checked before any entry is looked at, so an unsigned manifest
                // never reaches path or hash processing.
                if (!VerifyManifestSignature(manifest))
                    throw new InvalidDataException("El manifiesto oficial no trae firma valida.");

                return manifest;
            }
        }

        private async Task DownloadAndReplaceAsync(
            ManifestFile entry,
            string targetPath,
            string expectedHash,
            int fileIndex,
            int fileCount,
            Action<FileUpdateProgress> reportProgress)
        {
            var rawUrl = string.IsNullOrWhiteSpace(entry.Url) ? entry.Path : entry.Url;
            var relativePath = NormalizeRelativePath(rawUrl);
            var downloadUrl = BuildDownloadUrl(relativePath);
            // Putting the temp file beside the target keeps it inside the game folder, and the
            // GUID keeps it from colliding with any other file of the same prefix.
            var tempPath = targetPath + ".melvinix-" + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                // Creates missing subfolders, for entries that live in folders not yet present
                // locally.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));

                using (var response = await _transferHttp.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException($"No se pudo descargar {entry.Path} (HTTP {(int)response.StatusCode}).");

                    using (var inputStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var outputStream = new FileStream(
                        tempPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        // ContentLength is null when the header is absent, and progress then
                        // carries no total.
                        var total = response.Content.Headers.ContentLength;
                        // Starting at MinValue makes the first chunk report immediately; after
                        // that, reports are at least 120 ms apart.
                        var lastReported = DateTime.MinValue;
                        var label = entry.Path.Replace('/', '\\');

                        reportProgress?.Invoke(new FileUpdateProgress
                        {
                            Status = "Descargando",
                            FileName = label,
                            FileIndex = fileIndex,
                            FileCount = fileCount,
                            BytesReceived = 0,
                            TotalBytes = total,
                            IsDownloading = true
                        });

                        int read;
                        while ((read = await inputStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            await outputStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                            received += read;
                            if ((DateTime.UtcNow - lastReported).TotalMilliseconds >= 120)
                            {
                                lastReported = DateTime.UtcNow;
                                reportProgress?.Invoke(new FileUpdateProgress
                                {
                                    Status = "Descargando",
                                    FileName = label,
                                    FileIndex = fileIndex,
                                    FileCount = fileCount,
                                    BytesReceived = received,
                                    TotalBytes = total,
                                    IsDownloading = true
                                });
                            }
                        }

                        reportProgress?.Invoke(new FileUpdateProgress
                        {
                            Status = "Verificando descarga",
                            FileName = label,
                            FileIndex = fileIndex,
                            FileCount = fileCount,
                            BytesReceived = received,
                            TotalBytes = total
                        });
                    }
                }

                // This runs after both using blocks have disposed their streams, so the temp file
                // is fully written and closed before it is hashed.
                var downloadLabel = entry.Path.Replace('/', '\\');
                reportProgress?.Invoke(new FileUpdateProgress
                {
                    Status = "Verificando SHA-256",
                    FileName = downloadLabel,
                    FileIndex = fileIndex,
                    FileCount = fileCount,
                    BytesReceived = 0,
                    TotalBytes = new FileInfo(tempPath).Length
                });

                var tempHash = ComputeSha256(
                    tempPath,
                    (processed, total) => reportProgress?.Invoke(new FileUpdateProgress
                    {
                        Status = "Verificando SHA-256",
                        FileName = downloadLabel,
                        FileIndex = fileIndex,
                        FileCount = fileCount,
                        BytesReceived = processed,
                        TotalBytes = total
                    }));
                // On a mismatch the target has not been touched yet. The finally block removes the
                // temp file.
                if (!string.Equals(tempHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"El hash descargado no coincide para {entry.Path}.");

                // The temp file is copied over the target, overwriting it, not moved. The copy
                // left behind is deleted in finally.
                File.Copy(tempPath, targetPath, true);

                // Hashes the installed copy a second time, so a partial or altered copy is
                // reported as an error instead of counted as updated.
                var installedHash = ComputeSha256(targetPath);
                if (!string.Equals(installedHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"No se pudo verificar el archivo instalado: {entry.Path}.");
            }
            finally
            {
                // Cleanup errors are swallowed so they neither replace an exception already in
                // flight nor fail an install that succeeded.
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch { }
            }
        }

        private static string ResolveTargetPath(string root, ManifestFile entry)
        {
            if (entry == null)
                throw new InvalidDataException("El manifiesto contiene una entrada vacía.");

            // Normalization rejects rooted paths, colons and "."/".." segments before the path is
            // combined. GetFullPath then resolves the result, and the StartsWith check confirms it
            // stays under root.
            var relativePath = NormalizeRelativePath(entry.Path);
            var fullTarget = Path.GetFullPath(Path.Combine(root, relativePath));
            if (!fullTarget.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("La ruta del manifiesto sale de la carpeta del juego.");

            var fileName = Path.GetFileName(fullTarget);
            if (ForbiddenFileNames.Contains(fileName))
                throw new InvalidDataException("El manifiesto no puede actualizar archivos del launcher.");

            // Called only for its validation. A malformed hash throws here, before the entry is
            // counted or any file is read.
            NormalizeHash(entry.Sha256);
            return fullTarget;
        }

        private static string NormalizeRelativePath(string rawPath)
        {
            // Both slash kinds are mapped to the platform separator, so manifests may use either.
            var normalized = (rawPath ?? "").Trim()
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);

            // Rejects blank, rooted and colon-containing paths, such as drive-letter forms like
            // "C:x", before any splitting.
            if (string.IsNullOrWhiteSpace(normalized)
                || Path.IsPathRooted(normalized)
                || normalized.IndexOf(':') >= 0)
            {
                throw new InvalidDataException("El manifiesto contiene una ruta no permitida.");
            }

            // Empty segments are dropped, so "a//b" becomes two parts. Any "." or ".." segment
            // rejects the path, for example "files/../x".
            var parts = normalized.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || Array.Exists(parts, p => p == "." || p == ".."))
                throw new InvalidDataException("El manifiesto contiene una ruta no permitida.");

            // Rebuilds a canonical relative path. For example, " a//b\c " becomes "a\b\c" on
            // Windows.
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }

        private static string NormalizeHash(string value)
        {
            // A null value becomes "" and fails the pattern. The returned form is trimmed and
            // uppercase.
            var clean = (value ?? "").Trim();
            if (!Sha256Pattern.IsMatch(clean))
                throw new InvalidDataException("El manifiesto contiene un SHA-256 inválido.");

            return clean.ToUpperInvariant();
        }

        /// <summary>
        /// Verifica la firma HMAC-SHA256 del manifiesto con la clave compartida del launcher
        /// (Secrets.LauncherProofSecret). Se firman las lineas "path|sha256" (sha256 en mayusculas)
        /// de cada archivo, en el orden del manifiesto.
        /// </summary>
        private static bool VerifyManifestSignature(Manifest manifest)
        {
            try
            {
                if (manifest == null || manifest.Files == null || manifest.Files.Count == 0)
                    return false;
                // A hex HMAC-SHA256 value is 64 characters. Only the length is checked here; the
                // content is checked by the comparison below.
                var sig = (manifest.Sig ?? "").Trim().ToUpperInvariant();
                if (sig.Length != 64)
                    return false;
                var key = Secrets.LauncherProofSecret;
                if (string.IsNullOrWhiteSpace(key))
                    return false;

                // The signed text uses AppendLine, so each line, including the last, ends with
                // Environment.NewLine. On Windows, a file "cef\a.dll" with hash ab… gives
                // "cef/a.dll|AB…\r\n". The signer must produce byte-identical text, in the same
                // entry order.
                var sb = new StringBuilder();
                foreach (var entry in manifest.Files)
                {
                    if (entry == null)
                        return false;
                    // Only backslashes are normalized and the ends trimmed. Any other difference
                    // in how a path is written changes the signed text.
                    var path = (entry.Path ?? "").Trim().Replace('\\', '/');
                    var hash = (entry.Sha256 ?? "").Trim().ToUpperInvariant();
                    if (string.IsNullOrWhiteSpace(path) || hash.Length != 64)
                        return false;
                    sb.AppendLine(path + "|" + hash);
                }

                var expected = Services.LauncherProofBuilder.ComputeHmacSha256Hex(key, sb.ToString());
                return string.Equals(expected, sig, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the URL from the manifest folder plus each escaped segment. For example, "cef\my
        /// file.dll" gives ".../launchers/files/cef/my%20file.dll".
        /// </summary>
        private static string BuildDownloadUrl(string relativePath)
        {
            // The path was already rebuilt by NormalizeRelativePath with single separators, so no
            // segment here is empty.
            var parts = relativePath.Split(new[] { Path.DirectorySeparatorChar });
            var sb = new StringBuilder(DefaultManifestUrl.Substring(0, DefaultManifestUrl.LastIndexOf('/') + 1));
            for (var i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                    sb.Append('/');
                sb.Append(Uri.EscapeDataString(parts[i]));
            }
            return sb.ToString();
        }

        private static string EnsureTrailingSeparator(string path)
        {
            // The comparison is ordinal and checks only the platform separator.
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                return path + Path.DirectorySeparatorChar;

            return path;
        }

        /// <summary>
        /// Calcula el SHA-256 del archivo como texto hexadecimal en mayusculas. Si se pasa
        /// reportProgress, se invoca cada ~120ms y al terminar con (bytesProcesados, totalBytes).
        /// </summary>
        private static string ComputeSha256(string filePath, Action<long, long> reportProgress = null)
        {
            // The length is read before the stream opens, and it serves only as the reported
            // total.
            var totalBytes = new FileInfo(filePath).Length;
            using (var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                131072,
                FileOptions.SequentialScan))
            using (var sha256 = SHA256.Create())
            {
                var buffer = new byte[131072];
                long processed = 0;
                var lastReported = DateTime.MinValue;
                int read;

                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Passing the same buffer as output is allowed. TransformBlock copies its
                    // input there unchanged, and the hash state is what matters.
                    sha256.TransformBlock(buffer, 0, read, buffer, 0);
                    processed += read;

                    if ((DateTime.UtcNow - lastReported).TotalMilliseconds >= 120)
                    {
                        lastReported = DateTime.UtcNow;
                        reportProgress?.Invoke(processed, totalBytes);
                    }
                }

                // Finishing with an empty final block completes the hash. sha256.Hash is only
                // available after this call.
                sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // The final report always fires, so progress ends at the full size even when the
                // last read fell inside the 120 ms window.
                reportProgress?.Invoke(processed, totalBytes);

                var hashBytes = sha256.Hash;

                var sb = new StringBuilder(hashBytes.Length * 2);
                foreach (var hashByte in hashBytes)
                    sb.Append(hashByte.ToString("X2"));

                return sb.ToString();
            }
        }

        /// <summary>
        /// The shape of the downloaded JSON: a files list and a sig value, read by
        /// VerifyManifestSignature.
        /// </summary>
        private sealed class Manifest
        {
            [JsonProperty("files")]
            public List<ManifestFile> Files { get; set; }

            [JsonProperty("sig")]
            public string Sig { get; set; }
        }

        /// <summary>
        /// Path and Sha256 are required and validated. Url is optional and, when blank, falls back
        /// to Path for the download.
        /// </summary>
        private sealed class ManifestFile
        {
            [JsonProperty("path")]
            public string Path { get; set; }

            [JsonProperty("sha256")]
            public string Sha256 { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }
        }
    }
}
