// Stand-in for iRacingSdkWrapper's SdkWrapper, TelemetryValue<T>, TelemetryInfo and SessionInfo (not served here).
// SdkWrapper polls iRSDKSharp.iRacingSDK on a background task: Connected/Disconnected follow the status bit of
// iRacing's header, SessionInfoUpdated fires when the session-info counter changes, TelemetryUpdated at
// TelemetryUpdateFrequency while connected. Where iRacing does not run it stays not connected.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using iRacingSdkWrapper.Bitfields;
using iRSDKSharp;

namespace iRacingSdkWrapper
{
    public sealed class SdkWrapper
    {
        private CancellationTokenSource _cts;
        private int _lastSessionInfoUpdate = -1;

        /// <summary>
        /// Here all four events are invoked directly on the polling task's thread. The library by
        /// default raises them on the thread that created the wrapper.
        /// </summary>
        public event EventHandler<TelemetryUpdatedEventArgs> TelemetryUpdated;
        public event EventHandler<SessionInfoUpdatedEventArgs> SessionInfoUpdated;
        public event EventHandler Connected;
        public event EventHandler Disconnected;

        public iRacingSDK Sdk { get; } = new iRacingSDK();
        public bool IsRunning { get; private set; }
        public bool IsConnected { get; private set; }
        public double TelemetryUpdateFrequency { get; set; } = 60;

        public void Start()
        {
            if (IsRunning)
                return;
            IsRunning = true;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Task.Factory.StartNew(() => Run(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void Stop()
        {
            IsRunning = false;
            _cts?.Cancel();
        }

        private void Run(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                bool connected = (Sdk.IsInitialized || Sdk.Startup()) && Sdk.IsConnected();
                if (connected != IsConnected)
                {
                    IsConnected = connected;
                    _lastSessionInfoUpdate = -1;
                    (connected ? Connected : Disconnected)?.Invoke(this, EventArgs.Empty);
                }

                if (connected)
                {
                    int sessionInfoUpdate = Sdk.Header.SessionInfoUpdate;
                    if (sessionInfoUpdate != _lastSessionInfoUpdate)
                    {
                        _lastSessionInfoUpdate = sessionInfoUpdate;
                        SessionInfoUpdated?.Invoke(this, new SessionInfoUpdatedEventArgs(Sdk.GetSessionInfo()));
                    }
                    TelemetryUpdated?.Invoke(this, new TelemetryUpdatedEventArgs(new TelemetryInfo(Sdk)));
                }

                Thread.Sleep(connected ? TimeSpan.FromSeconds(1 / Math.Max(1, TelemetryUpdateFrequency)) : TimeSpan.FromSeconds(1));
            }
            Sdk.Shutdown();
            if (IsConnected)
            {
                IsConnected = false;
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        public TelemetryValue<T> GetTelemetryValue<T>(string name)
        {
            return new TelemetryValue<T>(Sdk, name);
        }

        public void PrintAllTelemetryVariables()
        {
            foreach (var header in Sdk.VarHeaders.Values)
                Trace.WriteLine($"{header.Name} ({header.Type}[{header.Count}], {header.Unit}): {header.Desc}");
        }

        public class TelemetryUpdatedEventArgs : EventArgs
        {
            public TelemetryUpdatedEventArgs(TelemetryInfo info)
            {
                TelemetryInfo = info;
            }

            public TelemetryInfo TelemetryInfo { get; }
        }

        public class SessionInfoUpdatedEventArgs : EventArgs
        {
            public SessionInfoUpdatedEventArgs(string sessionInfo)
            {
                SessionInfo = new SessionInfo(sessionInfo);
            }

            public SessionInfo SessionInfo { get; }
        }
    }

    public sealed class TelemetryValue<T>
    {
        public TelemetryValue(iRacingSDK sdk, string name)
        {
            if (sdk?.VarHeaders == null || !sdk.VarHeaders.ContainsKey(name))
                return;
            Exists = true;
            Value = Convert(sdk.GetData(name));
        }

        public bool Exists { get; }
        public T Value { get; }

        private static T Convert(object raw)
        {
            if (raw is T value)
                return value;
            if (raw == null)
                return default;
            if (typeof(T) == typeof(SessionFlag))
                return (T)(object)new SessionFlag(System.Convert.ToInt32(raw));
            if (typeof(T) == typeof(EngineWarning))
                return (T)(object)new EngineWarning(System.Convert.ToInt32(raw));
            if (typeof(T) == typeof(TrackSurfaces[]) && raw is int[] surfaces)
                return (T)(object)Array.ConvertAll(surfaces, s => (TrackSurfaces)s);
            return (T)System.Convert.ChangeType(raw, typeof(T));
        }

    }

    // One snapshot of the variables the program reads; a variable is read on first use.
    public sealed class TelemetryInfo
    {
        private readonly iRacingSDK _sdk;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public TelemetryInfo(iRacingSDK sdk)
        {
            _sdk = sdk;
        }

        private TelemetryValue<T> Get<T>([CallerMemberName] string name = null)
        {
            if (!_values.TryGetValue(name, out var value))
                _values[name] = value = new TelemetryValue<T>(_sdk, name);
            return (TelemetryValue<T>)value;
        }

        public TelemetryValue<float> AirTemp => Get<float>();
        public TelemetryValue<float> Brake => Get<float>();
        public TelemetryValue<int[]> CarIdxClassPosition => Get<int[]>();
        public TelemetryValue<float[]> CarIdxEstTime => Get<float[]>();
        public TelemetryValue<float[]> CarIdxF2Time => Get<float[]>();
        public TelemetryValue<float[]> CarIdxLapDistPct => Get<float[]>();
        public TelemetryValue<bool[]> CarIdxOnPitRoad => Get<bool[]>();
        public TelemetryValue<int[]> CarIdxPosition => Get<int[]>();
        public TelemetryValue<float[]> CarIdxRPM => Get<float[]>();
        public TelemetryValue<TrackSurfaces[]> CarIdxTrackSurface => Get<TrackSurfaces[]>();
        public TelemetryValue<float> Clutch => Get<float>();
        public TelemetryValue<int> DrsStatus => Get<int>();
        public TelemetryValue<float> EnergyERSBatteryPct => Get<float>();
        public TelemetryValue<EngineWarning> EngineWarnings => Get<EngineWarning>();
        public TelemetryValue<float> FogLevel => Get<float>();
        public TelemetryValue<float> FuelLevel => Get<float>();
        public TelemetryValue<float> FuelPress => Get<float>();
        public TelemetryValue<float> FuelUsePerHour => Get<float>();
        public TelemetryValue<int> Gear => Get<int>();
        public TelemetryValue<bool> IsOnTrack => Get<bool>();
        public TelemetryValue<float> LFPressure => Get<float>();
        public TelemetryValue<float> LFbrakeLinePress => Get<float>();
        public TelemetryValue<float> LFtempM => Get<float>();
        public TelemetryValue<float> LRPressure => Get<float>();
        public TelemetryValue<float> LRbrakeLinePress => Get<float>();
        public TelemetryValue<float> LRtempM => Get<float>();
        public TelemetryValue<int> Lap => Get<int>();
        public TelemetryValue<float> LapBestLapTime => Get<float>();
        public TelemetryValue<int> LapCompleted => Get<int>();
        public TelemetryValue<float> LapCurrentLapTime => Get<float>();
        public TelemetryValue<float> LapDeltaToSessionBestLap => Get<float>();
        public TelemetryValue<float> LapDeltaToSessionLastlLap => Get<float>();
        public TelemetryValue<float> LapDistPct => Get<float>();
        public TelemetryValue<float> LapLastLapTime => Get<float>();
        public TelemetryValue<float> LatAccel => Get<float>();
        public TelemetryValue<float> LongAccel => Get<float>();
        public TelemetryValue<float> OilPress => Get<float>();
        public TelemetryValue<float> OilTemp => Get<float>();
        public TelemetryValue<bool> OnPitRoad => Get<bool>();
        public TelemetryValue<int> PlayerCarDriverIncidentCount => Get<int>();
        public TelemetryValue<int> PlayerCarPosition => Get<int>();
        public TelemetryValue<float> RFPressure => Get<float>();
        public TelemetryValue<float> RFbrakeLinePress => Get<float>();
        public TelemetryValue<float> RFtempM => Get<float>();
        public TelemetryValue<float> RPM => Get<float>();
        public TelemetryValue<float> RRPressure => Get<float>();
        public TelemetryValue<float> RRbrakeLinePress => Get<float>();
        public TelemetryValue<float> RRtempM => Get<float>();
        public TelemetryValue<float> RelativeHumidity => Get<float>();
        public TelemetryValue<SessionFlag> SessionFlags => Get<SessionFlag>();
        public TelemetryValue<int> SessionNum => Get<int>();
        public TelemetryValue<double> SessionTimeRemain => Get<double>();
        public TelemetryValue<float> Speed => Get<float>();
        public TelemetryValue<float> SteeringWheelAngle => Get<float>();
        public TelemetryValue<float> Throttle => Get<float>();
        public TelemetryValue<float> TireLF_RumblePitch => Get<float>();
        public TelemetryValue<float> TireLR_RumblePitch => Get<float>();
        public TelemetryValue<float> TireRF_RumblePitch => Get<float>();
        public TelemetryValue<float> TireRR_RumblePitch => Get<float>();
        public TelemetryValue<float> TrackTempCrew => Get<float>();
        public TelemetryValue<float> Voltage => Get<float>();
        public TelemetryValue<float> WaterLevel => Get<float>();
        public TelemetryValue<float> WaterTemp => Get<float>();
        public TelemetryValue<float> WindDir => Get<float>();
        public TelemetryValue<float> WindVel => Get<float>();
        public TelemetryValue<float> YawRate => Get<float>();
        public TelemetryValue<float> dcABS => Get<float>();
        public TelemetryValue<float> dcBrakeBias => Get<float>();
        public TelemetryValue<float> dcBrakeBiasFine => Get<float>();
        public TelemetryValue<float> dcDiffEntry => Get<float>();
        public TelemetryValue<float> dcDiffExit => Get<float>();
        public TelemetryValue<float> dcDiffMiddle => Get<float>();
        public TelemetryValue<float> dcEngineBraking => Get<float>();
        public TelemetryValue<float> dcFuelMixture => Get<float>();
        public TelemetryValue<float> dcMGUKDeployMode => Get<float>();
        public TelemetryValue<float> dcThrottleShape => Get<float>();
        public TelemetryValue<float> dcTractionControl => Get<float>();
        public TelemetryValue<float> dcTractionControl2 => Get<float>();
        public TelemetryValue<float> dpPowerSteering => Get<float>();
    }

    // iRacing's session info (YAML). A query walks keys, and ["Key", value] picks the list item whose Key is value.
    public sealed class SessionInfo
    {
        public SessionInfo(string yaml)
        {
            Yaml = yaml;
        }

        public string Yaml { get; }

        public YamlQuery this[string key] => new YamlQuery(Yaml, new List<(string, string)> { (key, null) });
    }

    public sealed class YamlQuery
    {
        private readonly string _yaml;
        private readonly List<(string Key, string Match)> _path;

        internal YamlQuery(string yaml, List<(string, string)> path)
        {
            _yaml = yaml;
            _path = path;
        }

        public YamlQuery this[string key] => new YamlQuery(_yaml, new List<(string, string)>(_path) { (key, null) });
        public YamlQuery this[string key, object value] => new YamlQuery(_yaml, new List<(string, string)>(_path) { (key, value?.ToString()) });

        public string Value => TryGetValue(out string value) ? value : null;

        public bool TryGetValue(out string value)
        {
            value = null;
            var lines = (_yaml ?? "").Split('\n');
            int start = 0, end = lines.Length;
            foreach (var (key, match) in _path)
            {
                int found = -1;
                for (int i = start; i < end && found < 0; i++)
                    if (Parse(lines[i], out _, out _, out string k, out string v) && k == key && (match == null || v == match))
                        found = i;
                if (found < 0)
                    return false;

                Parse(lines[found], out int indent, out bool dash, out _, out value);
                int content = dash ? indent + 2 : indent;
                start = match == null ? found + 1 : found;
                end = found + 1;
                while (end < lines.Length && (lines[end].Trim().Length == 0 || Within(lines[end], content, match == null)))
                    end++;
            }
            return true;
        }

        // A key's block holds the deeper lines and the list items at its own indent; an item's block its deeper lines.
        private static bool Within(string line, int content, bool keyBlock)
        {
            Parse(line, out int indent, out bool dash, out _, out _);
            return indent > content || (keyBlock && dash && indent == content) || (!keyBlock && indent >= content);
        }

        private static bool Parse(string line, out int indent, out bool dash, out string key, out string value)
        {
            line = line.TrimEnd('\r');
            indent = line.Length - line.TrimStart(' ').Length;
            string text = line.Substring(indent);
            dash = text.StartsWith("- ");
            if (dash)
                text = text.Substring(2);
            int colon = text.IndexOf(':');
            key = colon < 0 ? text.Trim() : text.Substring(0, colon).Trim();
            value = colon < 0 ? "" : text.Substring(colon + 1).Trim();
            return colon >= 0;
        }
    }
}
