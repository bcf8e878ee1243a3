/*
 * Pushes WPF-drawn frames to an 800x480 USB display. SendFrame, SendBlackScreen and
 * SendIdentifyScreen draw into _frameVisual on the UI thread. RenderToFrameBuffer rasterises that
 * into BGRA bytes, ColorArray packs them into 16-bit pixels in one of two half-size buffers, and
 * Create then sends either a pending backlight value or the image. oddFrame flips on each
 * SendFrame to alternate between _imageOdd and _imageEven, and each buffer has its own lock so
 * packing and sending the same buffer never overlap. InitialiseLCDTimers must run before any frame
 * is sent, and after ShutDownScreen frees the unmanaged buffers nothing that touches them may run.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Timers;
using DDU10Display;
using Timer = System.Timers.Timer;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.LibUsb;
using System.Runtime.InteropServices;
using NCalc;
using System.Threading.Tasks;

namespace DDU10Display.Vocore
{
    public class AlnonorLCD_Wrap
    {
        // ReSharper disable once MemberCanBePrivate.Global

        #region Private Fields

        private const int RenderDataLength = 1536000;

        /// <summary>
        /// One BGRA frame: 800 x 480 pixels x 4 bytes = 1,536,000 bytes, which is RenderDataLength.
        /// </summary>
        private readonly IntPtr _renderData = Marshal.AllocHGlobal(RenderDataLength);
        private readonly DrawingVisual _drawingVisual = new DrawingVisual();
        /// <summary>
        /// Rasterises _frameVisual at 96 DPI, so one device-independent unit is one pixel and an
        /// 800x480 drawing fills it exactly.
        /// </summary>
        private readonly RenderTargetBitmap _rtb = new RenderTargetBitmap(800, 480, 96, 96, PixelFormats.Pbgra32);
        private readonly DrawingVisual _frameVisual = new DrawingVisual();
        private Task _renderTask = Task.CompletedTask;

        /// <summary>
        /// Flipped by SendFrame before each render; ColorArray and SendImage both read it to choose
        /// a buffer.
        /// </summary>
        private bool oddFrame;
        private bool reconnecting = false;

        /// <summary>
        /// Set while SendImage talks to the device; a SendImage that finds it set drops its frame
        /// and counts it in _busyFrameCount.
        /// </summary>
        public bool _busy;
        private int _busyFrameCount = 0;

        /// <summary>
        /// When set, the next Create sends brightness as the backlight level instead of an image
        /// and then clears the flag.
        /// </summary>
        public bool writeBrightness = false;
        public byte brightness = 255;

        private readonly object _imageOddLock = new object();
        private readonly object _imageEvenLock = new object();

        /// <summary>
        /// Two 16-bit frame buffers of 768,000 bytes each (800 x 480 x 2), guarded by _imageOddLock
        /// and _imageEvenLock respectively.
        /// </summary>
        private readonly IntPtr _imageOdd = Marshal.AllocHGlobal(RenderDataLength / 2);
        private readonly IntPtr _imageEven = Marshal.AllocHGlobal(RenderDataLength / 2);

        int _screenNumber;

        /// <summary>
        /// Static, so every instance shares one reference; StopAlnonorLCDTimers only disables it
        /// when it is not null.
        /// </summary>
        private static Timer AlnonorLCDCreateFrameTimer;

        UsbEndpointWriter _writer;

        #endregion
        /// <summary>
        /// Stores the screen index used by every later lookup into lcdDevices and opens a bulk
        /// writer on endpoint 2, which SendImage writes through, so this must run before the first
        /// frame.
        /// </summary>
        public void InitialiseLCDTimers(int screenNumber)
        {
            _screenNumber = screenNumber;

            _writer = Globals.alnonorLCDConnect.lcdDevices[_screenNumber].UsbDevice.OpenEndpointWriter(WriteEndpointID.Ep02, EndpointType.Bulk);
            
            Globals.logging.LogAlways("Initialisation Alnonor LCD done");
        }

        public void StopAlnonorLCDTimers()
        {
            if (AlnonorLCDCreateFrameTimer != null)
            {
                AlnonorLCDCreateFrameTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Runs at the end of each RenderToFrameBuffer. During shutdown it only disables the timer.
        /// A pending brightness change takes this cycle's slot, so that frame's pixels are not
        /// sent. Otherwise the USB transfer starts on the thread pool so the caller does not wait
        /// for it.
        /// </summary>
        private void Create()
        {

            if (Globals.shuttingDown)
            {
                StopAlnonorLCDTimers();
                return;

            }
            if (writeBrightness)
            {
                Globals.alnonorLCDConnect.SetBackLight(_screenNumber, brightness);
                writeBrightness = false;
            }
            else
            {
                Task.Run(SendImage);
            }

        }
        /// <summary>
        /// Builds an all-black visual and routes it through SendFrame, so it takes the same buffer
        /// alternation and send path as any frame; the Dispatcher.Invoke inside SendFrame runs
        /// inline because this lambda is already on the UI thread.
        /// </summary>
        public void SendBlackScreen()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, 800, 480));
                }

                SendFrame(dv);
            });
        }

        /// <summary>
        /// Paints renderElement through a VisualBrush stretched to 800x480 into _frameVisual on the
        /// UI thread, then rasterises and sends it on a pool thread; _renderTask keeps that work so
        /// ShutDownScreen can await it.
        /// </summary>
        public void SendFrame(Visual renderElement)
        {
            // Flipping first makes ColorArray write this frame into the other buffer than the
            // previous frame used.
            oddFrame = !oddFrame;
            Application.Current.Dispatcher.Invoke(() =>
            {
                using (var dc = _frameVisual.RenderOpen())
                {
                    var vb = new VisualBrush(renderElement);
                    dc.DrawRectangle(vb, null, new Rect(new Point(0, 0), new Size(800, 480)));
                }
            });
            _renderTask = Task.Run(RenderToFrameBuffer);

        }

        /// <summary>
        /// Draws the serial number of the device at screenNumber in white 24-unit Verdana on black
        /// at (54, 54) and sends it like a frame, but without flipping oddFrame, so it reuses the
        /// buffer of the last frame.
        /// </summary>
        public void SendIdentifyScreen(int screenNumber)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                using (var dc = _frameVisual.RenderOpen())
                {
                    dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, 800, 480));
                    GenerateText(dc,
                        Globals.alnonorLCDConnect.lcdDevices[screenNumber].SerialNumber,
                        new FontFamily("Verdana"),
                        24,
                        255, 255, 255,
                        54,
                        54,
                        0);
                }
            });

            Task.Run(RenderToFrameBuffer);
        }

        /// <summary>
        /// Draws text with its top-left at (posX, posY), rotated by rot degrees around that same
        /// point; both callers pass 0. The text is shaped for the pixels-per-dip of
        /// Globals.display.
        /// </summary>
        private static void GenerateText(DrawingContext dc, string text, FontFamily fontType, int fontSize, byte r, byte g, byte b, int posX, int posY, int rot)
        {
            var formattedText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(fontType, FontStyles.Normal, FontWeights.Light, FontStretches.Normal),
                fontSize,
                new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b)),
                VisualTreeHelper.GetDpi(Globals.display).PixelsPerDip);

            dc.PushTransform(new RotateTransform(rot, posX, posY));
            dc.DrawText(formattedText, new Point(posX, posY));
            dc.PushTransform(new RotateTransform(-rot, posX, posY));
        }



        /// <summary>
        /// Rasterising and copying run on the UI thread because _frameVisual and _rtb belong to it;
        /// pixel packing then runs on the calling pool thread and ends by handing off to Create.
        /// </summary>
        private unsafe void RenderToFrameBuffer()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _rtb.Render(_frameVisual);
                // Int32Rect.Empty copies the whole bitmap; the stride is 800 x 4 = 3200 bytes per
                // row, and 480 rows fill exactly RenderDataLength.
                _rtb.CopyPixels(Int32Rect.Empty, _renderData, RenderDataLength, 4 * 800);

                // RenderTargetBitmap.Render draws over what is already there, so clearing keeps
                // the next frame from blending with this one.
                _rtb.Clear();
            });

            ColorArray((byte*)_renderData.ToPointer());

            Create();

        }

        /// <summary>
        /// Sends one frame: an opening control transfer, then one half-size 16-bit buffer over the
        /// bulk endpoint with a 40 ms timeout.
        /// </summary>
        private void SendImage()
        {
            if (_busy)
            {
                _busyFrameCount++;
                Console.WriteLine("busy....for sure. ");
                return;
            };
            _busy = true;
            try
            {

            if(!Globals.alnonorLCDConnect.lcdDevices[_screenNumber].FirstRun)
            {
                Globals.alnonorLCDConnect.lcdDevices[_screenNumber].FirstRun = true;
            }
            // The device is opened again on every send, before the control transfer.
            Globals.alnonorLCDConnect.lcdDevices[_screenNumber].UsbDevice.Open();

            // Six-byte vendor OUT control transfer (request type 0x40, request 0xB0) that precedes
            // every bulk image write.
            byte[] startCmdBuf ={
                    0x00, 0x2C, 0x00, 0xB8, 0x0B, 0x00
                };

            var startPacket = new UsbSetupPacket(0x40, 0xB0, 0, 0, 6);
            Globals.alnonorLCDConnect.lcdDevices[_screenNumber].UsbDevice.ControlTransfer(
                in startPacket,
                startCmdBuf,
                startCmdBuf.Length,
                startCmdBuf.Length);

            // ShutDownScreen sets reconnecting, so once shutdown starts the opening control
            // transfer still goes out but no pixel data follows it.
            if (!reconnecting && !Globals.shuttingDown)
            {
                _busy = true;
                Error ec = Error.Success;
                // With oddFrame set, ColorArray last filled _imageOdd, so this sends _imageEven,
                // the buffer filled one frame earlier; the per-buffer lock keeps ColorArray from
                // rewriting it mid-transfer.
                if (oddFrame)
                {
                    lock (_imageEvenLock)
                    {

                        // Writes RenderDataLength / 2 = 768,000 bytes, one full 16-bit frame.
                        ec = _writer.Write(_imageEven, 0, RenderDataLength / 2, 40, out int transfered);

                    }
                }
                else
                {
                    lock (_imageOddLock)
                    {

                        ec = _writer.Write(_imageOdd, 0, RenderDataLength / 2, 40, out int transfered);

                    }
                }
                if (ec != Error.Success)
                    Console.WriteLine($@"Error: {ec}");
            }
            else
            {
                Console.WriteLine("busy....i think.");
            }
            }
            finally
            {
                // Cleared in finally so an exception from Open or the control transfer does not
                // leave every later frame dropped.
                _busy = false;
            }
        }

        /// <summary>
        /// Sends a two-byte vendor OUT control transfer on the same request as the frame start.
        /// </summary>
        private void QuitSleep(int screenNumber)
        {
            byte[] writeBuf ={
                    0x00, 0x29
                };

            var packet = new UsbSetupPacket(0x40, 0xB0, 0, 0, 2);
            Globals.alnonorLCDConnect.lcdDevices[screenNumber].UsbDevice.ControlTransfer(
                in packet,
                writeBuf,
                writeBuf.Length,
                writeBuf.Length);
        }

        /// <summary>
        /// Order matters. reconnecting stops pixel writes, the black frame is queued, and the
        /// backlight is turned off. Only after a 100 ms delay and the completion of _renderTask are
        /// the device closed and the buffers freed, so that render is not packing into freed
        /// memory. Being async void, it returns to its caller at the first await.
        /// </summary>
        public async void ShutDownScreen()
        {
            reconnecting = true;
            SendBlackScreen();

            Globals.alnonorLCDConnect.SetBackLight(_screenNumber, 0);
            await Task.Delay(100);
            await _renderTask;
            Globals.alnonorLCDConnect.lcdDevices[_screenNumber].UsbDevice.Close();
            Marshal.FreeHGlobal(_renderData);
            Marshal.FreeHGlobal(_imageOdd);
            Marshal.FreeHGlobal(_imageEven);

        }

        /// <summary>
        /// Packs each BGRA pixel into little-endian RGB565, with 5 bits of red, 6 of green and 5 of
        /// blue. It reads 4 bytes and writes 2 per pixel, so the output offset is i/2, and alpha at
        /// i+3 is dropped. Example: B=0x40, G=0x80, R=0xFF gives 0xF800 | 0x0400 | 0x08 = 0xFC08,
        /// stored as 0x08 then 0xFC.
        /// </summary>
        private unsafe void ColorArray(byte* rgbArray)
        {
            if (oddFrame)
            {
                // This is the same lock SendImage takes before sending this buffer.
                lock (_imageOddLock)
                {
                    var p = (byte*)(oddFrame ? _imageOdd.ToPointer() : _imageEven.ToPointer());
                    for (var i = 0; i < RenderDataLength; i += 4)
                    {
                        var pixel = (rgbArray[i + 2] & 0xF8) << 8 | (rgbArray[i + 1] & 0xFC) << 3 |
                                    (rgbArray[i] & 0xF8) >> 3;
                        p[i / 2] = (byte)pixel;
                        p[i / 2 + 1] = (byte)(pixel >> 8);
                    }
                }

            }
            else
            {
                // Even frames fill _imageEven under its own lock, mirroring the branch above.
                lock (_imageEvenLock)
                {
                    var p = (byte*)(oddFrame ? _imageOdd.ToPointer() : _imageEven.ToPointer());
                    for (var i = 0; i < RenderDataLength; i += 4)
                    {
                        var pixel = (rgbArray[i + 2] & 0xF8) << 8 | (rgbArray[i + 1] & 0xFC) << 3 |
                                    (rgbArray[i] & 0xF8) >> 3;
                        p[i / 2] = (byte)pixel;
                        p[i / 2 + 1] = (byte)(pixel >> 8);
                    }
                }
            }
        }
    }



}
