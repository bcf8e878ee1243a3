/*
 * Tests the DDU10 display plugin without a screen or USB device. Dash JSON is deserialized into
 * the GridDash page model, and shipped dashes are loaded through DashManager and checked against
 * DataStruct. Device arguments are mapped to drivers, and VocoreManager's private frame conversion
 * and send loop are reached by reflection on an instance built without its constructor. The
 * send-loop test swaps the USB device and endpoint writer for recording fakes, so the exact buffer
 * handed to USB can be checked. DoubleBufferManager is driven directly for the hand-off of the
 * front buffer between the send loop and Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using DDU10Display;
using DDU10Display.DDUDrivers;
using DDU10Display.Rendering;
using DDU10Display.Vocore;
using JsonKnownTypes;
using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using Newtonsoft.Json;
using SimDataStruct;
using Xunit;
using DashManager = RaceDirector.Classes.DashManager;
using SettingsManager = RaceDirector.Classes.SettingsManager;

namespace RaceDirector.Tests.DDU10Display
{
    // The display plugin's paths that touch no WPF type. VocoreManager's constructor builds WPF render objects,
    // so its frame conversion and send loop run on an instance made without it.
    public class DisplayPluginTests
    {
        /// <summary>
        /// One RGB565 frame: 854 × 480 pixels at 2 bytes each, 819,840 bytes; the conversion and
        /// send-loop tests both measure against it.
        /// </summary>
        private const int VocoreFrameLength = 854 * 480 * 2;

        /// <summary>
        /// A static constructor runs once, before the first test of the class, so the type lookup
        /// is in place before any GridDash is deserialized.
        /// </summary>
        static DisplayPluginTests()
        {
            // JsonKnownTypes looks for PageItem's kinds among all types of the plugin assembly; here its WPF types
            // do not load, so it is handed the ones that do
            JsonKnownTypesSettingsManager.GetDerivedByBase = parent =>
            {
                try
                {
                    // GetTypes throws ReflectionTypeLoadException as a whole as soon as any type
                    // of the assembly fails to load.
                    return parent.Assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // Types holds null in each slot whose type failed to load; only the loaded
                    // ones are handed back.
                    return ex.Types.Where(type => type != null).ToArray();
                }
            };
        }

        [Fact]
        public void DashFileLoadsIntoTheModel()
        {
            // Each item's "type" string picks its PageItem class; the group and the instance nest
            // items of their own, and the rectangle has no bindings key at all.
            const string json = @"{ ""Name"": ""Basic"", ""author"": ""a"", ""pages"": [
                { ""page"": 0, ""items"": [
                    { ""type"": ""text"", ""X"": 10, ""Y"": 20, ""font"": ""Arial"", ""text"": ""N"",
                      ""bindings"": [ { ""property"": ""text"", ""expression"": ""[dd.gear]"", ""format"": ""0"", ""updateInterval"": 100, ""fallback"": ""-"" } ] },
                    { ""type"": ""group"", ""X"": 100, ""Y"": 50, ""items"": [ { ""type"": ""rectangle"", ""X"": 110, ""Y"": 60, ""fill"": ""#FF0000"" } ] },
                    { ""type"": ""instance"", ""X"": 5, ""items"": [ { ""type"": ""text"", ""text"": ""RPM"" } ] } ] },
                { ""page"": 1, ""items"": [] } ] }";

            var dash = JsonConvert.DeserializeObject<GridDash>(json);

            // Pages keep their numbers and their order as written.
            Assert.Equal(new[] { 0, 1 }, new[] { dash.pages[0].page, dash.pages[1].page });
            var text = Assert.IsType<PageText>(dash.pages[0].items[0]);
            Assert.Equal((10.0, 20.0, "Arial"), (text.X, text.Y, text.font));
            var binding = Assert.Single(text.bindings);
            // The fallback is cast to object so the tuple's element types line up with the
            // binding's fields.
            Assert.Equal(("text", "[dd.gear]", "0", 100, (object)"-"), (binding.property, binding.expression, binding.format, binding.updateInterval, binding.fallback));
            var group = Assert.IsType<PageGroup>(dash.pages[0].items[1]);
            var rectangle = Assert.IsType<PageRectangle>(Assert.Single(group.items));
            Assert.Equal("#FF0000", rectangle.fill);
            // A rectangle whose JSON has no bindings still gets an empty, non-null bindings list.
            Assert.Empty(rectangle.bindings);
            // The instance keeps its nested items, here one text item with no position.
            Assert.IsType<PageText>(Assert.Single(Assert.IsType<PageInstance>(dash.pages[0].items[2]).items));
        }

        [Fact]
        public void ShippedDashesLoadForEachDashTypeAndDraw()
        {
            // DDU10 reads Settings\Dash\DDU10Dash, the DDU5 and the wheel screens GetDataPath(.., "dashes")
            foreach (var (folder, device) in new[] { (Path.Combine(AppContext.BaseDirectory, "Settings", "Dash", "DDU10Dash"), "DDU10"), (SettingsManager.GetDataPath("W15", "dashes"), "Mercedes_W15") })
            {
                // LoadDashes returns the dashes of one folder for one device type; the first one
                // found is checked.
                var dash = DashManager.LoadDashes(folder, device).First();
                Assert.NotEmpty(dash.pages);

                // the file DisplayDevice.SetDash hands the plugin: <dash type>\<Name, spaces as _>.json
                var model = JsonConvert.DeserializeObject<GridDash>(File.ReadAllText(Path.Combine(folder, dash.Name.Replace(" ", "_") + ".json")));
                // All bindings of all items on all pages are flattened in page and item order, so
                // the shipped dash must bind exactly gear, speed and RPM, in that order.
                var expressions = model.pages.SelectMany(page => page.items).SelectMany(item => item.bindings).Select(binding => binding.expression).ToList();
                Assert.Equal(new[] { "[dd.gear]", "[dd.speed]", "[dd.RPM]" }, expressions);
                // An expression such as "[dd.gear]" is trimmed to "dd.gear" and split at the dot
                // to "gear", which must name a DataStruct field; a binding to a missing field
                // fails here.
                Assert.All(expressions, expression => Assert.NotNull(typeof(DataStruct).GetField(expression.Trim('[', ']').Split('.')[1])));
            }
        }

        // A broken or empty file in a dash folder is skipped; the folder's other dashes still load.
        [Fact]
        public void BrokenDashFilesAreSkipped()
        {
            // A fresh temporary folder, so only the three files written here are seen.
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "Good.json"), @"{ ""Name"": ""Good"", ""pages"": [] }");
            // Cut.json stops mid-object and Empty.json has no content: neither parses, which
            // leaves Good as the single dash.
            File.WriteAllText(Path.Combine(dir, "Cut.json"), @"{ ""Name"": ");
            File.WriteAllText(Path.Combine(dir, "Empty.json"), "");
            try
            {
                Assert.Equal("Good", Assert.Single(DashManager.LoadDashes(dir, "BrokenDashFiles")).Name);
            }
            finally
            {
                // Deleted with its files whether or not the assertion holds.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void EachArgumentFormChoosesItsDriver()
        {
            // VoCoreDevice: "<type> <serial>"
            Assert.IsType<DDU5>(Program.CreateDriver(Program.GetDevice("DDU5")));
            // AlnonorLCDDevice: "<type> <type>-<serial> <serial>"
            Assert.IsType<AlnonorLCD>(Program.CreateDriver(Program.GetDevice("DDU5V2")));
            // DDU5V2 and Mercedes_W15 map to DDUDevice values of their own (W15 for the latter),
            // not to the fallback an unknown type gets.
            Assert.Equal(DDUDevice.DDU5V2, Program.GetDevice("DDU5V2"));
            Assert.Equal(DDUDevice.W15, Program.GetDevice("Mercedes_W15"));
            // HDMIDevice: "type <display name>"
            Assert.IsType<DDU10>(Program.CreateDriver(Program.GetDevice("type")));
            // a type the plugin does not know draws in a window
            Assert.IsType<VirtualDDU>(Program.CreateDriver(Program.GetDevice("Unknown")));
        }

        [Fact]
        public void FrameConvertsToRgb565AtTheVocoreSize()
        {
            // Source frame in BGRA, 4 bytes a pixel at the same 854 × 480 size.
            var source = new byte[854 * 480 * 4];
            source[2] = 0xFF;                   // first pixel red (BGRA)
            source[source.Length - 4] = 0xFF;   // last pixel blue
            // Two bytes longer than a frame and set to 0xAA, so the test sees whether the
            // conversion writes past the frame's end.
            var frame = new byte[VocoreFrameLength + 2];
            frame[VocoreFrameLength] = frame[VocoreFrameLength + 1] = 0xAA;
            // Pinned so the addresses handed to the method stay fixed while it reads and writes
            // through them.
            var sourceHandle = GCHandle.Alloc(source, GCHandleType.Pinned);
            var frameHandle = GCHandle.Alloc(frame, GCHandleType.Pinned);

            // Invoked on an object made without running its constructor, which would build WPF
            // render objects.
            typeof(VocoreManager).GetMethod("ColorArrayToBuffer", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(RuntimeHelpers.GetUninitializedObject(typeof(VocoreManager)),
                    new object[] { sourceHandle.AddrOfPinnedObject(), frameHandle.AddrOfPinnedObject() });
            sourceHandle.Free();
            frameHandle.Free();

            // Full red becomes 0xF800 in RGB565, stored little-endian as 00 F8.
            Assert.Equal(new byte[] { 0x00, 0xF8 }, frame[..2]);
            // The last pixel's full blue becomes 0x001F, stored as 1F 00, and the two 0xAA bytes
            // after the frame are left as they were.
            Assert.Equal(new byte[] { 0x1F, 0x00, 0xAA, 0xAA }, frame[^4..]);
        }

        [Fact]
        public void SendLoopHandsTheWholeFrameToTheUsbWriter()
        {
            // Made without its constructor, so every field starts as null or zero; the fields the
            // send loop uses are set below by reflection.
            var manager = (VocoreManager)RuntimeHelpers.GetUninitializedObject(typeof(VocoreManager));
            var writer = new RecordingWriter();
            var device = new RecordingDevice(writer);
            using var buffers = new DoubleBufferManager(VocoreFrameLength);
            // Writing and committing a back buffer gives the loop a front frame to send; frame is
            // that buffer's address.
            var frame = buffers.GetBackBufferForWrite();
            buffers.CommitBackBuffer();
            using var cancellation = new CancellationTokenSource();
            SetField(manager, "_usbDevice", device);
            SetField(manager, "_writer", writer);
            SetField(manager, "_doubleBuffer", buffers);
            // Set as well, since on the uninitialized object it would otherwise stay null.
            SetField(manager, "_usbLock", new object());

            // SendLoop runs until its token is cancelled, so it gets its own thread and the test
            // waits on the writer instead.
            var loop = new Thread(() => typeof(VocoreManager).GetMethod("SendLoop", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(manager, new object[] { cancellation.Token }));
            loop.Start();
            // Up to 5 seconds for the first write; the loop is cancelled and joined only after it,
            // so the recorded values are final when asserted.
            Assert.True(writer.Written.Wait(5000));
            cancellation.Cancel();
            loop.Join();

            // The committed frame goes to the writer in a single call, at the same address, from
            // offset 0 and with its full length.
            Assert.Equal((frame, 0, VocoreFrameLength), (writer.Buffer, writer.Offset, writer.Count));
            // The last control transfer the device saw carries these request type and request
            // values.
            Assert.Equal((0x40, 0xB0), (device.Setup.RequestType, device.Setup.Request));
        }

        // Disposed at shutdown while the send loop reads the front buffer: the buffer is freed when the loop
        // releases it, not under it.
        [Fact]
        public void FrontBufferHeldBySendLoopOutlivesDispose()
        {
            var buffers = new DoubleBufferManager(VocoreFrameLength);
            buffers.GetBackBufferForWrite();
            buffers.CommitBackBuffer();
            // The send loop's side of the hand-off: the front buffer is held for reading.
            var held = buffers.AcquireFrontBufferForRead();
            var front = typeof(DoubleBufferManager).GetField("_frontBuffer", BindingFlags.NonPublic | BindingFlags.Instance);

            // Dispose while the buffer is held leaves it allocated; the field still holds the held
            // pointer.
            buffers.Dispose();
            Assert.Equal(held, (IntPtr)front.GetValue(buffers));

            // Releasing the hold is what frees it, and the field is set back to zero.
            buffers.ReleaseFrontBuffer();
            Assert.Equal(IntPtr.Zero, (IntPtr)front.GetValue(buffers));
        }

        private static void SetField(object target, string name, object value)
        {
            // GetField returns null for a wrong name and SetValue then throws
            // NullReferenceException, so a renamed field fails the test at once.
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        /// <summary>
        /// Endpoint writer that keeps the arguments of its first write only and reports every write
        /// as complete, so the send loop keeps running.
        /// </summary>
        private class RecordingWriter : UsbEndpointWriter
        {
            public readonly ManualResetEventSlim Written = new ManualResetEventSlim();
            public IntPtr Buffer;
            public int Offset;
            public int Count;

            public override Error Write(IntPtr buffer, int offset, int count, int timeout, out int transferLength)
            {
                // Later frames sent by the loop do not overwrite the recorded call while the test
                // reads it.
                if (!Written.IsSet)
                {
                    (Buffer, Offset, Count) = (buffer, offset, count);
                    Written.Set();
                }

                // Every write reports all its bytes transferred, with success.
                transferLength = count;
                return Error.Success;
            }
        }

        private class RecordingDevice : IUsbDevice
        {
            private readonly UsbEndpointWriter _writer;
            public UsbSetupPacket Setup;

            public RecordingDevice(UsbEndpointWriter writer)
            {
                _writer = writer;
            }

            public ushort VendorId => 0xC872;
            public ushort ProductId => 0x1004;
            public UsbDeviceInfo Info => null;
            public bool IsOpen => true;
            public bool TryOpen() => true;
            public void Open() { }
            public void Close() { }
            public void SetConfiguration(int config) { }
            public bool ClaimInterface(int interfaceId) => true;
            public bool ReleaseInterface(int interfaceId) => true;
            public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpointId, EndpointType endpointType) => _writer;
            public void Dispose() { }

            public int ControlTransfer(in UsbSetupPacket setupPacket, byte[] buffer, int offset, int length)
            {
                // Only the latest setup packet is kept; returning length reports the whole
                // transfer as done.
                Setup = setupPacket;
                return length;
            }
        }
    }
}
