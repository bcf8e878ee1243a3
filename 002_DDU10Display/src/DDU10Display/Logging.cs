/*
 * Writes timestamped INFO, WARN and ERROR lines through System.Diagnostics.Trace, to the console
 * and, once Initialise has run, to a log file per display. Initialise moves the previous run's log
 * to a timestamped copy and trims the default log folder before it opens the new file.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DDU10Display
{
    public static class Logging
    {
        private const string LogDirEnv = "RD_LOG_DIR";
        private const string LogEnabledEnv = "RD_DISPLAY_LOG";

        public static void Initialise()
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            Trace.AutoFlush = true;

            // File logging stays on unless the variable is exactly "0", so an unset variable
            // leaves it on. The console listener above is added either way.
            bool fileLoggingEnabled = Environment.GetEnvironmentVariable(LogEnabledEnv) != "0";
            string logFile = $"{Globals.dduName}.txt";
            string envLogDir = Environment.GetEnvironmentVariable(LogDirEnv);
            bool usingEnvLogDir = !string.IsNullOrWhiteSpace(envLogDir);
            string logDir = usingEnvLogDir ? envLogDir : $@"{Environment.CurrentDirectory}\Log\{Globals.dduName}\";

            if (!fileLoggingEnabled)
            {
                return;
            }

            // Any failure in these steps is swallowed, which leaves logging to the console only.
            try
            {
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                // The previous run's log is kept under a name ending in the current time in
                // yyyyMMdd_HHmmss form, so each run starts an empty file.
                if (File.Exists(Path.Combine(logDir, logFile)))
                {
                    File.Copy(Path.Combine(logDir, logFile), Path.Combine(logDir, $"{Globals.dduName}_{DateTime.Now:yyyyMMdd_HHmmss}.txt"));
                    File.Delete(Path.Combine(logDir, logFile));
                }

                // Trimming applies only to the default folder. When that folder holds more than
                // ten files, each start deletes just the one file with the oldest creation time.
                if (!usingEnvLogDir)
                {
                    string[] logs = Directory.GetFiles(logDir);

                    if (logs.Length > 10)
                    {
                        DateTime oldestLog = DateTime.Now;
                        string oldestLogPath = "";
                        foreach (string log in logs)
                        {
                            DateTime fileDate = File.GetCreationTime(log);

                            if (fileDate < oldestLog)
                            {
                                oldestLog = fileDate;
                                oldestLogPath = log;
                            }
                        }
                        File.Delete(oldestLogPath);
                    }
                }

                Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(logDir, logFile)));
            }
            catch (Exception)
            {

            }
        }

        public static void Info(string line)
        {
            // Timestamps are in local time with milliseconds.
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff} [INFO]: {line}");
        }

        public static void Warn(string line)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff} [WARN]: {line}");
        }

        public static void Error(string line)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss:fff} [ERROR]: {line}");
        }
    }
}
