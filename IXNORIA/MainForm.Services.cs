using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IXNORIA.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXNORIA
{
    // Addresses the launcher contacts. Each default is the one the code names; an environment variable of the same name overrides it.
    public static class LauncherSettings
    {
        private static string Get(string name, string fallback) => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)) ? fallback : Environment.GetEnvironmentVariable(name);
        public static string ApiUrl => Get("NORVOLIA_API_URL", "https://dl.game-launcher.example/launchers/api.php");
        public static string LogRelayUrl => Get("NORVOLIA_LOG_RELAY_URL", "https://dl.game-launcher.example/launchers/log.php");
        public static string ServerHost => Get("NORVOLIA_SERVER_HOST", "203.0.113.10");
        public static int ServerPort => int.TryParse(Get("NORVOLIA_SERVER_PORT", "7777"), out int p) ? p : 7777;
    }

    // Keeps the game and what it starts in one Windows job, so they end with the launcher.
    public sealed class ChildProcessTracker : IDisposable
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll")] private static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint length);
        [DllImport("kernel32.dll")] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        private IntPtr _job;

        public void AssignProcessToJob(Process process)
        {
            if (_job == IntPtr.Zero)
            {
                _job = CreateJobObject(IntPtr.Zero, null);
                // JOBOBJECT_EXTENDED_LIMIT_INFORMATION with JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE (0x2000).
                int size = IntPtr.Size == 8 ? 144 : 112;
                IntPtr info = Marshal.AllocHGlobal(size);
                try
                {
                    for (int i = 0; i < size; i++) Marshal.WriteByte(info, i, 0);
                    Marshal.WriteInt32(info, 16, 0x2000);
                    SetInformationJobObject(_job, 9, info, (uint)size);
                }
                finally { Marshal.FreeHGlobal(info); }
            }
            AssignProcessToJobObject(_job, process.Handle);
        }

        public void Dispose() { if (_job != IntPtr.Zero) { CloseHandle(_job); _job = IntPtr.Zero; } }
    }

    public partial class MainForm
    {
        private static int ServerPort => LauncherSettings.ServerPort;
        private System.Windows.Forms.Timer _heartbeatTimer;
        private string _activePlayerName = "", _publicIp = "N/A";
        private readonly SampQueryService _sampQuery = new SampQueryService();

        private static HttpClient CreateHttpClient() => CreateLauncherHttpClient(DecompressionMethods.GZip | DecompressionMethods.Deflate, TimeSpan.FromSeconds(20));

        // Multi-GB downloads: no time limit, and the bytes arrive as the server hashed them.
        private static HttpClient CreateFileTransferHttpClient() => CreateLauncherHttpClient(DecompressionMethods.None, Timeout.InfiniteTimeSpan);

        private static HttpClient CreateLauncherHttpClient(DecompressionMethods decompression, TimeSpan timeout)
        {
            var http = new HttpClient(new HttpClientHandler { AutomaticDecompression = decompression }) { Timeout = timeout };
            try { http.DefaultRequestHeaders.UserAgent.ParseAdd(Secrets.HttpUserAgent); } catch { }
            return http;
        }

        private void ShowCustomAlert(string title, string message)
        {
            if (InvokeRequired) { BeginInvoke((MethodInvoker)(() => ShowCustomAlert(title, message))); return; }
            using (var box = new CustomAlertBox(title, message, Location, Size)) box.ShowDialog(this);
        }

        private void ApplyPlayButtonState()
        {
            if (btnPlay == null) return;
            if (InvokeRequired) { BeginInvoke((MethodInvoker)ApplyPlayButtonState); return; }
            bool ready = _launcherVersionVerified && !_isCheckingLauncherUpdate && !_isLaunching && !_inGame;
            btnPlay.Enabled = ready;
            btnPlay.Text = _inGame ? "EN JUEGO" : _isLaunching ? "INICIANDO..." : _isCheckingLauncherUpdate ? "COMPROBANDO..." : !_launcherVersionVerified ? "NO DISPONIBLE" : "JUGAR";
            if (lblGtaState == null) return;
            bool installed = TryResolveGamePath(txtGamePath?.Text, out _, out _, out _);
            lblGtaState.Text = !installed ? "NO INSTALADO" : _modernFilesVerified ? "VERIFICADO" : "INSTALADO";
            lblGtaState.ForeColor = installed ? GLThemeGreen : System.Drawing.Color.FromArgb(239, 68, 68);
            lblGtaSub.Text = !installed ? "Instalación requerida" : _modernFilesVerified ? "Archivos oficiales" : "Pendiente de verificación";
        }

        private void guna2ButtonPlay_Click(object sender, EventArgs e) => BtnJugar_Click(sender, e);

        private void guna2ButtonBrowse_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { Description = "Selecciona la carpeta de GTA San Andreas" })
            {
                if (!string.IsNullOrWhiteSpace(txtGamePath.Text) && Directory.Exists(txtGamePath.Text)) dialog.SelectedPath = txtGamePath.Text;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                txtGamePath.Text = dialog.SelectedPath;
                _modernFilesVerified = false;
                SaveRememberedValuesIfEnabled();
            }
        }

        private void SaveRememberedValuesIfEnabled()
        {
            if (_config == null) return;
            bool remember = switchRemember != null && switchRemember.Checked;
            _config.RememberMe = remember;
            _config.SafeMode = switchSafeMode != null && switchSafeMode.Checked;
            _config.PlayerName = remember ? (txtPlayerName?.Text ?? "").Trim() : "";
            _config.GamePath = remember ? (txtGamePath?.Text ?? "").Trim() : "";
            try { _config.Save(); } catch (Exception ex) { DebugLog("No se pudo guardar la configuración: " + ex.Message); }
        }

        private static string CalculateFileHashSha256(string path) => GameIntegrityScanner.ComputeSha256(path);

        // As Updater.GetCurrentVersion reads it: the informational version without its "+build" suffix.
        private static string GetCurrentLauncherVersion()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string info = System.Reflection.CustomAttributeExtensions.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(assembly)?.InformationalVersion;
            return !string.IsNullOrWhiteSpace(info) ? info.Split('+')[0].Trim() : assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }

        private static string GetWindowsBuildDiagnostic()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (key != null) return $"{key.GetValue("ProductName")} build {key.GetValue("CurrentBuildNumber")}.{key.GetValue("UBR")}";
            }
            catch { }
            return Environment.OSVersion.VersionString;
        }

        private static bool IsCurrentProcessElevated()
        {
            try { using (var id = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        private bool RelaunchElevated(string arguments)
        {
            try
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, arguments ?? "") { UseShellExecute = true, Verb = "runas" });
                return true;
            }
            catch { return false; }
        }

        private static string BuildOperationError(string operation, Exception ex) =>
            "No se pudo " + operation + ": " + (ex?.GetBaseException().Message ?? "error desconocido");

        private void TryWriteLauncherErrorLog(string title, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Logger.LogDirectory);
                File.AppendAllText(Path.Combine(Logger.LogDirectory, "launcher_errors.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
            }
            catch { }
        }

        private void DebugLog(string message)
        {
            try
            {
                Directory.CreateDirectory(Logger.LogDirectory);
                File.AppendAllText(Path.Combine(Logger.LogDirectory, "debug.log"), $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { }
        }

        private void LogToServer(string channel, string title, string description, string hexColor = "9399FF", bool pingEveryone = false, bool break_time = false)
        {
            DebugLog("[" + channel + "] " + title + ": " + description);
            try { _logRelay?.Enqueue(channel, title, description, hexColor, priority: pingEveryone || break_time, content: pingEveryone ? "@everyone" : null); } catch { }
        }

        private string BuildLogContext(bool logLocation = false, bool logVersion = false, bool includePid = false, bool includeExecutable = false)
        {
            var sb = new StringBuilder();
            if (includePid) sb.AppendLine("**PID:** `" + Process.GetCurrentProcess().Id + "`");
            if (includeExecutable) sb.AppendLine("**Ejecutable:** `" + Application.ExecutablePath + "`");
            sb.AppendLine("**Jugador:** `" + (_activePlayerName ?? "") + "` (ID " + (_activePlayerId ?? "") + ")");
            sb.AppendLine("**HWID:** `" + HardwareId.Get() + "`");
            if (logLocation) sb.AppendLine("**IP:** `" + _publicIp + "`");
            if (logVersion) sb.AppendLine("**Versión:** `" + GetCurrentLauncherVersion() + "` · " + GetWindowsBuildDiagnostic());
            return sb.ToString();
        }

        private void SetActiveSessionContext(string playerName, string playerId, string ip, string location)
        {
            _activePlayerName = playerName ?? "";
            _activePlayerId = playerId ?? "";
            _publicIp = string.IsNullOrWhiteSpace(ip) ? "N/A" : ip;
        }

        private async Task GetPublicIpWithVersionAsync()
        {
            try
            {
                var json = JObject.Parse(await _http.GetStringAsync(LauncherSettings.ApiUrl + "?mode=ip").ConfigureAwait(false));
                _publicIp = (string)json["ip"] ?? _publicIp;
            }
            catch { }
        }

        private static bool TryValidatePlayerName(string name, out string error)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) { error = "Escribe tu nombre de personaje."; return false; }
            if (name.Length < 3 || name.Length > 24) { error = "El nombre debe tener entre 3 y 24 caracteres."; return false; }
            if (!Regex.IsMatch(name, "^[A-Z][a-z]+_[A-Z][A-Za-z]+$"))
            { error = "Usa el formato de rol Nombre_Apellido (solo letras, con mayúscula inicial)."; return false; }
            error = null;
            return true;
        }

        private static string SanitizePlayerNameForCommandLine(string name) =>
            Regex.Replace((name ?? "").Trim(), "[^A-Za-z0-9_\\[\\]\\.@$=()]", "");

        // ── API del launcher: challenge → login firmado → latidos → logout ──
        private async Task<JObject> PostApiAsync(object payload)
        {
            using (var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, Secrets.HttpJsonContentType))
            using (var response = await _http.PostAsync(LauncherSettings.ApiUrl, content).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                try { return JObject.Parse(body); } catch { return new JObject { ["status"] = body.Trim() }; }
            }
        }

        private async Task<LauncherChallenge> RequestChallengeAsync()
        {
            var answer = await PostApiAsync(new ChallengeRequestPayload { mode = ApiModeStrings.Challenge }).ConfigureAwait(false);
            if ((string)answer["status"] != ApiModeStrings.OkChallenge) throw new InvalidOperationException((string)answer["status"] ?? "sin respuesta");
            return answer.ToObject<LauncherChallenge>();
        }

        private async Task<bool> AuthenticateWebAsync(string playerName)
        {
            if (!TryValidatePlayerName(playerName, out string nameError)) { SetStatusText(nameError); return false; }
            try
            {
                var challenge = await RequestChallengeAsync().ConfigureAwait(false);
                var proof = LauncherProofBuilder.BuildProof(ApiModeStrings.Login, playerName, "", "", Application.ExecutablePath, GetCurrentLauncherVersion(), HardwareId.Get(), challenge, challenge.session_secret);
                if (proof == null) { SetStatusText("No se pudo firmar la solicitud de acceso."); return false; }
                var request = new AuthProofRequestPayload
                {
                    mode = ApiModeStrings.Login, player_name = playerName, launcher_hash = proof.launcher_hash, launcher_version = proof.launcher_version,
                    launcher_hwid = proof.launcher_hwid, launcher_ts = proof.launcher_ts, launcher_nonce = proof.launcher_nonce,
                    launcher_challenge = proof.launcher_challenge, launcher_session = proof.launcher_session, launcher_sig = proof.launcher_sig
                };
                var answer = await PostApiAsync(request).ConfigureAwait(false);
                string status = (string)answer["status"] ?? "";
                if (status != ApiModeStrings.OkAuthorized)
                {
                    SetStatusText(status == ApiModeStrings.ErrorPlayerNotFound ? "El personaje no existe en el servidor." : "Acceso denegado: " + status);
                    DebugLog("Login rechazado para " + playerName + ": " + status);
                    return false;
                }
                _sessionToken = (string)answer["session_token"] ?? "";
                _activePlayerId = (string)answer["player_id"] ?? "";
                LauncherProofBuilder.SessionProofKey = (string)answer["session_proof_key"] ?? "";
                _activePlayerName = playerName;
                return !string.IsNullOrEmpty(_sessionToken);
            }
            catch (Exception ex)
            {
                SetStatusText("No se pudo conectar con el servidor del launcher.");
                DebugLog("Login: " + ex.Message);
                return false;
            }
        }

        private void SetStatusText(string text)
        {
            try { if (lblStatus != null) BeginInvoke((MethodInvoker)(() => lblStatus.Text = text)); } catch { }
        }

        private void StartHeartbeat()
        {
            if (InvokeRequired) { BeginInvoke((MethodInvoker)StartHeartbeat); return; }
            if (_heartbeatTimer != null) return;
            _heartbeatTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            _heartbeatTimer.Tick += async (s, e) => { try { await RegisterSessionHeartbeatAsync(); } catch (Exception ex) { DebugLog("Latido: " + ex.Message); } };
            _heartbeatTimer.Start();
        }

        private void StopHeartbeat()
        {
            var timer = Interlocked.Exchange(ref _heartbeatTimer, null);
            if (timer == null) return;
            if (InvokeRequired) BeginInvoke((MethodInvoker)(() => { timer.Stop(); timer.Dispose(); }));
            else { timer.Stop(); timer.Dispose(); }
        }

        private async Task RegisterSessionHeartbeatAsync()
        {
            if (string.IsNullOrEmpty(_sessionToken)) return;
            var challenge = await RequestChallengeAsync().ConfigureAwait(false);
            var proof = LauncherProofBuilder.BuildProof(ApiModeStrings.Heartbeat, _activePlayerName, _activePlayerId, _sessionToken, Application.ExecutablePath, GetCurrentLauncherVersion(), HardwareId.Get(), challenge, challenge.session_secret);
            var answer = await PostApiAsync(new HeartbeatRequestPayload
            {
                mode = ApiModeStrings.Heartbeat, player_id = _activePlayerId, player_name = _activePlayerName, session_token = _sessionToken,
                launcher_hash = proof?.launcher_hash, launcher_version = proof?.launcher_version, launcher_hwid = proof?.launcher_hwid, launcher_ts = proof?.launcher_ts,
                launcher_nonce = proof?.launcher_nonce, launcher_challenge = proof?.launcher_challenge, launcher_session = proof?.launcher_session, launcher_sig = proof?.launcher_sig
            }).ConfigureAwait(false);
            string status = (string)answer["status"] ?? "";
            if (status == ApiModeStrings.ErrorSessionNotFound || status == ApiModeStrings.ErrorInvalidToken)
            {
                _sessionToken = "";
                StopHeartbeat();
                SetStatusText("La sesión terminó. Vuelve a iniciar sesión.");
            }
            else if (status != ApiModeStrings.OkHeartbeat) DebugLog("Latido rechazado: " + status);
        }

        private async Task LogoutAsync()
        {
            string token = Interlocked.Exchange(ref _sessionToken, "");
            StopHeartbeat();
            if (string.IsNullOrEmpty(token)) return;
            try
            {
                await PostApiAsync(new LogoutWithSessionRequestPayload { mode = ApiModeStrings.Logout, player_id = _activePlayerId, player_name = _activePlayerName, session_token = token }).ConfigureAwait(false);
            }
            catch (Exception ex) { DebugLog("Logout: " + ex.Message); }
            LauncherProofBuilder.SessionProofKey = "";
        }

        // Downloads launcher_w7_url_x86 into TEMP, checks launcher_w7_hash_x86 and hands over to MELVINIX.Updater.exe, then exits.
        // Returns the reason when it could not.
        private async Task<string> StartLauncherSelfUpdateAsync()
        {
            string url = _remoteLauncherConfig.launcher_w7_url_x86, hash = (_remoteLauncherConfig.launcher_w7_hash_x86 ?? "").Trim().ToUpperInvariant();
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var uri) || !Regex.IsMatch(hash, "^[A-F0-9]{64}$"))
                return "La actualización no está configurada correctamente en version.json.";
            string updater = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? "", "MELVINIX.Updater.exe");
            if (!File.Exists(updater)) return "No se encontró MELVINIX.Updater.exe junto al launcher.";
            string temp = Path.Combine(Path.GetTempPath(), "NorvoLia-update-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                using (var response = await _fileTransferHttp.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var output = File.Create(temp)) await response.Content.CopyToAsync(output);
                }
                if (!CalculateFileHashSha256(temp).Equals(hash, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temp);
                    return "La descarga de la actualización no coincide con el hash oficial. No se ha reemplazado nada.";
                }
                string args = "--apply --pid " + Process.GetCurrentProcess().Id + " --target \"" + Application.ExecutablePath + "\" --hash " + hash + " --temp \"" + temp + "\" --relaunch";
                string resume = _officialInstallerLaunch ? _installerSelectedGamePath : null;
                if (!string.IsNullOrWhiteSpace(resume) && Path.IsPathRooted(resume))
                    args += " --resume-game-path " + Convert.ToBase64String(Encoding.UTF8.GetBytes(resume));
                Process.Start(new ProcessStartInfo(updater, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(updater) });
                Application.Exit();
                return null;
            }
            catch (Exception ex)
            {
                try { File.Delete(temp); } catch { }
                return BuildOperationError("descargar la actualización del launcher", ex);
            }
        }

        // ── Estado del servidor SA-MP ──
        private async Task RefreshServerStatusAsync()
        {
            SampServerInfo info;
            try { info = await _sampQuery.QueryServerAsync(LauncherSettings.ServerHost, ServerPort); }
            catch { info = null; }
            _lastServerInfo = info;
            if (IsDisposed) return;
            bool online = info != null && info.Online;
            if (lblServerState != null) lblServerState.Text = online ? "EN LÍNEA" : "FUERA DE LÍNEA";
            if (lblServerCount != null) lblServerCount.Text = online ? $"{info.Players}/{info.MaxPlayers}" : "0/0";
            if (lblServerPing != null) lblServerPing.Text = online ? info.PingMs + " ms" : "-- ms";
            if (pbServerFill != null) pbServerFill.Value = online && info.MaxPlayers > 0 ? Math.Min(100, info.Players * 100 / info.MaxPlayers) : 0;
            var dot = online ? System.Drawing.Color.FromArgb(46, 204, 113) : System.Drawing.Color.FromArgb(231, 76, 60);
            if (dotServer != null) dotServer.FillColor = dot;
            if (dotFooterServer != null) { dotFooterServer.FillColor = dot; dotFooterServer.Invalidate(); }
            if (lblFooterStatusLeft != null) lblFooterStatusLeft.Text = online ? $"Servidor en línea · {info.Players}/{info.MaxPlayers} jugadores · {info.PingMs} ms" : "Servidor fuera de línea";
            if (lblPlayersSub != null) lblPlayersSub.Text = online ? $"{info.Players} de {info.MaxPlayers} conectados" : "Servidor no disponible";
            try { SyncStateToWeb(); } catch { }
        }

        // ── Comprobación de versión (version.json) ──
        private async Task CheckLauncherVersionAsync()
        {
            _isCheckingLauncherUpdate = true;
            ApplyPlayButtonState();
            try
            {
                string json = await _http.GetStringAsync(LauncherSettings.ApiUrl + "?mode=" + ApiModeStrings.Version);
                _remoteLauncherConfig = JsonConvert.DeserializeObject<LauncherRemoteConfig>(json);
                if (_remoteLauncherConfig == null) throw new InvalidDataException("version.json vacío");
                if (_remoteLauncherConfig.maintenance_mode)
                {
                    _launcherVersionVerified = false;
                    lblStatus.Text = "Mantenimiento";
                    ShowCustomAlert("Mantenimiento", string.IsNullOrWhiteSpace(_remoteLauncherConfig.maintenance_message) ? "El servidor está en mantenimiento." : _remoteLauncherConfig.maintenance_message);
                    return;
                }
                Version.TryParse(_remoteLauncherConfig.version ?? "", out Version remote);
                Version.TryParse(GetCurrentLauncherVersion(), out Version local);
                if (remote != null && local != null && remote > local)
                {
                    _launcherVersionVerified = false;
                    lblStatus.Text = "Descargando la versión " + remote + " del launcher...";
                    string error = await StartLauncherSelfUpdateAsync();
                    if (error == null) return;
                    DebugLog("Autoactualización: " + error);
                    ShowCustomAlert("Actualización del launcher", error);
                    if (_remoteLauncherConfig.force_update) { lblStatus.Text = "Actualización obligatoria pendiente."; return; }
                }
                _launcherVersionVerified = true;
                lblStatus.Text = "Listo para jugar.";
            }
            catch (Exception ex)
            {
                _launcherVersionVerified = false;
                lblStatus.Text = "No se pudo comprobar la versión del launcher.";
                DebugLog("version.json: " + ex.Message);
            }
            finally
            {
                _isCheckingLauncherUpdate = false;
                ApplyPlayButtonState();
            }
        }
    }
}
