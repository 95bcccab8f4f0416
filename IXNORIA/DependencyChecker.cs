using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IXNORIA
{
    public static class DependencyChecker
    {
        public sealed class DepResult
        {
            public string Name;
            public string Description;
            public DepStatus Status;
            public string Details;
        }

        public enum DepStatus { Checking, Installed, Missing, Installing, Error }

        private const string DirectXWebUrl = "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe";
        private const string VcppRedistUrl = "https://aka.ms/vs/17/release/vc_redist.x86.exe";

        public static async Task<List<DepResult>> EnsureAllDependenciesAsync(
            Action<List<DepResult>> onProgress = null,
            Action<string, long, long> onTransferProgress = null)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch { }

            var results = new List<DepResult>();

            string tempRoot = Path.Combine(Path.GetTempPath(), "MELVINIX", "Dependencies", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);

            var netResult = CheckNet48();
            results.Add(netResult);
            onProgress?.Invoke(results);

            var dxResult = CheckDirectX9();
            results.Add(dxResult);
            onProgress?.Invoke(results);

            if (dxResult.Status == DepStatus.Missing)
            {
                dxResult.Status = DepStatus.Installing;
                onProgress?.Invoke(results);

                var dxInstall = await InstallFromUrl(
                    RuntimeText.DependencyDirectXName,
                    "dxwebsetup.exe",
                    DirectXWebUrl,
                    tempRoot,
                    "/Q",
                    120000,
                    onTransferProgress);
                var dxVerify = CheckDirectX9();
                dxResult.Status = dxInstall.Success && dxVerify.Status == DepStatus.Installed ? DepStatus.Installed : DepStatus.Error;
                dxResult.Details = dxResult.Status == DepStatus.Installed
                    ? dxVerify.Details
                    : dxInstall.Error ?? "Installation started but DirectX 9 was not found afterwards: " + dxVerify.Details;
                onProgress?.Invoke(results);
            }

            var vcResult = CheckVCppRedist();
            results.Add(vcResult);
            onProgress?.Invoke(results);

            if (vcResult.Status == DepStatus.Missing)
            {
                vcResult.Status = DepStatus.Installing;
                onProgress?.Invoke(results);

                var vcInstall = await InstallFromUrl(
                    "C++ Redist",
                    "vc_redist.x86.exe",
                    VcppRedistUrl,
                    tempRoot,
                    "/quiet /norestart",
                    180000,
                    onTransferProgress);
                var vcVerify = CheckVCppRedist();
                vcResult.Status = vcInstall.Success && vcVerify.Status == DepStatus.Installed ? DepStatus.Installed : DepStatus.Error;
                vcResult.Details = vcResult.Status == DepStatus.Installed
                    ? vcVerify.Details
                    : vcInstall.Error ?? "Installation started but VC++ 2015-2022 x86 runtime was not found afterwards: " + vcVerify.Details;
                onProgress?.Invoke(results);
            }

            try { Directory.Delete(tempRoot, true); } catch { }

            return results;
        }

        public static DepResult CheckNet48()
        {
            var result = new DepResult { Name = RuntimeText.DependencyNet48Name, Description = RuntimeText.DependencyNet48Description, Status = DepStatus.Checking };
            try
            {
                int release = 0;
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        using (var ndpKey = hklm.OpenSubKey(RuntimeText.DependencyNet48RegistryPath))
                        {
                            if (ndpKey != null)
                                release = Math.Max(release, Convert.ToInt32(ndpKey.GetValue(RuntimeText.DependencyNet48ReleaseValue, 0)));
                        }
                    }
                    catch { }
                }

                if (release >= 528040)
                { result.Status = DepStatus.Installed; result.Details = RuntimeText.DependencyNet48Installed + release.ToString(); }
                else
                { result.Status = DepStatus.Missing; result.Details = RuntimeText.DependencyNet48Missing; }
            }
            catch { result.Status = DepStatus.Error; result.Details = RuntimeText.DependencyCheckFailed; }
            return result;
        }

        public static DepResult CheckDirectX9()
        {
            var result = new DepResult { Name = RuntimeText.DependencyDirectXName, Description = RuntimeText.DependencyDirectXDescription, Status = DepStatus.Checking };
            try
            {
                string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                if (File.Exists(Path.Combine(sysDir, RuntimeText.DependencyDirectXRuntimeFile)))
                { result.Status = DepStatus.Installed; result.Details = RuntimeText.DependencyDirectXInstalled; }
                else
                { result.Status = DepStatus.Missing; result.Details = RuntimeText.DependencyDirectXMissing; }
            }
            catch { result.Status = DepStatus.Error; result.Details = RuntimeText.DependencyCheckFailed; }
            return result;
        }

        public static DepResult CheckVCppRedist()
        {
            var result = new DepResult { Name = RuntimeText.DependencyVcppName, Description = RuntimeText.DependencyVcppDescription, Status = DepStatus.Checking };
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (var vcKey = hklm.OpenSubKey(RuntimeText.DependencyVcppRegistryPath))
                {
                    int installed = vcKey == null ? 0 : Convert.ToInt32(vcKey.GetValue(RuntimeText.DependencyVcppInstalledValue, 0));
                    string version = vcKey == null
                        ? string.Empty
                        : Convert.ToString(vcKey.GetValue(RuntimeText.DependencyVcppVersionValue)) ?? string.Empty;
                    if (installed == 1 && !string.IsNullOrWhiteSpace(version))
                    {
                        result.Status = DepStatus.Installed;
                        result.Details = RuntimeText.DependencyVcppInstalled + version;
                        return result;
                    }
                }
                result.Status = DepStatus.Missing;
                result.Details = RuntimeText.DependencyNet48Missing;
            }
            catch { result.Status = DepStatus.Error; result.Details = RuntimeText.DependencyCheckFailed; }
            return result;
        }

        private sealed class InstallResult
        {
            public bool Success;
            public string Error;
        }

        private static async Task<InstallResult> InstallFromUrl(
            string name,
            string fileName,
            string url,
            string dir,
            string args,
            int installTimeoutMs,
            Action<string, long, long> onTransferProgress)
        {
            string installerPath = Path.Combine(dir, RuntimeText.DependencyDownloadPrefix + name + RuntimeText.ArtifactExecutableExtension);

            try
            {
                using (var downloadCancel = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                using (var web = new WebClient())
                using (downloadCancel.Token.Register(() =>
                {
                    try { if (web.IsBusy) web.CancelAsync(); }
                    catch { }
                }))
                {
                    web.DownloadProgressChanged += (_, p) =>
                    {
                        try { onTransferProgress?.Invoke(fileName, p.BytesReceived, p.TotalBytesToReceive); }
                        catch { }
                    };
                    var completion = new TaskCompletionSource<bool>();
                    web.DownloadFileCompleted += (_, e) =>
                    {
                        if (e.Error != null) completion.TrySetException(e.Error);
                        else if (e.Cancelled) completion.TrySetCanceled();
                        else completion.TrySetResult(true);
                    };
                    web.DownloadFileAsync(new Uri(url), installerPath);
                    await completion.Task.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { return new InstallResult { Error = RuntimeText.DependencyDownloadTimeout }; }
            catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException))
            { return new InstallResult { Error = RuntimeText.DependencyDownloadFailed + ex.Message }; }

            if (!File.Exists(installerPath))
                return new InstallResult { Error = RuntimeText.DependencyDownloadMissingFile };
            try { onTransferProgress?.Invoke(fileName, -1, 0); } catch { }

            if (!TrustedSigner(installerPath))
                return new InstallResult { Error = RuntimeText.DependencyInstallerUntrusted };

            try
            {
                try { onTransferProgress?.Invoke(fileName, -2, 0); } catch { }
                var start = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = args,
                    UseShellExecute = true,
                    Verb = RuntimeText.DependencyInstallerVerb,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var proc = Process.Start(start))
                {
                    if (proc == null)
                        return new InstallResult { Error = RuntimeText.DependencyInstallDidNotStart };

                    try { onTransferProgress?.Invoke(fileName, -3, 0); } catch { }
                    bool installerCompleted = await Task.Run(() => proc.WaitForExit(installTimeoutMs)).ConfigureAwait(false);
                    if (!installerCompleted)
                    {
                        try { if (!proc.HasExited) proc.Kill(); } catch { }
                        return new InstallResult { Error = RuntimeText.DependencyInstallTimeout };
                    }
                    if (proc.ExitCode != 0 && proc.ExitCode != 3010)
                        return new InstallResult { Error = RuntimeText.DependencyInstallerExitCode + proc.ExitCode.ToString() + ")." };
                    return new InstallResult { Success = true };
                }
            }
            catch (Win32Exception native) when (native.NativeErrorCode == 1223)
            { return new InstallResult { Error = RuntimeText.DependencyInstallCancelledByWindows }; }
            catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException))
            { return new InstallResult { Error = RuntimeText.DependencyInstallFailed + ex.Message }; }
        }

        private static bool TrustedSigner(string filePath)
        {
            try
            {
                if (!MemoryGuard.IsTrustedSignedFile(filePath)) return false;
                using (var signerCertificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                    return string.Equals(signerCertificate.GetNameInfo(X509NameType.SimpleName, false), RuntimeText.DependencyInstallerTrustedSigner, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
