using System;
using System.Collections.Generic;
using Sentry;

namespace RaceDirector.Classes;

/// <summary>
/// Error reporter using Sentry for crash reporting and telemetry.
/// Provides opt-out functionality for user privacy.
/// </summary>
public static class ErrorReporter
{
    private static bool _isInitialized = false;
    private static bool _isEnabled = false;
    private static string _installationId;
    
    /// <summary>
    /// Last 20 log entries kept in memory for crash reports.
    /// </summary>
    private static Queue<string> _recentLogs = new Queue<string>(20);
    /// <summary>
    /// Guards _recentLogs, which breadcrumbs write and crash reports and GetRecentLogs read.
    /// </summary>
    private static readonly object _logLock = new object();

    /// <summary>
    /// Initialize the Sentry SDK if telemetry is enabled by the user.
    /// Should be called once at application startup.
    /// </summary>
    public static void Initialize()
    {
        // A call after a failed attempt retries, because _isInitialized is set only once setup
        // succeeds.
        if (_isInitialized)
            return;

        try
        {
            // Load or create installation ID
            _installationId = SettingsManager.ActiveSettings.InstallationId;
            // The ID is generated once and saved, so every report from one installation carries
            // the same ID.
            if (string.IsNullOrEmpty(_installationId))
            {
                _installationId = Guid.NewGuid().ToString();
                SettingsManager.ActiveSettings.InstallationId = _installationId;
                SettingsManager.Save();
            }

            // Check if user has opted in
            _isEnabled = SettingsManager.ActiveSettings.SendErrorReports;

            // Initialize Sentry
            SentrySdk.Init(options =>
            {
                options.Dsn = "YOUR_SENTRY_DSN";
                options.Release = $"racedirector@{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}";
                options.Environment = "production";
                
                // Wait up to 5 seconds when flushing to ensure events are sent
                options.FlushTimeout = TimeSpan.FromSeconds(5);

                // Configure what data to send
                options.TracesSampleRate = 0.1; // Sample 10% of transactions

                // Set event processor to filter and enrich events
                options.SetBeforeSend((sentryEvent, hint) =>
                {
                    // If user opted out, don't send anything
                    if (!_isEnabled)
                    {
                        // The SDK is initialized even when reporting is off. Events are dropped
                        // here instead, so SetEnabled can switch reporting at runtime without
                        // re-initializing.
                        return null; // Drop the event
                    }

                    // Add installation ID as a tag
                    sentryEvent.SetTag("installation_id", _installationId);

                    // Filter out sensitive paths and user information
                    if (sentryEvent.Exception != null)
                    {
                        // Sanitize stack traces - remove full paths, keep only relative
                        var stackTrace = sentryEvent.Exception.StackTrace;
                        if (stackTrace != null)
                        {
                            // Replace user-specific paths with generic placeholder
                            stackTrace = System.Text.RegularExpressions.Regex.Replace(
                                stackTrace,
                                @"C:\\Users\\[^\\]+\\",
                                @"C:\Users\[USER]\");
                        }

                        // Apply the same replacement to the frames that are sent with the event
                        if (sentryEvent.SentryExceptions != null)
                        {
                            // Both the collection and each exception's frames may be null, so each
                            // level is checked before frames are rewritten.
                            foreach (var sentryException in sentryEvent.SentryExceptions)
                            {
                                if (sentryException?.Stacktrace?.Frames == null)
                                    continue;

                                foreach (var frame in sentryException.Stacktrace.Frames)
                                {
                                    frame.AbsolutePath = SanitizeUserPath(frame.AbsolutePath);
                                    frame.FileName = SanitizeUserPath(frame.FileName);
                                }
                            }
                        }
                    }

                    return sentryEvent;
                });
            });

            // Identify the user only by the installation ID
            SentrySdk.ConfigureScope(scope =>
            {
                scope.User = new SentryUser { Id = _installationId };
            });

            _isInitialized = true;
            
            if (_isEnabled)
            {
                Logging.Info("ErrorReporter: Sentry initialized successfully - error reporting is ENABLED");
            }
            else
            {
                Logging.Info("ErrorReporter: Sentry initialized - error reporting is DISABLED (user opt-out)");
            }
        }
        catch (Exception ex)
        {
            Logging.Error($"ErrorReporter: Failed to initialize Sentry - {ex.Message}");
        }
    }

    /// <summary>
    /// Replace user-specific path segments with a generic placeholder.
    /// </summary>
    private static string SanitizeUserPath(string path)
    {
        // A null path passes through unchanged.
        if (path == null)
            return null;

        // Only matches drive C with backslashes, case-sensitive. E.g. "C:\Users\someone\src\A.cs"
        // becomes "C:\Users\[USER]\src\A.cs".
        return System.Text.RegularExpressions.Regex.Replace(
            path,
            @"C:\\Users\\[^\\]+\\",
            @"C:\Users\[USER]\");
    }

    /// <summary>
    /// Enable or disable error reporting at runtime.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        // Works before Initialize too. The flag is read by the send hook and by every capture and
        // breadcrumb call.
        _isEnabled = enabled;
        
        if (enabled)
        {
            Logging.Info("ErrorReporter: Error reporting ENABLED by user");
        }
        else
        {
            Logging.Info("ErrorReporter: Error reporting DISABLED by user");
        }
    }

    /// <summary>
    /// Add a breadcrumb (trail of logs leading to crash) for better debugging.
    /// Also stores in local buffer for crash reports.
    /// </summary>
    public static void AddBreadcrumb(string message, string category = null, BreadcrumbLevel level = BreadcrumbLevel.Info)
    {
        // Before Initialize, nothing is recorded, not even in the local buffer.
        if (!_isInitialized)
            return;
            
        // Store locally for crash reports (even if Sentry is disabled)
        lock (_logLock)
        {
            // Keeps at most 20 entries: once 20 are held, the oldest is dropped before each add.
            if (_recentLogs.Count >= 20)
            {
                _recentLogs.Dequeue(); // Remove oldest
            }
            // Time of day only, local clock, no date.
            _recentLogs.Enqueue($"{DateTime.Now:HH:mm:ss} {message}");
        }

        if (_isEnabled)
        {
            SentrySdk.AddBreadcrumb(message, category ?? "log", level: level);
        }
    }

    /// <summary>
    /// Report an exception/crash to Sentry.
    /// </summary>
    public static void CaptureException(Exception exception, string context = null)
    {
        if (!_isInitialized || !_isEnabled)
            return;

        try
        {
            // Tags and extras set here stay on the scope, so a "context" tag also appears on later
            // events until it is overwritten.
            SentrySdk.ConfigureScope(scope =>
            {
                if (!string.IsNullOrEmpty(context))
                {
                    scope.SetTag("context", context);
                }
                
                // Add last 20 log entries as extra data
                lock (_logLock)
                {
                    var recentLogsText = string.Join("\n", _recentLogs);
                    scope.SetExtra("recent_logs", recentLogsText);
                }

                // Get simulator information from active sim connector
                try
                {
                    // Failures while reading the connector are swallowed so they cannot prevent
                    // the exception from being sent.
                    var simConnectorId = SimConnectorManager.ActiveSimConnector?.Name;
                    if (!string.IsNullOrEmpty(simConnectorId))
                    {
                        scope.SetTag("active_simulator", simConnectorId);
                    }
                }
                catch
                {
                    // Silently ignore if we can't get simulator info
                }
            });

            SentrySdk.CaptureException(exception);
        }
        catch
        {
            // Silently fail if error reporting itself fails
        }
    }

    /// <summary>
    /// Report an exception and wait for it to be sent.
    /// Use for critical errors before app exits.
    /// </summary>
    public static void CaptureExceptionSync(Exception exception, string context = null)
    {
        if (!_isInitialized || !_isEnabled)
            return;

        try
        {
            // CaptureException repeats the flag checks. The flush then blocks the caller for up to
            // 5 seconds.
            CaptureException(exception, context);
            // Force flush with 5 second timeout
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        }
        catch
        {
            // Silently fail if error reporting itself fails
        }
    }

    /// <summary>
    /// Report a message (non-exception event) to Sentry.
    /// </summary>
    public static void CaptureMessage(string message, SentryLevel level = SentryLevel.Info)
    {
        if (!_isInitialized || !_isEnabled)
            return;

        try
        {
            SentrySdk.CaptureMessage(message, level);
        }
        catch
        {
            // Silently fail if error reporting itself fails
        }
    }
    
    /// <summary>
    /// Gets recent log entries for crash reports.
    /// </summary>
    public static List<string> GetRecentLogs()
    {
        lock (_logLock)
        {
            // Returns a copy so callers can iterate without holding the lock.
            return new List<string>(_recentLogs);
        }
    }

    /// <summary>
    /// Flush any pending events and shutdown the SDK.
    /// Should be called before application exit.
    /// </summary>
    public static void Shutdown()
    {
        // Flushes for up to 2 seconds, then closes the SDK. Failures are ignored so exit is never
        // blocked by reporting.
        if (!_isInitialized)
            return;

        try
        {
            // Flush with a timeout to ensure events are sent before shutdown
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            SentrySdk.Close();
            Logging.Info("ErrorReporter: Sentry shutdown completed");
        }
        catch
        {
            // Silently fail if shutdown fails
        }
    }
}
