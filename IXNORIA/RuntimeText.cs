namespace IXNORIA
{
    // Texts, registry paths and names read by the dependency check, Discord presence, error reports and the forensic scan.
    public static class RuntimeText
    {
        public const string WebsiteUrl = "https://norvolia.example";
        public const string GitHubUrl = "https://github.com/NorvoLia";
        public const string AuthenticationMessageEmpty = "(sin mensaje)";

        // Files the forensic scan looks for.
        public const string ArtifactExecutableExtension = ".exe";
        public const string ArtifactCompiledScriptExtension = ".cs";

        // Other executable kinds whose recent launch the forensic scan lists (decoded UserAssist names end with them).
        public const string ForensicMarkerEncodedExecutable = ".scr";
        public const string ForensicMarkerEncodedLoader = ".asi";
        public const string ForensicMarkerEncodedAssembly = ".dll";
        public const string ForensicMarkerEncodedScript = ".bat";
        public const string ForensicMarkerEncodedManifest = ".lnk";
        public const string ForensicMarkerEncodedCompressed = ".com";
        public const string ForensicMarkerEncodedDotNet = ".appref-ms";
        public const string ForensicMarkerEncodedRemoteScript = ".ps1";

        // Windows' own registry locations: UserAssist (executables and shortcuts) and the Run dialog history.
        public const string ForensicUserAssistRegistryBase = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\";
        public const string ForensicUserAssistRegistryPath = "{CEBFF5CD-ACE2-4F4F-9178-9926F41749EA}";
        public const string ForensicCountRegistryPath = "{F4E57C4B-2036-45F0-A9AB-443BCFE33D9F}";
        public const string ForensicUserAssistRegistrySuffix = @"\Count";
        public const string ForensicUserAssistEntryFormat = "[UserAssist] {0} - {1:yyyy-MM-dd HH:mm:ss}";
        public const string ForensicRunMruRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU";
        public const string ForensicRunMruOrderValue = "MRUList";
        public const string ForensicRunMruEntryPrefix = "[RunMRU] ";
        public const string ForensicRunMruEntryCommand = ": ";
        public const string ForensicTempDirectoryWildcard = "*";
        public const string ForensicTempDirectoryEntryFormat = "[TEMP] {0} - {1:yyyy-MM-dd HH:mm:ss}";

        // Discord Rich Presence.
        public const string RemoteCheatNotLoaded = "En el Launcher";
        public const string DiscordStateInitializing = "Iniciando...";
        public const string DiscordLargeAssetKey = "logo";
        public const string DiscordLargeImageText = "NorvoLia Roleplay";
        public const string DiscordSmallAssetKey = "samp";
        public const string DiscordSmallImageText = "GTA San Andreas Multiplayer";
        public const string DiscordWebsiteButtonLabel = "Sitio web";
        public const string DiscordGitHubButtonLabel = "GitHub";

        // Dependency check (Components tab).
        public const string DependencyCheckFailed = "No se pudo comprobar.";
        public const string DependencyNet48Name = "NET48";
        public const string DependencyNet48Description = "Necesario para ejecutar el launcher.";
        public const string DependencyNet48RegistryPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        public const string DependencyNet48ReleaseValue = "Release";
        public const string DependencyNet48Installed = "Instalado (release ";
        public const string DependencyNet48Missing = "No instalado.";
        public const string DependencyDirectXName = "DX9";
        public const string DependencyDirectXDescription = "Bibliotecas gráficas que usa GTA San Andreas.";
        public const string DependencyDirectXRuntimeFile = "d3dx9_43.dll";
        public const string DependencyDirectXInstalled = "Instalado.";
        public const string DependencyDirectXMissing = "No se encontró d3dx9_43.dll.";
        public const string DependencyVcppName = "VCPP";
        public const string DependencyVcppDescription = "Bibliotecas de ejecución que usan SA-MP y sus plugins.";
        public const string DependencyVcppRegistryPath = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";
        public const string DependencyVcppInstalledValue = "Installed";
        public const string DependencyVcppVersionValue = "Version";
        public const string DependencyVcppInstalled = "Instalado ";
        public const string DependencyDownloadPrefix = "NorvoLia_";
        public const string DependencyDownloadTimeout = "La descarga tardó demasiado.";
        public const string DependencyDownloadFailed = "Error al descargar: ";
        public const string DependencyDownloadMissingFile = "El instalador descargado no existe.";
        public const string DependencyInstallerUntrusted = "El instalador descargado no tiene una firma de confianza.";
        public const string DependencyInstallerTrustedSigner = "Microsoft Corporation";
        public const string DependencyInstallerVerb = "runas";
        public const string DependencyInstallDidNotStart = "El instalador no se pudo iniciar.";
        public const string DependencyInstallTimeout = "El instalador tardó demasiado.";
        public const string DependencyInstallerExitCode = "El instalador terminó con error (código ";
        public const string DependencyInstallCancelledByWindows = "La instalación fue cancelada (permiso de administrador denegado).";
        public const string DependencyInstallFailed = "Error al instalar: ";
    }

    public static class AppKeys
    {
        public const string AppFolderName = "NorvoLia";
        public const string OldAppFolderName = "MELVINIX";
        public const string ConfigFileName = "config.json";
        public const string Empty = "";
    }

    // WMI queries and columns of the process monitor.
    public static class MonitoringWmiQueries
    {
        public const string ProcessStartTrace = "SELECT * FROM Win32_ProcessStartTrace";
    }

    public static class MonitoringWmiColumns
    {
        public const string ProcessId = "ProcessID";
        public const string ProcessName = "ProcessName";
        public const string ExecutablePath = "ExecutablePath";
        public const string MainWindowTitle = "Caption";
    }

    public static class LegacyWindowsWmiQueries
    {
        public const string Win32ProcessPathByIdPrefix = "SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = ";
        public const string Win32ProcessWindowTitleByIdPrefix = "SELECT Caption FROM Win32_Process WHERE ProcessId = ";
    }
}
