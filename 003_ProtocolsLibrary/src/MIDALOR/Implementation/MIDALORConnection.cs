/*
 * Finds a serial device by searching each listed PID at 115200 baud, then reads its identity
 * through a fixed 64-byte packet exchange. Port is set only by RequeryPorts, so
 * GetConnectionInfoAsync talks to whichever port the last requery chose. Both methods coordinate
 * with other serial work through SerialOperations: RequeryPorts takes IOSemaphore directly, and
 * the info query passes its isBlocking flag to RunIO. The info query first sends an all-zero blind
 * packet to learn the protocol version. It then sends a version 2 or version 3 ID request and
 * copies the decoded reply into the properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CRCLibrary;
using ExtensionsLibrary;
using SerialLibrary;
using SerialLibrary.Port.Interfaces;

namespace ProtocolsLibrary.MIDALOR.Implementation
{
    internal class MIDALORConnection
    {
        #region Private Fields
        /// <summary>
        /// Every port found across all PIDs in the last requery; only the first one becomes Port.
        /// </summary>
        private readonly List<ISerialPort> _serialPorts;

        private readonly int _baudRate = 115_200;

        /// <summary>
        /// Static, so every instance shares it; each constructor call replaces it with the same
        /// two-entry list, and RequeryPorts searches ports for each entry in list order.
        /// </summary>
        static internal IEnumerable<string> PIDs = new List<string>();
        #endregion

        #region Internal Properties
        /// <summary>
        /// Timeout passed to every SendReceive call in this class.
        /// </summary>
        internal static int PacketTimeout => 2_000;

        internal int ProtocolVersion { get; private set; }

        internal string ModelFullName { get; private set; }

        internal (int major, int minor) FirmwareVersion { get; private set; }

        internal HardwareID FirmwareHardwareID { get; private set; }

        internal ModelID FirmwareModelID { get; private set; }

        internal (int major, int minor) BootloaderVersion { get; private set; }

        internal HardwareID BootloaderHardwareID { get; private set; }

        internal BootloaderModelID BootloaderModelID { get; private set; }

        internal BinaryType RunningBinaryType { get; private set; }

        internal bool IsValid { get; set; }

        /// <summary>
        /// Null until RequeryPorts finds a port, and set back to null at the start of every
        /// requery.
        /// </summary>
        internal ISerialPort Port { get; private set; }
        #endregion

        #region Constructor
        internal MIDALORConnection()
        {
            _serialPorts = new List<ISerialPort>();
            ModelFullName = string.Empty;
            PIDs = new List<string> { "B114","B115" };
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Runs the whole exchange inside RunIO and returns true only when the blind query and the
        /// ID request both complete for protocol 2 or 3. Any exception gives false. Properties
        /// assigned before a failure keep their new values, so ProtocolVersion can change even when
        /// false is returned.
        /// </summary>
        internal async Task<bool> GetConnectionInfoAsync(bool isBlocking = false)
        {
            try
            {
                return await SerialOperations.RunIO(async () =>
                {
                    var protocolResponse = System.Array.Empty<byte>();

                    #region Protocol blind query
                    // Sixty-two zero bytes followed by their CRC16 make a 64-byte packet;
                    // BitConverter produces the CRC bytes in the machine's byte order.
                    var queryPacket = new List<byte>(new byte[62]);
                    var emptyCRC = BitConverter.GetBytes(CRCOperations.ComputeCRC16([.. queryPacket]));
                    queryPacket.AddRange(emptyCRC);

                    // Any byte array returned is kept in protocolResponse, and the length checks
                    // further down test this first reply rather than the ID reply.
                    protocolResponse = await SerialOperations.SendReceive(Port, [.. queryPacket], PacketTimeout);
                    
                    if (protocolResponse.Length == 64)
                    {
                        // The reply's last two bytes, read as a UInt16, must equal the CRC16 of
                        // its first 62 bytes; if they do, byte 1 holds the protocol version.
                        var protocolIsValid = BitConverter.ToUInt16([.. protocolResponse.Skip(62).Take(2)]) == CRCOperations.ComputeCRC16([.. protocolResponse.Take(62)]);
                        if (protocolIsValid)
                            ProtocolVersion = protocolResponse.Skip(1).Take(1).Single();
                        else
                            throw new Exception("Protocol version packet response CRC did not match");
                    }
                    else
                        throw new Exception("Protocol version could not be read");
                    #endregion
                    #region Version 2
                    // Any version other than 2 or 3 throws, so the method returns false.
                    if (ProtocolVersion == 2)
                    {
                        // The CRC is set to a fixed constant here rather than computed from the
                        // packet fields.
                        var identificationPacket = new MIDALORVersion2.Packet
                        {
                            PacketType = PacketType.IDRequestPacket,
                            ProtocolVersion = 2,
                            CRC = 60_409,
                        };

                        var idPacket = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(Port, identificationPacket.ToBytes(), PacketTimeout);

                        // The reply's Data is reinterpreted as the version 2 ID layout, and
                        // ToNullTerminatedString then gives the model name.
                        var idResponse = idPacket.Data.ToStructure<MIDALORVersion2.IDResponse>();

                        if (protocolResponse.Length == 64)
                        {
                            ModelFullName = idResponse.ModelIDString.ToNullTerminatedString();
                            FirmwareVersion = (idResponse.AppModelMajorVersion, idResponse.AppModelMinorVersion);
                            FirmwareHardwareID = idResponse.AppFirmwareHardwareID;
                            FirmwareModelID = idResponse.AppModelID;
                            BootloaderVersion = (idResponse.BootloaderFirmwareMajorVer, idResponse.BootloaderFirmwareMinorVer);
                            BootloaderHardwareID = idResponse.BootloaderHardwareID ;
                            BootloaderModelID = idResponse.BootloaderModelID;
                            RunningBinaryType = idResponse.RunningBinaryType;
                        }
                        else
                            throw new Exception("Full packet not received or no packet at all");
                    }
                    #endregion
                    #region Version 3
                    else if (ProtocolVersion == 3)
                    {
                        // Unlike the version 2 request, this packet gets an explicit 60-byte zero
                        // Data array along with its fixed CRC.
                        var identificationPacket = new MIDALORVersion3.Packet
                        {
                            PacketType = PacketType.IDRequestPacket,
                            ProtocolVersion = 3,
                            Data = new byte[60],
                            CRC = 11_012,
                        };

                        var idPacket = await SerialOperations.SendReceive<MIDALORVersion3.Packet>(Port, identificationPacket.ToBytes(), PacketTimeout);

                        if (protocolResponse.Length == 64)
                        {
                            var idResponse = idPacket.Data.ToStructure<MIDALORVersion3.IDResponse>();
                            ModelFullName = idResponse.ModelIDString.ToNullTerminatedString();
                            FirmwareVersion = (idResponse.AppModelMajorVersion, idResponse.AppModelMinorVersion);
                            FirmwareHardwareID = idResponse.AppFirmwareHardwareID;
                            FirmwareModelID = idResponse.AppModelID;
                            BootloaderVersion = (idResponse.BootloaderFirmwareMajorVer, idResponse.BootloaderFirmwareMinorVer);
                            BootloaderHardwareID = idResponse.BootloaderHardwareID;
                            BootloaderModelID = idResponse.BootloaderModelID;
                            RunningBinaryType = idResponse.RunningBinaryType;
                        }
                        else
                            throw new Exception("Full packet not received or no packet at all");
                    }
                    else
                        throw new Exception($"Protocol version {ProtocolVersion} is not supported");
                    #endregion
                    return true;
                }, Port, isBlocking);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// When isBlocking is false and the semaphore is busy, this returns false and leaves the
        /// port list untouched; with isBlocking it waits for the semaphore instead. Errors while
        /// listing ports are swallowed, so it can return true with Port still null.
        /// </summary>
        internal async Task<bool> RequeryPorts(bool isBlocking = false)
        {
            var isAcquired = false;

            if (isBlocking)
            {
                await SerialOperations.IOSemaphore.WaitAsync();
                isAcquired = true;
            }
            else
                isAcquired = SerialOperations.IOSemaphore.Wait(0);

            if (isAcquired)
            {
                await Task.Run(() =>
                {
                    try
                    {
                        // Both the list and Port are cleared before the search, so a search that
                        // throws leaves no port from the previous requery.
                        _serialPorts.Clear();
                        Port = null;
                        foreach (var device in PIDs)
                            _serialPorts.AddRange(SerialOperations.GetSerialPorts(device, _baudRate));
                        Port = _serialPorts.FirstOrDefault();
                    }
                    catch { }
                });

                // Reached only on the path that acquired the semaphore, so every release matches
                // an acquire.
                SerialOperations.IOSemaphore.Release();
            }

            return isAcquired;
        }
        #endregion
    }
}
