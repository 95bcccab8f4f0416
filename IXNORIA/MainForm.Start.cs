using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Guna.UI2.WinForms;
using IXNORIA.Services;
using Microsoft.Web.WebView2.WinForms;

namespace IXNORIA
{
    // The window's start: its fields, the constructor that builds it and starts its services, and the small helpers the other parts call.
    public partial class MainForm : Form
    {
        private IContainer components;
        private Guna2BorderlessForm borderlessForm;
        private Guna2ShadowForm shadowForm;
        private Guna2DragControl dragControl;
        private Guna2Panel rootPanel, topBar, settingsPanel, serverCard, heroOverlay, updateProgressPanel, pingBadge, dotServer;
        private Guna2Panel pnlTabHome, pnlTabSecurity, pnlTabComponents, pnlTabMods, pnlTabSettings, pnlProgressCard;
        private Guna2Panel pnlHeaderBar, pnlNavRail, pnlNavIndicator, pnlFooterBar, pnlContentArea, dotFooterServer, pnlToastNotification;
        private Guna2TextBox txtPlayerName, txtGamePath;
        private Guna2ToggleSwitch switchRemember, switchSafeMode;
        private Guna2GradientButton btnPlay;
        private Guna2Button btnSettings, btnBrowse, btnVerifyFiles, btnCloseToast;
        private Guna2Button btnNavHome, btnNavSecurity, btnNavComponents, btnNavMods, btnNavSettings;
        private Guna2ControlBox btnMinimize, btnClose;
        private Guna2HtmlLabel lblStatus, lblUpdateProgress, lblServerCount, lblServerState, lblServerPing, lblVersion;
        private Guna2ProgressBar pbUpdateProgress, pbServerFill;
        private Guna2PictureBox heroImage, appLogoPicture;
        private Panel heroSliderPanel;
        private Label lblSlideCounter, lblHeroTitle, lblHeroSubtitle, lblToastText, lblFooterStatusLeft, lblFooterStatusRight;
        private Label lblProgressTitle, lblProgressSubtitle, lblProgressRight, lblProgressPercent, lblDependencyCount, lblDependencySummary;
        private Label lblPlayersSub, lblGtaState, lblGtaSub, lblAnticheatState, lblAnticheatSub;
        private WebView2 webView;
        private ToolTip _sharedToolTip;
        private Image _staticHeroBackground;

        private LauncherConfig _config;
        private HashDatabase _hashDb;
        private ProcessMonitor _processMonitor;
        private DiscordRpcManager _discordRpc;
        private LogRelayService _logRelay;
        private UsbScanner _usbScanner;
        private Guardian _guardian;
        private SlideCarouselManager _slideCarouselManager;
        private System.Windows.Forms.Timer _serverStatusTimer, _slideTimer;
        private ChildProcessTracker _childProcessTracker;
        private LauncherRemoteConfig _remoteLauncherConfig;
        private SampServerInfo _lastServerInfo;
        private CancellationTokenSource _packageCancellation;
        private readonly CancellationTokenSource _selfGuardCancellation = new CancellationTokenSource();

        private bool _inGame, _isWebViewReady, _modernFilesVerified, _launcherVersionVerified, _isCheckingLauncherUpdate = true;
        private bool _preLaunchScanDoneThisSession, _blockedByAntiCheat, _officialInstallerLaunch;
        private int _launchGate, _gameExitCleanupInProgress, _launcherClosing, _shutdownOnce, _packageOperationId;
        private readonly object _gameProcessLock = new object();
        private Process _gameProcess;
        private string _sessionToken = "", _activePlayerId = "", _monitoringLogToken = "", _activeTabName = "Home";
        private string _webUiDirectory, _webUiAddress, _installerSelectedGamePath;

        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const long InstallSafetyMarginBytes = 512L * 1024 * 1024;
        private const int LegacyGamePathMaximumLength = 180;
        private const string OfficialInstallMarkerFile = ".norvolia_install_in_progress";
        private const int ServerConfiguredMaxPlayers = 100;

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetDllDirectory(string path);

        public MainForm()
        {
            ReadCommandLine(Environment.GetCommandLineArgs());
            _config = LauncherConfig.Load();
            _sharedToolTip = new ToolTip();
            _hashDb = new HashDatabase();
            InitializeModernCyteBexUI();

            bool remember = _config.RememberMe; // the switches' change handlers save, so read it before they run
            txtPlayerName.Text = _config.PlayerName ?? "";
            txtGamePath.Text = !string.IsNullOrWhiteSpace(_installerSelectedGamePath) ? _installerSelectedGamePath : _config.GamePath ?? "";
            switchSafeMode.Checked = _config.SafeMode;
            switchRemember.Checked = remember;
            ApplyPlayButtonState();

            _processMonitor = new ProcessMonitor();
            _discordRpc = new DiscordRpcManager();
            try { _discordRpc.Initialize(); _discordRpc.SetStatus("En el Launcher", "Esperando para jugar..."); } catch { }
            _logRelay = new LogRelayService(LauncherSettings.LogRelayUrl, () => _sessionToken, () => HardwareId.Get(), DebugLog);
            _logRelay.Start();
            var logger = new Logger(_logRelay);
            _guardian = new Guardian(logger, () => { _ = HandleAntiCheatDetectionAsync("Guardian: herramienta detectada"); });
            _guardian.CheckCleanExit();
            _guardian.StartProtection();
            SelfIntegrity.Start(logger);
            _ = RunSelfGuardAsync(_selfGuardCancellation.Token, Process.GetCurrentProcess().Id);
            Action<string> onDetected = reason => { _ = HandleAntiCheatDetectionAsync(reason); };
            AntiDebug.Start(onDetected);
            AntiTamper.Start(onDetected);
            AntiDump.Start(onDetected);
            _childProcessTracker = new ChildProcessTracker();

            _serverStatusTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            _serverStatusTimer.Tick += async (s, e) => await RefreshServerStatusAsync();
            _serverStatusTimer.Start();
            Shown += async (s, e) => { await RefreshServerStatusAsync(); await CheckLauncherVersionAsync(); };
        }

        private void ReadCommandLine(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--install-game") _officialInstallerLaunch = true;
                else if (args[i] == "--game-path" && i + 1 < args.Length) _installerSelectedGamePath = args[++i];
            }
        }
    }
}
