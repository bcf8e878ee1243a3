using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;

namespace RaceDirector.Classes
{
    // Installs the driver package for the SOLO DDS firmware-update device (PID 0x0001)
    // that ships with the application.
    //
    // Install step, run elevated:
    //   pnputil /add-driver solo.inf /install
    // It prompts for administrator rights; a "no" at the prompt surfaces as
    // Win32 error 1223.
    //
    // A 32-bit process sees SysWOW64 in place of System32, so pnputil is reached
    // through Sysnative where that exists.
    internal static class SoloDfuDriver
    {
        // The VID/PID the shipped INF binds. Kept in one place so the install check and
        // the installer can't disagree about which device they're talking about.
        internal const string HardwareId = @"USB\VID_3982&PID_0001";

        // Driver package location, relative to the application folder.
        internal const string DriverRelativeFolder = @"Settings\Plugin\SoloManager\dfu";

        private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";
        private const int ErrorCancelled = 1223; // ERROR_CANCELLED

        private static Task<string> _ensureInFlight;

        // Folder holding our own driver package.
        public static string DriverFolder =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DriverRelativeFolder);

        // pnputil's published name for an installed driver is "oem<N>.inf", so it can't
        // be matched back to us by name alone. We find the INF that *covers* our VID/PID instead.
        public static string FindInstalledInf()
        {
            try
            {
                return FindInfFor(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF"),
                    "oem*.inf");
            }
            catch (Exception ex)
            {
                Logging.FirmwareWarn("DDS update driver: check failed: " + ex.Message);
                return null;
            }
        }

        public static bool IsInstalled() => FindInstalledInf() != null;

        // Our shipped INF, for installation.
        public static string FindShippedInf()
        {
            try
            {
                return FindInfFor(DriverFolder, "*.inf");
            }
            catch
            {
                return null;
            }
        }

        internal static string FindInfFor(string folder, string pattern)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
            foreach (var inf in Directory.EnumerateFiles(folder, pattern))
            {
                try
                {
                    if (InfCoversDfu(File.ReadAllText(inf))) return inf;
                }
                catch
                {
                    // Unreadable INF (e.g. locked) - not one of ours.
                }
            }
            return null;
        }

        // True when the INF text binds our VID/PID (case-insensitive match).
        internal static bool InfCoversDfu(string infText) =>
            !string.IsNullOrEmpty(infText)
            && infText.IndexOf(HardwareId, StringComparison.OrdinalIgnoreCase) >= 0;

        public static bool IsBaseInUpdateMode() =>
            UsbPresence.IsAnyPresent(0x3982u, new uint[] { 0x0001u, 0x0010u }).GetValueOrDefault();

        public static Task<bool> IsBaseInUpdateModeAsync() => Task.Run(() => IsBaseInUpdateMode());

        public static Task<bool> IsInstalledAsync() => Task.Run(() => IsInstalled());

        public static async Task<string> InstallAsync()
        {
            var inf = FindShippedInf();
            if (inf == null)
            {
                Logging.FirmwareError($"DDS update driver: no driver package in {DriverFolder}");
                return "The update driver is missing from the RaceDirector installation. Please reinstall RaceDirector.";
            }

            // The package's signer certificate is extracted from its catalog and added to
            // the trusted publishers before pnputil runs.
            var cert = ExportSignerCertificate(Path.GetDirectoryName(inf));

            // Everything pnputil says is also written to a file inside the logs folder,
            // so a driver failure is diagnosable from the user's log bundle alone.
            string outputLog = null;
            try
            {
                outputLog = Path.Combine(LogSessionManager.GeneralDirectory, "dfu_driver_install.txt");
                if (File.Exists(outputLog)) File.Delete(outputLog);
            }
            catch
            {
                outputLog = null;
            }

            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var psi = new ProcessStartInfo
            {
                FileName = SystemToolPath(windir, "cmd.exe"),
                Arguments = BuildInstallArguments(inf, cert, outputLog),
                UseShellExecute = true,     // required for the "runas" elevation verb
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            Logging.FirmwareInfo($"DDS update driver: installing {inf} (signer trust step: {(cert != null ? "yes" : "no")})");
            try
            {
                // Bounded wait so a hung pnputil can't wedge the caller. On timeout the
                // caller still re-checks FindInstalledInf, so a driver that did arrive
                // despite the hang is picked up.
                var exitCode = await Task.Run(() =>
                {
                    using (var process = Process.Start(psi))
                    {
                        if (process == null) return -1;
                        if (!process.WaitForExit(5 * 60 * 1000)) return -2;
                        return process.ExitCode;
                    }
                });

                if (exitCode == -2)
                    Logging.FirmwareWarn("DDS update driver: no result from the elevated install after 5 minutes (still running or stuck); checking whether the driver arrived anyway");
                else
                    Logging.FirmwareInfo($"DDS update driver: pnputil exit code {DescribeExitCode(exitCode)}");

                LogToolOutput(outputLog);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                Logging.FirmwareWarn("DDS update driver: install cancelled at the Windows permission prompt");
                return "The installation was cancelled.";
            }
            catch (Exception ex)
            {
                Logging.FirmwareError($"DDS update driver: install failed to start: {ex.Message}");
                return "The installation could not be started: " + ex.Message;
            }
            finally
            {
                // The certificate has no business lying around in %TEMP% once the trust
                // step is done.
                if (cert != null)
                {
                    try { File.Delete(cert); } catch { }
                }
            }

            var installed = FindInstalledInf();
            if (installed != null)
            {
                Logging.FirmwareInfo($"DDS update driver: installed ({System.IO.Path.GetFileName(installed)})");
                return null;
            }

            Logging.FirmwareError("DDS update driver: still not installed after pnputil");
            return "Windows did not install the update driver. Please contact Alnonor support.";
        }

        // Extracts the code-signing, non-CA certificate from the package's catalog and
        // writes it as DER to a temporary file for `certutil -addstore TrustedPublisher`.
        private static string ExportSignerCertificate(string packageFolder)
        {
            try
            {
                var catFile = Directory.EnumerateFiles(packageFolder, "*.cat").FirstOrDefault();
                if (catFile == null) return null;

                var collection = new X509Certificate2Collection();
                collection.Import(File.ReadAllBytes(catFile));
                var signer = collection.Cast<X509Certificate2>()
                                       .FirstOrDefault(c => IsCodeSigning(c) && !IsCertificateAuthority(c));
                if (signer == null) return null;

                var certPath = Path.Combine(
                    Path.GetTempPath(),
                    $"RD_SOLO_DFU_signer_{Guid.NewGuid():N}.cer");
                File.WriteAllBytes(certPath, signer.Export(X509ContentType.Cert));
                Logging.FirmwareInfo($"DDS update driver: package signer {signer.Subject}, expires {signer.NotAfter:yyyy-MM-dd}");
                return certPath;
            }
            catch (Exception ex)
            {
                Logging.FirmwareWarn("DDS update driver: signer certificate not read: " + ex.Message);
                return null;
            }
        }

        private static bool IsCertificateAuthority(X509Certificate2 cert) =>
            cert.Extensions.OfType<X509BasicConstraintsExtension>().Any(e => e.CertificateAuthority);

        private static bool IsCodeSigning(X509Certificate2 cert) =>
            cert.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                .Any(e => e.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == CodeSigningOid));

        internal static string SystemToolPath(string windowsDir, string exe) =>
            Path.Combine(windowsDir, "System32", exe);

        // One cmd.exe line: optional certutil trust step, then the pnputil install, with
        // the output of both appended to the log file when there is one.
        internal static string BuildInstallArguments(string infPath, string certPath, string outputLog = null)
        {
            var redirect = string.IsNullOrEmpty(outputLog) ? "" : $" >> \"{outputLog}\" 2>&1";
            var add = "/add-driver \"" + infPath + "\" /install" + redirect;

            // Sysnative reaches the real System32 from a 32-bit process; otherwise the
            // stock pnputil on the path is used.
            var pnputil = $"if exist \"%windir%\\Sysnative\\pnputil.exe\" (\"%windir%\\Sysnative\\pnputil.exe\" {add}) else (pnputil {add})";

            var steps = string.IsNullOrEmpty(certPath)
                ? pnputil
                : "certutil -f -addstore TrustedPublisher \"" + certPath + "\"" + redirect + " & " + pnputil;
            return "/s /c \"" + steps + "\"";
        }

        private static void LogToolOutput(string outputLog)
        {
            try
            {
                if (outputLog == null || !File.Exists(outputLog)) return;
                var encoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                foreach (var line in File.ReadAllLines(outputLog, encoding))
                    if (!string.IsNullOrWhiteSpace(line)) Logging.FirmwareInfo("DDS update driver: > " + line.Trim());
                File.Delete(outputLog);
            }
            catch (Exception ex)
            {
                Logging.FirmwareWarn("DDS update driver: could not read the install output: " + ex.Message);
            }
        }

        internal static string DescribeExitCode(int code)
        {
            switch (code)
            {
                case 0:    return "0 (installed)";
                case 3010: return "3010 (installed, restart required)";
                case 259:  return "259 (nothing new to install)";
                default:   return code.ToString();
            }
        }

        // Is the driver there? Otherwise ask; yes installs, no refuses. Concurrent callers
        // share one run. Returns null when the driver is in place, otherwise the message to show.
        private static readonly object _ensureLock = new object();

        public static Task<string> EnsureInstalledAsync()
        {
            lock (_ensureLock)
            {
                if (_ensureInFlight == null || _ensureInFlight.IsCompleted)
                    _ensureInFlight = EnsureInstalledCoreAsync();
                return _ensureInFlight;
            }
        }

        private static async Task<string> EnsureInstalledCoreAsync()
        {
            var installed = await Task.Run(() => FindInstalledInf());
            if (installed != null) return null;

            Logging.FirmwareWarn("DDS update driver: not installed on this PC");
            var install = await OnUi(() => Ask(
                "DDS update driver",
                "The Windows driver needed to update the DDS firmware is not installed on this PC. " +
                "Without it a firmware update can't be written.\n\n" +
                "Install it now? Windows will ask for administrator permission.",
                "Install", "Later"));
            if (!install)
            {
                Logging.FirmwareInfo("DDS update driver: user chose not to install");
                return "The DDS update driver is not installed.";
            }

            var error = await InstallAsync();
            await OnUi(() => Ask("DDS update driver", error ?? "The DDS update driver is installed.", "OK", null));
            return error;
        }

        private static Task<T> OnUi<T>(Func<T> action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) return Task.FromResult(action());
            return dispatcher.InvokeAsync(action).Task;
        }

        // Confirmation dialog in the application's modal shell; closing it without the
        // confirm button reads as No.
        internal static bool Ask(string title, string message, string confirmLabel, string cancelLabel)
        {
            var confirmed = false;
            var modal = new RaceDirector.Views.popups.Modals();
            modal.popupTitle.Text = title;

            var text = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460,
                Margin = new Thickness(0, 10, 0, 10)
            };
            if (Application.Current?.TryFindResource("FontStyleDark") is Style textStyle)
                text.Style = textStyle;
            else
                text.Foreground = Brushes.White;
            modal.popupContent.Children.Add(text);

            // The modal's own bottom button is unused for a custom body.
            modal.button.Visibility = Visibility.Collapsed;

            var primary = RaceDirector.Views.popups.ModalButtons.Primary(confirmLabel, (s, e) => { confirmed = true; modal.Close(); });
            var row = cancelLabel != null
                ? RaceDirector.Views.popups.ModalButtons.Row(new[] { RaceDirector.Views.popups.ModalButtons.Secondary(cancelLabel, (s, e) => modal.Close()), primary })
                : RaceDirector.Views.popups.ModalButtons.Row(new[] { primary });
            if (modal.popupContainer.Child is System.Windows.Controls.Grid content)
            {
                System.Windows.Controls.Grid.SetRow(row, 2);
                content.Children.Add(row);
            }

            modal.Owner = Application.Current?.MainWindow;
            modal.ShowDialog();
            return confirmed;
        }
    }
}
