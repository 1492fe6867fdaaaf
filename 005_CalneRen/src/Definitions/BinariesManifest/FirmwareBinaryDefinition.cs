/*
 * Holds one firmware entry of the manifest, like the bootloader entry plus a paired bootloader
 * version; FileName starts empty until parsed.
 */
using ProtocolsLibrary.MIDALOR;

namespace CalneRen.Definitions.BinariesManifest
{
    public class FirmwareBinaryDefinition
    {
        public FirmwareBinaryDefinition()
        {
            FileName = string.Empty;
        }

        public string FileName { get; set; }
        public HardwareID HardwareID { get; set; }
        public ModelID ModelID { get; set; }
        public (int major, int minor) Version { get; set; }
        public (int major, int minor) PairedBootloader { get; set; }
        public int CRC { get; set; }
    }
}
