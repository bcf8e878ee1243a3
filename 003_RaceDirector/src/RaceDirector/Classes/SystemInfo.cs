using Microsoft.Win32;
using System;

namespace RaceDirector.Classes {
    public static class SystemInfo {
        // Computed once. If the registry reads fail we fall back to
        // Environment.OSVersion.
        private static string _windowsVersion;
        public static string WindowsVersion => _windowsVersion ?? (_windowsVersion = ReadWindowsVersion());

        private static string ReadWindowsVersion() {
            try {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) {
                    if (key != null) {
                        string productName = key.GetValue("ProductName") as string;
                        string release = (key.GetValue("DisplayVersion") ?? key.GetValue("ReleaseId")) as string;
                        string build = key.GetValue("CurrentBuild") as string
                                    ?? key.GetValue("CurrentBuildNumber") as string;
                        int? ubr = key.GetValue("UBR") is int u ? (int?) u : null;

                        // The product string for Windows 11 still reads "Windows 10 ...";
                        // the build number is the real discriminator.
                        if (Format(productName, release, build, ubr) is string s) return s;
                    }
                }
            }
            catch { }
            return Environment.OSVersion.ToString();
        }

        // The UBR is appended to the build number after a dot, and the
        // Windows 11 detection keys off the build number alone.
        internal static string Format(string productName, string displayVersion, string build, int? ubr) {
            if (string.IsNullOrWhiteSpace(productName)) return null;

            string name = productName.Trim();
            if (int.TryParse(build, out int ntBuild) && ntBuild >= 22000 &&
                name.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
                name = "Windows 11" + name.Substring("Windows 10".Length);

            if (!string.IsNullOrWhiteSpace(displayVersion)) name += " " + displayVersion.Trim();
            if (!string.IsNullOrWhiteSpace(build))
                name += " (build " + build.Trim() + (ubr.HasValue ? "." + ubr.Value : "") + ")";
            return name;
        }
    }
}
