using System;
using System.Runtime.InteropServices;
using SimDataStruct;
using Xunit;

namespace RaceDirector.Tests.SimDataStruct
{
    public class DataStructTests
    {
        // RaceDirector writes the record into shared memory with StructureToPtr and the display plugin reads it
        // back with PtrToStructure: both sides must agree on its size and on every field's place.
        [Fact]
        public void RecordRoundTripsThroughUnmanagedMemory()
        {
            var data = new DataStruct { runningSim = "F1 25", speed = 287.5, RPM = 11250f, gear = "7" };
            // Any field added, removed or resized changes 9404, and the plugin's copy of the
            // struct must change with it.
            Assert.Equal(9404, Marshal.SizeOf<DataStruct>());

            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf<DataStruct>());
            try
            {
                // false: memory fresh from AllocHGlobal holds no earlier structure to free.
                Marshal.StructureToPtr(data, ptr, false);
                var back = Marshal.PtrToStructure<DataStruct>(ptr);
                Assert.Equal("F1 25", back.runningSim);
                Assert.Equal(287.5, back.speed);
                Assert.Equal(11250f, back.RPM);
                Assert.Equal("7", back.gear);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
