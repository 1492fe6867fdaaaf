/*
 * Application model byte carried in the ID response; 0 means Undefined.
 */
namespace ProtocolsLibrary.MIDALOR
{
    public enum ModelID : byte
    {
        Undefined = 0,
        Standard
    }
}
