/*
 * Holds one bootloader entry of the manifest; FileName starts empty and the other fields keep
 * their defaults until the parser sets them.
 */
using ProtocolsLibrary.MIDALOR;

namespace CalneRen.Definitions.BinariesManifest
{
    public class BootloaderBinaryDefinition
    {
        public BootloaderBinaryDefinition()
        {
            FileName = string.Empty;
        }

        public string FileName { get; set; }
        public HardwareID HardwareID { get; set; }
        public BootloaderModelID ModelID { get; set; }
        public (int major, int minor) Version { get; set; }
        public int CRC { get; set; }
    }
}
