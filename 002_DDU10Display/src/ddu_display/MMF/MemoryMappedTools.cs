/*
 * Reads one struct of type T from a named memory-mapped file shared with another process, holding
 * a named mutex during the read. GetMMFData locks the mutex, copies exactly Marshal.SizeOf(T)
 * bytes from the start of the mapping, and hands them to byteArrayToDataStruct, which marshals
 * them into T.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
namespace DDU10Display.SimConnector
{
    static class MemoryMappedTools<T>
    {
        internal static T GetMMFData(string mutexName, string mmfName)
        {
            try
            {
                using (Mutex mutex = Mutex.OpenExisting(mutexName))
                {
                // WaitOne has no timeout, so this blocks until the other holder releases the
                // mutex; the finally below releases it even when opening the mapping throws.
                mutex.WaitOne();
                try
                {

                using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting(mmfName, MemoryMappedFileRights.Read))
                {
                    using (MemoryMappedViewStream stream = mmf.CreateViewStream(0, 0, MemoryMappedFileAccess.Read))
                    {
                        byte[] bytes = new BinaryReader(stream).ReadBytes(Marshal.SizeOf(typeof(T)));

                        return byteArrayToDataStruct(bytes);
                    }
                }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
                }
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("filenotfound");
                return default(T);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Console.WriteLine("no access");
                return default(T);
            }
        }

        private static T byteArrayToDataStruct(byte[] arr)
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(size);
                Marshal.Copy(arr, 0, ptr, size);
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

    }
}
