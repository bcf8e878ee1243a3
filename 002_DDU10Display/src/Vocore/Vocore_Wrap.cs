/*
 * Pushes WPF-drawn frames to a 480x854 USB display from the vocores list. SendFrame and
 * SendBlackScreen draw into _frameVisual, RenderToFrameBuffer rasterises it, and ColorArray packs
 * it into one of two 16-bit buffers chosen by oddFrame. Separately, a 40 ms timer sends the
 * current buffer over the bulk endpoint, so drawing and sending are decoupled and a send is
 * attempted every tick whether or not a new frame was drawn. Rendering, sending and ShutDownScreen
 * all hold Globals._renderLock, and _released, set under it when the buffers are freed, stops
 * later renders and sends.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Timers;
using Timer = System.Timers.Timer;
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using System.Runtime.InteropServices;
using NCalc;
using System.Threading.Tasks;

namespace DDU10Display.Vocore
{
    public class Vocore_Wrap
    {
        // ReSharper disable once MemberCanBePrivate.Global

        #region Private Fields

        private const int RenderDataLength = 1639680;

        /// <summary>
        /// One BGRA frame: 480 x 854 x 4 = 1,639,680 bytes; the two 16-bit buffers below are half
        /// that, 819,840 bytes each.
        /// </summary>
        private readonly IntPtr _renderData = Marshal.AllocHGlobal(RenderDataLength);
        private readonly IntPtr _imageOdd = Marshal.AllocHGlobal(819840);
        private readonly IntPtr _imageEven = Marshal.AllocHGlobal(819840);

        /// <summary>
        /// Portrait bitmap, 480 wide and 854 tall, at 96 DPI so units map one to one to pixels.
        /// </summary>
        private readonly RenderTargetBitmap _rtb = new RenderTargetBitmap(480, 854, 96, 96, PixelFormats.Pbgra32);
        private readonly DrawingVisual _frameVisual = new DrawingVisual();

        private readonly DrawingVisual _drawingVisual = new DrawingVisual();

        /// <summary>
        /// Flipped by SendFrame; ColorArray fills _imageOdd when set and _imageEven when clear, and
        /// SendImage sends the other one.
        /// </summary>
        private bool oddFrame;

        private bool reconnecting = false;
        /// <summary>
        /// Set under Globals._renderLock once the unmanaged buffers are freed; each later render or
        /// send checks it under the same lock and returns.
        /// </summary>
        private bool _released;
        private bool _busy;
        private int _busyFrameCount = 0;

        int _screenNumber;

        private bool _oddFrame = false;

        /// <summary>
        /// Static, so every instance shares it and StopVocoreTimers disables whichever timer the
        /// latest InitialiseVocoreTimers created.
        /// </summary>
        private static Timer VocoreCreateFrameTimer;

        UsbEndpointWriter _writer;

        #endregion
        /// <summary>
        /// Opens the bulk writer on endpoint 2 and starts a repeating 40 ms timer whose Elapsed
        /// handler, Create, runs on the thread pool; must run before any send.
        /// </summary>
        public void InitialiseVocoreTimers(int screenNumber)
        {
            _screenNumber = screenNumber;

            _writer = Globals.vocoreConnect.vocores[_screenNumber].UsbDevice.OpenEndpointWriter(WriteEndpointID.Ep02, EndpointType.Bulk);
            VocoreCreateFrameTimer = new Timer(40);
            VocoreCreateFrameTimer.Elapsed += Create;
            VocoreCreateFrameTimer.AutoReset = true;
            VocoreCreateFrameTimer.Enabled = true;
        }

        public void StopVocoreTimers()
        {
            if (VocoreCreateFrameTimer != null)
            {
                VocoreCreateFrameTimer.Enabled = false;
            }

        }

        /// <summary>
        /// Each tick starts one SendImage on the thread pool; once shutdown is flagged it disables
        /// the timer instead.
        /// </summary>
        private void Create(object obj, ElapsedEventArgs e)
        {

            if (Globals.shuttingDown)
            {
                StopVocoreTimers();
                return;

            }

            Task.Run(SendImage);

        }
        /// <summary>
        /// Routes an all-black 480x854 visual through SendFrame; the nested Invoke runs inline
        /// because this is already the UI thread.
        /// </summary>
        public void SendBlackScreen()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, 480, 854));
                }

                SendFrame(dv);
            });
        }

        /// <summary>
        /// Scales renderElement into the 480x854 frame through a VisualBrush on the UI thread, then
        /// rasterises it on the thread pool without waiting; the timer, not this method, sends it.
        /// </summary>
        public void SendFrame(Visual renderElement)
        {
            oddFrame = !oddFrame;
            Application.Current.Dispatcher.Invoke(() =>
            {
                using (var dc = _frameVisual.RenderOpen())
                {
                    var vb = new VisualBrush(renderElement);
                    dc.DrawRectangle(vb, null, new Rect(new Point(0, 0), new Size(480, 854)));
                }
            });
            Task.Run(RenderToFrameBuffer);

        }

        /// <summary>
        /// Draws the serial number of screenNumber in white on black at (54, 54) and rasterises it
        /// without flipping oddFrame, so it overwrites the buffer of the last frame.
        /// </summary>
        public void SendIdentifyScreen(int screenNumber)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                using (var dc = _frameVisual.RenderOpen())
                {
                    dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, 854, 480));
                    GenerateText(dc,
                        Globals.vocoreConnect.vocores[screenNumber].SerialNumber,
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
        /// Draws text at (posX, posY) rotated rot degrees about that point; the only caller passes
        /// 0.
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
        /// Holds Globals._renderLock across the UI-thread rasterisation and the packing, so a send
        /// never reads a buffer mid-pack and ShutDownScreen cannot free memory partway through; the
        /// stride is 480 x 4 = 1920 bytes per row.
        /// </summary>
        private unsafe void RenderToFrameBuffer()
        {
            lock (Globals._renderLock)
            {
                if (_released)
                    return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _rtb.Render(_frameVisual);
                    _rtb.CopyPixels(Int32Rect.Empty, _renderData, RenderDataLength, 480 * 4);

                    // Cleared after copying so the next Render starts from a blank bitmap instead
                    // of drawing over this frame.
                    _rtb.Clear();
                });

                ColorArray((byte*)_renderData.ToPointer());
            }
        }

        /// <summary>
        /// Runs under Globals._renderLock, so sends and renders take turns, across every object
        /// that takes that same lock.
        /// </summary>
        private void SendImage()
        {
            lock (Globals._renderLock)
            {
                if (_released)
                    return;
                if (_busy)
                {
                    _busyFrameCount++;
                    Console.WriteLine("busy....for sure. ");
                    return;
                }
                ;

                // The first send to a device entry also sets its backlight to full and issues
                // QuitSleep before marking FirstRun; Vocore's rescan creates fresh entries, so
                // this runs again after one.
                if (!Globals.vocoreConnect.vocores[_screenNumber].FirstRun)
                {
                    Globals.vocoreConnect.SetBackLight(_screenNumber, 255);
                    QuitSleep(_screenNumber);
                    Globals.vocoreConnect.vocores[_screenNumber].FirstRun = true;
                }


                // Six-byte vendor OUT transfer sent before each bulk image write.
                byte[] buf ={
                    0x00, 0x2C, 0x80, 0x82, 0x0C, 0x00
                };
                var packet = new UsbSetupPacket(0x40, 0xB0, 0, 0, 6);
                Globals.vocoreConnect.vocores[_screenNumber].UsbDevice.ControlTransfer(
                    in packet,
                    buf,
                    buf.Length,
                    buf.Length);

                if (!reconnecting && !Globals.shuttingDown)
                {
                    _busy = true;
                    Error ec = Error.Success;
                    // With oddFrame set, the latest frame went into _imageOdd, so _imageEven,
                    // filled one frame before, is sent: 819,840 bytes with a 60 ms timeout.
                    if (oddFrame)
                    {
                        ec = _writer.Write(_imageEven, 0, 819840, 60, out var transfered);

                    }
                    else
                    {
                        ec = _writer.Write(_imageOdd, 0, 819840, 60, out var transfered);
                    }
                    if (ec != Error.Success)
                        Console.WriteLine($@"Error: {ec}");
                }
                else
                {
                    Console.WriteLine("busy....i think.");
                }
                _busy = false;

            }

        }

        /// <summary>
        /// Two-byte vendor OUT transfer on the same request as the frame start; SendImage sends it
        /// once per device entry, after the backlight.
        /// </summary>
        private void QuitSleep(int screenNumber)
        {
            byte[] buf ={
                    0x00, 0x29
                };
            var packet = new UsbSetupPacket(0x40, 0xB0, 0, 0, 2);
            Globals.vocoreConnect.vocores[screenNumber].UsbDevice.ControlTransfer(
                in packet,
                buf,
                buf.Length,
                buf.Length);
        }

        /// <summary>
        /// Stops pixel writes through reconnecting, queues a black frame and turns the backlight
        /// off. After 100 ms, under Globals._renderLock, it marks _released, closes the device and
        /// frees the buffers, so any render or send still queued returns instead of using freed
        /// memory. Being async void, it returns to its caller at the await.
        /// </summary>
        public async void ShutDownScreen()
        {
            reconnecting = true;
            SendBlackScreen();

            Globals.vocoreConnect.SetBackLight(_screenNumber, 0);
            await Task.Delay(100);
            lock (Globals._renderLock)
            {
                _released = true;
                Globals.vocoreConnect.vocores[_screenNumber].UsbDevice.Close();
                Marshal.FreeHGlobal(_renderData);
                Marshal.FreeHGlobal(_imageOdd);
                Marshal.FreeHGlobal(_imageEven);
            }

        }

        /// <summary>
        /// Same BGRA-to-little-endian-RGB565 packing as AlnonorLCD_Wrap, 4 bytes in and 2 out per
        /// pixel, with no per-buffer lock because both callers hold Globals._renderLock. Example:
        /// white (FF FF FF) gives 0xFFFF, stored as FF FF, and black gives 0x0000.
        /// </summary>
        private unsafe void ColorArray(byte* rgbArray)
        {
            var p = (byte*)(oddFrame ? _imageOdd.ToPointer() : _imageEven.ToPointer());
            for (var i = 0; i < RenderDataLength; i += 4)
            {
                var pixel = (rgbArray[i + 2] & 0xF8) << 8 | (rgbArray[i + 1] & 0xFC) << 3 | (rgbArray[i] & 0xF8) >> 3;
                p[i / 2] = (byte)pixel;
                p[i / 2 + 1] = (byte)(pixel >> 8);
            }
        }
    }



}
