/*
 * Copies the identity that a MIDALORConnection has read into a public, immutable snapshot, so
 * callers can see the device details without access to the internal connection. The copy is taken
 * at construction, and later queries on the connection do not change an existing snapshot.
 */
namespace ProtocolsLibrary.MIDALOR.Implementation
{
    public struct MIDALORConnectionData
    {
        public int ProtocolVersion { get; }

        public string ModelFullName { get; }

        public (int major, int minor) FirmwareVersion { get; }

        public HardwareID FirmwareHardwareID { get; }

        public ModelID FirmwareModelID { get; }

        public (int major, int minor) BootloaderVersion { get; }

        public HardwareID BootloaderHardwareID { get; }

        public BootloaderModelID BootloaderModelID { get; }

        public BinaryType RunningBinaryType { get; }

        #region Constructors
        /// <summary>
        /// Takes whatever the connection holds at that moment, which is defaults, with an empty
        /// ModelFullName, when no info query has succeeded.
        /// </summary>
        internal MIDALORConnectionData(MIDALORConnection connection)
        {
            ProtocolVersion = connection.ProtocolVersion;
            ModelFullName = connection.ModelFullName;
            FirmwareVersion = connection.FirmwareVersion;
            FirmwareHardwareID = connection.FirmwareHardwareID;
            FirmwareModelID = connection.FirmwareModelID;
            BootloaderVersion = connection.BootloaderVersion;
            BootloaderHardwareID = connection.BootloaderHardwareID;
            BootloaderModelID = connection.BootloaderModelID;
            RunningBinaryType = connection.RunningBinaryType;
        }        
        #endregion
    }
}
