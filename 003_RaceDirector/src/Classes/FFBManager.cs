using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace RaceDirector.Classes
{
    /// <summary>
    /// FFB Telemetry Manager — Memory-Mapped File Output for RaceDirector
    /// Writes FFB values to shared memory in fixed-size slots.
    ///
    /// - Header: 64 bytes
    /// - Slot: 64 bytes each (Generation 8B + Value 4B + Padding 4B + Timestamp 8B)
    /// - Sequential write protocol: generation++ → barrier → value → timestamp → barrier → generation++
    /// </summary>
    public static class FFBManager
    {
        // ==================== Memory Layout ====================
        const int CACHE_LINE_SIZE = 64;
        /// <summary>
        /// A 64-byte header and 64-byte slots put each slot on its own cache line, so writers to
        /// different slots never share a line.
        /// </summary>
        const int HEADER_SIZE = 64;
        const int SLOT_SIZE = 64;
        const uint MAGIC = 0x4F4C4F53; // "SOLO" little-endian
        const uint VERSION = 1;
        const int TELEMETRY_FFB_MAX = 0x7FFF; // 32767

        // Slot offsets within a slot
        const int SLOT_GENERATION_OFFSET = 0;
        /// <summary>
        /// The value sits at 8 with 4 padding bytes after it, so the timestamp at 16 stays 8-byte
        /// aligned.
        /// </summary>
        const int SLOT_VALUE_OFFSET = 8;
        const int SLOT_TIMESTAMP_OFFSET = 16;

        // Runtime state
        static int _slotCount = 0;               // Total slots allocated
        static string _memoryName = null;        // mmf name

        // Direct native memory pointer
        static unsafe byte* _basePtr = null;
        static ulong[] _generations = null;      // Per-slot generation counters

        // QPC frequency for timestamps
        static readonly long _qpcFrequency;
        static bool _qpcAvailable;

        // ==================== 1kHz Writer Thread ====================
        // FFB must run at a constant 1kHz: the interpolation and effect phases all
        // assume 1ms per cycle. Telemetry consumers can submit samples at jittery times
        // and batch sizes, so a dedicated thread pulls samples at 1kHz using Stopwatch
        // ticks and writes the combined (interpolated + aux effects) value to the mmap.
        static Thread _writerThread = null;
        static volatile bool _writerRunning = false;
        static readonly object _sampleLock = new object();
        /// <summary>
        /// 24 entries cap one batch at 24 ms of 1 kHz output.
        /// </summary>
        static readonly float[] _sampleBuffer = new float[24];
        static int _sampleCount = 0;             // Samples available in buffer
        static int _sampleReadIndex = 0;         // Next sample to consume
        static float _lastSampleValue = 0f;
        static long _lastBatchTicks = 0;         // Stopwatch timestamp of last SubmitSampleBatch
        static bool _hasPreviousBatch = false;

        // ==================== Telemetry history (viz) ====================
        // Writer-side buffer of the real samples (not the last-value filler).
        // Main thread drains it for plotting. 256 entries ≈ 256 ms at 1kHz.
        static readonly object _historyLock = new object();
        static readonly float[] _historyBuffer = new float[256];
        static int _historyWritePos = 0;
        static int _historyReadPos = 0;

        // ==================== TFB (Telemetry FFB) Scaling ====================
        // Gains divide by 100 so the full 0-100 slider range passes through linearly.
        public const double TfbEngineVibrationRealMax   = 20.0;
        public const double TfbRumbleStripRealMax       = 50.0;
        public const double TfbGearChangeRealMax        = 25.0;
        public const double TfbRevLimiterRealMax        = 30.0;
        public const double TfbTractionControlRealMax   = 40.0;
        public const double TfbPitLimiterRealMax        = 15.0;
        public const double TfbLockupRealMax            = 40.0;
        public const double TfbWheelSpinRealMax         = 40.0;
        public const double TfbUndersteerRealMax        = 100.0;
        public const double TfbOversteerRealMax         = 100.0;
        public const double TfbCorneringForceRealMax    = 12.0;
        public const double TfbSurfaceRumbleRealMax     = 40.0;
        public const double TfbBottomingRealMax         = 50.0;
        public const double TfbGroupGainSliderMax       = 100.0;
        public const double TfbGroupGainRealMax         = 1.00;

        // Convert a TFB slider value (0..100) to a gain multiplier scaled by realMax / 100.
        public static float TfbSliderToGain(double sliderPercent, double realMax)
            => (float)((sliderPercent / 100.0) * (realMax / 100.0));

        // Engine vibration driven by telemetry (frequency in Hz, amplitude in N·m).
        public static volatile float EngineVibFreqHz;
        public static volatile float EngineVibAmplitudeNm;

        // Continuous-effect pure-tone (configuration probe): when set, the writer thread uses this
        // frequency for the engine vibration instead of the telemetry one
        // (amplitude = EngineVibrationGain × OutputRange × 0.5). Also keeps the writer awake without sim input.
        public static volatile float EngineVibTestHz = 0f;

        /// <summary>Constant-force test of N N·m (ConstantTestForceNm). N ≤ 0 disengages.
        /// S (ConstantTestDirectionSeconds) &gt; 0: ramps between -N and +N (3 s per sweep),
        /// dwelling S seconds at each end. S ≤ 0: hold at +N.</summary>
        public static volatile float ConstantTestForceNm = 0f;
        public static volatile float ConstantTestDirectionSeconds = 0f;

        /// <summary>Telemetry FFB mute: the writer outputs zero and resets all effect states.
        /// Gains are untouched so re-enabling picks up instantly.</summary>
        public static volatile bool TelemetryFfbMuted = false;

        // In-game FFB full scale and understeer reference load (stale after one second).
        static volatile float _ingameFfbFullScaleNm;
        static int _ingameFfbFullScaleTick;
        static volatile float _understeerRefLoadNm;
        static volatile float _understeerLostFracMax;
        static int _understeerRefLoadTick;

        // The writer thread reads these each tick so changes apply immediately.
        public static float OutputRange { get; set; } = 50f;     // N·m mapped to full slot scale
        public static int MaxForcePercent { get; set; } = 100;   // 0-100

        // Wheel group gains. Per-effect gain is multiplied by the group gain so the
        // groups live independently — changing one slider never touches another group's
        // effects.
        public static float RoadGroupGain { get; set; } = 1.0f;     // Kerb + Road Texture + Surface Rumble + Bottoming
        public static float CarGroupGain { get; set; } = 1.0f;      // Engine Vibration + Gear Change + Rev + Pit Limiter
        public static float TireGroupGain { get; set; } = 1.0f;     // ABS + TC + Lockup + Wheel Spin
        public static float ForceGroupGain { get; set; } = 1.0f;    // Understeer + Oversteer + Cornering Force

        // Effect base intensities.
        public static float RumbleStripBaseGain { get; set; } = 0.25f;
        public static float RoadTextureBaseGain { get; set; } = 0.50f;
        public static float EngineVibrationBaseGain { get; set; } = 0.10f;
        public static float AbsBaseGain { get; set; } = 0.50f;
        public static float GearChangeBaseGain { get; set; } = 0.125f;
        public static float RevLimiterBaseGain { get; set; } = 0.15f;
        public static float TractionControlBaseGain { get; set; } = 0f;
        public static float PitLimiterBaseGain { get; set; } = 0f;
        public static float LockupBaseGain { get; set; } = 0f;
        public static float WheelSpinBaseGain { get; set; } = 0f;
        public static float UndersteerBaseGain { get; set; } = 0f;
        public static float OversteerBaseGain { get; set; } = 0f;
        public static float CorneringForceBaseGain { get; set; } = 0f;
        public static float SurfaceRumbleBaseGain { get; set; } = 0f;
        public static float BottomingBaseGain { get; set; } = 0f;
        // Telemetry master share — also sets the in-game/telemetry split for the understeer relief.
        public static float TelemetryMasterGain { get; set; } = 0f;

        // Per-group final gains: base intensity × group multiplier.
        public static float RoadTextureGain        => RoadTextureBaseGain        * RoadGroupGain;
        public static float RumbleStripGain        => RumbleStripBaseGain        * RoadGroupGain;
        public static float SurfaceRumbleGain       => SurfaceRumbleBaseGain       * RoadGroupGain;
        public static float BottomingGain          => BottomingBaseGain          * RoadGroupGain;

        public static float EngineVibrationGain    => EngineVibrationBaseGain    * CarGroupGain;
        public static float GearChangeGain         => GearChangeBaseGain         * CarGroupGain;
        public static float RevLimiterGain         => RevLimiterBaseGain         * CarGroupGain;
        public static float PitLimiterGain         => PitLimiterBaseGain         * CarGroupGain;

        public static float AbsGain                => AbsBaseGain                * TireGroupGain;
        public static float TractionControlGain    => TractionControlBaseGain    * TireGroupGain;
        public static float LockupGain             => LockupBaseGain             * TireGroupGain;
        public static float WheelSpinGain          => WheelSpinBaseGain          * TireGroupGain;

        public static float UndersteerGain         => UndersteerBaseGain         * ForceGroupGain;
        public static float OversteerGain          => OversteerBaseGain          * ForceGroupGain;
        public static float CorneringForceGain     => CorneringForceBaseGain     * ForceGroupGain;

        /// <summary>Upper bound of the understeer relief as a fraction of the load.</summary>
        internal const double UndersteerMaxReliefFraction = 1.0;

        /// <summary>When set, the writer thread idles and leaves the slots alone.</summary>
        public static volatile bool WriterPaused;

        // ==================== Slot-0 write rate ====================
        internal const int TelemetryWriteHz = 250;
        static long _writeTick;
        static long _lastSlotWriteTicks;
        /// <summary>
        /// An unchanged slot-0 value is still rewritten at least this often.
        /// </summary>
        internal const double SlotKeepAliveMs = 100.0;
        static double _avgSum;
        static int _avgCount;
        /// <summary>
        /// int.MinValue means never written. Slot-0 averages are within ±32767, so the first
        /// comparison always differs.
        /// </summary>
        static int _lastSlotValue = int.MinValue;

        // ==================== Hardware wheel position channel ====================
        // Hands the wheel the normalized steering position in slot 2.
        internal const int WheelPositionSlot = 2;

        /// <summary>Normalized [-1,1] -> fixed-point slot value at this scale. NaN/Inf → 0.</summary>
        internal const double WheelPositionScale = 1000000.0;

        /// <summary>Whether the wheel position channel is mapped on the receiving side.</summary>
        public static volatile bool WheelPositionMapped = false;

        /// <summary>The wheel position the channel last encoded (normalized, sign as written).</summary>
        public static volatile float LastGameWheelPosition = 0f;

        /// <summary>
        /// Encoded positions stay within ±1,000,000, so the sentinel forces the first write.
        /// </summary>
        private static int _lastWheelPositionRaw = int.MinValue;

        // ==================== Aux effect state ====================
        public static volatile bool AbsActive;
        public static volatile bool RevLimiterActive;
        static volatile int _gearShiftTickRemainingMs;
        public static volatile bool TcActive;
        public static volatile bool PitLimiterActive;
        public static volatile float LockupIntensity;
        public static volatile float WheelSpinIntensity;
        public static volatile float UndersteerIntensity;
        public static volatile float OversteerIntensity;
        public static volatile float CorneringLatG;
        public static volatile float SteeringAngleRad;
        public static volatile float SurfaceRumbleIntensity;
        public static volatile float FloorScrapeIntensity;

        public static volatile float AbsFrequencyHz = 50f;
        public static volatile float AbsIntensity = 1f;
        public static volatile float TcIntensity = 1f;
        public static volatile float PitLimiterFreqHz = 20f;
        public static volatile float LockupFreqHz = 25f;
        public static volatile float WheelSpinFreqHz = 30f;

        // Writer parks after this long without a sample batch.
        const int IdleTimeoutMs = 2000;
        static volatile int _idleCountdownMs;

        /// <summary>Encodes the position (clamped to [-1,1]) into the slot's fixed-point format.</summary>
        internal static int EncodeWheelPosition(double normalizedRightPositive)
        {
            if (double.IsNaN(normalizedRightPositive) || double.IsInfinity(normalizedRightPositive)) return 0;
            // For example, 0.123456789 becomes 123457, and ±1 becomes ±1,000,000, well inside int
            // range.
            double clamped = Math.Max(-1.0, Math.Min(1.0, normalizedRightPositive));
            return (int)Math.Round(clamped * WheelPositionScale);
        }

        /// <summary>Writes the wheel position to its slot when the channel is mapped and the value changed.</summary>
        public static void SubmitGameWheelPosition(double normalizedRightPositive)
        {
            // The sign is flipped before encoding, so the slot carries the opposite sign of the
            // caller's right-positive input.
            int value = EncodeWheelPosition(-normalizedRightPositive);
            // This reflects the clamped and rounded value. For example, 1.2 becomes −1,000,000,
            // which reads back as −1.0.
            LastGameWheelPosition = (float)(value / WheelPositionScale);
            // The position slot exists only when at least three slots were allocated.
            if (!WheelPositionMapped || !IsConnected || WriterPaused || _slotCount <= WheelPositionSlot) return;
            // Unchanged positions are not rewritten, so the slot generation moves only on a real
            // change.
            if (value == _lastWheelPositionRaw) return;
            _lastWheelPositionRaw = value;
            WriteSlot(WheelPositionSlot, value);
            TorqueSyncLatencyProbe.RecordSentWheelPosition(value);
        }
        public static float LastWrittenValue { get; private set; } = 0f;
        public static long TotalWrites { get; private set; } = 0;
        
        public static unsafe bool IsConnected => (nuint)(nint)_basePtr != 0u;
        public static string ConnectedDeviceName => IsConnected ? "MMF Output (" + _memoryName + ")" : "Not Connected";
        public static string MemoryName => _memoryName;
        public static int SlotCount => _slotCount;

        // ==================== P/Invoke Declarations (kernel32 only) ====================
        [DllImport("kernel32.dll")]
        static extern bool QueryPerformanceFrequency(out long frequency);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern IntPtr CreateFileMappingA(
            IntPtr hFile, IntPtr lpAttributes, uint flProtect,
            uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr MapViewOfFile(
            IntPtr hFileMappingObject, uint dwDesiredAccess,
            uint dwFileOffsetHigh, uint dwFileOffsetLow, nuint dwNumberOfBytesToMap);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        // Memory consistency: write seq_num++ → MemoryBarrier() → value → MemoryBarrier() → final seq_num++
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        const uint PAGE_READWRITE = 0x04;
        const uint FILE_MAP_WRITE = 0x0002;
        static IntPtr _hMap = IntPtr.Zero;
        static IntPtr _pView = IntPtr.Zero;

        // ==================== Sample soft limiter ====================
        /// <summary>Soft-knee threshold: |force| ≤ this passes through unchanged (N·m).</summary>
        internal const float SampleSoftKneeNm = 6.0f;
        /// <summary>Soft-limiter asymptote (N·m).</summary>
        internal const float SampleLimitNm = 8.0f;

        // ==================== Initialize ====================
        static FFBManager()
        {
            // When QPC is unavailable, every slot timestamp is written as 0.
            _qpcAvailable = QueryPerformanceFrequency(out _qpcFrequency);
        }

        // ==================== Timestamp Generation ====================
        /// <summary>
        /// Get high-resolution timestamp in microseconds from QueryPerformanceCounter.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool QueryPerformanceCounter(out long count);

        static ulong GetTimestampMicroseconds()
        {
            if (!_qpcAvailable) return 0;

            QueryPerformanceCounter(out long currentQpc);
            long seconds = currentQpc / _qpcFrequency;
            long remainder = currentQpc % _qpcFrequency;
            // Splitting the count into whole seconds and a remainder keeps the ×1,000,000 from
            // overflowing a long on a long-running counter. For example, frequency 10,000,000 and
            // count 25,000,000 give 2 s plus 5,000,000 × 1,000,000 / 10,000,000 = 500,000 µs, so
            // 2,500,000 µs.
            return (ulong)(seconds * 1000000L + remainder * 1000000L / _qpcFrequency);
        }

        // ==================== In-game FFB scaling ====================
        public static void SetIngameFfbFullScale(float maxForceNm, float wheelPeakNm)
        {
            _ingameFfbFullScaleNm = maxForceNm;
            _ingameFfbFullScaleTick = Environment.TickCount;
        }

        public static void SetUndersteerRefLoad(float nm, float lostFracMax)
        {
            _understeerRefLoadNm = nm;
            _understeerLostFracMax = lostFracMax;
            _understeerRefLoadTick = Environment.TickCount;
        }

        /// <summary>Maps an in-game force (clamped to ±fullScaleNm) onto the output scale.
        /// Passes the value through when either scale is unknown.</summary>
        internal static double IngameFfbOnOutputScale(double ingameNm, float fullScaleNm, float targetScaleNm)
        {
            // The negated comparisons also catch NaN scales. For example, 12 N·m in game, full
            // scale 20 and target 50 give 30.
            if (!(fullScaleNm > 1f) || !(targetScaleNm > 0f)) return ingameNm;
            if (ingameNm > fullScaleNm) ingameNm = fullScaleNm;
            else if (ingameNm < -fullScaleNm) ingameNm = -fullScaleNm;
            return ingameNm * targetScaleNm / fullScaleNm;
        }

        /// <summary>Relief torque with the sign of the load. With a reference load, relief beyond the
        /// already-lost fraction is taken from the reference, capped at frac × |load|.</summary>
        internal static double UndersteerReliefNm(double loadNm, double refLoadNm, double frac, double lostFracMax)
        {
            double magnitude = Math.Abs(loadNm);
            double relief;
            // A reference load at or below 0.5 N·m (including the zero used when it is stale)
            // counts as absent.
            if (refLoadNm > 0.5)
            {
                double lost = Math.Max(0.0, Math.Min(1.0, lostFracMax));
                // Relief is only what exceeds the already-lost fraction of the reference load, and
                // never more than frac × |load|. For example, load 10, ref 20, frac 0.6 and lost
                // 0.25 give min(0.35 × 20, 6) = 6. With frac 0.3 the same inputs give 0.05 × 20 =
                // 1.
                relief = Math.Max(0.0, frac - lost) * refLoadNm;
                relief = Math.Min(relief, frac * magnitude);
            }
            else
            {
                relief = frac * magnitude;
            }
            return loadNm < 0.0 ? -relief : relief;
        }

        // ==================== Slot-0 write pacing helpers ====================
        internal static int AverageToSlot(double sum, int count)
        {
            // `!(count > 0)` also covers a zero count, which gives 0 rather than a division by
            // zero.
            if (!(count > 0)) return 0;
            double avg = sum / count;
            if (avg > TELEMETRY_FFB_MAX) avg = TELEMETRY_FFB_MAX;
            else if (avg < -TELEMETRY_FFB_MAX) avg = -TELEMETRY_FFB_MAX;
            return (int)Math.Round(avg);
        }

        /// <summary>
        /// Rates of 1000 Hz and above, zero or negative write every tick. For example, 300 Hz gives
        /// round(3.33) = 3.
        /// </summary>
        internal static int WriteDecimation(int hz)
            => !(hz < 1000 && hz > 0) ? 1 : Math.Max(1, (int)Math.Round(1000.0 / hz));

        /// <summary>
        /// With decimation, only ticks that are multiples of every may write. On those ticks a
        /// change is always written, and a repeat only after SlotKeepAliveMs.
        /// </summary>
        internal static bool ShouldWriteSlot(long tick, int every, int value, int lastValue, double msSinceLastWrite)
        {
            if (every > 1 && tick % every != 0) return false;
            return value != lastValue || msSinceLastWrite >= SlotKeepAliveMs;
        }

        // ==================== Hermite Spline Interpolation ====================

        static float Hermite(float p0, float p1, float m0, float m1, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * p0
                 + (t3 - 2f * t2 + t) * m0
                 + (-2f * t3 + 3f * t2) * p1
                 + (t3 - t2) * m1;
        }

        static void HermiteInterpolate(float[] input, int inputCount, float[] output, int outputCount)
        {
            // With fewer than two inputs there is no segment to interpolate. One input is held
            // flat, and zero inputs give all zeros.
            if (inputCount < 2 || outputCount < 1)
            {
                float fill = inputCount > 0 ? input[0] : 0f;
                for (int i = 0; i < outputCount; i++)
                    output[i] = fill;
                return;
            }

            float[] tangents = new float[inputCount];
            // End tangents are one-sided differences and interior ones are central differences.
            // This needs at least two inputs, which the early return guarantees.
            tangents[0] = input[1] - input[0];
            tangents[inputCount - 1] = input[inputCount - 1] - input[inputCount - 2];
            for (int i = 1; i < inputCount - 1; i++)
                tangents[i] = (input[i + 1] - input[i - 1]) * 0.5f;

            // Output i samples the input at i × (n−1)/m, so the last output falls short of the
            // final input. For example, 5 inputs and 16 outputs give stretch 0.25, and the last
            // output is taken at source index 3.75.
            float stretch = (float)(inputCount - 1) / outputCount;
            for (int i = 0; i < outputCount; i++)
            {
                float srcIndex = i * stretch;
                int si = (int)srcIndex;
                // Keeps si + 1 inside the input when float rounding pushes srcIndex onto the last
                // index.
                if (si >= inputCount - 1) si = inputCount - 2;
                float t = srcIndex - si;
                output[i] = Hermite(input[si], input[si + 1], tangents[si], tangents[si + 1], t);
            }
        }

        /// <summary>Soft knee: identity inside ±6 N·m, tanh approach to ±8 N·m above
        /// (slope 1 at the knee). NaN/Inf → 0.</summary>
        internal static float SoftLimitSample(float x)
        {
            if (float.IsNaN(x) || float.IsInfinity(x)) return 0f;
            float a = Math.Abs(x);
            if (a <= SampleSoftKneeNm) return x;
            float span = SampleLimitNm - SampleSoftKneeNm;
            // Above the knee the excess is squashed by tanh, so the output approaches 8 N·m
            // without reaching it. The derivative there is sech², which is 1 at the knee, so there
            // is no slope jump. For example, x = 7 gives 6 + 2 × tanh(0.5) ≈ 6.92.
            float m = SampleSoftKneeNm + span * (float)Math.Tanh((a - SampleSoftKneeNm) / span);
            return x < 0 ? -m : m;
        }

        /// <summary>
        /// Submit a batch of FFB samples acquired at variable time intervals.
        /// The batch is spread over the time since the previous batch (10-50 ms, capped at the
        /// buffer size) with a Hermite spline; the 1kHz writer reads it evenly spaced.
        /// </summary>
        public static void SubmitSampleBatch(float[] samples, int sampleCount)
        {
            if (samples == null || sampleCount < 1 || !IsConnected) return;
            // Any accepted batch re-arms the idle countdown. Null, empty or disconnected
            // submissions do not keep the writer awake.
            _idleCountdownMs = IdleTimeoutMs;

            long nowTicks = System.Diagnostics.Stopwatch.GetTimestamp();
            int limit;
            if (_hasPreviousBatch)
            {
                double deltaMs = (double)(nowTicks - _lastBatchTicks)
                               / System.Diagnostics.Stopwatch.Frequency * 1000.0;
                if (deltaMs < 10.0) deltaMs = 10.0;
                if (deltaMs > 50.0) deltaMs = 50.0;
                limit = (int)deltaMs;
            }
            else
            {
                // The first batch after a start or park has no previous timestamp and is spread
                // over 17 ms.
                limit = 17;
            }
            _lastBatchTicks = nowTicks;
            _hasPreviousBatch = true;
            if (limit > _sampleBuffer.Length) limit = _sampleBuffer.Length;

            var interpolated = new float[limit];
            HermiteInterpolate(samples, sampleCount, interpolated, limit);
            // Soft limiter on the interpolated samples.
            for (int j = 0; j < limit; j++) interpolated[j] = SoftLimitSample(interpolated[j]);

            lock (_sampleLock)
            {
                // A new batch replaces whatever the writer had not consumed yet. Unread samples
                // from the previous batch are dropped, not queued.
                Array.Copy(interpolated, _sampleBuffer, limit);
                _sampleCount = limit;
                _sampleReadIndex = 0;
            }
        }

        // ==================== Writer thread ====================
        static void StartWriterThread()
        {
            // Calling this again while a writer exists does nothing, so the state reset below
            // applies only to a new thread.
            if (_writerThread != null) return;
            _writerRunning = true;
            _hasPreviousBatch = false;
            _lastSampleValue = 0f;
            WriterPaused = false;
            _idleCountdownMs = 0;
            _writerThread = new Thread(WriterThreadLoop)
            {
                Name = "FFB_1kHz_Writer",
                IsBackground = true,
                Priority = ThreadPriority.Highest
            };
            _writerThread.Start();
            Logging.Info("FFBManager: 1kHz writer thread started");
        }

        static void StopWriterThread()
        {
            _writerRunning = false;
            if (_writerThread != null)
            {
                _writerThread.Join(500);
                _writerThread = null;
            }
            Logging.Info("FFBManager: 1kHz writer thread stopped");
        }

        // ==================== Pacing (waitable timer) ====================
        // Sleep(1) is too coarse for 1kHz. A high-resolution waitable timer
        // (CREATE_WAITABLE_TIMER_HIGH_RESOLUTION) sleeps off most of each remaining
        // millisecond, then SpinWait covers the last stretch. Falls back to pure
        // SpinWait pacing if the timer cannot be created.
        const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x00000002;
        const uint TIMER_ALL_ACCESS = 0x001F0003;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateWaitableTimerExW(IntPtr lpTimerAttributes, string lpTimerName,
                                                    uint dwFlags, uint dwDesiredAccess);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetWaitableTimer(IntPtr hTimer, ref long pDueTime, int lPeriod,
                                            IntPtr pfnCompletionRoutine, IntPtr lpArgToCompletionRoutine,
                                            bool fResume);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        static unsafe void WriterThreadLoop()
        {
            // Pipeline:
            //   SubmitSampleBatch (Hermite interpolation + soft limit → sample buffer)
            //     → 1kHz writer: sample read + last-value fallback + aux effects
            //     → clamp → averaged, rate-limited write to mmap slot 0.
            //
            // Stopped cleanly when _writerRunning flips false (Disconnect).
            long freq = System.Diagnostics.Stopwatch.Frequency;
            // For example, a 10 MHz Stopwatch gives a period of 10,000 ticks and a spin window of
            // 500 ticks (50 µs).
            long periodTicks = freq / 1000;            // 1 ms at 1kHz
            long spinTicks = freq / 20000;             // spin final ~50us
            long nextTick = System.Diagnostics.Stopwatch.GetTimestamp();
            IntPtr hTimer = CreateWaitableTimerExW(IntPtr.Zero, null,
                                                   CREATE_WAITABLE_TIMER_HIGH_RESOLUTION,
                                                   TIMER_ALL_ACCESS);
            if (hTimer == IntPtr.Zero)
                Logging.Warn("FFBManager: high-resolution waitable timer unavailable — writer falls back to spin-wait pacing");
            bool idlePhase = false;
            // The slot-0 address is cached for the life of this loop. It stays valid because
            // Disconnect stops this thread before clearing the pointer and unmapping.
            byte* slot0 = _basePtr + HEADER_SIZE;

            // Effect phases and smoothed states (1ms per tick).
            double engPhase = 0, absPhase = 0, gearShiftPhase = 0, revLimiterPhase = 0;
            double tcPhase = 0, pitLimiterPhase = 0, lockupPhase = 0, wsPhase = 0;
            double understeerNm = 0, understeerWobblePhase = 0;
            double oversteerNm = 0, oversteerWobblePhase = 0;
            double surfacePhaseA = 0, surfacePhaseB = 0;
            double scrapePhaseA = 0, scrapePhaseB = 0;
            double cornerSmoothed = 0;
            int gainLogCountdown = 0;
            double cftPhase = 0;
            int cftSign = 1;
            double cftDwellCountdownMs = 0;
            bool cftDwell = false;
            float[] ddsOut = new float[DdsTelemetryLog.OutputColumns.Length];

            try
            {
                while (_writerRunning)
                {
                    if (WriterPaused)
                    {
                        Thread.Sleep(10);
                        // The deadline is restarted from now, so leaving the pause does not fire a
                        // run of overdue ticks.
                        nextTick = System.Diagnostics.Stopwatch.GetTimestamp() + periodTicks;
                        continue;
                    }
                    // A running test tone or constant-force test keeps the writer ticking without
                    // any sim batches.
                    if (_idleCountdownMs <= 0 && EngineVibTestHz <= 0f && ConstantTestForceNm <= 0f)
                    {
                        // No sim running — park.
                        if (!idlePhase)
                        {
                            idlePhase = true;
                            // Parking clears queued and held samples and the one-shot pulses. It
                            // writes zero to slot 0 once, so the output does not freeze at the
                            // last force.
                            lock (_sampleLock)
                            {
                                _sampleCount = 0;
                                _sampleReadIndex = 0;
                                _lastSampleValue = 0f;
                            }
                            _hasPreviousBatch = false;
                            _gearShiftTickRemainingMs = 0;
                            _bottomingRemainingMs = 0;
                            cornerSmoothed = 0;
                            understeerNm = 0;
                            oversteerNm = 0;
                            LastWrittenValue = 0f;
                            WriteSlot(0, 0);
                            Logging.Info("FFBManager: no sim input — parking 1kHz writer");
                            DdsTelemetryLog.Event("writer parked (no sim input)");
                        }
                        Thread.Sleep(10);
                        nextTick = System.Diagnostics.Stopwatch.GetTimestamp() + periodTicks;
                        continue;
                    }
                    if (idlePhase)
                    {
                        idlePhase = false;
                        Logging.Info("FFBManager: sim input detected — resuming 1kHz writer");
                        DdsTelemetryLog.Event("writer resumed (sim input)");
                    }
                    // Wait for the next tick; the next period starts from the moment we woke.
                    long now;
                    while ((now = System.Diagnostics.Stopwatch.GetTimestamp()) < nextTick)
                    {
                        long remaining = nextTick - now;
                        if (hTimer != IntPtr.Zero && remaining > spinTicks)
                        {
                            // SetWaitableTimer reads a negative due time as relative, in 100 ns
                            // units. The timer covers the wait up to the last spinTicks. For
                            // example, with freq 10 MHz, remaining 8,000 ticks and spinTicks 500:
                            // (8,000 − 500) × 10,000,000 / 10,000,000 = 7,500, so due is −7,500
                            // (750 µs).
                            long due = -((remaining - spinTicks) * 10000000L / freq); // 100ns relative
                            // Only a strictly negative due is a relative delay. When the gap
                            // rounds down to zero 100 ns units, the loop spins instead of arming
                            // the timer. The 2 ms cap on WaitForSingleObject bounds one wait even
                            // if the timer never signals.
                            if (due < 0 && SetWaitableTimer(hTimer, ref due, 0, IntPtr.Zero, IntPtr.Zero, false))
                                WaitForSingleObject(hTimer, 2);
                            else
                                Thread.SpinWait(1);
                        }
                        else
                        {
                            Thread.SpinWait(1);
                        }
                    }
                    // The next deadline is anchored to the actual wake time, not the planned one.
                    // A late tick is never made up, so a stall gives no burst of back-to-back
                    // ticks, but the average rate can sit slightly below 1 kHz.
                    nextTick = now + periodTicks;

                    // Idle countdown and periodic gain log.
                    int to = _idleCountdownMs;
                    // The countdown drops by one per 1 ms tick, so 2000 means about 2 s without a
                    // batch before parking.
                    if (to > 0) _idleCountdownMs = to - 1;
                    // Starting at 0 logs on the first tick, then every 5000 ticks (about 5 s).
                    if (--gainLogCountdown <= 0)
                    {
                        gainLogCountdown = 5000;
                        if (SoloCommsLog.Enabled)
                            SoloCommsLog.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "GAINS: road={0:0.00} eng={1:0.00} kerb={2:0.00} abs={3:0.00}@{4:0}Hz gear={5:0.00} rev={6:0.00} tc={7:0.00} pit={8:0.00}@{9:0}Hz lock={10:0.00} spin={11:0.00} und={12:0.00} ovr={13:0.00} corner={14:0.000} surf={15:0.00} bottom={16:0.00} master={17:0.00} muted={18}",
                                RoadTextureGain, EngineVibrationGain, RumbleStripGain,
                                AbsGain, AbsFrequencyHz, GearChangeGain, RevLimiterGain, TractionControlGain,
                                PitLimiterGain, PitLimiterFreqHz, LockupGain, WheelSpinGain,
                                UndersteerGain, OversteerGain, CorneringForceGain,
                                SurfaceRumbleGain, BottomingGain, TelemetryMasterGain,
                                TelemetryFfbMuted ? 1 : 0));
                    }

                    bool gotSample = false;
                    float value;
                    lock (_sampleLock)
                    {
                        // When the batch is used up, the last sample is held. Held values are not
                        // recorded in the history, so the plot shows only real samples.
                        if (_sampleReadIndex < _sampleCount)
                        {
                            value = _sampleBuffer[_sampleReadIndex++];
                            _lastSampleValue = value;
                            gotSample = true;
                            // Lock order is _sampleLock, then _historyLock. DrainHistory takes
                            // only _historyLock, and any code taking both must keep this order.
                            lock (_historyLock)
                            {
                                // The write position only grows. The slot is chosen modulo 256,
                                // and the distance to the read position tells how much is pending.
                                _historyBuffer[_historyWritePos % _historyBuffer.Length] = value;
                                _historyWritePos++;
                            }
                        }
                        else
                        {
                            value = _lastSampleValue;
                        }
                    }
                    bool ddsOn = DdsTelemetryLog.Enabled;
                    float stageBefore = value;
                    if (ddsOn)
                    {
                        Array.Clear(ddsOut, 0, ddsOut.Length);
                        ddsOut[0] = gotSample ? 1 : 0;
                        ddsOut[1] = value;
                    }
                    // ==================== Real-time event effects (controlled via public fields) ====================

                    // Engine vibration — the test tone overrides frequency and amplitude when armed.
                    float effFreq = EngineVibFreqHz;
                    float effAmp = EngineVibAmplitudeNm;
                    float testHz = EngineVibTestHz;
                    if (testHz > 0f)              // test pure-tone probe
                    {
                        effFreq = testHz;
                        effAmp = EngineVibrationGain * OutputRange * 0.5f;
                    }
                    if (effFreq > 0f && effAmp > 0f)
                    {
                        // At 1 ms per tick, 50 Hz advances the phase by about 0.314 rad per tick.
                        engPhase += 2 * Math.PI * effFreq * 0.001; // 1ms per tick at 1kHz
                        if (engPhase > 2 * Math.PI) engPhase -= 2 * Math.PI;
                        value += (float)(Math.Sin(engPhase) * effAmp);
                    }
                    else
                    {
                        engPhase = 0;
                    }
                    if (ddsOn) { ddsOut[2] = value - stageBefore; stageBefore = value; }

                    // ABS pulse (triangle wave)
                    if (AbsActive && AbsGain > 0f)
                    {
                        absPhase += (AbsFrequencyHz * 0.001);
                        if (absPhase >= 1.0) absPhase -= Math.Floor(absPhase);
                        // Phase 0 gives +1, 0.25 gives 0 and 0.5 gives −1, with a period of 1 /
                        // AbsFrequencyHz.
                        float absTriangle = (float)(4 * Math.Abs(absPhase - 0.5) - 1);
                        value += absTriangle * AbsGain * AbsIntensity * OutputRange;
                    }
                    else
                    {
                        absPhase = 0;
                    }
                    if (ddsOn) { ddsOut[3] = value - stageBefore; stageBefore = value; }

                    // Gear-shift tick (40Hz square wave for ~100ms, then stops)
                    int shiftRemaining = _gearShiftTickRemainingMs;
                    if (shiftRemaining > 0 && GearChangeGain > 0f)
                    {
                        // A 40 Hz square wave has a 25 ms period, so the 100 ms countdown gives 4
                        // cycles.
                        gearShiftPhase += (double)(40 * 2 * Math.PI) * 0.001;
                        if (gearShiftPhase > 2 * Math.PI) gearShiftPhase -= 2 * Math.PI;
                        float gearWave = (float)(Math.Sin(gearShiftPhase) >= 0 ? 1f : -1f);
                        value += gearWave * GearChangeGain * OutputRange;
                        _gearShiftTickRemainingMs = shiftRemaining - 1;
                    }
                    else
                    {
                        gearShiftPhase = 0;
                    }
                    if (ddsOn) { ddsOut[4] = value - stageBefore; stageBefore = value; }

                    // Rev limiter (30Hz square wave)
                    if (RevLimiterActive && RevLimiterGain > 0f)
                    {
                        revLimiterPhase += (double)(30 * 2 * Math.PI) * 0.001;
                        if (revLimiterPhase > 2 * Math.PI) revLimiterPhase -= 2 * Math.PI;
                        float revWave = (float)(Math.Sin(revLimiterPhase) >= 0 ? 1f : -1f);
                        value += revWave * RevLimiterGain * OutputRange;
                    }
                    else
                    {
                        revLimiterPhase = 0;
                    }
                    if (ddsOn) { ddsOut[5] = value - stageBefore; stageBefore = value; }

                    // Traction control (33Hz square wave)
                    if (TcActive && TractionControlGain > 0f)
                    {
                        tcPhase += (double)(33 * 2 * Math.PI) * 0.001;
                        if (tcPhase > 2 * Math.PI) tcPhase -= 2 * Math.PI;
                        float tcWave = (float)(Math.Sin(tcPhase) >= 0 ? 1f : -1f);
                        value += tcWave * TractionControlGain * TcIntensity * OutputRange;
                    }
                    else
                    {
                        tcPhase = 0;
                    }
                    if (ddsOn) { ddsOut[6] = value - stageBefore; stageBefore = value; }

                    // Pit limiter (sine rumble)
                    if (PitLimiterActive && PitLimiterGain > 0f)
                    {
                        pitLimiterPhase += 2 * Math.PI * PitLimiterFreqHz * 0.001;
                        if (pitLimiterPhase > 2 * Math.PI) pitLimiterPhase -= 2 * Math.PI;
                        value += (float)(Math.Sin(pitLimiterPhase) * PitLimiterGain * OutputRange);
                    }
                    else
                    {
                        pitLimiterPhase = 0;
                    }
                    if (ddsOn) { ddsOut[7] = value - stageBefore; stageBefore = value; }

                    // Lockup (continuous vibration)
                    float lockupIntensity = LockupIntensity;
                    if (lockupIntensity > 0f && LockupGain > 0f)
                    {
                        lockupPhase += 2 * Math.PI * LockupFreqHz * 0.001;
                        if (lockupPhase > 2 * Math.PI) lockupPhase -= 2 * Math.PI;
                        value += (float)(Math.Sin(lockupPhase) * lockupIntensity * LockupGain * OutputRange);
                    }
                    else
                    {
                        lockupPhase = 0;
                    }
                    if (ddsOn) { ddsOut[8] = value - stageBefore; stageBefore = value; }

                    // Wheel spin (continuous vibration)
                    float wheelSpinIntensity = WheelSpinIntensity;
                    if (wheelSpinIntensity > 0f && WheelSpinGain > 0f)
                    {
                        wsPhase += 2 * Math.PI * WheelSpinFreqHz * 0.001;
                        if (wsPhase > 2 * Math.PI) wsPhase -= 2 * Math.PI;
                        value += (float)(Math.Sin(wsPhase) * wheelSpinIntensity * WheelSpinGain * OutputRange);
                    }
                    else
                    {
                        wsPhase = 0;
                    }
                    if (ddsOn) { ddsOut[9] = value - stageBefore; stageBefore = value; }

                    // Understeer — relief against the in-game load, smoothed (slow attack, faster release)
                    // with a light wobble on top.
                    float understeerIntensity = UndersteerIntensity;
                    double understeerTarget = 0;
                    if (understeerIntensity > 0f && UndersteerGain > 0f)
                    {
                        // Clamping the master to 0.05..0.95 keeps the division below away from
                        // zero and keeps at least 5 % of the in-game load in play.
                        double master = Math.Max(0.05, Math.Min(0.95, (double)TelemetryMasterGain));
                        int nowMs = Environment.TickCount;
                        // The full scale counts only if it was set within the last 1000 ms.
                        // Otherwise zero makes IngameFfbOnOutputScale pass the raw value through.
                        float fullScaleNm = nowMs - _ingameFfbFullScaleTick < 1000 ? _ingameFfbFullScaleNm : 0f;
                        float targetScaleNm = OutputRange;
                        double ingameRaw = SimConnectorManager.SimDataStruct.ingameFFB;
                        bool haveCounts = GameFfbScale.TryGetCountsPerUnit(out double countsPerUnit);
                        double ingameNm = haveCounts
                            ? GameFfbScale.SimTorqueToSlotNm(ingameRaw, countsPerUnit, OutputRange)
                            : IngameFfbOnOutputScale(ingameRaw, fullScaleNm, targetScaleNm);
                        double ingameShare = 1.0 - master;
                        // cornerSmoothed here is the previous tick's value, because the cornering
                        // stage runs after this one.
                        double loadNm = ingameNm * ingameShare - cornerSmoothed * master;
                        bool refFresh = nowMs - _understeerRefLoadTick < 1000;
                        double refLoadNm = ingameShare * (!refFresh ? 0.0
                            : haveCounts ? Math.Abs(GameFfbScale.SimTorqueToSlotNm(_understeerRefLoadNm, countsPerUnit, OutputRange))
                            : Math.Abs(IngameFfbOnOutputScale(_understeerRefLoadNm, fullScaleNm, targetScaleNm)));
                        double lostFracMax = refFresh ? _understeerLostFracMax : 0.0;
                        double frac = UndersteerMaxReliefFraction * Math.Min(1.0, (double)(understeerIntensity * UndersteerGain));
                        // The relief is divided by the telemetry share, so a master of 0.5 doubles
                        // it before the ±OutputRange clamp.
                        understeerTarget = UndersteerReliefNm(loadNm, refLoadNm, frac, lostFracMax) / master;
                        if (understeerTarget > OutputRange) understeerTarget = OutputRange;
                        else if (understeerTarget < -OutputRange) understeerTarget = -OutputRange;
                    }
                    // Asymmetric one-pole smoothing per 1 ms tick. Growth uses 0.005 (about 200 ms
                    // time constant) and decay uses 1/75 (about 75 ms). A target of opposite sign
                    // but smaller magnitude uses the decay rate. The state keeps easing toward
                    // zero after the effect switches off.
                    double understeerRate = Math.Abs(understeerTarget) > Math.Abs(understeerNm) ? 0.005 : 1.0 / 75.0;
                    understeerNm += (understeerTarget - understeerNm) * understeerRate;
                    if (Math.Abs(understeerNm) > 0.0001)
                    {
                        value += (float)understeerNm;
                        // Wobble frequency runs from 18 Hz at intensity 0 to 28 Hz at intensity 1.
                        // Its amplitude is 7.5 % of the current smoothed force.
                        understeerWobblePhase += 2 * Math.PI * (18.0 + 10.0 * understeerIntensity) * 0.001;
                        if (understeerWobblePhase > 2 * Math.PI) understeerWobblePhase -= 2 * Math.PI;
                        value += (float)(Math.Sin(understeerWobblePhase) * Math.Abs(understeerNm) * 0.075);
                    }
                    if (ddsOn) { ddsOut[10] = value - stageBefore; stageBefore = value; }

                    // Oversteer — push in the direction of the lateral G, smoothed, with a light wobble.
                    float oversteerIntensity = OversteerIntensity;
                    double oversteerTarget = 0;
                    if (oversteerIntensity > 0f && OversteerGain > 0f)
                    {
                        double sign = CorneringLatG >= 0f ? 1.0 : -1.0;
                        oversteerTarget = sign * oversteerIntensity * OversteerGain * OutputRange;
                    }
                    // Oversteer attacks at 0.02 per tick (about 50 ms) and releases at 1/150
                    // (about 150 ms), which is the reverse of understeer.
                    double oversteerRate = Math.Abs(oversteerTarget) > Math.Abs(oversteerNm) ? 0.02 : 1.0 / 150.0;
                    oversteerNm += (oversteerTarget - oversteerNm) * oversteerRate;
                    if (Math.Abs(oversteerNm) > 0.0001)
                    {
                        value += (float)oversteerNm;
                        oversteerWobblePhase += 2 * Math.PI * (20.0 + 10.0 * oversteerIntensity) * 0.001;
                        if (oversteerWobblePhase > 2 * Math.PI) oversteerWobblePhase -= 2 * Math.PI;
                        value += (float)(Math.Sin(oversteerWobblePhase) * Math.Abs(oversteerNm) * 0.075);
                    }
                    if (ddsOn) { ddsOut[11] = value - stageBefore; stageBefore = value; }

                    // Cornering force (latG * gain, smoothed)
                    double corneringTarget = CorneringLatG * CorneringForceGain * OutputRange;
                    // One-pole smoothing at 1/30 per tick, a time constant of about 30 ms. It runs
                    // every tick even with zero gain, so the state decays to zero.
                    cornerSmoothed += (corneringTarget - cornerSmoothed) * (1.0 / 30.0);
                    if (Math.Abs(cornerSmoothed) > 0.0001)
                        value += (float)cornerSmoothed;
                    if (ddsOn) { ddsOut[12] = value - stageBefore; stageBefore = value; }

                    // Surface rumble — two mixed sines (13Hz + 23.7Hz)
                    float surfaceIntensity = SurfaceRumbleIntensity;
                    if (surfaceIntensity > 0f && SurfaceRumbleGain > 0f)
                    {
                        surfacePhaseA += 2 * Math.PI * 13.0 * 0.001;
                        if (surfacePhaseA > 2 * Math.PI) surfacePhaseA -= 2 * Math.PI;
                        surfacePhaseB += 2 * Math.PI * 23.7 * 0.001;
                        if (surfacePhaseB > 2 * Math.PI) surfacePhaseB -= 2 * Math.PI;
                        // Dividing by 1.7 (1 + 0.7) keeps the mixed wave within ±1. The scrape mix
                        // below divides by 1.6 for the same reason.
                        float surfaceWave = (float)((Math.Sin(surfacePhaseA) + 0.7 * Math.Sin(surfacePhaseB)) / 1.7);
                        value += surfaceWave * surfaceIntensity * SurfaceRumbleGain * OutputRange;
                    }
                    else
                    {
                        surfacePhaseA = 0;
                        surfacePhaseB = 0;
                    }
                    if (ddsOn) { ddsOut[13] = value - stageBefore; stageBefore = value; }

                    // Floor scrape — two mixed sines (31Hz + 47.3Hz) at half the bottoming gain
                    float scrapeIntensity = FloorScrapeIntensity;
                    if (scrapeIntensity > 0f && BottomingGain > 0f)
                    {
                        scrapePhaseA += 2 * Math.PI * 31.0 * 0.001;
                        if (scrapePhaseA > 2 * Math.PI) scrapePhaseA -= 2 * Math.PI;
                        scrapePhaseB += 2 * Math.PI * 47.3 * 0.001;
                        if (scrapePhaseB > 2 * Math.PI) scrapePhaseB -= 2 * Math.PI;
                        float scrapeWave = (float)((Math.Sin(scrapePhaseA) + 0.6 * Math.Sin(scrapePhaseB)) / 1.6);
                        value += scrapeWave * scrapeIntensity * BottomingGain * OutputRange * 0.5f;
                    }
                    else
                    {
                        scrapePhaseA = 0;
                        scrapePhaseB = 0;
                    }
                    if (ddsOn) { ddsOut[14] = value - stageBefore; stageBefore = value; }

                    // Bottoming thump: half-sine pulse over BottomingDurationMs at the triggered peak.
                    int bottomRemaining = _bottomingRemainingMs;
                    if (bottomRemaining > 0)
                    {
                        // The ramp goes from 0 at the trigger toward 1, so sin(π·ramp) traces one
                        // half-sine. At 60 of 120 ms remaining the ramp is 0.5 and the pulse is at
                        // full peak.
                        float ramp = 1f - bottomRemaining / (float)BottomingDurationMs;
                        value += (float)(Math.Sin(Math.PI * ramp) * _bottomingPeakNm);
                        _bottomingRemainingMs = bottomRemaining - 1;
                    }
                    if (ddsOn) { ddsOut[15] = value - stageBefore; stageBefore = value; }

                    // ==================== Constant-force test ====================
                    float testForce = ConstantTestForceNm;
                    float testDir = ConstantTestDirectionSeconds;
                    // Holding at +N leaves the phase at +1 with dwell armed and a zero countdown.
                    // Switching to a sweep then flips the sign on the first tick and ramps down
                    // from +1.
                    if (testForce <= 0f) { cftPhase = 0; cftSign = 1; cftDwell = false; cftDwellCountdownMs = 0; }
                    else if (testDir <= 0f) { value += testForce; cftPhase = 1; cftSign = 1; cftDwell = true; cftDwellCountdownMs = 0; }
                    else
                    {
                        if (cftDwell)
                        {
                            cftDwellCountdownMs--;
                            if (cftDwellCountdownMs <= 0) { cftDwell = false; cftSign = -cftSign; }
                        }
                        else
                        {
                            // 1/1500 per 1 ms tick means 1.5 s from 0 to ±1 and 3 s for a full −1
                            // to +1 sweep.
                            const double slopeRate = 1.0 / 1500.0;
                            cftPhase += cftSign > 0 ? slopeRate : -slopeRate;
                            // The dwell countdown is in ticks, so S seconds becomes S × 1000.
                            if (cftSign > 0 && cftPhase >= 1.0) { cftPhase = 1.0; cftDwell = true; cftDwellCountdownMs = testDir * 1000.0; }
                            else if (cftSign < 0 && cftPhase <= -1.0) { cftPhase = -1.0; cftDwell = true; cftDwellCountdownMs = testDir * 1000.0; }
                        }
                        value += (float)(cftPhase * testForce);
                    }
                    if (ddsOn) { ddsOut[16] = value - stageBefore; stageBefore = value; }

                    // ==================== Global telemetry FFB mute ====================
                    if (TelemetryFfbMuted)
                    {
                        value = 0;
                        engPhase = absPhase = gearShiftPhase = revLimiterPhase = 0;
                        tcPhase = pitLimiterPhase = lockupPhase = wsPhase = 0;
                        understeerNm = oversteerNm = 0;
                        surfacePhaseA = surfacePhaseB = scrapePhaseA = scrapePhaseB = 0;
                        cornerSmoothed = 0;
                    }

                    // ==================== Slot value conversion + clamp ====================
                    float normalized = value / OutputRange * TELEMETRY_FFB_MAX;
                    if (normalized > TELEMETRY_FFB_MAX) normalized = TELEMETRY_FFB_MAX;
                    if (normalized < -TELEMETRY_FFB_MAX) normalized = -TELEMETRY_FFB_MAX;
                    LastWrittenValue = value;
                    _writeTick++;

                    // Slot 0 is written at TelemetryWriteHz with the average of the ticks in between;
                    // an unchanged value is refreshed only every SlotKeepAliveMs.
                    int every = WriteDecimation(TelemetryWriteHz);
                    // Every tick adds to the average. For example, normalized values 100, 200, 300
                    // and 400 give 250 on the due tick.
                    _avgSum += normalized;
                    _avgCount++;
                    bool dueTick = every <= 1 || _writeTick % every == 0;
                    bool writtenThisTick = false;
                    if (dueTick)
                    {
                        int avg = AverageToSlot(_avgSum, _avgCount);
                        _avgSum = 0;
                        _avgCount = 0;
                        long writeTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                        double msSinceLastWrite = (writeTicks - _lastSlotWriteTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                        // On a due tick an unchanged average is written only once 100 ms have
                        // passed since the last write. At 4 ms spacing that is the first due tick
                        // at or after the 100 ms mark.
                        writtenThisTick = ShouldWriteSlot(_writeTick, every, avg, _lastSlotValue, msSinceLastWrite);
                        if (writtenThisTick)
                        {
                            // Sequence protocol: the generation is odd while the value and
                            // timestamp are being changed and even once they are complete. A
                            // reader that sees an odd generation, or different generations before
                            // and after its read, caught a write in progress and must retry. The
                            // two barriers keep the generation stores on either side of the
                            // payload stores.
                            ref ulong avgG = ref _generations[0];
                            ulong avgGen;
                            unchecked { avgG += 1; avgGen = avgG; }
                            *((long*)slot0) = (long)avgGen;
                            Thread.MemoryBarrier();
                            *((int*)(slot0 + SLOT_VALUE_OFFSET)) = avg;
                            *((long*)(slot0 + SLOT_TIMESTAMP_OFFSET)) = (long)GetTimestampMicroseconds();
                            Thread.MemoryBarrier();
                            ref ulong avgG2 = ref _generations[0];
                            unchecked { avgG2 += 1; avgGen = avgG2; }
                            *((long*)slot0) = (long)avgGen;
                            _lastSlotValue = avg;
                            _lastSlotWriteTicks = writeTicks;
                            TotalWrites++;
                        }
                    }

                    GameFfbScale.RecordSimTorque(SimConnectorManager.SimDataStruct.ingameFFB);
                    if (ddsOn)
                    {
                        ddsOut[17] = value;
                        ddsOut[18] = TelemetryFfbMuted ? 1 : 0;
                        ddsOut[19] = _lastSlotValue == int.MinValue ? 0 : _lastSlotValue;
                        ddsOut[20] = SimConnectorManager.SimDataStruct.ingameFFB;
                        TorqueSyncLatencyProbe.RecordSimTorque(SimConnectorManager.SimDataStruct.ingameFFB);
                        ddsOut[21] = LastGameWheelPosition;
                        ddsOut[22] = SimConnectorManager.SimDataStruct.throttle;
                        ddsOut[23] = SimConnectorManager.SimDataStruct.brake;
                        ddsOut[24] = writtenThisTick ? 1 : 0;
                        DdsTelemetryLog.LogOutput(ddsOut);
                    }
                }
            }
            finally
            {
                if (hTimer != IntPtr.Zero) CloseHandle(hTimer);
            }
        }

        /// <summary>
        /// Direct write of a raw value into one slot, bypassing SubmitSampleBatch interpolation.
        /// Timestamp generated internally via GetTimestampMicroseconds().
        /// </summary>
        public static unsafe void WriteSlot(int slotIndex, int value)
        {
            if (!((nuint)(nint)_basePtr != 0u) || slotIndex < 0 || slotIndex >= _slotCount) return;

            byte* slotPtr = _basePtr + HEADER_SIZE + (slotIndex * SLOT_SIZE);

            ulong timestamp = GetTimestampMicroseconds();

            // Write protocol per slot
            ref ulong g = ref _generations[slotIndex];
            ulong gen;
            unchecked { g += 1; gen = g; }
            *(long*)(slotPtr + SLOT_GENERATION_OFFSET) = (long)gen;  // seq_num++ (odd)
            Thread.MemoryBarrier();
            *(int*)(slotPtr + SLOT_VALUE_OFFSET) = value;            // value
            *(long*)(slotPtr + SLOT_TIMESTAMP_OFFSET) = (long)timestamp; // timestamp
            Thread.MemoryBarrier();
            ref ulong g2 = ref _generations[slotIndex];
            unchecked { g2 += 1; gen = g2; }
            *(long*)(slotPtr + SLOT_GENERATION_OFFSET) = (long)gen;  // seq_num++ final (even)

            // A direct write to slot 0 restarts the writer's averaging window and keep-alive
            // clock. The writer's next due tick then averages only ticks after this write and
            // compares against this value.
            if (slotIndex == 0)
            {
                _lastSlotValue = value;
                _lastSlotWriteTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                _avgSum = 0;
                _avgCount = 0;
            }
        }

        /// <summary>
        /// Read back current value from slot — compensated by OutputRange.
        /// </summary>
        public static unsafe float ReadSlotValue(int slotIndex)
        {
            if (!((nuint)(nint)_basePtr != 0u) || slotIndex < 0 || slotIndex >= _slotCount) return 0f;
            byte* slotPtr = _basePtr + HEADER_SIZE + (slotIndex * SLOT_SIZE);
            int value = *(int*)(slotPtr + SLOT_VALUE_OFFSET);
            return (value / (float)TELEMETRY_FFB_MAX) * OutputRange;
        }
        
        // ==================== Initialize / Connect ====================
        /// <summary>
        /// Parameterless overload: succeeds only when the mmap is already connected.
        /// </summary>
        public static bool Initialize()
        {
            if (IsConnected) return true;
            Logging.Warn("FFBManager: Initialize() called without port name. Mmap not created. Call Initialize(portName) first.");
            return false;
        }

        /// <summary>
        /// Creates the named FFB map for the drive on this port (64-byte header: MAGIC, VERSION, slot count;
        /// then one 64-byte slot per channel) and starts the 1kHz writer. The server maps it by MemoryName.
        /// </summary>
        public static unsafe bool Initialize(string portName, int slots)
        {
            string name = "SOLO_FFB_" + portName;
            // The same port and slot count reuse the existing mapping. Any other change tears it
            // down and builds a new one.
            if (IsConnected && _memoryName == name && _slotCount == slots) return true;
            if (IsConnected) Disconnect();
            try
            {
                // For example, 4 slots need 64 + 4 × 64 = 320 bytes.
                uint size = (uint)(HEADER_SIZE + slots * SLOT_SIZE);
                _hMap = CreateFileMappingA(INVALID_HANDLE_VALUE, IntPtr.Zero, PAGE_READWRITE, 0, size, name);
                if (_hMap == IntPtr.Zero)
                {
                    // GetLastWin32Error is meaningful here because the import sets SetLastError.
                    Logging.Error($"FFBManager: CreateFileMapping '{name}' failed (error {Marshal.GetLastWin32Error()})");
                    return false;
                }
                _pView = MapViewOfFile(_hMap, FILE_MAP_WRITE, 0, 0, size);
                if (_pView == IntPtr.Zero)
                {
                    Logging.Error($"FFBManager: MapViewOfFile '{name}' failed (error {Marshal.GetLastWin32Error()})");
                    CloseHandle(_hMap);
                    _hMap = IntPtr.Zero;
                    return false;
                }
                byte* basePtr = (byte*)_pView;
                // Clearing the whole mapping starts every generation at 0 (even), matching the new
                // zeroed _generations array.
                new Span<byte>(basePtr, (int)size).Clear();
                *(uint*)(basePtr + 0) = MAGIC;
                *(uint*)(basePtr + 4) = VERSION;
                *(uint*)(basePtr + 8) = (uint)slots;
                _generations = new ulong[slots];
                _slotCount = slots;
                _memoryName = name;
                // The base pointer is set last, so IsConnected only turns true once the header,
                // slot count and generations are in place.
                _basePtr = basePtr;
                StartWriterThread();
                Logging.Info($"FFBManager: mmap '{name}' created with {slots} slots");
                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"FFBManager: Initialize('{portName}') failed: {ex.Message}");
                return false;
            }
        }

        // ==================== Write Methods ====================

        /// <summary>
        /// Write FFB value to mmap slot 0.
        /// Normalizes to -0x7FFF (full left) to +0x7FFF (full right) over ±OutputRange.
        /// </summary>
        public static void WriteValue(float value)
        {
            float normalized = (value / OutputRange) * TELEMETRY_FFB_MAX;
            if (normalized > TELEMETRY_FFB_MAX) normalized = TELEMETRY_FFB_MAX;
            if (normalized < -TELEMETRY_FFB_MAX) normalized = -TELEMETRY_FFB_MAX;
            // The cast truncates toward zero, whereas the writer's average is rounded.
            WriteSlot(0, (int)normalized);
        }

        /// <summary>
        /// Write FFB value to specific mmap slot.
        /// </summary>
        public static void WriteValueToSlot(int slotIndex, float value)
        {
            float normalized = (value / OutputRange) * TELEMETRY_FFB_MAX;
            if (normalized > TELEMETRY_FFB_MAX) normalized = TELEMETRY_FFB_MAX;
            if (normalized < -TELEMETRY_FFB_MAX) normalized = -TELEMETRY_FFB_MAX;
            WriteSlot(slotIndex, (int)normalized);
        }

        /// <summary>
        /// Write raw signed integer directly to slot 0.
        /// </summary>
        public static void WriteRawValue(int value)
        {
            WriteSlot(0, value);
        }

        /// <summary>
        /// Compatibility alias for WriteValue.
        /// </summary>
        public static void UpdateForceMagnitude(float normalizedMagnitude)
        {
            WriteValue(normalizedMagnitude);
        }

        /// <summary>
        /// Stop all effects — write 0 to all slots.
        /// </summary>
        public static void StopAllEffects()
        {
            // This is a one-off write. A running writer can overwrite slot 0 on its next due tick.
            for (int i = 0; i < _slotCount; i++)
                WriteSlot(i, 0);
        }

        // ==================== Aux effect trigger methods ====================
        public static void TriggerGearShiftTick()
        {
            // 100 ms equals 100 writer ticks.
            _gearShiftTickRemainingMs = 100;
        }

        // ==================== Bottoming thump ====================
        // Triggered from the main thread. Peak amplitude tracks the worst impact
        // while a pulse is running so a small bump doesn't replace a hard hit.
        const int BottomingDurationMs = 120;
        static volatile int _bottomingRemainingMs = 0;
        static float _bottomingPeakNm = 0f;

        public static void TriggerBottomingThump(float intensity01)
        {
            if (intensity01 <= 0f || BottomingGain <= 0f) return;
            if (intensity01 > 1f) intensity01 = 1f;
            // For example, intensity 0.5, gain 0.2 and OutputRange 50 give a 5 N·m peak.
            float peakNm = intensity01 * BottomingGain * OutputRange;
            // Keep the larger peak so a series of small bumps doesn't
            // overwrite a big hit before its pulse has finished.
            if (_bottomingRemainingMs > 0 && peakNm < _bottomingPeakNm) return;
            // A new or stronger hit restarts the full 120 ms pulse from zero.
            _bottomingPeakNm = peakNm;
            _bottomingRemainingMs = BottomingDurationMs;
        }

        public static void ResetAuxEffects()
        {
            TcActive = false;
            TcIntensity = 1f;
            PitLimiterActive = false;
            LockupIntensity = 0f;
            WheelSpinIntensity = 0f;
            UndersteerIntensity = 0f;
            OversteerIntensity = 0f;
            CorneringLatG = 0f;
            SteeringAngleRad = 0f;
            SurfaceRumbleIntensity = 0f;
            FloorScrapeIntensity = 0f;
            _bottomingRemainingMs = 0;
        }

        /// <summary>
        /// Emergency stop: zeroes all slots.
        /// </summary>
        public static void EmergencyResetFFB()
        {
            for (int i = 0; i < _slotCount; i++)
                WriteSlot(i, 0);
        }

        /// <summary>
        /// Drain the telemetry history buffer into `output` (up to maxCount entries).
        /// Returns the actual count. If more entries are pending than fit, the oldest
        /// are dropped and the reader sees the tail.
        /// </summary>
        public static int DrainHistory(float[] output, int maxCount)
        {
            lock (_historyLock)
            {
                // For example, write 300 and read 0 give 300 pending. That snaps to the newest 256
                // (read 44), and with maxCount 100 it returns only the newest 100 (read 200).
                int avail = _historyWritePos - _historyReadPos;
                if (avail <= 0) return 0;
                if (avail > _historyBuffer.Length)
                {
                    // Wrap happened between drains — snap read pos to the oldest valid entry.
                    _historyReadPos = _historyWritePos - _historyBuffer.Length;
                    avail = _historyBuffer.Length;
                }
                if (avail > maxCount)
                {
                    // Reader only has room for maxCount — skip ahead so we return the tail.
                    _historyReadPos = _historyWritePos - maxCount;
                    avail = maxCount;
                }
                for (int i = 0; i < avail; i++)
                    output[i] = _historyBuffer[(_historyReadPos + i) % _historyBuffer.Length];
                _historyReadPos = _historyWritePos;
                return avail;
            }
        }

        // ==================== Disconnect ====================
        public static unsafe void Disconnect()
        {
            try
            {
                // The writer is stopped first so it no longer uses its cached slot-0 pointer when
                // the view is unmapped.
                StopWriterThread();
                if ((nuint)(nint)_basePtr != 0u)
                {
                    // Zero all slots before unmapping
                    try
                    {
                        for (int i = 0; i < _slotCount; i++)
                            WriteSlot(i, 0);
                    }
                    catch { }
                    // Clearing the pointer before unmapping turns IsConnected false, so WriteSlot,
                    // ReadSlotValue and SubmitSampleBatch return early from here on.
                    _basePtr = null;
                }
                if (_pView != IntPtr.Zero)
                {
                    UnmapViewOfFile(_pView);
                    _pView = IntPtr.Zero;
                }
                if (_hMap != IntPtr.Zero)
                {
                    CloseHandle(_hMap);
                    _hMap = IntPtr.Zero;
                }
                _memoryName = null;
                _slotCount = 0;
                _generations = null;
                _hasPreviousBatch = false;
                Logging.Info("FFBManager: Disconnected");
            }
            catch (Exception ex)
            {
                Logging.Error($"FFBManager: Disconnect error: {ex.Message}");
            }
        }
    }
}
