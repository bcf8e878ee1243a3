/*
 * Shares one marshalled struct between processes through a named memory-mapped file, guarded by a
 * named mutex. InitialiseSimData creates or opens the "srd-data" mapping for
 * SimDataStruct.DataStruct and stores it in SimData. SharedMemoryObject opens or creates the
 * mapping and mutex, then keeps one view stream over the mapping. Read locks the mutex, pins the
 * view and marshals its bytes into a new T. Write locks, marshals T into a private unmanaged
 * buffer, copies that into a reused byte array and writes it at offset 0. After Close or Dispose,
 * Read returns default and Write does nothing.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using Application = System.Windows.Application;
using File = System.IO.File;


namespace RaceDirector.Classes
{
    public static unsafe class MemoryMappedFileManager
    {

        /// <summary>
        /// Null until InitialiseSimData runs, so callers must initialise it before reading or
        /// writing.
        /// </summary>
        public static SharedMemoryObject<SimDataStruct.DataStruct> SimData;

        public static void InitialiseSimData()
        {
            Logging.Info($"[MemoryMappedFileManager] DataStruct size: {Marshal.SizeOf<SimDataStruct.DataStruct>()} bytes");
            // openExisting is false, so the mapping is created if absent or opened if another
            // process already made it. useMutex defaults to true, so "srd-data-mutex" is used as
            // well.
            SimData = new SharedMemoryObject<SimDataStruct.DataStruct>("srd-data", false);
        }

        /// <summary>
        /// T must be marshallable by Marshal.SizeOf and PtrToStructure, and every process sharing
        /// the mapping must use the same layout for it.
        /// </summary>
        public class SharedMemoryObject<T> : IDisposable where T : struct
        {
            private bool _disposed = false;

            public SharedMemoryObject(string name, bool openExisting, bool useMutex = true, bool readOnly = false)
            {
                _name = name;
                _readOnly = readOnly;
                SettingsManager.Read();

                // The mapping, the byte buffer and the unmanaged buffer are all sized to the
                // marshalled size of T, so each read and write covers exactly that many bytes from
                // offset 0.
                _size = Marshal.SizeOf<T>();
                _dataBuffer = new byte[_size];

                if (openExisting)
                {
                    // Opening throws if no mapping of this name exists yet. readOnly requests only
                    // read rights.
                    mmf = readOnly
                        ? MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read)
                        : MemoryMappedFile.OpenExisting(name);
                    Logging.Info("Found shared memory file: " + name);

                    if (useMutex)
                    {
                        try
                        {
                            _mutex = Mutex.OpenExisting(name + "-mutex");
                        }
                        catch (WaitHandleCannotBeOpenedException ex)
                        {
                            // Rethrown with its own message so callers can tell a missing mutex
                            // apart from a missing mapping.
                            throw new WaitHandleCannotBeOpenedException("Mutex open failed", ex);
                        }

                        Logging.Info("Found mutex: " + name + "-mutex");
                    }
                }
                else
                {
                    // If a mapping with this name already exists, it is opened instead of a new
                    // one being created.
                    mmf = MemoryMappedFile.CreateOrOpen(name, _size);
                    Logging.Info("Created new shared memory file: " + name);

                    if (useMutex)
                    {
                        // initiallyOwned is false, so constructing never takes the lock.
                        // isNewMutex only decides which line is logged.
                        _mutex = new Mutex(false, name + "-mutex", out bool isNewMutex);
                        if (isNewMutex)
                        {
                            Logging.Info("Created new mutex: " + name + "-mutex");
                        }
                        else
                        {
                            Logging.Info("Opened existing mutex: " + name + "-mutex");
                        }
                    }
                }

                // A size of 0 maps the view over the whole mapping. The read-only view matches the
                // Read rights requested when opening.
                _viewStream = readOnly
                    ? mmf.CreateViewStream(0, 0, MemoryMappedFileAccess.Read)
                    : mmf.CreateViewStream();
            }

            /// <summary>
            /// Repeat calls do nothing because of _disposed. ObjectDisposedException from each
            /// handle is swallowed so that one handle already being disposed does not stop the rest
            /// from being released.
            /// </summary>
            public void Close()
            {
                if (_disposed) return;
                
                Logging.Info("Closing shared memory file: " + _name);
                
                try
                {
                    _mutex?.Dispose();
                }
                catch (ObjectDisposedException) { }
                
                try
                {
                    _viewStream?.Dispose();
                }
                catch (ObjectDisposedException) { }
                
                try
                {
                    mmf?.Dispose();
                }
                catch (ObjectDisposedException) { }

                // Free the unmanaged StructureToPtr buffer.
                try
                {
                    // ptr is reset to zero so the finalizer and GetBytesFromDataStruct treat the
                    // buffer as gone.
                    if (ptr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptr);
                        ptr = IntPtr.Zero;
                        Logging.Info($"Freed unmanaged memory for '{_name}'");
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error($"Error freeing unmanaged memory for '{_name}': " + ex.Message, ex);
                }
                
                _disposed = true;
            }

            /// <summary>
            /// Returns default(T) when the object is disposed, or when a handle is disposed during
            /// the read.
            /// </summary>
            public T Read()
            {
                if (_disposed)
                {
                    Logging.Warn($"SharedMemoryObject.Read: Cannot read from '{_name}' - object is disposed");
                    return default;
                }
                
                // These flags let finally release only what was actually taken, in the reverse
                // order of taking it.
                bool locked = false;
                bool pointerAcquired = false;
                try
                {
                    // Without a mutex (useMutex false), or when its handle is closed, the view is
                    // read without locking.
                    if (_mutex != null && !_mutex.SafeWaitHandle.IsClosed)
                    {
                        _mutex.WaitOne();
                        locked = true;
                    }
                    // AcquirePointer adds a reference to the view handle so it cannot be released
                    // while the bytes are marshalled. The pointer is the start of the view, the
                    // same offset 0 that Write uses.
                    _viewStream.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                    pointerAcquired = true;
                    return ByteArrayToDataStruct(pointer);
                }
                catch (ObjectDisposedException ex)
                {
                    Logging.Warn($"SharedMemoryObject.Read: Object disposed during read from '{_name}' - {ex.Message}");
                    return default;
                }
                catch (AbandonedMutexException)
                {
                    // When WaitOne throws AbandonedMutexException, this thread still owns the
                    // mutex. locked is set so finally releases it before the exception reaches the
                    // caller.
                    locked = true;
                    throw;
                }
                finally
                {
                    if (pointerAcquired)
                    {
                        _viewStream.SafeMemoryMappedViewHandle.ReleasePointer();
                    }
                    if (locked && !_mutex.SafeWaitHandle.IsClosed)
                    {
                        _mutex.ReleaseMutex();
                    }
                }
            }

            /// <summary>
            /// Returns with a logged warning instead of throwing when the object is disposed or was
            /// opened read-only.
            /// </summary>
            public void Write(T data)
            {
                if (_disposed)
                {
                    Logging.Warn($"SharedMemoryObject.Write: Cannot write to '{_name}' - object is disposed");
                    return;
                }
                
                if (_readOnly)
                {
                    Logging.Warn($"SharedMemoryObject.Write: '{_name}' was opened read-only");
                    return;
                }
                
                try
                {
                    // When a mutex exists but its handle is closed, the write is skipped. With no
                    // mutex at all, the write proceeds unlocked.
                    if (_mutex != null && !_mutex.SafeWaitHandle.IsClosed)
                    {
                        _mutex.WaitOne();
                    }
                    else if (_mutex != null)
                    {
                        Logging.Warn($"SharedMemoryObject.Write: Mutex SafeHandle is closed for '{_name}'");
                        return;
                    }
                    
                    _viewStream.Position = 0;
                    // Each write starts at offset 0 and covers _size bytes, overwriting the whole
                    // struct in place.
                    _viewStream.Write(GetBytesFromDataStruct(ref data), 0, _size);
                    
                    if (_mutex != null && !_mutex.SafeWaitHandle.IsClosed)
                    {
                        _mutex.ReleaseMutex();
                    }
                }
                catch (ObjectDisposedException ex)
                {
                    Logging.Warn($"SharedMemoryObject.Write: Object disposed during write to '{_name}' - {ex.Message}");
                }
                catch (AbandonedMutexException ex)
                {
                    // After an abandoned-mutex exception this thread owns the mutex, so the write
                    // is redone here and the mutex is released in finally.
                    Logging.Warn($"SharedMemoryObject.Write: Mutex abandoned for '{_name}' - {ex.Message}");
                    try
                    {
                        _viewStream.Position = 0;
                        _viewStream.Write(GetBytesFromDataStruct(ref data), 0, _size);
                    }
                    finally
                    {
                        _mutex.ReleaseMutex();
                    }
                }
            }

            /// <summary>
            /// Returns the shared _dataBuffer, which is reused on every call, so its contents
            /// change with the next write. When marshalling fails or ptr is gone, it returns the
            /// previous contents unchanged.
            /// </summary>
            private byte[] GetBytesFromDataStruct(ref T str)
            {
                if (_disposed || ptr == IntPtr.Zero)
                {
                    Logging.Warn($"SharedMemoryObject.GetBytesFromDataStruct: Cannot marshal '{_name}' - object is disposed or ptr is invalid");
                    return _dataBuffer;
                }
                
                try
                {
                    // fDeleteOld is false, so nothing referenced by the previous value in ptr is
                    // freed before it is overwritten.
                    Marshal.StructureToPtr(str, ptr, false);
                    Marshal.Copy(ptr, _dataBuffer, 0, _size);
                    return _dataBuffer;
                }
                catch (Exception ex)
                {
                    Logging.Error($"SharedMemoryObject.GetBytesFromDataStruct: Error marshaling '{_name}': {ex.Message}", ex);
                    return _dataBuffer;
                }
            }

            private T ByteArrayToDataStruct(byte* arr)
            {
                if (arr == null)
                {
                    Logging.Warn($"SharedMemoryObject.ByteArrayToDataStruct: Null pointer for '{_name}'");
                    return default;
                }
                IntPtr ptr = new(arr);
                // PtrToStructure copies the mapped bytes into a new T, so the returned value does
                // not follow later writes by another process.
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }

            private readonly MemoryMappedViewStream _viewStream;
            private readonly Mutex _mutex;
            /// <summary>
            /// One unmanaged scratch block of the marshalled size of T, allocated per instance and
            /// freed by Close or the finalizer.
            /// </summary>
            private nint ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            private readonly int _size;
            private readonly byte[] _dataBuffer;
            private readonly MemoryMappedFile mmf;
            /// <summary>
            /// Only set while Read holds the view pointer. It is not meaningful outside that call.
            /// </summary>
            private byte* pointer;
            private string _name;
            private readonly bool _readOnly;

            public void Dispose()
            {
                Close();
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Runs only when Dispose was never called. It frees just the unmanaged buffer and does
            /// not touch the mutex, view or mapping.
            /// </summary>
            ~SharedMemoryObject()
            {
                if (!_disposed && ptr != IntPtr.Zero)
                {
                    try
                    {
                        Marshal.FreeHGlobal(ptr);
                        ptr = IntPtr.Zero;
                    }
                    catch { }
                }
            }
        }
    }
}
