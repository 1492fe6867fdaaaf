/*
 * Byte-sized board codes carried in the ID response for both the application and the bootloader.
 * The command line matches a board by its Description text or by its member name.
 */
using System.ComponentModel;

namespace ProtocolsLibrary.MIDALOR
{
    /// <summary>
    /// The board a controller reports. UNKNOWN is the one "no board" value.
    /// </summary>
    public enum HardwareID : byte
    {
        [Description("Unknown")]
        UNKNOWN = 0,
        /// <summary>
        /// Values count up from 0, so FrostHMI is 1 and ATmega2560 is 8. Inserting a member here
        /// changes the byte of every member after it.
        /// </summary>
        [Description("Frost HMI")]
        FrostHMI,
        [Description("1M Main")]
        Phroster,
        [Description("Barcode Scanner")]
        BarcodeScanner,
        [Description("Upstream Wheel Controller H")]
        UpstreamWheelControllerH,
        [Description("Downstream Wheel Controller H")]
        DownstreamWheelControllerH,
        [Description("Upstream Wheel Controller V")]
        UpstreamWheelControllerV,
        [Description("Proto ATmega2560")]
        Proto_ATmega2560,
        [Description("ATmega2560")]
        ATmega2560
    }
}
