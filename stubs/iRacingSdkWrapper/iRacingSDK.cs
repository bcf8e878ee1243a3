// Stand-in for iRSDKSharp (the iRacing SDK reader used by iRacingSdkWrapper; not served here).
// Reads iRacing's shared memory "Local\IRSDKMemMapFileName" by the published irsdk_header / irsdk_varHeader
// layout. Where iRacing does not run, or off Windows, Startup() fails and the SDK reports not connected.
// IRacingVarTable reads the private members FileMapView and GetVarHeaders by reflection: keep those names.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace iRSDKSharp
{
    public class iRacingSDK
    {
        private const string MemMapFileName = @"Local\IRSDKMemMapFileName";
        private const int StatusConnected = 1;

        private MemoryMappedFile iRacingFile;
        private MemoryMappedViewAccessor FileMapView;

        public CiRSDKHeader Header { get; set; }
        public int VarHeaderSize { get; set; } = 144;
        public Dictionary<string, CVarHeader> VarHeaders { get; set; } = new Dictionary<string, CVarHeader>();
        public bool IsInitialized { get; private set; }

        public bool Startup()
        {
            if (IsInitialized)
                return true;
            try
            {
                iRacingFile = MemoryMappedFile.OpenExisting(MemMapFileName, MemoryMappedFileRights.Read);
                FileMapView = iRacingFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                Header = new CiRSDKHeader(FileMapView);
                GetVarHeaders();
                IsInitialized = true;
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is IOException
                                       || ex is PlatformNotSupportedException || ex is UnauthorizedAccessException)
            {
                Shutdown();
            }
            return IsInitialized;
        }

        public void Shutdown()
        {
            IsInitialized = false;
            FileMapView?.Dispose();
            iRacingFile?.Dispose();
            FileMapView = null;
            iRacingFile = null;
            Header = null;
        }

        public bool IsConnected()
        {
            return IsInitialized && Header != null && (Header.Status & StatusConnected) != 0;
        }

        // irsdk_varHeader: type, offset, count, countAsTime + 3 pad, name[32], desc[64], unit[32]
        private void GetVarHeaders()
        {
            var headers = new Dictionary<string, CVarHeader>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Header.VarCount; i++)
            {
                long at = Header.VarHeaderOffset + (long)i * VarHeaderSize;
                var header = new CVarHeader(FileMapView.ReadInt32(at), FileMapView.ReadInt32(at + 4),
                    FileMapView.ReadInt32(at + 8), ReadString(at + 16, 32), ReadString(at + 48, 64), ReadString(at + 112, 32));
                headers[header.Name] = header;
            }
            VarHeaders = headers;
        }

        public object GetData(string name)
        {
            if (!IsInitialized || Header == null || VarHeaders == null || !VarHeaders.TryGetValue(name, out var header))
                return null;
            long at = Header.Buffer + header.Offset;
            int count = header.Count;
            switch (header.Type)
            {
                case CVarHeader.VarType.irChar:
                    return ReadString(at, count);
                case CVarHeader.VarType.irBool:
                    return count > 1 ? ReadArray<bool>(at, count) : FileMapView.ReadBoolean(at);
                case CVarHeader.VarType.irInt:
                case CVarHeader.VarType.irBitField:
                    return count > 1 ? ReadArray<int>(at, count) : FileMapView.ReadInt32(at);
                case CVarHeader.VarType.irFloat:
                    return count > 1 ? ReadArray<float>(at, count) : FileMapView.ReadSingle(at);
                case CVarHeader.VarType.irDouble:
                    return count > 1 ? ReadArray<double>(at, count) : FileMapView.ReadDouble(at);
                default:
                    return null;
            }
        }

        public string GetSessionInfo()
        {
            if (!IsInitialized || Header == null)
                return null;
            return ReadString(Header.SessionInfoOffset, Header.SessionInfoLength);
        }

        private T[] ReadArray<T>(long at, int count) where T : struct
        {
            var values = new T[count];
            FileMapView.ReadArray(at, values, 0, count);
            return values;
        }

        private string ReadString(long at, int length)
        {
            var bytes = new byte[length];
            FileMapView.ReadArray(at, bytes, 0, length);
            int end = Array.IndexOf(bytes, (byte)0);
            return Encoding.Latin1.GetString(bytes, 0, end < 0 ? length : end);
        }
    }

    // irsdk_header, read live from the map: ver, status, tickRate, sessionInfoUpdate, sessionInfoLen,
    // sessionInfoOffset, numVars, varHeaderOffset, numBuf, bufLen, pad[2], varBuf[4] {tickCount, bufOffset, pad[2]}
    public class CiRSDKHeader
    {
        private readonly MemoryMappedViewAccessor _view;

        public CiRSDKHeader(MemoryMappedViewAccessor view)
        {
            _view = view;
        }

        public int Status => _view.ReadInt32(4);
        public int SessionInfoUpdate => _view.ReadInt32(12);
        public int SessionInfoLength => _view.ReadInt32(16);
        public int SessionInfoOffset => _view.ReadInt32(20);
        public int VarCount => _view.ReadInt32(24);
        public int VarHeaderOffset => _view.ReadInt32(28);
        public int BufferCount => _view.ReadInt32(32);

        // Offset of the newest variable buffer (the one with the highest tick count)
        public int Buffer
        {
            get
            {
                int latest = 0;
                for (int i = 1; i < Math.Min(BufferCount, 4); i++)
                    if (_view.ReadInt32(48 + i * 16) > _view.ReadInt32(48 + latest * 16))
                        latest = i;
                return _view.ReadInt32(48 + latest * 16 + 4);
            }
        }
    }

    public class CVarHeader
    {
        public enum VarType
        {
            irChar = 0,
            irBool = 1,
            irInt = 2,
            irBitField = 3,
            irFloat = 4,
            irDouble = 5
        }

        public CVarHeader(int type, int offset, int count, string name, string desc, string unit)
        {
            Type = (VarType)type;
            Offset = offset;
            Count = count;
            Name = name;
            Desc = desc;
            Unit = unit;
        }

        public VarType Type { get; }
        public int Offset { get; }
        public int Count { get; }
        public string Name { get; }
        public string Desc { get; }
        public string Unit { get; }
    }
}
