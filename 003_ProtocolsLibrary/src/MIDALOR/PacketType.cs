namespace ProtocolsLibrary.MIDALOR
{
    /// <summary>
    /// Byte 0 of every packet; 0 is the blind protocol query.
    /// </summary>
    public enum PacketType : byte
    {
        IDRequestPacket = 1,
        BootloaderReboot = 3,
        FirmwareReboot = 4,
        WriteAppDef = 5,
        EraseApp = 6,
        WriteFlashBuf = 7,
        VerifyApp = 8,
        WriteBootloaderDef = 9,
        BeginBootloaderUpdate = 10,
        EndBootloaderUpdate = 11
    }
}
