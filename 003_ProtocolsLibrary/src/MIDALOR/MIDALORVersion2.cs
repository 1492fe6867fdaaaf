using System.Runtime.InteropServices;

namespace ProtocolsLibrary.MIDALOR
{
    /// <summary>
    /// Wire layouts of MIDALOR protocol version 2, byte for byte as they travel.
    /// </summary>
    public static class MIDALORVersion2
    {
        /// <summary>
        /// 64 bytes: type, version, 60 data bytes, then the CRC of the first 62 (little-endian).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Packet
        {
            public PacketType PacketType;
            public byte ProtocolVersion;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public byte[] Data;
            public ushort CRC;

            public Packet()
            {
                Data = new byte[60];
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IDResponse
        {
            /// <summary>
            /// NUL-terminated ASCII name of the device.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ModelIDString;
            public byte AppModelMajorVersion;
            public byte AppModelMinorVersion;
            public HardwareID AppFirmwareHardwareID;
            public ModelID AppModelID;
            public byte BootloaderFirmwareMajorVer;
            public byte BootloaderFirmwareMinorVer;
            public HardwareID BootloaderHardwareID;
            public BootloaderModelID BootloaderModelID;
            public BinaryType RunningBinaryType;
        }

        /// <summary>
        /// 16 bytes; HeaderCRC covers the first 14.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FirmwareHeader
        {
            public byte HeaderVersion;
            public byte Future1;
            public byte Future2;
            public byte Future3;
            public uint AppFirmwareFlashAddress;
            public uint AppFirmwareSize;
            public ushort AppFirmwareCRC;
            public ushort HeaderCRC;
        }

        /// <summary>
        /// 16 bytes; HeaderCRC covers the first 14.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BootloaderHeader
        {
            public byte HeaderVersion;
            public byte Future1;
            public byte Future2;
            public byte Future3;
            public uint BootloaderFlashAddress;
            public uint BootloaderSize;
            public ushort BootloaderCRC;
            public ushort HeaderCRC;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VerifyBootloaderResponse
        {
            public ushort CalcCRC;
        }
    }
}
