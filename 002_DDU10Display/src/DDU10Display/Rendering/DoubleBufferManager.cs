using System;
using System.Runtime.InteropServices;

namespace DDU10Display.Rendering
{
    /// <summary>
    /// Two unmanaged frame buffers between the renderer and the USB send loop: the renderer fills the back buffer
    /// and commits it, the send loop reads the front buffer, which always holds the most recent complete frame.
    /// </summary>
    public class DoubleBufferManager : IDisposable
    {
        /// <summary>
        /// Guards both pointers and every flag; all public members take it.
        /// </summary>
        private readonly object _lock = new object();
        private IntPtr _frontBuffer;
        private IntPtr _backBuffer;
        private bool _hasFrame;
        private bool _frontInUse;
        private bool _swapPending;
        private bool _disposed;

        private long _framesCommitted;
        private long _framesRead;
        private long _framesDropped;

        /// <summary>
        /// Buffer contents start uninitialised; no frame is handed out until the first commit sets
        /// _hasFrame.
        /// </summary>
        public DoubleBufferManager(int bufferSize)
        {
            _frontBuffer = Marshal.AllocHGlobal(bufferSize);
            _backBuffer = Marshal.AllocHGlobal(bufferSize);
        }

        /// <summary>
        /// The most recent complete frame, or IntPtr.Zero before the first one. Release it with ReleaseFrontBuffer.
        /// </summary>
        public IntPtr AcquireFrontBufferForRead()
        {
            lock (_lock)
            {
                if (_disposed || !_hasFrame)
                {
                    return IntPtr.Zero;
                }

                // While this flag is set, a commit only marks the swap as pending, so the reader's
                // buffer is never swapped out beneath it.
                _frontInUse = true;
                _framesRead++;
                return _frontBuffer;
            }
        }

        public void ReleaseFrontBuffer()
        {
            lock (_lock)
            {
                _frontInUse = false;
                // A Dispose that ran while the front buffer was held left the freeing to this
                // call.
                if (_disposed)
                {
                    FreeBuffers();
                    return;
                }

                // A frame committed during the read becomes the front buffer now, so the next
                // acquire returns it.
                if (_swapPending)
                {
                    Swap();
                }
            }
        }

        /// <summary>
        /// The buffer to render the next frame into, or IntPtr.Zero while the last committed frame still waits
        /// for the send loop to release the front buffer (the new frame is dropped).
        /// </summary>
        public IntPtr GetBackBufferForWrite()
        {
            lock (_lock)
            {
                // While a swap is pending, the back buffer holds the committed frame; handing it
                // out again would overwrite that frame, so the new one counts as dropped.
                if (_disposed || _swapPending)
                {
                    _framesDropped++;
                    return IntPtr.Zero;
                }

                return _backBuffer;
            }
        }

        public void CommitBackBuffer()
        {
            lock (_lock)
            {
                _framesCommitted++;
                // Swaps at once unless the reader holds the front buffer.
                if (_frontInUse)
                {
                    _swapPending = true;
                }
                else
                {
                    Swap();
                }
            }
        }

        public string GetStats()
        {
            lock (_lock)
            {
                return $"Frames committed: {_framesCommitted}, read: {_framesRead}, dropped: {_framesDropped}";
            }
        }

        /// <summary>
        /// Caller must hold _lock.
        /// </summary>
        private void Swap()
        {
            (_frontBuffer, _backBuffer) = (_backBuffer, _frontBuffer);
            _hasFrame = true;
            _swapPending = false;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // The reader still holds the front buffer, so ReleaseFrontBuffer frees both
                // buffers later; a second Dispose does nothing.
                if (_frontInUse)
                {
                    return;
                }

                FreeBuffers();
            }
        }

        private void FreeBuffers()
        {
            Marshal.FreeHGlobal(_frontBuffer);
            Marshal.FreeHGlobal(_backBuffer);
            // Zeroed so that no stale address survives the free.
            _frontBuffer = IntPtr.Zero;
            _backBuffer = IntPtr.Zero;
        }
    }
}
