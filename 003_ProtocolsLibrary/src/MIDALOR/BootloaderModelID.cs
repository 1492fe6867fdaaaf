/*
 * Bootloader model byte carried in the ID response; 0 means Undefined.
 */
namespace ProtocolsLibrary.MIDALOR
{
    public enum BootloaderModelID : byte
    {
        Undefined = 0,
        Standard
    }
}
