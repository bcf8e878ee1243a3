using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace RaceDirector.Classes
{
    /// <summary>
    ///     Centralized internet connectivity monitoring to prevent multiple concurrent ping operations
    /// </summary>
    public static class ConnectivityManager
    {
        private const string PingHost = "8.8.8.8"; // Google DNS for reliable connectivity test
        private static bool _isConnectedToInternet = false;
        private static DateTime _lastCheck = DateTime.MinValue;
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(2); // 2 minutes
        private static readonly SemaphoreSlim _pingSemaphore = new SemaphoreSlim(1, 1);
        private static volatile bool _checkInProgress = false;

        /// <summary>
        ///     Event fired when internet connectivity status changes
        /// </summary>
        public static event EventHandler<bool> ConnectivityChanged;

        /// <summary>
        ///     Current internet connectivity status (cached for 2 minutes)
        /// </summary>
        public static bool IsConnectedToInternet
        {
            // Never blocks. After the cache expires, the read that starts a check still returns
            // the old value; before any check has run that value is false.
            get
            {
                // If cache is expired and no check is running, start async check but return cached value immediately
                if (DateTime.Now - _lastCheck > CheckInterval && !_checkInProgress)
                {
                    _ = Task.Run(async () => await CheckConnectivityAsync()); // Fire and forget
                }

                return _isConnectedToInternet;
            }
            private set
            {
                if (_isConnectedToInternet != value)
                {
                    _isConnectedToInternet = value;
                    // Raised only on a real change, synchronously on whatever thread ran the
                    // check, which may be a thread-pool thread.
                    ConnectivityChanged?.Invoke(null, value);
                    Logging.Info($"Internet connectivity changed: {(value ? "Connected" : "Disconnected")}");
                }
            }
        }

        /// <summary>
        ///     Checks internet connectivity with ping (cached for 2 minutes)
        /// </summary>
        public static async Task<bool> CheckConnectivityAsync()
        {
            // If another check is already in progress, return cached result
            if (_checkInProgress)
            {
                // Early exit only; two callers can pass this test together, and the zero-timeout
                // semaphore below is what lets just one of them ping.
                return _isConnectedToInternet;
            }

            // Use semaphore to ensure only one ping operation at a time
            if (!await _pingSemaphore.WaitAsync(0))
            {
                return _isConnectedToInternet; // Return cached result if can't acquire semaphore immediately
            }

            try
            {
                _checkInProgress = true;
                using var ping = new Ping();
                // The host from settings takes priority over PingHost. A timeout or any other
                // non-success status falls through to the false result below.
                var reply = await ping.SendPingAsync(SettingsManager.ActiveSettings?.ConnectivityCheckHost ?? PingHost, 2000); // 2 second timeout
                // Set on every outcome, including failure, so a failing host is tried again only
                // after CheckInterval and not on every read.
                _lastCheck = DateTime.Now;

                if (reply?.Status == IPStatus.Success)
                {
                    IsConnectedToInternet = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Warn($"Internet connectivity check failed: {ex.Message}");
                _lastCheck = DateTime.Now;
            }
            finally
            {
                _checkInProgress = false;
                _pingSemaphore.Release();
            }

            // Reached on a non-success reply or an exception, after the semaphore has been
            // released.
            IsConnectedToInternet = false;
            return false;
        }

        /// <summary>
        ///     Initializes connectivity monitoring with simple responsive approach
        /// </summary>
        public static async Task InitializeAsync()
        {
            // Wait briefly for any in-progress check to complete
            if (await _pingSemaphore.WaitAsync(TimeSpan.FromSeconds(5)))
            {
                // Acquired only to wait for a running check, so it is released at once; if 5 s
                // pass without it, the method goes on anyway.
                _pingSemaphore.Release();
            }
            
            // Do initial connectivity check
            if (_lastCheck == DateTime.MinValue)
            {
                // Runs only if no check has ever finished; if one is still in progress, the cached
                // value comes back without a ping.
                _ = await CheckConnectivityAsync();
            }
        }
    }
}
