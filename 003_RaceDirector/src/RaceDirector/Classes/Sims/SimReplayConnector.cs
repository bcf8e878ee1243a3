using System;
using SimDataStruct;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Timers;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Plays back a .rdr recording laid out as a RecordingHeader, a 4-byte delimiter, then
    /// gzip-compressed DataStruct packets that each end with the same delimiter. Playback loops
    /// from the first packet until cancelled.
    /// </summary>
    public class SimReplayConnector : SimConnector, INotifyPropertyChanged
    {
        private string _name = "Replay";
        
        private string _replayPath;
        private CancellationTokenSource _cancellationTokenSource;
        private FileStream _currentFileStream;
        private bool _replayRunning = false;
        
        private static IntPtr Ptr;
        private static readonly object PtrLock = new object();
        private readonly byte[] delimiter = new byte[] { 0xFE, 0x52, 0x44, 0xFF };

        public override string Name
        {
            get => _name;
            protected set
            {
                _name = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            }
        }
        
        public override string Banner => "/Assets/simulator_banners/simulator.png";
        
        protected override string[] ProcessNames => ["RaceDirector"];
        
        public event PropertyChangedEventHandler PropertyChanged;

        // Override IsRunning to return our replay state, not process state
        public override bool IsRunning => _replayRunning;

        internal override Task<bool> Connect()
        {
            try
            {
                Logging.Info($"Starting replay connector");

                // Initialize the cancellation token for the playback task
                _cancellationTokenSource?.Cancel();
                // Any previous playback is cancelled first, so two loops never write SimDataStruct
                // at once.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();

                // Close previous stream before reinitializing
                _currentFileStream?.Close();
                _currentFileStream?.Dispose();

                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"Settings\Recordings\"))
                {
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"Settings\Recordings\");
                }

                FileDialog fileDialog = new OpenFileDialog
                {
                    Filter = "RaceDirector Recording|*.rdr",
                    Title = "Select recording to play",
                    CheckFileExists = true,
                    CheckPathExists = true,
                    InitialDirectory = AppDomain.CurrentDomain.BaseDirectory + @"Settings\Recordings\"
                };
                fileDialog.ShowDialog();

                // A cancelled dialog leaves FileName empty, which is treated as no replay.
                if (string.IsNullOrEmpty(fileDialog.FileName))
                {
                    Logging.Info("SimReplayConnector: No file selected, cancelling replay");
                    return Task.FromResult(false);
                }

                _replayPath = fileDialog.FileName;
                Logging.Info($"SimReplayConnector: Selected file: {_replayPath}");
                
                // Open the file stream once and keep it open
                _currentFileStream = new FileStream(_replayPath, FileMode.Open, FileAccess.Read);

                var delimiterBuffer = new byte[delimiter.Length];

                // Read the header from the recording file
                var headerBuffer = new byte[Marshal.SizeOf(typeof(RecordingHeader))];
                _currentFileStream.Position = 0;
                var bytesRead = _currentFileStream.Read(headerBuffer, 0, headerBuffer.Length);
                // The header must be read in full. A shorter file is rejected before any packet
                // parsing.
                if (bytesRead != Marshal.SizeOf(typeof(RecordingHeader)))
                    throw new SimConnectionException("Could not read header data from recording. Recording may be corrupt or from a previous version of software.");
                
                // Parse the header for loading data related to the recording
                var recordingHeader = GetStructFromBytes<RecordingHeader>(headerBuffer);
                // recordingDate holds a DateTime.ToBinary value, so it is restored with
                // FromBinary.
                Logging.Info($"Recording loaded: {recordingHeader.runningSim}, {recordingHeader.version}, {DateTime.FromBinary(recordingHeader.recordingDate)}");
                Name = $"{recordingHeader.runningSim} (Replay)";
                
                // Free the old Ptr if it exists before allocating a new one
                lock (PtrLock)
                {
                    if (Ptr != IntPtr.Zero)
                    {
                        Logging.Info($"SimReplayConnector: Freeing existing Ptr before allocating new one");
                        Marshal.FreeHGlobal(Ptr);
                        Ptr = IntPtr.Zero;
                    }
                }
                
                // One unmanaged buffer of DataStruct size is shared by every packet decode. It is
                // released by Disconnect or by the next Connect.
                Ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DataStruct)));
                Logging.Info($"SimReplayConnector: Allocated new Ptr for DataStruct");
                
                // Read the delimiter after the header
                bytesRead = _currentFileStream.Read(delimiterBuffer, 0, 4);
                // The first delimiter must follow the header directly. The playback loop's start
                // offset assumes this layout.
                if (bytesRead != delimiter.Length || !delimiterBuffer.SequenceEqual(delimiter))
                {
                    throw new SimConnectionException("Could not find delimiter after header");
                }

                // Set replay as running
                _replayRunning = true;

                // Start the replay thread that processes data packets
                Logging.Info($"SimReplayConnector: Setting replay running to true and starting playback");
                SimConnectorManager.TriggerSimulatorStatusChanged(true);
                
                var token = _cancellationTokenSource.Token;
                // The token and stream are captured locally so the task keeps working with its own
                // pair even if Connect runs again and replaces the fields.
                var fileStream = _currentFileStream;
                // This task is not awaited. Connect reports success as soon as playback has been
                // started.
                Task.Run(() =>
                {
                    // Since each request contains one packet, and is probably consumer-faster
                    // than we can read the files, we're going to loop the replay until
                    // there are no more packets to process
                    while (!token.IsCancellationRequested)
                    {
                        // Each pass jumps back to just past the header and its delimiter, so the
                        // replay repeats forever. A fresh MemoryStream per pass drops any trailing
                        // bytes that never reached a delimiter.
                        fileStream.Position = Marshal.SizeOf(typeof(RecordingHeader)) + delimiter.Length;

                        var buffer = new byte[8192];
                        using (var memoryStream = new MemoryStream())
                        {
                            var continueReading = 0;
                            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) >
                                   0 && !token.IsCancellationRequested)
                            {
                                // Append the read data to the buffer
                                memoryStream.Write(buffer, 0, bytesRead);

                                // Process data while there's at least one delimiter in the buffer
                                while (true)
                                {
                                    // The buffer keeps bytes across reads, so a packet split over
                                    // two 8192-byte reads stays here until its delimiter arrives.
                                    // Only the first match is used per iteration.
                                    int delimiterIndex = FindDelimiter(memoryStream.ToArray(), delimiter);
                                    if (delimiterIndex == -1)
                                        break;

                                    byte[] compressedPacket = ExtractBeforeDelimiter(memoryStream, delimiterIndex);
                                    byte[] decompressedPacket;

                                    try
                                    {
                                        // Demarshal the decompressed packet data to
                                        // the SimDataStruct using the IntPtr buffer
                                        decompressedPacket = DecompressData(compressedPacket);
                                    }
                                    catch (Exception)
                                    {
                                        // A packet that fails to decompress is discarded along
                                        // with its delimiter so the loop cannot stall on it.
                                        RemoveProcessedData(memoryStream, delimiterIndex + delimiter.Length);
                                        continue;
                                    }

                                    // Only update SimDataStruct if test modal isn't open
                                    if (!SimConnectorManager.IsTestModalOpen)
                                    {
                                        DataStruct data;
                                        lock (PtrLock)
                                        {
                                            // Disconnect cancels the token before it frees Ptr
                                            // under the same lock. Checking the token here, inside
                                            // the lock, keeps the shared buffer from being used
                                            // after it is freed.
                                            if (token.IsCancellationRequested)
                                                break;
                                            data = GetStructFromBytes(decompressedPacket);
                                        }
                                        SimConnectorManager.SimDataStruct = data;
                                    }

                                    // Delay between data to stop 120hz DashWare/2000hz FFB madness
                                    RemoveProcessedData(memoryStream, delimiterIndex + delimiter.Length);
                                    // Pacing of 8 ms per packet caps playback at roughly 125
                                    // packets per second, plus decode time.
                                    Thread.Sleep(8);
                                }

                                // Yield for a bit, wait, and continue reading file, if we're not done
                                Thread.Sleep(8);
                            }
                        }

                        // Yield, wait, and if we've reached
                        // here we're at the end of the file.
                        // Start over at the beginning in a sec.
                        Thread.Sleep(100);
                    }

                    // Clean up file stream when playback completes
                    // Note: Ptr is NOT freed here to protect from race condition
                    // where a new recording could start before Disconnect() is called
                    fileStream.Close();
                    fileStream.Dispose();
                    // Only clear shared state if a later Connect has not already installed its own
                    // stream. Otherwise this finishing task would stop the newer replay.
                    if (_currentFileStream == fileStream)
                    {
                        _currentFileStream = null;
                        _replayRunning = false;
                        SimConnectorManager.TriggerSimulatorStatusChanged(false);
                    }
                });

                Logging.Info($"SimReplayConnector: Connect method completed successfully");
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Logging.Error($"SimReplayConnector: Connect failed with exception: {ex.Message}");
                Logging.Error($"SimReplayConnector: Stack trace: {ex.StackTrace}");
                _replayRunning = false;
                // If the failure came after allocation, Ptr stays allocated until the next Connect
                // or Disconnect frees it.
                _currentFileStream?.Close();
                _currentFileStream?.Dispose();
                _currentFileStream = null;
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Returns the index of the first full match, or -1 when there is none, including when data
        /// is shorter than the delimiter.
        /// </summary>
        private static int FindDelimiter(byte[] data, byte[] delimiter)
        {
            for (int i = 0; i <= data.Length - delimiter.Length; i++)
            {
                if (!delimiter.Where((t, j) => data[i + j] != t).Any())
                {
                    return i;
                }
            }

            return -1; // Delimiter not found
        }

        /// <summary>
        /// Copies bytes 0 to delimiterIndex-1 and leaves the stream unchanged. Removal is done
        /// separately by RemoveProcessedData.
        /// </summary>
        private static byte[] ExtractBeforeDelimiter(MemoryStream memoryStream, int delimiterIndex)
        {
            byte[] allData = memoryStream.ToArray();
            byte[] dataBeforeDelimiter = new byte[delimiterIndex];

            Array.Copy(allData, 0, dataBeforeDelimiter, 0, delimiterIndex);

            return dataBeforeDelimiter;
        }

        /// <summary>
        /// The input must be one complete gzip stream. Corrupt or partial data throws, and the
        /// playback loop catches it.
        /// </summary>
        private static byte[] DecompressData(byte[] compressedData)
        {
            using (var compressedStream = new MemoryStream(compressedData))
            {
                using (var decompressionStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                {
                    using (var resultStream = new MemoryStream())
                    {
                        decompressionStream.CopyTo(resultStream);
                        return resultStream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Moves the unprocessed tail to the start of the stream. The position ends after it, so
        /// the next Write appends. processedLength must not exceed the stream length.
        /// </summary>
        private static void RemoveProcessedData(MemoryStream memoryStream, int processedLength)
        {
            byte[] allData = memoryStream.ToArray();
            memoryStream.SetLength(0);
            memoryStream.Write(allData, processedLength, allData.Length - processedLength);
        }

        internal override Task Disconnect()
        {
            Logging.Info($"SimReplayConnector: Disconnect called");
            // Cancel before taking PtrLock, so the playback loop sees cancellation before it could
            // touch the freed buffer.
            _cancellationTokenSource?.Cancel();
            _replayRunning = false;
            _currentFileStream?.Close();
            _currentFileStream?.Dispose();
            _currentFileStream = null;
            Logging.Info($"SimReplayConnector: File stream cleaned up");

            // Notify listeners that the replay has stopped
            SimConnectorManager.TriggerSimulatorStatusChanged(false);

            // Free the IntPtr buffer when user explicitly disconnects
            // This ensures we don't have a race condition with new recordings
            lock (PtrLock)
            {
                if (Ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(Ptr);
                    Ptr = IntPtr.Zero;
                    Logging.Info($"SimReplayConnector: Ptr freed and reset to zero");
                }
            }

            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            return Task.FromResult(true);
        }

        internal override bool SearchForProcess(HashSet<string> runningProcessNames)
        {
            // SimReplayConnector doesn't need process searching since playback reads from a file
            return true;
        }

        internal override bool SearchForProcess()
        {
            // SimReplayConnector doesn't need process searching since playback reads from a file
            return true;
        }

        private static DataStruct GetStructFromBytes(byte[] buffer)
        {
            // Because recordings may be different versions, and have a different
            // size to say, the SimDataStruct object, we need to pad the
            // incoming data buffer with zeroes.
            // This is a hack to ensure the recordings we have are played back,
            // preserving backwards compatibility.
            int requestedStructSize = Marshal.SizeOf(typeof(DataStruct));
            int bufferLength = buffer.Length;

            // Check if the buffer is the size up to the marshalling offset for appendSimData
            var appendSimDataMarshalOffset = (int)Marshal.OffsetOf(typeof(DataStruct), "ingameFFB");
            // A buffer ending exactly where ingameFFB starts is the older layout, where diff was
            // the last 4 bytes. For example, with diff at 100 and ingameFFB at 120, bytes 0–99
            // stay put, bytes 116–119 move to 100–103, and bytes 100–115 shift to 104–119. The
            // rest of the struct is zero.
            if (bufferLength == appendSimDataMarshalOffset)
            {
                // Create a new buffer and copy existing data preserving the original structure
                int diffMarshalOffset = (int)Marshal.OffsetOf(typeof(DataStruct), "diff");
                byte[] newBuffer = new byte[requestedStructSize];
                
                // Copy up to diff marshal offset (before inserted fields)
                Array.Copy(buffer, 0, newBuffer, 0, diffMarshalOffset);
                
                // Copy the 4 bytes of diff value that now need to be at the diffMarshalOffset position
                Array.Copy(buffer, appendSimDataMarshalOffset - 4, newBuffer, diffMarshalOffset, 4);
                
                // Copy the remaining bytes after diff marshal offset (after inserted fields)
                Array.Copy(buffer, diffMarshalOffset, newBuffer, diffMarshalOffset + 4, appendSimDataMarshalOffset - 4 - diffMarshalOffset);
                
                buffer = newBuffer;
                // After the rearrangement the buffer is already full size, so neither padding nor
                // truncation applies below.
                bufferLength = requestedStructSize;
            }

            // Handle different sized buffers (forward compatibility)
            if (bufferLength < requestedStructSize)
            {
                // Buffer is smaller than expected struct size (older recording version)
                // Pad with zeros to maintain compatibility with current DataStruct structure
                Logging.Warn($"SimReplayConnector: Recording struct size ({bufferLength} bytes) is smaller than current struct ({requestedStructSize} bytes). Padding with zeros for backwards compatibility.");
                var paddedBuffer = new byte[requestedStructSize];
                Array.Copy(buffer, paddedBuffer, bufferLength);
                buffer = paddedBuffer;
            }
            else if (bufferLength > requestedStructSize)
            {
                // Buffer is larger than expected struct size (newer recording version)
                // Truncate to fit current DataStruct structure
                Logging.Warn($"SimReplayConnector: Recording struct size ({bufferLength} bytes) is larger than current struct ({requestedStructSize} bytes). This recording may be from a newer version. Truncating data.");
                var truncatedBuffer = new byte[requestedStructSize];
                Array.Copy(buffer, 0, truncatedBuffer, 0, requestedStructSize);
                buffer = truncatedBuffer;
            }

            // Relies on the static Ptr having been allocated in Connect at DataStruct size, and
            // callers must hold PtrLock.
            Marshal.Copy(buffer, 0, Ptr, requestedStructSize);
            return Marshal.PtrToStructure<DataStruct>(Ptr);
        }

        /// <summary>
        /// Uses its own temporary allocation rather than the shared Ptr, so no lock is needed. The
        /// buffer must hold at least SizeOf(T) bytes or the copy throws.
        /// </summary>
        private static T GetStructFromBytes<T>(byte[] buffer) where T : struct
        {
            // The DataStruct structure is very big, so just buffer it in global memory for efficiency
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            Marshal.Copy(buffer, 0, ptr, Marshal.SizeOf(typeof(T)));
            T returnStruct = (T)Marshal.PtrToStructure(ptr, typeof(T));

            // Free the data right away, since we've now populated our data structure
            Marshal.FreeHGlobal(ptr);
            return returnStruct;
        }
    }
}
