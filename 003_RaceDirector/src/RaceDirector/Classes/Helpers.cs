/*
 * Logging writes timestamped lines to a trace log file and adds each message as an error-report
 * breadcrumb. Initialise must run first: it prepares the session directories, attaches a file
 * listener at log.txt in the general directory, and then flushes any notes held from startup.
 * Info, Warn and Error write their line only when the configured verbosity allows it, but add the
 * breadcrumb either way. The firmware variants skip the verbosity check and tag their lines with
 * [FW].
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using RaceDirector.Classes;

namespace RaceDirector.Classes
{
    public static class Logging
    {
        /// <summary>
        /// Set before any setup work, so a repeat call returns at once instead of attaching a
        /// second listener to the same file.
        /// </summary>
        private static bool _initialized;

        public static string LogPath { get; private set; }

        public static void Initialise()
        {
            if (_initialized)
                return;
            _initialized = true;

            // This must come before the next line, because the log path is built from the
            // directory this call prepares.
            LogSessionManager.Initialise();
            LogPath = System.IO.Path.Combine(LogSessionManager.GeneralDirectory, "log.txt");
            Trace.Listeners.Add(new TextWriterTraceListener(LogPath));
            // Each write is flushed right away, so lines written before a crash are already on
            // disk.
            Trace.AutoFlush = true;
            // Runs only after the listener is attached, so the held startup notes reach log.txt.
            LogSessionManager.FlushStartupNotes();
        }

        // Verbosity gate. Info is written only at Full; Warn is written at Warnings and above; Error at every known level.
        public static bool Allows(SettingsManager.LoggingLevel lineLevel)
            => Allows(SettingsManager.ActiveSettings?.LoggingLevel, lineLevel);

        /// <summary>
        /// With Warnings configured, a Warnings or Errors line passes and a Full (info) line is
        /// dropped. With Errors configured, only Errors lines pass. Any value outside the three
        /// named levels blocks every line.
        /// </summary>
        public static bool Allows(SettingsManager.LoggingLevel? configured, SettingsManager.LoggingLevel lineLevel)
        {
            if (!configured.HasValue) return true; // fail-open until settings load / no-file default
            switch (configured.Value)
            {
                case SettingsManager.LoggingLevel.Full: return true;
                case SettingsManager.LoggingLevel.Warnings: return lineLevel != SettingsManager.LoggingLevel.Full;
                case SettingsManager.LoggingLevel.Errors: return lineLevel == SettingsManager.LoggingLevel.Errors;
                default: return false;
            }
        }

        public static void Info(string line, [CallerFilePath] string className = null)
        {
            // className receives the caller's source path, and GetFileNameWithoutExtension
            // shortens something like "C:\src\Foo.cs" to "Foo".
            string message = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff} [INFO] [{System.IO.Path.GetFileNameWithoutExtension(className)}]: {line}";
            if (Allows(SettingsManager.LoggingLevel.Full)) Trace.WriteLine(message);
            // The breadcrumb is added even when the verbosity gate dropped the line, so error
            // reports keep their context at any logging level.
            ErrorReporter.AddBreadcrumb(line, System.IO.Path.GetFileNameWithoutExtension(className), Sentry.BreadcrumbLevel.Info);
        }

        // Firmware/flash lines. Tagged with [FW] so a support log has a findable trail without changing
        // Info's formatting or its existing call sites. Unconditional (not Allows-gated).
        public static void FirmwareInfo(string line, [CallerFilePath] string className = null)
            => WriteFirmware("INFO", line, className, Sentry.BreadcrumbLevel.Info);

        public static void FirmwareWarn(string line, [CallerFilePath] string className = null)
            => WriteFirmware("WARN", line, className, Sentry.BreadcrumbLevel.Warning);

        public static void FirmwareError(string line, [CallerFilePath] string className = null)
            => WriteFirmware("ERROR", line, className, Sentry.BreadcrumbLevel.Error);

        public static void FirmwareError(string message, Exception exception, [CallerFilePath] string className = null)
        {
            WriteFirmware("ERROR", message, className, Sentry.BreadcrumbLevel.Error);
            // The exception text goes on its own line after the tagged message, ungated, while the
            // breadcrumb carries only the message.
            if (exception != null) Trace.WriteLine(exception.ToString());
        }

        // Line format exposed so the trail shape is unit-testable without poking a shared trace listener.
        internal static string FormatFirmwareLine(DateTime at, string level, string className, string line)
            => $"{at:yyyy-MM-dd HH:mm:ss:fff} [{level}] [FW] [{System.IO.Path.GetFileNameWithoutExtension(className)}]: {line}";

        /// <summary>
        /// Shared by every firmware method; it writes with no verbosity check, and the timestamp is
        /// taken here at write time.
        /// </summary>
        private static void WriteFirmware(string level, string line, string className, Sentry.BreadcrumbLevel crumb)
        {
            Trace.WriteLine(FormatFirmwareLine(DateTime.Now, level, className, line));
            ErrorReporter.AddBreadcrumb(line, System.IO.Path.GetFileNameWithoutExtension(className), crumb);
        }

        public static void Warn(string line, [CallerFilePath] string className = null)
        {
            string message = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff} [WARN] [{System.IO.Path.GetFileNameWithoutExtension(className)}]: {line}";
            if (Allows(SettingsManager.LoggingLevel.Warnings)) Trace.WriteLine(message);
            ErrorReporter.AddBreadcrumb(line, System.IO.Path.GetFileNameWithoutExtension(className), Sentry.BreadcrumbLevel.Warning);
        }

        public static void Error(string line, [CallerFilePath] string className = null)
        {
            string message = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff} [ERROR] [{System.IO.Path.GetFileNameWithoutExtension(className)}]: {line}";
            if (Allows(SettingsManager.LoggingLevel.Errors)) Trace.WriteLine(message);
            ErrorReporter.AddBreadcrumb(line, System.IO.Path.GetFileNameWithoutExtension(className), Sentry.BreadcrumbLevel.Error);
        }

        public static void Error(string message, Exception exception, [CallerFilePath] string className = null)
        {
            string errorMessage =
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff} [ERROR] [{System.IO.Path.GetFileNameWithoutExtension(className)}]: {message}";

            // The exception text is written only when Errors lines pass the gate.
            if (Allows(SettingsManager.LoggingLevel.Errors))
            {
                Trace.WriteLine(errorMessage);
                if (exception != null)
                {
                    Trace.WriteLine(exception.ToString());
                }
            }

            // The breadcrumb holds the message alone, not the exception text.
            ErrorReporter.AddBreadcrumb(message, System.IO.Path.GetFileNameWithoutExtension(className), Sentry.BreadcrumbLevel.Error);
        }
    }
}
