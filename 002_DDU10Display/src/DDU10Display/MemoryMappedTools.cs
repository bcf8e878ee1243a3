/*
 * Reads a fixed-layout struct of type T from a named shared-memory block that another process
 * creates, guarded by a companion named mutex. SharedMemoryObject opens the existing mapping and
 * the mutex named with "-mutex" appended. If either is missing it stays disconnected, and each
 * Read retries the connection and returns default(T) until it succeeds. Once connected, Read locks
 * the mutex, copies the struct out of the view and unlocks. Mappings that open are kept in a
 * static list shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace DDU10Display.SimConnector
{
    public static class MemoryMappedTools
    {
        /// <summary>
        /// Keeps each opened mapping referenced. An entry is removed only when the matching mutex
        /// lookup fails, so connected objects keep theirs for the life of the process.
        /// </summary>
        static List<MemoryMappedFile> SharedMemoryList = new List<MemoryMappedFile>();

        public class SharedMemoryObject<T> where T : struct
        {
            MemoryMappedViewStream _viewStream;
            Mutex _mutex;
            private readonly string _name;
            private bool _connected;

            public SharedMemoryObject(string name)
            {
                _name = name;
                TryConnect();
            }

            private void TryConnect()
            {
                MemoryMappedFile viewMemory = null;
                try
                {
                    //Open memory-mapped file 
                    Logging.Info("Attempting to open shared memory " + _name);
                    // OpenExisting never creates the block, so FileNotFoundException means no
                    // process has created it yet.
                    viewMemory = MemoryMappedFile.OpenExisting(_name);
                    SharedMemoryList.Add(viewMemory);
                    _viewStream = viewMemory.CreateViewStream();

                    //Mutex - use OpenExisting, NEVER create with initialOwner=true (System.Threading.Mutex constructor with true would take ownership and cause abandoned mutex crashes)
                    Logging.Info("Attempting to open mutex " + _name + "-mutex");
                    _mutex = Mutex.OpenExisting(_name + "-mutex");

                    Logging.Info("Found shared memory file: " + _name);
                    Logging.Info("Found mutex: " + _name + "-mutex");
                    
                    _connected = true;
                }
                catch (FileNotFoundException)
                {
                    Logging.Warn("Shared memory " + _name + " not found - will retry on next read");
                    _viewStream = null;
                    _mutex = null;
                    _connected = false;
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // The mapping opened but the mutex did not, so the view and the mapping are
                    // undone and the next attempt starts from scratch. Any other exception from
                    // the open calls propagates out of the constructor or Read.
                    Logging.Warn("Mutex " + _name + "-mutex not found - will retry on next read");
                    if (_viewStream != null)
                    {
                        _viewStream.Dispose();
                    }
                    if (viewMemory != null)
                    {
                        SharedMemoryList.Remove(viewMemory);
                        viewMemory.Dispose();
                    }
                    _viewStream = null;
                    _mutex = null;
                    _connected = false;
                }
            }

            public unsafe T Read()
            {
                // Try to connect/reconnect if not connected
                if (!_connected)
                {
                    // _connected never goes back to false once set, so reconnection only happens
                    // before the first success.
                    TryConnect();
                    if (!_connected)
                    {
                        return default(T);
                    }
                }

                try
                {
                    // WaitOne has no timeout, so Read blocks for as long as the writer holds the
                    // mutex.
                    _mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // The writer ended while holding the mutex; this thread owns it now
                }
                try
                {
                    //Get pointer to the memory-mapped file
                    byte* ptr = null;
                    // AcquirePointer adds a reference to the view handle so it cannot be released
                    // while ptr is in use; ReleasePointer removes that reference.
                    _viewStream.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);

                    //Read from the memory-mapped file data into new struct
                    T StructObj = ByteArrayToDataStruct(ptr);

                    _viewStream.SafeMemoryMappedViewHandle.ReleasePointer();
                    return StructObj;
                }
                finally
                {
                    // Released in finally, so a failed copy never leaves the writer locked out.
                    _mutex.ReleaseMutex();
                }
            }

            private static unsafe T ByteArrayToDataStruct(byte* arr)
            {
                // PtrToStructure copies Marshal.SizeOf(T) bytes from the start of the view using
                // T's marshalling layout, so the shared block must be at least that large.
                return (T)Marshal.PtrToStructure(new IntPtr(arr), typeof(T));
            }
        }
    }
}
