/*
 * Drives a device on a persistent serial port at 115200 baud: LED colours, clutch bite point, dual
 * clutch mode, pedal and handbrake curves, and the firmware version. LED writes pass through
 * change detection into a buffer of 4-byte records (R, G, B, index). The buffer is flushed every
 * 16 LEDs or on Draw, and then a one-byte draw command follows. Request/response methods discard
 * the input buffer under _serialLock, send a command byte and read back a text reply. Connect
 * starts a background loop that polls the port every 10 ms and raises DualClutchModeChanged or
 * BitePointChanged for "CM-" and "CV-" tokens; Disconnect stops that loop before closing the port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using RaceDirector.Classes;
using RJCP.IO.Ports;
using Version = System.Version;

namespace RaceDirector.Hardware;

public class SerialDevice : HardwareInterface
{
    /// <summary>
    /// Clutch command bytes go first in each frame: the set commands carry a payload (one byte, or
    /// a 4-byte float for MPX), and the read commands carry none and get a "CM-" or "CV-" text
    /// reply.
    /// </summary>
    const byte COMMAND_SET_CLUTCH_MODE = 0x01;
    const byte COMMAND_SET_BITEPOINT = 0x02;
    const byte COMMAND_READ_CLUTCH_MODE = 0x08;
    const byte COMMAND_READ_BITEPOINT = 0x09;

    /// <summary>
    /// One-byte frame sent after the LED records so the device shows the staged colours; it has the
    /// same value as SerialCommands.Draw.
    /// </summary>
    const byte COMMAND_DRAW_LEDS = 0x01;
    
    // LED optimization constants
    private const int LED_BATCH_SIZE = 16;
    /// <summary>
    /// Pause in milliseconds after each flushed batch; it is done with Thread.Sleep, so it blocks
    /// whichever thread is running the flush.
    /// </summary>
    private const int LED_BATCH_DELAY_MS = 1;
    private const int LED_DRAW_DELAY_MS = 0;
    /// <summary>
    /// While this is false, StartFrameTiming never creates the stopwatch and DrawLedsOptimized
    /// skips every diagnostic call.
    /// </summary>
    private const bool LED_TIMING_DIAGNOSTICS = false;
    
    // Frame timing diagnostics
    private Stopwatch _frameStopwatch;
    /// <summary>
    /// _ledsUpdatedThisFrame counts changed LEDs since the last successful draw; _frameCount and
    /// _totalFrameTimeMs accumulate until the 5-second log resets them.
    /// </summary>
    private int _ledsUpdatedThisFrame = 0;
    private int _frameCount = 0;
    private long _totalFrameTimeMs = 0;
    private DateTime _lastDiagnosticLog = DateTime.MinValue;
    
    // Persistent connection
    private readonly SerialPortStream _serial;
    /// <summary>
    /// Number of LED slots seeded as black at start and on reset; zero or negative falls back to
    /// 32.
    /// </summary>
    private readonly int _numLeds;
    private readonly string _deviceType;
    
    // LED optimization - change detection and batching
    private readonly Dictionary<int, Color> _ledState = new Dictionary<int, Color>();
    /// <summary>
    /// Written only by InitializeLedState and ResetLedChangeDetection; the change check in
    /// UpdateLedWithChangeDetection reads _ledState instead.
    /// </summary>
    private readonly Dictionary<int, Color> _lastSentLedState = new Dictionary<int, Color>();
    /// <summary>
    /// Pending LED records, four bytes each; the capacity of 64 holds exactly one full batch of 16
    /// LEDs.
    /// </summary>
    private readonly List<byte> _ledBatchBuffer = new List<byte>(64);
    /// <summary>
    /// Set whenever a record is queued; DrawLedsOptimized sends the draw byte only while this is
    /// true and clears it after a successful send.
    /// </summary>
    private bool _hasLedChanges = false;
    
    // Continuous reader for event-driven responses
    private CancellationTokenSource? _readerCancellationToken;
    /// <summary>
    /// Background reader task and its cancellation source; both are created and torn down under
    /// _readerLock.
    /// </summary>
    private Task? _readerTask;
    /// <summary>
    /// Keeps StartContinuousReader and StopContinuousReader from interleaving.
    /// </summary>
    private readonly object _readerLock = new object();
    
    // Serialized access to serial port for command/response operations
    private readonly object _serialLock = new object();
    
    // Events for real-time value changes
    public event Action<DeviceProperties.DualClutchMode>? DualClutchModeChanged;
    /// <summary>
    /// Both events are raised from the reader loop, which runs on a thread-pool thread, so handlers
    /// run off the caller's thread.
    /// </summary>
    public event Action<double>? BitePointChanged;
    
    /// <summary>
    /// The port object is created here but not opened; Connect opens it. Every seeded LED starts
    /// black, so the first black write to a slot is skipped.
    /// </summary>
    internal SerialDevice(string port, int numLeds = 32, string deviceType = "")
    {
        _serial = new SerialPortStream(port);
        DeviceProperties = new DeviceProperties();
        _numLeds = numLeds;
        _deviceType = deviceType;
        InitializeLedState();
    }
    
    private void InitializeLedState()
    {
        // For example, numLeds 0 seeds slots 0–31, and numLeds 8 seeds slots 0–7.
        var ledCount = _numLeds > 0 ? _numLeds : 32; // Fallback default
        for (int i = 0; i < ledCount; i++)
        {
            _ledState[i] = Color.FromRgb(0, 0, 0);
            _lastSentLedState[i] = Color.FromRgb(0, 0, 0);
        }
    }

    internal override string DevicePath { get; set; }
    
    /// <summary>
    /// Returns the same instance as the SerialPort property.
    /// </summary>
    internal SerialPortStream GetSerialPort() => _serial;

    internal SerialPortStream SerialPort => _serial;

    /// <summary>A serial device is known by its COM port.</summary>
    internal override string GetSerialNumber()
    {
        // The port name is stored as the serial number, so two devices are told apart by port.
        DeviceProperties.SerialNumber = _serial.PortName;
        return DeviceProperties.SerialNumber;
    }

    internal override async Task<bool> Connect()
    {
        // The firmware query runs before the reader loop starts, so the loop cannot take the
        // version reply off the port first.
        SerialPortManager.Connect(_serial, 115200);
        try
        {
            await GetFirmwareVersion();
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice: Failed to get firmware version during connect: {ex.Message}");
            // Reached only when GetFirmwareVersion throws; a timeout or unparsable reply makes it
            // return null instead, and FirmwareVersion is then left as it was.
            DeviceProperties.FirmwareVersion = new Version(1, 0, 0, 0);
        }

        // Returns early if a loop is already running, so calling Connect twice does not start a
        // second reader.
        StartContinuousReader();
        
        // Reports only whether the port is open, not whether the firmware query succeeded.
        return _serial.IsOpen;
    }
    
    internal override Task<bool> Disconnect()
    {
        // The reader is stopped first so that it is not polling the port while SerialPortManager
        // closes it.
        StopContinuousReader();
        SerialPortManager.Disconnect(_serial);
        
        return Task.FromResult(!_serial.IsOpen);
    }

    internal override async Task Draw()
    {
        // Flushes any partial batch, then sends the draw byte only if something changed.
        await DrawLedsOptimized();
    }
    
    /// <summary>
    /// Optimized LED drawing with change detection and batching
    /// </summary>
    private async Task DrawLedsOptimized()
    {
        // Send any remaining LED data in batch
        await FlushLedBatch();
        
        // If no changes, skip the draw command
        if (!_hasLedChanges)
        {
            // No LED changed since the last draw, so nothing is sent; diagnostics count this as a
            // skipped frame.
            if (LED_TIMING_DIAGNOSTICS)
            {
                LogFrameDiagnostics(0, true);
            }
            return;
        }
        
        // Records below a full batch were sent by the FlushLedBatch call above, so they reach the
        // device before the draw byte.
        try
        {
            // Draw command is quick - no delay needed
            await SerialPortManager.SendBytes(_serial, new byte[] { COMMAND_DRAW_LEDS });
            
            if (LED_TIMING_DIAGNOSTICS)
            {
                LogFrameDiagnostics(_ledsUpdatedThisFrame, false);
            }
            
            // Clear changes
            _hasLedChanges = false;
            // The counters are cleared only after the send succeeds; if SendBytes throws,
            // _hasLedChanges stays set and the next Draw sends the draw byte again.
            _ledsUpdatedThisFrame = 0;
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice: Failed to draw LEDs: {ex.Message}");
        }
    }

    
    /// <summary>
    /// Starts the timer that the next DrawLedsOptimized stops; call it before the frame's LED
    /// updates so the measured time covers them.
    /// </summary>
    internal void StartFrameTiming()
    {
        if (LED_TIMING_DIAGNOSTICS)
        {
            _frameStopwatch = Stopwatch.StartNew();
        }
    }
    
    private void LogFrameDiagnostics(int ledsUpdated, bool skipped)
    {
        // Null while diagnostics are off or before StartFrameTiming has run.
        if (_frameStopwatch == null) return;
        
        _frameStopwatch.Stop();
        _frameCount++;
        // The elapsed time runs from StartFrameTiming to this draw, covering the updates, the
        // flush and the draw byte.
        _totalFrameTimeMs += _frameStopwatch.ElapsedMilliseconds;
        
        // Log every 5 seconds
        if ((DateTime.Now - _lastDiagnosticLog).TotalSeconds >= 5)
        {
            // For example, 50 frames totalling 400 ms give an average of 8.0 ms and an effective
            // rate of 125 FPS.
            var avgFrameTimeMs = _frameCount > 0 ? (double)_totalFrameTimeMs / _frameCount : 0;
            var effectiveFps = avgFrameTimeMs > 0 ? 1000.0 / avgFrameTimeMs : 0;
            // Ceiling division: 17 LEDs give (17 + 15) / 16 = 2 batches. The count is for the
            // current frame only, not the whole window.
            var batches = (ledsUpdated + LED_BATCH_SIZE - 1) / LED_BATCH_SIZE;
            
            Logging.Info($"[SerialLED] Port={_serial.PortName}, Frames={_frameCount}, AvgTime={avgFrameTimeMs:F1}ms, " +
                $"EffectiveFPS={effectiveFps:F1}, LEDs={ledsUpdated}, Batches={batches}, " +
                $"BatchSize={LED_BATCH_SIZE}, BatchDelay={LED_BATCH_DELAY_MS}ms");
            
            // Reset counters
            _frameCount = 0;
            _totalFrameTimeMs = 0;
            // _lastDiagnosticLog starts at DateTime.MinValue, so the first diagnosed frame logs at
            // once.
            _lastDiagnosticLog = DateTime.Now;
        }
    }

    internal override async Task<Version?> GetFirmwareVersion()
    {
        try
        {
            // Clear buffers to get a fresh response (critical for multi-device scenarios)
            lock (_serialLock)
            {
                // Stale input, such as unsolicited CM-/CV- text, would otherwise be read as the
                // version reply; the discard happens only while the port is open.
                if (_serial.IsOpen)
                {
                    _serial.DiscardInBuffer();
                }
            }
            
            // Sends the single byte 0x03 and reads the reply as text.
            await SerialPortManager.SendBytes(_serial, new []{ ((byte)SerialCommands.FirmwareVersion) });
            var data = await SerialPortManager.ReadString(_serial);
            
            // Clean the data by removing null fill values and whitespace
            Logging.Info($"SerialDevice: Raw firmware version string from device: '{data}' (Length: {data?.Length})");
            // Remove null bytes and form feeds
            string? cleanData = data?.Replace("\0", "").Replace("\f", "").Replace("\x0C", "").Trim();
            // NUL and form-feed characters are removed and the result is trimmed before parsing.
            Logging.Info($"SerialDevice: Cleaned firmware version string: '{cleanData}'");
        
            Version? version;
            if (!string.IsNullOrEmpty(cleanData) && Version.TryParse(cleanData, out var parsedVersion))
            {
                // Create Version with proper handling of negative or unset components
                version = new Version(
                    parsedVersion.Major,
                    parsedVersion.Minor >= 0 ? parsedVersion.Minor : 0,
                    parsedVersion.Build >= 0 ? parsedVersion.Build : 0,
                    parsedVersion.Revision >= 0 ? parsedVersion.Revision : 0
                );

                // FirmwareVersion changes only on a successful parse.
                DeviceProperties.FirmwareVersion = version;
                Logging.Info($"SerialDevice: Successfully parsed firmware version: {version}");
            }
            else
            {
                Logging.Warn($"SerialDevice: Failed to parse firmware version from '{cleanData}', returning null");
                
                return null;
            }
            
            return version;
        }
        catch (TimeoutException ex)
        {
            Logging.Warn($"SerialDevice: Timeout getting firmware version: {ex.Message}");
            // Timeouts and InvalidOperationException give null; other exceptions reach the caller,
            // which Connect catches.
            return null;
        }
        catch (InvalidOperationException ex)
        {
            Logging.Warn($"SerialDevice: Serial port not ready for firmware version request: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The serial number argument is not used; the check is only whether the port is still open.
    /// </summary>
    internal override bool WatchDog(string serialNumber)
    {
        return _serial.IsOpen;
    }

    internal override async Task UpdateLeds(Color colour, int index)
    {
        // Argument order is swapped here: index first, colour second.
        await UpdateLedWithChangeDetection(index, colour);
    }
    
    /// <summary>
    /// Update LED with change detection and batching
    /// </summary>
    private async Task UpdateLedWithChangeDetection(int ledIndex, Color color)
    {
        // Check if LED color actually changed
        if (_ledState.TryGetValue(ledIndex, out var currentColor) && 
            currentColor.R == color.R && currentColor.G == color.G && currentColor.B == color.B)
        {
            // Only R, G and B are compared, so a change in alpha alone is not sent. An index
            // missing from _ledState always counts as a change and is then added.
            return; // No change, skip
        }
        
        // Update state
        _ledState[ledIndex] = color;
        
        // Add to batch buffer
        _ledBatchBuffer.Add(color.R);
        _ledBatchBuffer.Add(color.G);
        _ledBatchBuffer.Add(color.B);
        // The (byte) cast keeps the low 8 bits, so index 256 is sent as 0.
        _ledBatchBuffer.Add((byte)ledIndex);
        
        _hasLedChanges = true;
        _ledsUpdatedThisFrame++;
        
        // Flush batch if it's full
        if (_ledBatchBuffer.Count >= LED_BATCH_SIZE * 4) // 4 bytes per LED (R,G,B,Index)
        {
            // 16 LEDs × 4 bytes = 64 bytes. For example, 20 changes send one 64-byte batch here,
            // and the remaining 16 bytes go out on the next flush.
            await FlushLedBatch();
        }
    }
    
    /// <summary>
    /// Flush accumulated LED batch data to serial port
    /// </summary>
    private async Task FlushLedBatch()
    {
        // An empty buffer sends nothing and skips the delay.
        if (_ledBatchBuffer.Count == 0) return;
        
        try
        {
            // ToArray takes a snapshot, so the buffer can be cleared right after the send.
            await SerialPortManager.SendBytes(_serial, _ledBatchBuffer.ToArray());
            _ledBatchBuffer.Clear();
            
            // Small delay between batches to prevent Arduino overflow
            if (LED_BATCH_DELAY_MS > 0)
            {
                Thread.Sleep(LED_BATCH_DELAY_MS);
            }
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice: Failed to send LED batch: {ex.Message}");
            // The failed records are dropped, but _ledState already holds their colours, so they
            // are not queued again until they change or ResetLedChangeDetection runs.
            _ledBatchBuffer.Clear(); // Clear on error to prevent accumulation
        }
    }

    internal override async Task<double> GetClutchBitePoint()
    {
        // Delegates to the single-byte read protocol.
        return await GetBitePointV1();
    }
    
    private async Task<double> GetBitePointV1()
    {
        try
        {
            // Clear buffers to get a fresh response (critical for multi-device scenarios)
            lock (_serialLock)
            {
                if (_serial.IsOpen)
                {
                    _serial.DiscardInBuffer();
                }
            }
            
            var command = new byte[] { COMMAND_READ_BITEPOINT };
            // Sends the single byte 0x09; the expected reply is "CV-" followed by digits.
            await SerialPortManager.SendBytes(_serial, command);
            
            var response = await SerialPortManager.ReadString(_serial);
            // Clean the response by removing null fill values, form feed, and whitespace
            var cleanResponse = response?.Replace("\0", "").Replace("\f", "").Replace("\x0C", "").Trim().ToUpper();
            
            // The reply is uppercased first, so "cv-" is also accepted.
            if (cleanResponse?.StartsWith("CV-") == true)
            {
                var valueStr = cleanResponse.Substring(3);
                
                // Extract numeric part only (in case there are additional characters)
                var match = System.Text.RegularExpressions.Regex.Match(valueStr, @"^(\d+)");
                // The regex keeps the leading digits only: "CV-45.5" gives 45, and "CV-ABC" fails
                // the regex and TryParse, falling through to 0.
                if (match.Success)
                {
                    valueStr = match.Groups[1].Value;
                }
                
                if (double.TryParse(valueStr, out var value))
                {
                    return value;
                }
            }
            
            
            // Any unrecognised reply returns 0, the same as a real bite point of 0.
            return 0;
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice: Failed to get bite point: {ex.Message}");
            // Unlike the setters, read failures are logged and rethrown.
            throw;
        }
    }

    internal override async Task<bool> SetClutchBitePoint(double value)
    {
        return await SetBitePointV1(value);
    }
    
    private async Task<bool> SetBitePointV1(double value)
    {
        try
        {
            // The cast drops the fraction, so 45.7 becomes 45 (0x2D).
            var bitePoint = (byte)value;
            var command = new byte[] { COMMAND_SET_BITEPOINT, bitePoint };
            
            Logging.Info($"SerialDevice V1 (RSR): Setting bitepoint - Value={value}, Byte=0x{bitePoint:X2}, Command=[0x{command[0]:X2}, 0x{command[1]:X2}]");
            
            // The port checks come after building and logging the command; a null or closed port
            // returns false without sending.
            if (_serial == null)
            {
                Logging.Error("SerialDevice: Cannot send bitepoint - serial port is null");
                return false;
            }
            
            if (!_serial.IsOpen)
            {
                Logging.Error("SerialDevice: Cannot send bitepoint - serial port is not open");
                return false;
            }
            
            await SerialPortManager.SendBytes(_serial, command);
            Logging.Info($"SerialDevice V1: Bitepoint command sent on port {_serial.PortName}");
            // true means the bytes were written; no acknowledgement is read.
            return true;
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice: Failed to set bite point: {ex.Message}");
            return false;
        }
    }
    
    // MPX firmware support
    internal async Task<bool> SetClutchBitePointMPX(double value)
    {
        try
        {
            // MPX protocol: [0x02] + 4-byte IEEE 754 float (big-endian)
            var floatValue = Convert.ToSingle(value);
            // BitConverter uses the host's byte order, and the reversal below gives big-endian on
            // a little-endian host. For example, 50.0f is 0x42480000, so the frame is [0x02, 0x42,
            // 0x48, 0x00, 0x00].
            var floatBytes = BitConverter.GetBytes(floatValue);
            
            // Convert to big-endian format (MPX expects big-endian)
            var command = new byte[] { COMMAND_SET_BITEPOINT, floatBytes[3], floatBytes[2], floatBytes[1], floatBytes[0] };
            
            Logging.Info($"SerialDevice V1 (MPX): Setting bitepoint - Value={value}, Float={floatValue}, Command=[0x{command[0]:X2}, 0x{command[1]:X2}, 0x{command[2]:X2}, 0x{command[3]:X2}, 0x{command[4]:X2}]");
            
            if (_serial == null)
            {
                Logging.Error("SerialDevice: Cannot send bitepoint - serial port is null");
                return false;
            }
            
            if (!_serial.IsOpen)
            {
                Logging.Error("SerialDevice: Cannot send bitepoint - serial port is not open");
                return false;
            }
            
            // Same port checks and result meaning as SetBitePointV1, but the frame is five bytes.
            await SerialPortManager.SendBytes(_serial, command);
            Logging.Info($"SerialDevice V1 (MPX): Bitepoint command sent on port {_serial.PortName}");
            return true;
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice (MPX): Failed to set bite point: {ex.Message}");
            return false;
        }
    }



    internal override async Task<bool> SetDualClutchMode(DeviceProperties.DualClutchMode value)
    {
        return await SetDualClutchModeV1(value);
    }
    
    private async Task<bool> SetDualClutchModeV1(DeviceProperties.DualClutchMode mode)
    {
        try
        {
            // The enum value, cast to byte, is the single payload byte; no reply is read.
            var command = new byte[] { COMMAND_SET_CLUTCH_MODE, (byte)mode };
            await SerialPortManager.SendBytes(_serial, command);
            
            
            return true;
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice: Failed to set dual clutch mode: {ex.Message}");
            return false;
        }
    }
    
    internal override DeviceProperties.DualClutchMode GetDualClutchMode()
    {
        // .Result blocks the calling thread until the read finishes, and a failure surfaces
        // wrapped in an AggregateException.
        return GetDualClutchModeV1().Result;
    }
    
    public async Task<DeviceProperties.DualClutchMode> GetDualClutchModeV1()
    {
        try
        {
            // Clear buffers to get a fresh response (critical for multi-device scenarios)
            lock (_serialLock)
            {
                if (_serial.IsOpen)
                {
                    _serial.DiscardInBuffer();
                }
            }
            
            var command = new byte[] { COMMAND_READ_CLUTCH_MODE };
            await SerialPortManager.SendBytes(_serial, command);
            
            var response = await SerialPortManager.ReadString(_serial);
            // Only NULs are stripped here, not form feeds, before trimming and uppercasing.
            var cleanResponse = response?.Replace("\0", "").Trim().ToUpper();
            
            if (cleanResponse?.StartsWith("CM-") == true)
            {
                var valueStr = cleanResponse.Substring(3);
                // "CM-2" gives mode 2; anything that is not a byte value 0–255 falls through to
                // None.
                if (byte.TryParse(valueStr, out var modeValue))
                {
                    return (DeviceProperties.DualClutchMode)modeValue;
                }
            }
            
            
            return DeviceProperties.DualClutchMode.None;
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice: Failed to get dual clutch mode: {ex.Message}");
            throw;
        }
    }

    internal override async Task GetDeviceProperties()
    {
        try
        {
            // Only the firmware version is refreshed; failures are logged and swallowed.
            await GetFirmwareVersion();
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice: Failed to get device properties: {ex.Message}");
        }
    }

    // V1 devices don't support wheel mode or encoder settings, but we need default implementations
    internal override DeviceProperties.WheelMode GetWheelMode()
    {
        return DeviceProperties.WheelMode.Expert; // Default representation for V1
    }

    internal override Task<bool> SetWheelMode(DeviceProperties.WheelMode value)
    {
        return Task.FromResult(true); // No-op for V1, but return true
    }

    internal override DeviceProperties.EncoderSetting[] GetEncoderSettings()
    {
        return new DeviceProperties.EncoderSetting[0]; // No encoders in V1
    }

    internal override Task<bool> SetEncoderMode(DeviceProperties.EncoderSetting[] value)
    {
        return Task.FromResult(true); // No-op for V1
    }

    internal override int[] GetEncoderPosition(bool refresh = false)
    {
        return new int[0]; // No encoders in V1
    }

    internal override async Task<bool> ResetInBootLoader()
    {
        // Only logs; nothing is sent to the device.
        Logging.FirmwareInfo("Resetting V1 device to bootloader mode");
        return true;
    }

    internal override async Task<bool> setPedalCurvePoints(byte[] data)
    {
        // The bytes are written as given, so the caller must build the whole frame; true only
        // means the write returned.
        await SerialPortManager.SendBytes(_serial, data);
        
        return true;
    }

    internal override async Task<PedalProfile?> GetPedalCurvePoints()
    {
        lock (_serialLock)
        {
            if (_serial.IsOpen)
            {
                _serial.DiscardInBuffer();
            }
        }
        // Two-byte request; the reply is read as integers separated by dashes.
        await SerialPortManager.SendBytes(_serial, new byte[] { 0x08, 0x01 });
        var data = await SerialPortManager.ReadString(_serial);

        (int[] cleanedValues, PedalProfile currentProfile) processData = (
            cleanedValues: data.Split('-').Where(s => !string.IsNullOrWhiteSpace(s)).Select(s =>
            {
                // Each token has NULs removed and is trimmed, and an unparsable token becomes 0 so
                // later values keep their positions; for example, "10-20-30" gives [10, 20, 30].
                var cleaned = new string(s.Where(c => c != '\0').ToArray()).Trim();
                return int.TryParse(cleaned, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                    ? value
                    : 0;
            }).ToArray(),
            currentProfile: new PedalProfile
            {
                ProfileName = "Current Profile",
                Pedals = new List<Pedal>()
            });

        // Each pedal takes 14 values as 7 (X, Y) pairs: clutch reads indices 0–13, brake 14–27 and
        // throttle 28–41.
        processData.currentProfile.Pedals.Add(CreatePedal("clutch", 0));
        processData.currentProfile.Pedals.Add(CreatePedal("brake", 14));
        processData.currentProfile.Pedals.Add(CreatePedal("throttle", 28));

        return processData.currentProfile;

        // This local function captures processData, so it reads the parsed array and builds points
        // from it.
        Pedal CreatePedal(string name, int startIndex)
        {
            var pedal = new Pedal
            {
                PedalName = name,
                chartPoints = new List<ChartPoints>()
            };

            for (int i = 0; i < 7; i++)
            {
                int index = startIndex + (i * 2);
                // A point is added only when both X and Y exist. With 30 values, clutch and brake
                // get 7 points each and throttle gets 1 (indices 28 and 29).
                if (index + 1 < processData.cleanedValues.Length)
                {
                    pedal.chartPoints.Add(new ChartPoints
                    {
                        X = processData.cleanedValues[index],
                        Y = processData.cleanedValues[index + 1]
                    });
                }
            }

            return pedal;
        }
    }

    internal override async Task<HandbrakeProfile?> GetHandbrakeCurvePoints()
    {
        lock (_serialLock)
        {
            if (_serial.IsOpen)
            {
                _serial.DiscardInBuffer();
            }
        }
        // Single-byte request with the same value as COMMAND_READ_CLUTCH_MODE; the reply is parsed
        // the same way as the pedal curves.
        await SerialPortManager.SendBytes(_serial, new byte[] { 0x08 });
        var data = await SerialPortManager.ReadString(_serial);

        (int[] cleanedValues, HandbrakeProfile currentProfile) processData = (
            cleanedValues: data.Split('-').Where(s => !string.IsNullOrWhiteSpace(s)).Select(s =>
            {
                var cleaned = new string(s.Where(c => c != '\0').ToArray()).Trim();
                return int.TryParse(cleaned, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                    ? value
                    : 0;
            }).ToArray(),
            currentProfile: new HandbrakeProfile
            {
                ProfileName = "Current Profile",
                Pedals = new List<Pedal>()
            });

        // The single handbrake curve reads indices 0–13.
        processData.currentProfile.Pedals.Add(CreatePedal("handbrake", 0));

        return processData.currentProfile;

        Pedal CreatePedal(string name, int startIndex)
        {
            var pedal = new Pedal
            {
                PedalName = name,
                chartPoints = new List<ChartPoints>()
            };

            for (int i = 0; i < 7; i++)
            {
                int index = startIndex + (i * 2);
                // As with the pedals, a short reply yields fewer than 7 points instead of failing.
                if (index + 1 < processData.cleanedValues.Length)
                {
                    ChartPoints chartPoints = new ChartPoints
                    {
                        X = processData.cleanedValues[index],
                        Y = processData.cleanedValues[index + 1]
                    };
                    
                    pedal.chartPoints.Add(chartPoints);
                }
            }

            return pedal;
        }
    }
    
    // V1-specific LED methods for full refresh with change detection
    internal async Task UpdateLedsV1(Dictionary<int, Color> ledUpdates)
    {
        foreach (var kvp in ledUpdates)
        {
            // Unchanged entries are skipped by change detection, so only real changes are queued.
            await UpdateLedWithChangeDetection(kvp.Key, kvp.Value);
        }
        // Flushes and draws once, after all entries are queued.
        await DrawLedsOptimized();
    }

    internal async Task ClearAllLedsV1()
    {
        var clearUpdates = new Dictionary<int, Color>();
        // Always clears indices 0–31, whatever _numLeds is.
        for (int i = 0; i < 32; i++)
        {
            clearUpdates[i] = Color.FromRgb(0, 0, 0);
        }
        // Slots already black in _ledState are not resent; if every slot is black, no draw byte is
        // sent either.
        await UpdateLedsV1(clearUpdates);
    }
    
    /// <summary>
    /// Force a full LED refresh by clearing change detection state
    /// Useful for device identification and initialization
    /// </summary>
    internal void ResetLedChangeDetection()
    {
        // After this every slot reads as black, so any non-black colour written next is sent
        // again, while a black write is still skipped.
        _hasLedChanges = false;
        _ledState.Clear();
        _lastSentLedState.Clear();
        InitializeLedState();
    }
    
    
    /// <summary>
    /// Start continuous reader task for event-driven responses
    /// </summary>
    private void StartContinuousReader()
    {
        lock (_readerLock)
        {
            // A loop that is still running is kept; one that has finished (for example, after the
            // port closed) is replaced.
            if (_readerTask != null && !_readerTask.IsCompleted)
                return;
                
            _readerCancellationToken = new CancellationTokenSource();
            // The loop runs on the thread pool with the new token.
            _readerTask = Task.Run(() => ContinuousReaderLoop(_readerCancellationToken.Token));
        }
    }
    
    /// <summary>
    /// Stop continuous reader task
    /// </summary>
    private void StopContinuousReader()
    {
        lock (_readerLock)
        {
            try
            {
                _readerCancellationToken?.Cancel();
                // Waits at most one second; the references are dropped in finally whether or not
                // the loop has ended.
                _readerTask?.Wait(1000); // Wait up to 1 second for graceful shutdown
            }
            catch (OperationCanceledException)
            {
                // Expected
            }
            catch (Exception ex)
            {
                Logging.Error($"SerialDevice: Error stopping continuous reader: {ex.Message}");
            }
            finally
            {
                _readerCancellationToken?.Dispose();
                _readerCancellationToken = null;
                _readerTask = null;
            }
        }
    }
    
    /// <summary>
    /// Continuous reader loop for event-driven responses
    /// </summary>
    private async Task ContinuousReaderLoop(CancellationToken cancellationToken)
    {
        try
        {
            // The loop also ends on its own when the port closes, after which
            // StartContinuousReader can start a fresh one.
            while (!cancellationToken.IsCancellationRequested && _serial.IsOpen)
            {
                try
                {
                    string? rawData = null;
                    
                    // Read with serialized access
                    lock (_serialLock)
                    {
                        // Only bytes already buffered are read, so the lock is never held across a
                        // blocking read; holding _serialLock keeps this read from overlapping
                        // DiscardInBuffer in the request methods.
                        if (_serial.BytesToRead > 0)
                        {
                            // Read all available bytes
                            try
                            {
                                var bytesToRead = _serial.BytesToRead;
                                if (bytesToRead > 0)
                                {
                                    var buffer = new byte[bytesToRead];
                                    var bytesRead = _serial.Read(buffer, 0, bytesToRead);
                                    // Each poll decodes whatever has arrived so far as UTF-8, so
                                    // chunk boundaries depend on timing.
                                    rawData = System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead);
                                }
                            }
                            catch (Exception)
                            {
                                // Ignore individual read errors in continuous loop
                            }
                        }
                    }
                    
                    // Process raw data outside of lock
                    if (!string.IsNullOrEmpty(rawData))
                    {
                        // Parsing and event raising happen outside the lock so that handlers do
                        // not hold up port access.
                        ProcessIncomingData(rawData);
                    }
                    
                    // Small delay to prevent tight loop
                    await Task.Delay(10, cancellationToken);
                    
                    rawData = null;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the delay ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    // After an error the loop waits 100 ms before polling again; cancelling during
                    // that wait is caught by the outer handler.
                    Logging.Error($"SerialDevice: Error in continuous reader: {ex.Message}");
                    // Continue reading despite errors
                    await Task.Delay(100, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when cancellation is requested
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice: Continuous reader loop error: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Process incoming data from the continuous reader
    /// </summary>
    private void ProcessIncomingData(string rawData)
    {
        try
        {
            // Clean the data by removing null fill values and whitespace
            var cleanData = rawData?.Replace("\0", "").Replace("\f", "").Replace("\x0C", "").Trim().ToUpper();
            
            // Reads that hold only NULs, form feeds or whitespace are ignored.
            if (string.IsNullOrEmpty(cleanData))
                return;
            
            
            // Handle cases where several responses come in one buffer
            ParseMultipleValues(cleanData);
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice: Error processing incoming data '{rawData}': {ex.Message}");
        }
    }
    
    /// <summary>
    /// Parse multiple values from concatenated data
    /// </summary>
    private void ParseMultipleValues(string cleanData)
    {
        try
        {
            // Split by whitespace
            var tokens = cleanData.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var token in tokens)
            {
                var trimmedToken = token.Trim();
                
                if (trimmedToken.StartsWith("CM-"))
                {
                    var valueStr = trimmedToken.Substring(3);
                    if (byte.TryParse(valueStr, out var modeValue))
                    {
                        var mode = (DeviceProperties.DualClutchMode)modeValue;
                        // Any byte value is cast to the enum, even one that has no named member.
                        DualClutchModeChanged?.Invoke(mode);
                    }
                }
                else if (trimmedToken.StartsWith("CV-"))
                {
                    var valueStr = trimmedToken.Substring(3);
                    // Extract numeric part only
                    var match = System.Text.RegularExpressions.Regex.Match(valueStr, @"^(\d+)");
                    if (match.Success)
                    {
                        valueStr = match.Groups[1].Value;
                    }
                    
                    if (double.TryParse(valueStr, out var value))
                    {
                        // Same leading-digit rule as GetBitePointV1: "CV-45X" raises 45.
                        BitePointChanged?.Invoke(value);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logging.Error($"SerialDevice: Error parsing multiple values from '{cleanData}': {ex.Message}");
        }
    }
    
    /// <summary>
    /// Microsecond-level delay for LED timing precision
    /// </summary>
    private static void MicrosecondDelay(int microseconds)
    {
        var stopwatch = Stopwatch.StartNew();
        // Stopwatch.Frequency is a long, so the product is computed as a long; at 10,000,000 ticks
        // per second, 50 µs is 500 ticks.
        var ticksForDelay = microseconds * Stopwatch.Frequency / 1000000;
        
        // A busy wait that keeps a core spinning for the whole delay.
        while (stopwatch.ElapsedTicks < ticksForDelay)
        {
            // Busy wait - not ideal for long delays but good for microsecond precision
            Thread.SpinWait(1);
        }
    }
    
    /// <summary>
    /// Request byte values; FirmwareVersion (0x03) is the one GetFirmwareVersion sends.
    /// </summary>
    private enum SerialCommands
    {
        Draw = 0x01,
        Name = 0x02,
        FirmwareVersion = 0x03,
        ExpectedBytes = 0x04,
        LedCount = 0x05
    }
    
}
