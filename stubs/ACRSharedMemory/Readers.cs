// Stand-in for the private ACRSharedMemory library's readers ACR (AC, ACC, AC Rally) and ACEvo (AC EVO):
// Start() polls each page's map at its interval and raises its event with the page read; where the game
// does not run, or off Windows, the maps do not open, no event is raised and IsConnected stays false.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace ACRSharedMemory
{
    /// <summary>
    /// ACR and ACEvo each build three PagePoller timers in Start, one per page, after Stop has
    /// disposed any earlier ones. Each timer fires at once and then every interval, with a floor of
    /// 1 ms, and it skips a tick while the previous one still runs. Each tick copies up to the
    /// struct's size from the view into a pinned buffer, marshals it into the struct and raises the
    /// event on that timer thread. ACR stores the latest physics WaterTemp and writes it into every
    /// graphics struct before raising GraphicsUpdated.
    /// </summary>
    public class PhysicsEventArgs : EventArgs
    {
        public PhysicsEventArgs(Physics physics) { Physics = physics; }
        public Physics Physics { get; }
    }

    public class GraphicsEventArgs : EventArgs
    {
        public GraphicsEventArgs(Graphics graphics) { Graphics = graphics; }
        public Graphics Graphics { get; }
    }

    public class StaticInfoEventArgs : EventArgs
    {
        public StaticInfoEventArgs(StaticInfo staticInfo) { StaticInfo = staticInfo; }
        public StaticInfo StaticInfo { get; }
    }

    public class PhysicsEvoEventArgs : EventArgs
    {
        public PhysicsEvoEventArgs(PhysicsEvo physics) { Physics = physics; }
        public PhysicsEvo Physics { get; }
    }

    public class GraphicsEvoEventArgs : EventArgs
    {
        public GraphicsEvoEventArgs(GraphicsEvo graphics) { Graphics = graphics; }
        public GraphicsEvo Graphics { get; }
    }

    public class StaticInfoEvoEventArgs : EventArgs
    {
        public StaticInfoEvoEventArgs(StaticInfoEvo staticInfo) { StaticInfo = staticInfo; }
        public StaticInfoEvo StaticInfo { get; }
    }

    public class ACR
    {
        private readonly List<PagePoller> _pollers = new List<PagePoller>();
        private float _waterTemp;

        public event EventHandler<PhysicsEventArgs> PhysicsUpdated;
        public event EventHandler<GraphicsEventArgs> GraphicsUpdated;
        public event EventHandler<StaticInfoEventArgs> StaticInfoUpdated;

        public double PhysicsInterval { get; set; } = 10;
        public double GraphicsInterval { get; set; } = 1000;
        public double StaticInfoInterval { get; set; } = 1000;
        public bool IsRunning { get; private set; }

        public void Start()
        {
            Stop();
            IsRunning = true;
            _pollers.Add(PagePoller.Start<Physics>(@"Local\acpmf_physics", PhysicsInterval, physics =>
            {
                _waterTemp = physics.WaterTemp;
                PhysicsUpdated?.Invoke(this, new PhysicsEventArgs(physics));
            }));
            _pollers.Add(PagePoller.Start<Graphics>(@"Local\acpmf_graphics", GraphicsInterval, graphics =>
            {
                graphics.WaterTemp = _waterTemp;
                GraphicsUpdated?.Invoke(this, new GraphicsEventArgs(graphics));
            }));
            _pollers.Add(PagePoller.Start<StaticInfo>(@"Local\acpmf_static", StaticInfoInterval,
                staticInfo => StaticInfoUpdated?.Invoke(this, new StaticInfoEventArgs(staticInfo))));
        }

        public void Stop()
        {
            IsRunning = false;
            _pollers.ForEach(p => p.Dispose());
            _pollers.Clear();
        }
    }

    public class ACEvo
    {
        private readonly List<PagePoller> _pollers = new List<PagePoller>();

        public event EventHandler<PhysicsEvoEventArgs> PhysicsUpdated;
        public event EventHandler<GraphicsEvoEventArgs> GraphicsUpdated;
        public event EventHandler<StaticInfoEvoEventArgs> StaticInfoUpdated;

        public double PhysicsInterval { get; set; } = 10;
        public double GraphicsInterval { get; set; } = 1000;
        public double StaticInfoInterval { get; set; } = 1000;
        public bool IsRunning { get; private set; }

        public void Start()
        {
            Stop();
            IsRunning = true;
            _pollers.Add(PagePoller.Start<PhysicsEvo>(@"Local\acevo_pmf_physics", PhysicsInterval,
                physics => PhysicsUpdated?.Invoke(this, new PhysicsEvoEventArgs(physics))));
            _pollers.Add(PagePoller.Start<GraphicsEvo>(@"Local\acevo_pmf_graphics", GraphicsInterval,
                graphics => GraphicsUpdated?.Invoke(this, new GraphicsEvoEventArgs(graphics))));
            _pollers.Add(PagePoller.Start<StaticInfoEvo>(@"Local\acevo_pmf_static", StaticInfoInterval,
                staticInfo => StaticInfoUpdated?.Invoke(this, new StaticInfoEvoEventArgs(staticInfo))));
        }

        public void Stop()
        {
            IsRunning = false;
            _pollers.ForEach(p => p.Dispose());
            _pollers.Clear();
        }
    }

    // Reads one page from its map on a timer; the map is (re)opened until the game provides it.
    internal sealed class PagePoller : IDisposable
    {
        private readonly string _name;
        private readonly Func<MemoryMappedViewAccessor, bool> _read;
        private readonly Timer _timer;
        private MemoryMappedFile _map;
        private MemoryMappedViewAccessor _view;
        private int _busy;

        private PagePoller(string name, double interval, Func<MemoryMappedViewAccessor, bool> read)
        {
            _name = name;
            _read = read;
            var period = TimeSpan.FromMilliseconds(Math.Max(1, interval));
            _timer = new Timer(_ => Poll(), null, TimeSpan.Zero, period);
        }

        public static PagePoller Start<T>(string name, double interval, Action<T> updated) where T : struct
        {
            return new PagePoller(name, interval, view =>
            {
                var buffer = new byte[Marshal.SizeOf<T>()];
                view.ReadArray(0, buffer, 0, (int)Math.Min(buffer.Length, view.Capacity));
                var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    updated(Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject()));
                }
                finally
                {
                    handle.Free();
                }
                return true;
            });
        }

        private void Poll()
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1)
                return;
            try
            {
                if (_view == null)
                {
                    _map = MemoryMappedFile.OpenExisting(_name, MemoryMappedFileRights.Read);
                    _view = _map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                }
                _read(_view);
            }
            catch (Exception ex) when (ex is IOException || ex is PlatformNotSupportedException || ex is UnauthorizedAccessException)
            {
                Close();
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        private void Close()
        {
            _view?.Dispose();
            _map?.Dispose();
            _view = null;
            _map = null;
        }

        public void Dispose()
        {
            _timer.Dispose();
            Close();
        }
    }
}
