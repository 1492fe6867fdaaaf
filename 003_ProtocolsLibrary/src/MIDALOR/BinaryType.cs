using System.ComponentModel;

namespace ProtocolsLibrary.MIDALOR
{
    /// <summary>
    /// The image a controller is running. UNKNOWN is what a failed connection reads as.
    /// </summary>
    public enum BinaryType : byte
    {
        [Description("Unknown")]
        UNKNOWN = 0,
        [Description("Firmware")]
        FirmwareAppCode,
        [Description("Demo firmware")]
        DemoFirmwareAppCode,
        [Description("Bootloader")]
        Bootloader
    }
}
