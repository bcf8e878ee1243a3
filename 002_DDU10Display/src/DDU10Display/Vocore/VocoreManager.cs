/*
 * Streams WPF content to a USB display as RGB565 frames, using a portrait canvas 480 wide and 854
 * tall. The Send methods draw into a DrawingVisual on the dispatcher thread. RenderToFrameBuffer
 * rasterises it, converts it into the DoubleBufferManager's back buffer and commits it, and
 * SendLoop, started by InitialiseRendering, sends each front buffer as a control transfer followed
 * by a bulk write. A lock keeps those USB calls from interleaving with
 * SendSynchronizedControlTransfer. A reference count keeps the unmanaged memory alive until
 * Dispose, the loop and every render pass have let go.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using DDU10Display.Rendering;

namespace DDU10Display.Vocore
{
    public class VocoreManager
    {
        /// <summary>
        /// 854*480*4 = 1,639,680 bytes of BGRA pixels, freed only when the reference count reaches
        /// zero.
        /// </summary>
        private readonly IntPtr _renderData = System.Runtime.InteropServices.Marshal.AllocHGlobal(RenderDataLength);
        /// <summary>
        /// Width and Height are swapped here, so the bitmap is 480 pixels wide and 854 tall. Every
        /// rectangle and the copy stride below use the same order.
        /// </summary>
        private readonly RenderTargetBitmap _rtb = new RenderTargetBitmap(Height, Width, 96, 96, PixelFormats.Pbgra32);
        private readonly DrawingVisual _frameVisual = new DrawingVisual();
        private readonly DoubleBufferManager _doubleBuffer;
        
        private UsbEndpointWriter _writer;
        private readonly IUsbDevice _usbDevice;
        /// <summary>
        /// Held around each frame's control transfer and bulk write, and around
        /// SendSynchronizedControlTransfer, so an outside control transfer never lands between a
        /// frame's setup and its data.
        /// </summary>
        private readonly object _usbLock = new object();
        private volatile bool _sendLoopRunning = false;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// 1 is the manager's own reference, given up in Dispose; the loop and each render pass add
        /// one while they are active.
        /// </summary>
        private int _refCount = 1;

        const int Width = 854;
        const int Height = 480;
        const int RenderDataLength = Width * Height * 4; // 8 bits per channel (Alpha is discarded)
        /// <summary>
        /// 819,840 bytes, the exact length of each bulk write.
        /// </summary>
        const int FrameBufferLength = Width * Height * 2; // RGB565: 5 bits red, 6 bits green, 5 bits blue, 2 bytes per pixel

        public VocoreManager(IUsbDevice usbDevice)
        {
            _usbDevice = usbDevice;
            _doubleBuffer = new DoubleBufferManager(FrameBufferLength);
        }

        public void InitialiseRendering()
        {
            Logging.Info("VoCore InitialiseRendering: Starting USB endpoint initialization");
            
            // Wait for USB device to be fully ready after configuration changes
            System.Threading.Tasks.Task.Delay(100).Wait();
            
            // Opens bulk OUT endpoint 2 after a fixed 100 ms wait that blocks the calling thread.
            _writer = _usbDevice.OpenEndpointWriter(WriteEndpointID.Ep02, EndpointType.Bulk);
            
            // Without a writer the send loop is never started, so frames are still converted but
            // never sent.
            if (_writer == null)
            {
                Logging.Error("VoCore InitialiseRendering: Failed to open USB endpoint writer");
                return;
            }
            
            Logging.Info("VoCore InitialiseRendering: USB endpoint writer opened successfully");
            StartSendLoop();
        }

        public void StopSendLoop()
        {
            // The loop checks the token only at the top of each iteration, so a write already in
            // progress finishes or times out first.
            _cancellationTokenSource.Cancel();
            _sendLoopRunning = false;
        }

        /// <summary>
        /// Setting Globals.shuttingDown stops every loop that checks the flag, not only this one.
        /// The 200 ms sleep gives the send loop time to leave its current iteration before the
        /// writer reference is dropped and the owner's reference is released.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Set shutdown flag globally
                Globals.shuttingDown = true;
                
                StopSendLoop();
                
                // Give the send loop time to stop before disposing
                System.Threading.Thread.Sleep(200);
                
                // Clear the writer reference to prevent further USB operations
                _writer = null;
                
                // Unmanaged resources are freed once all background work has finished
                ReleaseResources();
            }
            catch (Exception ex)
            {
                Logging.Error("VoCore Dispose error: " + ex.Message);
            }
        }

        /// <summary>
        /// Increments _refCount only while it is above 0, retrying the compare-exchange whenever
        /// another thread changed the count between read and write. It returns false once the count
        /// has reached 0, so work started after teardown exits without touching freed memory.
        /// </summary>
        private bool AcquireResources()
        {
            int c;
            do
            {
                c = _refCount;
                if (c == 0) return false;
            } while (Interlocked.CompareExchange(ref _refCount, c + 1, c) != c);
            return true;
        }

        private void ReleaseResources()
        {
            // The caller that takes the count to 0 frees everything, so the freeing happens once,
            // after the last user.
            if (Interlocked.Decrement(ref _refCount) == 0)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(_renderData);
                _doubleBuffer?.Dispose();
                _cancellationTokenSource?.Dispose();
            }
        }

        private void StartSendLoop()
        {
            // Stops a second loop from running at the same time; a failed acquire means teardown
            // has begun.
            if (_sendLoopRunning) 
            {
                return;
            }
            if (!AcquireResources()) return;
            
            _sendLoopRunning = true;
            Logging.Info("VoCore: Starting send loop");
            // The loop's reference is released in finally, however SendLoop exits.
            Task.Run(() => { try { SendLoop(_cancellationTokenSource.Token); } finally { ReleaseResources(); } });
        }

        /// <summary>
        /// Send loop - continuously transmits the most recent complete frame
        /// </summary>
        private void SendLoop(CancellationToken cancellationToken)
        {
            Logging.Info("VocoreManager: Send loop started");
            
            // Either cancellation or the global shutdown flag ends the loop. There is no failure
            // counter, so ordinary write errors keep it retrying.
            while (!cancellationToken.IsCancellationRequested && !Globals.shuttingDown)
            {
                try
                {
                    // Get the most recent complete frame for reading
                    var frameData = _doubleBuffer.AcquireFrontBufferForRead();
                    
                    // Zero means no committed frame is ready yet, so the loop polls every 2 ms.
                    if (frameData == IntPtr.Zero)
                    {
                        // No frame available yet, wait a bit
                        Thread.Sleep(2);
                        continue;
                    }

                    try
                    {
                        // Protect ALL USB operations with single lock to ensure synchronization
                        lock (_usbLock)
                        {
                            // The six-byte payload is sent as a control transfer inside the same
                            // lock as the bulk write that follows it, so each frame's pair reaches
                            // the device back to back.
                            var setup = new byte[] { 0x00, 0x2c, 0x80, 0x82, 0x0c, 0x00 };
                            var controlTransfer = new UsbSetupPacket(0x40, 0xB0, 0, 0, 6);
                            
                            // Set up the next frame transfer
                            var setupResult = _usbDevice.ControlTransfer(controlTransfer, setup, 6, setup.Length);
                            
                            // Send the frame data
                            var error = _writer.Write(frameData, 0, FrameBufferLength, 200, out int actualLen);
                            
                            if (error != Error.Success)
                            {
                                Logging.Error($"VoCore USB Write Error: {error} ({(int)error})");
                                
                                // Handle disconnect more aggressively to stop endless loops
                                if (error == Error.NoDevice || error == Error.NotFound) // No device or not found
                                {
                                    Logging.Error("VoCore: USB device disconnected - stopping display");
                                    // Only NoDevice and NotFound end the loop. They also raise
                                    // Globals.shuttingDown, which stops any other loop that tests
                                    // the flag, and the break still passes through the finally
                                    // that releases the front buffer.
                                    Globals.shuttingDown = true; // Force shutdown
                                    break; // Exit send loop immediately
                                }
                            }
                            else if (actualLen != FrameBufferLength)
                            {
                                // A short write is only logged; the next iteration sends the next
                                // front buffer in full.
                                Logging.Warn($"VoCore Incomplete transfer: {actualLen}/{FrameBufferLength} bytes");
                            }
                        }
                    }
                    finally
                    {
                        // Always release the front buffer when done
                        _doubleBuffer.ReleaseFrontBuffer();
                    }
                    
                    // Small delay to prevent USB bus flooding
                    Thread.Sleep(1);
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and retried after 50 ms, with no limit on retries.
                    Logging.Error($"VocoreManager SendLoop error: {ex.Message}");
                    Thread.Sleep(50); // Longer delay on error
                }
            }
            
            // Cleared so that StartSendLoop can start a new loop after this one ends.
            _sendLoopRunning = false;
            Logging.Info("VocoreManager: Send loop stopped");
        }

        public void SendBlackScreen()
        {
            // Fill with black (all zeros) and start transfer
            Application.Current.Dispatcher.Invoke(() =>
            {
                using (var dc = _frameVisual.RenderOpen())
                {
                    // The rectangle is 480 wide and 854 tall, matching the portrait bitmap.
                    dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, Height, Width));
                }
            });
            RenderToFrameBuffer();
        }

        public void SendFrame(Visual renderElement)
        {
            Console.WriteLine("Beginning render");
            
            // Capture UI snapshot and trigger transfer to vocore immediately
            Application.Current.Dispatcher.Invoke(() =>
            {
                using (var dc = _frameVisual.RenderOpen())
                {
                    var drawingElement = new VisualBrush(renderElement);
                    // The brush stretches the element to fill the portrait 480×854 rectangle,
                    // whatever its own size or aspect ratio.
                    dc.DrawRectangle(drawingElement, null, new Rect(0, 0, Height, Width));
                }
            });
            
            // Process frame data on background thread
            Task.Run(RenderToFrameBuffer);
        }

        public void SendIdentifyScreen(string serialNumber)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                using (var dc = _frameVisual.RenderOpen())
                {
                    dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, Height, Width));
                    // On the 480×854 canvas, the point (54, 800) lies near the bottom-left, and
                    // the 270-degree rotation in GenerateText makes the serial number read upward
                    // from there.
                    GenerateText(dc, serialNumber, new FontFamily("Verdana"), 54, Color.FromRgb(255, 255, 255), 54, 800);
                }
            });
            
            Task.Run(RenderToFrameBuffer);
        }

        /// <summary>
        /// Lets other code send control transfers without interleaving with the send loop's frame
        /// transfers. Failures, including a null buffer, are logged rather than thrown, so callers
        /// get no result.
        /// </summary>
        public void SendSynchronizedControlTransfer(UsbSetupPacket setup, byte[] buffer)
        {
            try
            {
                lock (_usbLock)
                {
                    _usbDevice.ControlTransfer(setup, buffer, buffer.Length, buffer.Length);
                }
            }
            catch (Exception ex)
            {
                Logging.Error("VoCore SendSynchronizedControlTransfer: " + ex.Message);
            }
        }

        static void GenerateText(DrawingContext dc, string text, FontFamily fontType, int fontSize, Color color, int posX, int posY)
        {
            var formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(fontType, FontStyles.Normal, FontWeights.Light, FontStretches.Normal),
                fontSize,
                new SolidColorBrush(color),
                VisualTreeHelper.GetDpi(Globals.display).PixelsPerDip);

            // WPF angles run clockwise, so 270 degrees makes the text run bottom to top from
            // (posX, posY). The transform stays pushed for the rest of the drawing context.
            dc.PushTransform(new RotateTransform(270, posX, posY));
            dc.DrawText(formattedText, new Point(posX, posY));
        }

        private unsafe void RenderToFrameBuffer()
        {
            // Holding a reference for the whole pass stops Dispose from freeing _renderData or the
            // buffers in the middle of a conversion.
            if (!AcquireResources()) return;
            try
            {
                // Render UI to RenderTargetBitmap - needs UI thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _rtb.Render(_frameVisual);
                    // The stride is Height*4 = 1,920 bytes because bitmap rows are 480 pixels
                    // wide. Clearing afterwards stops the next Render from drawing over this
                    // frame's pixels.
                    _rtb.CopyPixels(Int32Rect.Empty, _renderData, RenderDataLength, Height * 4);
                    _rtb.Clear();
                });
                
                // Convert RGB to RGB565 on background thread
                var backBuffer = _doubleBuffer.GetBackBufferForWrite();
                // A zero back buffer drops the frame without a commit.
                if (backBuffer != IntPtr.Zero)
                {
                    ColorArrayToBuffer((byte*)_renderData.ToPointer(), (byte*)backBuffer.ToPointer());
                    _doubleBuffer.CommitBackBuffer();
                }
            }
            catch (Exception ex)
            {
                // Logged rather than rethrown, since callers that start this through Task.Run
                // would not observe the exception.
                Logging.Error($"VocoreManager RenderToFrameBuffer error: {ex}");
            }
            finally
            {
                ReleaseResources();
            }
        }

        private unsafe void ColorArrayToBuffer(byte* sourceRgba, byte* destRgb565)
        {
            // Width*Height = 409,920 pixels, the same count as the 480×854 bitmap, walked row by
            // row.
            for (var i = 0; i < Width * Height; i++)
            {
                // Source bytes are in B, G, R, A order. Example: R=G=B=255 gives 0xF800 | 0x7E0 |
                // 0x1F = 0xFFFF. R=0, G=0, B=255 gives 0x001F, stored as 0x1F then 0x00.
                var rgb = ((sourceRgba[i * 4 + 2] & ~7) << 8)   // R (bits 15:11)
                        | ((sourceRgba[i * 4 + 1] & ~3) << 3)   // G (bits 10:5)
                        | (sourceRgba[i * 4] >> 3);             // B (bits 4:0)

                // Write as little-endian 16-bit
                destRgb565[i * 2] = (byte)(rgb & 0xFF);         // low byte
                destRgb565[i * 2 + 1] = (byte)((rgb >> 8) & 0xFF); // high byte
            }
        }

        public string GetBufferStats()
        {
            return _doubleBuffer?.GetStats() ?? "Buffer not initialized";
        }
    }
}
