/*
 * Samples the wheel, game and stream values on a timer and appends one CSV row per tick to
 * size-limited chunk files, then joins those files into a single CSV on request. Start picks a
 * fresh session folder, opens the first chunk, attaches the event handlers once and starts the
 * timer. Each Tick then reads the values under _sync and writes a row. Streaming packets store
 * their newest sample arrays and update the average interval between packets. SampleFromPacket
 * uses that average to pick the array element that matches the time since the last packet. Stop
 * closes the writer but keeps the session folder, so ExportMerged can still read it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using RaceDirector.Hardware.Miscellaneous;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Records the live DDS diagnostics plus FFB, driver inputs and speed as one CSV row approx.
    /// every 30 ms. The data are written incrementally to chunk files (100.000 rows each) in
    /// Settings/DDS/LiveDataSessions/session_&lt;timestamp&gt; so a recording can roll over into
    /// several files and be exported afterwards as a single CSV.
    /// </summary>
    internal static class DDSLiveDataRecorder
    {
        /// <summary>
        /// The column order here must match the argument order of string.Join in Tick. Every chunk
        /// starts with this line, and ExportMerged writes it once and skips the copy in each chunk.
        /// </summary>
        private const string Header = "Sample,Timestamp,ElapsedMs,MmapFFB,GameFFB,RawFFB,FinalFFB,BusCurrent,MotorTemperature,HeatSinkTemperature,Speed,Position,Angle,Throttle,Brake,StreamOk,Marker";
        private const int SampleIntervalMs = 30;
        /// <summary>
        /// At the nominal 30 ms period, 100000 rows cover about 3000 s, or 50 minutes, per chunk
        /// file.
        /// </summary>
        private const int RowsPerChunk = 100000;

        /// <summary>
        /// Guards the writer, the session folder, the chunk counters and the packet arrays, which
        /// the timer thread and the streaming callback both touch.
        /// </summary>
        private static readonly object _sync = new object();
        private static System.Threading.Timer _timer;
        private static StreamWriter _writer;
        private static string _sessionDir;
        private static int _chunkIndex;
        private static int _rowsInChunk;
        private static long _sampleIndex;
        private static DateTime _sessionStartUtc;
        /// <summary>
        /// Set by the mark event without taking the lock, and read and cleared by Tick.
        /// </summary>
        private static volatile bool _markerPending;
        /// <summary>
        /// Holds 1 while a Tick runs, so a timer callback that fires during a slow write returns at
        /// once.
        /// </summary>
        private static int _tickGuard;
        /// <summary>
        /// Stop never removes the handlers, so this flag keeps a second Start from attaching them
        /// again.
        /// </summary>
        private static bool _subscribed;

        // The live data stream arrives less often than we sample, so the samples of big arrays
        // would otherwise repeat in wide steps. For these fields the recorder spreads the new
        // packet's samples across the time until the next packet is expected.
        private static readonly Dictionary<string, double[]> _latestPacketSamples = new Dictionary<string, double[]>();
        private static readonly HashSet<string> SmoothableSignals = new HashSet<string> { "Position", "Speed", "BusCurrent", "Angle", "RawFFB", "FinalFFB", "MotorTemperature", "HeatSinkTemperature" };
        /// <summary>
        /// MinValue means no packet has arrived yet, so the first packet only records its time and
        /// leaves the average alone.
        /// </summary>
        private static DateTime _lastPacketUtc = DateTime.MinValue;
        /// <summary>
        /// Estimate used until real packet gaps have been measured.
        /// </summary>
        private static double _avgPacketIntervalMs = 200;

        public static bool IsRecording { get; private set; }
        public static DateTime SessionStartUtc => _sessionStartUtc;
        public static string SessionDirectory { get { lock (_sync) return _sessionDir; } }
        /// <summary>
        /// Tick increments this 64-bit counter, so it is read with Interlocked.
        /// </summary>
        public static long SampleCount => Interlocked.Read(ref _sampleIndex);

        public static bool HasSessionData
        {
            get
            {
                lock (_sync)
                {
                    // Becomes true as soon as Start has created the first chunk, because that file
                    // exists with its header even before any row is written.
                    return _sessionDir != null
                        && Directory.Exists(_sessionDir)
                        && Directory.EnumerateFiles(_sessionDir, "chunk_*.csv").Any();
                }
            }
        }

        private static string RootDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "DDS", "LiveDataSessions");

        public static void Start()
        {
            lock (_sync)
            {
                if (IsRecording)
                {
                    return;
                }

                // The name uses local time to the second. A start within the same second as an
                // earlier one gets a suffix: session_X_1, then session_X_2.
                string baseDir = Path.Combine(RootDir, $"session_{DateTime.Now:yyyyMMdd_HHmmss}");
                _sessionDir = baseDir;
                for (int n = 1; Directory.Exists(_sessionDir); n++)
                {
                    _sessionDir = $"{baseDir}_{n}";
                }
                Directory.CreateDirectory(_sessionDir);
                // The counters are reset before OpenChunk, which builds the file name from
                // _chunkIndex.
                _chunkIndex = 0;
                _rowsInChunk = 0;
                Interlocked.Exchange(ref _sampleIndex, 0);
                _sessionStartUtc = DateTime.UtcNow;
                _markerPending = false;
                OpenChunk();

                if (!_subscribed)
                {
                    SoloManager.OnStreamingDataReceived += OnStreamingDataReceived;
                    DDS.OnMarkDataTriggered += OnMarkDataTriggered;
                    // Stops the session on process exit, so the open chunk is flushed and closed.
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
                    _subscribed = true;
                }

                // The timer is created after OpenChunk, so _writer already exists when the first
                // tick fires 30 ms later.
                _timer = new System.Threading.Timer(Tick, null, SampleIntervalMs, SampleIntervalMs);
                IsRecording = true;
                Logging.Info($"DDSLiveDataRecorder: session started -> {_sessionDir}");
            }
        }

        public static void Stop()
        {
            lock (_sync)
            {
                if (!IsRecording)
                {
                    return;
                }

                // A Tick that gets the lock after this returns without writing.
                IsRecording = false;
                _timer?.Dispose();
                _timer = null;
                try
                {
                    _writer?.Flush();
                    _writer?.Dispose();
                }
                catch (Exception ex)
                {
                    Logging.Error($"DDSLiveDataRecorder: error closing chunk: {ex.Message}");
                }

                // _sessionDir is left set, so HasSessionData and ExportMerged still find the
                // stopped session.
                _writer = null;
                Logging.Info($"DDSLiveDataRecorder: session stopped after {SampleCount} samples");
            }
        }

        /// <summary>
        /// Concatenates all chunk files (in chunk order) into one CSV file with a single header.
        /// </summary>
        public static void ExportMerged(string targetFile)
        {
            string sessionDir;
            lock (_sync)
            {
                sessionDir = _sessionDir;
                // Pushes any buffered rows of the open chunk to disk before the files are read.
                _writer?.Flush();
            }

            if (sessionDir == null || !Directory.Exists(sessionDir))
            {
                throw new InvalidOperationException("No logging session available to export");
            }

            var chunks = Directory.GetFiles(sessionDir, "chunk_*.csv").OrderBy(f => f, StringComparer.Ordinal).ToList();
            if (chunks.Count == 0)
            {
                throw new InvalidOperationException("Logging session contains no data");
            }

            // FileMode.Create overwrites an existing target file.
            using (var output = new StreamWriter(new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None), Encoding.UTF8))
            {
                output.WriteLine(Header);
                foreach (var chunk in chunks)
                {
                    // The active chunk may still be open for writing. Its writer allows only read
                    // sharing, so the reader has to allow ReadWrite to open it at all.
                    using (var input = new StreamReader(new FileStream(chunk, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8))
                    {
                        // Skip the header line of each chunk file
                        string line = input.ReadLine();
                        while ((line = input.ReadLine()) != null)
                        {
                            // Empty lines are dropped, so the merged file has only the header and
                            // data rows.
                            if (line.Length > 0)
                            {
                                output.WriteLine(line);
                            }
                        }
                    }
                }
            }
        }

        private static void OpenChunk()
        {
            string file = Path.Combine(_sessionDir, $"chunk_{_chunkIndex:D3}.csv");
            // FileMode.Create truncates a file of the same name. FileShare.Read lets ExportMerged
            // read the chunk while it is still being written.
            var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read);
            // With AutoFlush each row reaches the file at once, so a crash loses at most the row
            // in progress.
            _writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };
            _writer.WriteLine(Header);
        }

        private static void OnMarkDataTriggered()
        {
            if (IsRecording)
            {
                // Only the next written row gets the mark. Several triggers between two ticks end
                // up as a single mark.
                _markerPending = true;
            }
        }

        private static void OnStreamingDataReceived(Dictionary<string, double[]> data)
        {
            // IsRecording is checked without the lock, so a packet that arrives late during Stop
            // is simply dropped.
            if (!IsRecording)
            {
                return;
            }

            lock (_sync)
            {
                foreach (var entry in data)
                {
                    // Only smoothable signals with at least one sample are kept. An array stays in
                    // use until a newer packet replaces it.
                    if (entry.Value.Length > 0 && SmoothableSignals.Contains(entry.Key))
                    {
                        _latestPacketSamples[entry.Key] = entry.Value;
                    }
                }

                var now = DateTime.UtcNow;
                if (_lastPacketUtc != DateTime.MinValue)
                {
                    double delta = (now - _lastPacketUtc).TotalMilliseconds;
                    // Ignore implausible gaps to keep the interval average meaningful
                    if (delta > 0.5 && delta < 5000)
                    {
                        // This is a moving average with weight 0.2 on the new gap. With an average
                        // of 200 and a gap of 100, the new average is 180.
                        _avgPacketIntervalMs = _avgPacketIntervalMs * 0.8 + delta * 0.2;
                    }
                }

                _lastPacketUtc = now;
            }
        }

        /// <summary>
        /// Called only from Tick, inside the lock. The fallback is used when no array has been
        /// stored for the key.
        /// </summary>
        private static double SampleFromPacket(string key, double fallback)
        {
            if (!_latestPacketSamples.TryGetValue(key, out double[] samples) || samples.Length == 0)
            {
                return fallback;
            }

            if (samples.Length == 1)
            {
                return samples[0];
            }

            // Pick the sample matching the time elapsed since the packet arrived,
            // relative to the expected time until the next packet
            double elapsed = (DateTime.UtcNow - _lastPacketUtc).TotalMilliseconds;
            // The 15 ms floor keeps the divisor from becoming very small. With 10 samples, an
            // average of 200 ms and 100 ms elapsed, phase is 0.5 and the index is Math.Round(4.5),
            // which is 4 because ties round to even. After 200 ms the clamp holds the last sample.
            double phase = elapsed / Math.Max(15.0, _avgPacketIntervalMs);
            if (phase < 0) phase = 0;
            if (phase > 1) phase = 1;

            int index = (int)Math.Round(phase * (samples.Length - 1));
            return samples[index];
        }

        private static void Tick(object state)
        {
            // Exchange returns the previous value. A 1 means another tick is still running.
            if (Interlocked.Exchange(ref _tickGuard, 1) == 1)
            {
                return;
            }

            try
            {
                lock (_sync)
                {
                    if (!IsRecording || _writer == null)
                    {
                        return;
                    }

                    bool streamOk = SoloManager.IsWebSocketConnected;
                    bool gameRunning = SimConnectorManager.ActiveSimConnector != null;
                    // With no active sim connector, the default struct is used and throttle, brake
                    // and game FFB are written as 0.
                    SimDataStruct.DataStruct dataStruct = gameRunning ? SimConnectorManager.SimDataStruct : default;

                    double throttle = gameRunning ? dataStruct.throttle : 0;
                    double brake = gameRunning ? dataStruct.brake : 0;
                    double gameFFB = gameRunning ? dataStruct.ingameFFB : 0;
                    // Last value written by the FFB manager
                    double mmapFFB = FFBManager.IsConnected ? FFBManager.LastWrittenValue : 0;

                    // Each signal comes from the latest packet array when there is one. Otherwise
                    // the current SoloManager value is used.
                    double rawFFB = SampleFromPacket("RawFFB", SoloManager.RawFFB);
                    double finalFFB = SampleFromPacket("FinalFFB", SoloManager.FinalFFB);
                    double position = SampleFromPacket("Position", SoloManager.Position);
                    double speed = SampleFromPacket("Speed", SoloManager.SpeedFeedback);
                    double busCurrent = SampleFromPacket("BusCurrent", SoloManager.BusCurrent);
                    double angle = SampleFromPacket("Angle", SoloManager.Angle);
                    double motorTemperature = SampleFromPacket("MotorTemperature", SoloManager.MotorTemperature);
                    double heatSinkTemperature = SampleFromPacket("HeatSinkTemperature", SoloManager.HeatSinkTemperature);

                    var now = DateTime.UtcNow;
                    double elapsedMs = (now - _sessionStartUtc).TotalMilliseconds;
                    // The marker is read and cleared in the same locked tick, so it shows up in
                    // exactly one row.
                    bool marker = _markerPending;
                    _markerPending = false;

                    // InvariantCulture keeps '.' as the decimal separator, so it can never clash
                    // with the ',' field separator.
                    var inv = CultureInfo.InvariantCulture;
                    var row = string.Join(",",
                        Interlocked.Read(ref _sampleIndex).ToString(inv),
                        now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", inv),
                        elapsedMs.ToString("F1", inv),
                        mmapFFB.ToString("G6", inv),
                        gameFFB.ToString("G6", inv),
                        rawFFB.ToString("G6", inv),
                        finalFFB.ToString("G6", inv),
                        busCurrent.ToString("G6", inv),
                        motorTemperature.ToString("G6", inv),
                        heatSinkTemperature.ToString("G6", inv),
                        speed.ToString("G6", inv),
                        position.ToString("G6", inv),
                        angle.ToString("G6", inv),
                        throttle.ToString("G6", inv),
                        brake.ToString("G6", inv),
                        streamOk ? "1" : "0",
                        marker ? "1" : "");

                    _writer.WriteLine(row);
                    // The counter advances only after the row has been written, so a failed write
                    // does not create a gap in the numbering.
                    Interlocked.Increment(ref _sampleIndex);

                    // The row that brings the count to 100000 is the last one in chunk_000. The
                    // next tick writes to a fresh chunk_001, which gets its own header.
                    if (++_rowsInChunk >= RowsPerChunk)
                    {
                        _writer.Flush();
                        _writer.Dispose();
                        _chunkIndex++;
                        _rowsInChunk = 0;
                        OpenChunk();
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSLiveDataRecorder: sample tick failed: {ex.Message}");
            }
            finally
            {
                // Runs even after an exception or an early return, so later ticks are never
                // blocked for good.
                Interlocked.Exchange(ref _tickGuard, 0);
            }
        }
    }
}
