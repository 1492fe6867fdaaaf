/*
 * Moves a serial-connected device between its firmware and bootloader modes and writes new
 * firmware or bootloader images into its flash. Each operation opens a fresh connection through
 * InternalCreateConnection, so no connection state carries over between calls. An update first
 * puts the device in the mode the image is written from. It then sends a header packet, an erase
 * or begin packet, the image in 48-byte chunks, and a closing packet whose reply carries a
 * device-computed CRC that must equal the local CRC16 of the image. Reboots send one fixed packet
 * and then poll new connections until the device reports the expected running binary; packet types
 * and CRCs differ between protocol versions 2 and 3.
 */
using CRCLibrary;
using ExtensionsLibrary;
using ProtocolsLibrary.Reporter;
using SerialLibrary;

namespace ProtocolsLibrary.MIDALOR.Implementation
{
    /// <summary>
    /// Holds no fields; every method builds its own connection, so nothing is shared between calls
    /// on the same instance.
    /// </summary>
    public class MIDALOROperations
    {
        public MIDALOROperations()
        {
        }

        /// <summary>
        /// InternalCreateConnection returns a connection even when the port query or info read
        /// failed, so the wrapped data can describe a connection whose IsValid is not set.
        /// </summary>
        public async Task<MIDALORConnectionData> GetConnectionData()
        {
            MIDALORConnection connection = await InternalCreateConnection();

            return new MIDALORConnectionData(connection);
        }

        /// <summary>
        /// Firmware is written from bootloader mode. Only a device reporting FirmwareAppCode is
        /// rebooted into the bootloader first, with a 5000 ms send timeout; any other reported
        /// binary goes straight to the write. After the write and CRC check the device is rebooted
        /// back into firmware.
        /// </summary>
        public async Task UpdateFirmware(IEnumerable<byte> firmwareBytes, ProgressReporter? progressReporter = null)
        {
            MIDALORConnection connection = await InternalCreateConnection();
            if (connection.RunningBinaryType == BinaryType.FirmwareAppCode)
            {
                progressReporter?.Report("Rebooting into Bootloader Mode", 1);
                await InternalRebootIntoBootloaderMode(5000);
            }
            // InternalWriteFirmware assigns progressReporter.Total, so the Total read in the next
            // report is the estimate computed there.
            await InternalWriteFirmware(firmwareBytes, progressReporter);

            progressReporter?.Report("Rebooting into Firmware Mode", progressReporter.Total);
            await InternalRebootIntoFirmwareMode(MIDALORConnection.PacketTimeout);
        }

        /// <summary>
        /// The bootloader image is written while firmware runs, so a device sitting in the
        /// bootloader is moved out of it first. Afterwards it is rebooted into the bootloader,
        /// which the progress text describes as loading the new image, and then back into firmware.
        /// Each reboot waits until the device reports the expected binary.
        /// </summary>
        public async Task UpdateBootloader(IEnumerable<byte> bootloaderBytes, ProgressReporter? progressReporter = null)
        {
            MIDALORConnection connection = await InternalCreateConnection();

            if (connection.RunningBinaryType == BinaryType.Bootloader)
            {
                progressReporter?.Report("Rebooting into Firmware Mode", 1);
                await InternalRebootIntoFirmwareMode(1000);
            }

            await InternalWriteBootloader(bootloaderBytes, progressReporter);

            progressReporter?.Report("Rebooting to Load New Bootloader", progressReporter.Total);
            // The poll inside this reboot accepts only Bootloader, so a device that does not come
            // up in the bootloader ends the update with a TimeoutException before the final
            // reboot.
            await InternalRebootIntoBootloaderMode(5000);

            progressReporter?.Report("Rebooting into Firmware Mode", progressReporter.Total);
            await InternalRebootIntoFirmwareMode(1000);


        }

        /// <summary>
        /// Public wrappers pass a 5000 ms send timeout; both still throw if the device never
        /// reports the target binary within the polling window.
        /// </summary>
        public async Task RebootIntoFirmwareMode()
        {
            await InternalRebootIntoFirmwareMode(5000);
        }

        public async Task RebootIntoBootloaderMode()
        {
            await InternalRebootIntoBootloaderMode(5000);
        }

  

        /// <summary>
        /// Opens a connection, sends the firmware-reboot packet if the device is not already
        /// running FirmwareAppCode, then polls new connections until FirmwareAppCode or
        /// DemoFirmwareAppCode is reported. millisecondsTimeout is only the send timeout of the
        /// reboot packet; the wait for the device is governed by the polling loop.
        /// </summary>
        private async Task InternalRebootIntoFirmwareMode(int millisecondsTimeout = 0)
        {
            MIDALORConnection connection = await InternalCreateConnection();
            if (connection.IsValid)
            {
                await SerialOperations.RunIO(async () =>
                {
                    // The reboot packets carry 60 zero data bytes and never vary, so their CRCs
                    // are constants rather than computed. A protocol version other than 2 or 3
                    // sends nothing, but the polling below still runs.
                    if (connection.ProtocolVersion == 2)
                    {
                        // A device already in firmware gets no packet; the poll then succeeds on
                        // its first attempt.
                        if (connection.RunningBinaryType != BinaryType.FirmwareAppCode)
                        {
                            MIDALORVersion2.Packet packet = new MIDALORVersion2.Packet
                            {
                                PacketType = PacketType.FirmwareReboot,
                                ProtocolVersion = 2,
                                Data = new byte[60],
                                CRC = 61178
                            };
                            await SerialOperations.Send(connection.Port, packet.ToBytes(), millisecondsTimeout);
                        }
                    }
                    else if (connection.ProtocolVersion == 3)
                    {
                        if (connection.RunningBinaryType != BinaryType.FirmwareAppCode)
                        {
                            MIDALORVersion3.Packet packet = new MIDALORVersion3.Packet
                            {
                                PacketType = PacketType.FirmwareReboot,
                                ProtocolVersion = 3,
                                Data = new byte[60],
                                CRC = 11783
                            };
                            await SerialOperations.Send(connection.Port, packet.ToBytes(), millisecondsTimeout);
                        }
                    }

                }, connection.Port);

                // Up to 40 attempts with a 500 ms pause each, about 20 seconds plus connection
                // time. The body runs at least once, and the pause follows even the attempt that
                // succeeded. Both the normal and the demo firmware count as arrived.
                int attemptsLeft = 40;
                MIDALORConnection reconnectConnection;
                do
                {
                    reconnectConnection = await InternalCreateConnection();

                    await Task.Delay(500);
                    attemptsLeft--;
                } while (attemptsLeft > 0 && reconnectConnection.RunningBinaryType != BinaryType.FirmwareAppCode && reconnectConnection.RunningBinaryType != BinaryType.DemoFirmwareAppCode);

                // Reached either on success or after all attempts are used; only the reported
                // binary decides, so success on the last attempt does not throw.
                if (reconnectConnection.RunningBinaryType != BinaryType.FirmwareAppCode && reconnectConnection.RunningBinaryType != BinaryType.DemoFirmwareAppCode)
                {
                    throw new TimeoutException("Firmware reboot took to long to respond");
                }
            }
            else
            {
                // Raised before any packet is sent when the first connection is not valid.
                throw new Exception("Could not establish a connection");
            }
        }

        /// <summary>
        /// Mirrors InternalRebootIntoFirmwareMode with the bootloader-reboot packet. Here only
        /// Bootloader ends the poll; neither firmware type does.
        /// </summary>
        private async Task InternalRebootIntoBootloaderMode(int millisecondsTimeout = 0)
        {
            MIDALORConnection connection = await InternalCreateConnection();

            if (connection.IsValid)
            {
                await SerialOperations.RunIO(async () =>
                {
                    if (connection.ProtocolVersion == 2)
                    {
                        if (connection.RunningBinaryType != BinaryType.Bootloader)
                        {
                            MIDALORVersion2.Packet packet = new MIDALORVersion2.Packet
                            {
                                PacketType = PacketType.BootloaderReboot,
                                ProtocolVersion = 2,
                                Data = new byte[60],
                                CRC = 43512
                            };
                            await SerialOperations.Send(connection.Port, packet.ToBytes(), millisecondsTimeout);
                        }
                    }
                    else if (connection.ProtocolVersion == 3)
                    {
                        if (connection.RunningBinaryType != BinaryType.Bootloader)
                        {
                            MIDALORVersion3.Packet packet = new MIDALORVersion3.Packet
                            {
                                PacketType = PacketType.BootloaderReboot,
                                ProtocolVersion = 3,
                                Data = new byte[60],
                                CRC = 26885
                            };
                            await SerialOperations.Send(connection.Port, packet.ToBytes(), millisecondsTimeout);
                        }
                    }
                }, connection.Port);

                // Same 40 × 500 ms window as the firmware reboot, with Bootloader as the only
                // accepted result.
                int attemptsLeft = 40;
                MIDALORConnection reconnectConnection;
                do
                {
                    reconnectConnection = await InternalCreateConnection();

                    await Task.Delay(500);
                    attemptsLeft--;
                } while (attemptsLeft > 0 && reconnectConnection.RunningBinaryType != BinaryType.Bootloader);

                if (reconnectConnection.RunningBinaryType != BinaryType.Bootloader)
                {
                    throw new TimeoutException("Bootloader reboot took to long to respond");
                }
            }
            else
            {
                throw new Exception("Could not establish a connection");
            }
        }

        /// <summary>
        /// Requires a valid connection and protocol version 2; any other version throws inside
        /// RunIO. The device must already be in the bootloader, which UpdateFirmware arranges.
        /// Every packet CRC is computed after its other fields are set, because ToBytes serializes
        /// the current values.
        /// </summary>
        private async Task InternalWriteFirmware(IEnumerable<byte> firmwareBytes, ProgressReporter progressReporter)
        {
            MIDALORConnection connection = await InternalCreateConnection();
            if (!connection.IsValid)
            {
                throw new Exception("Could not establish a connection");
            }
            await SerialOperations.RunIO(async () =>
            {
                // The enumerable is materialized once, so the CRC, the length and the chunk copies
                // all read the same array.
                byte[] binaryBytes = firmwareBytes.ToArray();
                // 65536 is both the AppFirmwareFlashAddress sent in the header and the base
                // address of the first chunk.
                uint flashStartAddress = 65536;
                int binaryBytesPerPacket = 48;
                int flashSize = binaryBytes.Length;

                // The CRC of the whole image goes into the header and is compared at the end with
                // the CRC the device reports after verifying.
                ushort binaryCRC = CRCOperations.ComputeCRC16(binaryBytes);

                // Progress estimate, e.g. a 1000-byte image gives 10 + 20 + 2 = 32 steps; steps
                // reported later are offsets of 7 to 9 past the chunk number, not fractions of
                // this total.
                int estimatedTotalReportingPackets = 10 + (flashSize / binaryBytesPerPacket) + 2;
                if (progressReporter != null)
                {
                    progressReporter.Total = estimatedTotalReportingPackets;
                }

                progressReporter?.Report("Starting Write", 0);

                if (connection.ProtocolVersion == 2)
                {
                    MIDALORVersion2.Packet firmwareHeaderPacket = new MIDALORVersion2.Packet
                    {
                        PacketType = PacketType.WriteAppDef,
                        ProtocolVersion = 2,
                    };

                    // Header fields other than the address, size and image CRC are fixed; the
                    // Future fields are zero.
                    MIDALORVersion2.FirmwareHeader firmwareHeader = new MIDALORVersion2.FirmwareHeader
                    {
                        HeaderVersion = 1,
                        Future1 = 0,
                        Future2 = 0,
                        Future3 = 0,
                        AppFirmwareFlashAddress = flashStartAddress,
                        AppFirmwareSize = Convert.ToUInt32(flashSize),
                        AppFirmwareCRC = binaryCRC,
                    };

                    // HeaderCRC covers the first 14 serialized header bytes and must be set before
                    // the header is copied into the packet, or the copied bytes would carry a
                    // stale value.
                    firmwareHeader.HeaderCRC = CRCOperations.ComputeCRC16(firmwareHeader.ToBytes().Take(14).ToArray());

                    // The header sits at the start of the packet data and has to be in place
                    // before the packet CRC below is computed.
                    firmwareHeader.ToBytes().CopyTo(firmwareHeaderPacket.Data, 0);

                    // Packet CRC covers the first 62 bytes of the serialized packet and is
                    // computed last, after Data is filled.
                    firmwareHeaderPacket.CRC = CRCOperations.ComputeCRC16(firmwareHeaderPacket.ToBytes().Take(62).ToArray());

                    progressReporter?.Report("Writing Header", 4);

                    MIDALORVersion2.Packet headerResponse = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port, firmwareHeaderPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                    // The device's reply must carry the same CRC as the header packet sent; a
                    // mismatch aborts before flash is erased.
                    if (headerResponse.CRC != firmwareHeaderPacket.CRC)
                    {
                        throw new Exception("Header sent did not match header received");
                    }

                    progressReporter?.Report("Starting Firmware Update, Erasing Flash", 5);

                    MIDALORVersion2.Packet eraseFlashPacket = new MIDALORVersion2.Packet
                    {
                        PacketType = PacketType.EraseApp,
                        ProtocolVersion = 2,
                    };

                    eraseFlashPacket.CRC = CRCOperations.ComputeCRC16(eraseFlashPacket.ToBytes().Take(62).ToArray());

                    // The erase reply gets 8000 ms instead of PacketTimeout, since the device
                    // answers only after erasing.
                    MIDALORVersion2.Packet eraseFlashResponse = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port, eraseFlashPacket.ToBytes(), 8000);

                    if (eraseFlashResponse.CRC != eraseFlashPacket.CRC)
                    {
                        throw new Exception("Failed to erase flash");
                    }

                    progressReporter?.Report("Writing Binary to Flash", 6);

                    // Chunk count with a short tail, e.g. 100 bytes: 100 / 48 = 2 with remainder
                    // 4, so 3 packets and a last packet of 4 bytes. For 96 bytes there are 2
                    // packets and lastPacketSize stays 48; an empty image gives 0 packets and the
                    // loop is skipped.
                    int totalPackets = flashSize / binaryBytesPerPacket;
                    int lastPacketSize = binaryBytesPerPacket;
                    if ((flashSize % binaryBytesPerPacket) > 0)
                    {
                        lastPacketSize = flashSize % binaryBytesPerPacket;
                        totalPackets += 1;
                    }

                    // One packet object is reused for every chunk; its Data and CRC are rewritten
                    // on each pass.
                    MIDALORVersion2.Packet writeToFlashPacket = new MIDALORVersion2.Packet
                    {
                        PacketType = PacketType.WriteFlashBuf,
                        ProtocolVersion = 2,
                        CRC = 0
                    };

                    for (int packetNumber = 1; packetNumber <= totalPackets; packetNumber++)
                    {
                        // Resetting Data to 0xFF keeps bytes of the previous chunk out of the
                        // reused buffer and pads a short last chunk with 0xFF.
                        Array.Fill<byte>(writeToFlashPacket.Data, 0xFF);

                        // Chunk address is the base plus 48 per preceding chunk, e.g. packet 3
                        // goes to 65536 + 96 = 65632. Its four bytes come from BitConverter in the
                        // machine's byte order and fill Data[0..3].
                        byte[] flashAddress = BitConverter.GetBytes(flashStartAddress + Convert.ToUInt32(binaryBytesPerPacket * (packetNumber - 1)));
                        writeToFlashPacket.Data[0] = flashAddress[0];
                        writeToFlashPacket.Data[1] = flashAddress[1];
                        writeToFlashPacket.Data[2] = flashAddress[2];
                        writeToFlashPacket.Data[3] = flashAddress[3];
                        // Data[4] carries binaryBytesPerPacket, and image bytes start at Data[5],
                        // after the five-byte address and length prefix.
                        writeToFlashPacket.Data[4] = Convert.ToByte(binaryBytesPerPacket);

                        // The last packet copies only lastPacketSize bytes, because copying a full
                        // 48 there would read past the end of binaryBytes and Buffer.BlockCopy
                        // would throw.
                        if (packetNumber == totalPackets)
                        {
                            Buffer.BlockCopy(binaryBytes, binaryBytesPerPacket * (packetNumber - 1), writeToFlashPacket.Data, 5, lastPacketSize);
                        }
                        else
                        {
                            Buffer.BlockCopy(binaryBytes, binaryBytesPerPacket * (packetNumber - 1), writeToFlashPacket.Data, 5, binaryBytesPerPacket);
                        }

                        writeToFlashPacket.CRC = CRCOperations.ComputeCRC16(writeToFlashPacket.ToBytes().Take(62).ToArray());

                        // Chunks are sent without reading a reply; the verify CRC comparison after
                        // the loop is what confirms the written data.
                        await SerialOperations.Send(connection.Port, writeToFlashPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        progressReporter?.Report("Writing Binary to Flash", 7 + packetNumber);
                    }

                    progressReporter?.Report("Verifying Firmware", 8 + totalPackets);

                    MIDALORVersion2.Packet verifyAppPacket = new MIDALORVersion2.Packet
                    {
                        PacketType = PacketType.VerifyApp,
                        ProtocolVersion = 2
                    };
                    verifyAppPacket.CRC = CRCOperations.ComputeCRC16(verifyAppPacket.ToBytes().Take(62).ToArray());

                    // After all chunks, the device is asked to verify the application and reply
                    // with the CRC it computed over flash.
                    MIDALORVersion2.Packet verifyResponse = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port, verifyAppPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                    // The reply Data is decoded into a structure whose CalcCRC must equal the
                    // local image CRC; a mismatch throws after the flash has already been written.
                    MIDALORVersion2.VerifyBootloaderResponse verificationResponse = verifyResponse.Data.ToStructure<MIDALORVersion2.VerifyBootloaderResponse>();

                    if (verificationResponse.CalcCRC == binaryCRC)
                    {
                        progressReporter?.Report("Flash Complete", 9 + totalPackets);
                    }
                    else
                    {
                        throw new Exception("Controller firmware CRC did not match firmware flashed CRC");
                    }
                }
                else
                {
                    // Protocol versions other than 2 are rejected here, after the progress total
                    // and the "Starting Write" report have already been set.
                    throw new Exception($"Firmware cannot be written over protocol version {connection.ProtocolVersion}");
                }
            }, connection.Port);
        }

        /// <summary>
        /// Writes a bootloader image while the device runs firmware. Unlike the firmware path, the
        /// first 8192 image bytes are skipped, BeginBootloaderUpdate takes the place of the erase
        /// packet and uses PacketTimeout, and EndBootloaderUpdate returns the device CRC. Branches
        /// exist for protocol versions 2 and 3 only. Any other version runs neither branch and
        /// returns without writing or throwing.
        /// </summary>
        private async Task InternalWriteBootloader(IEnumerable<byte> bootloaderBytes, ProgressReporter progressReporter)
        {
            MIDALORConnection connection = await InternalCreateConnection();

            if (connection.IsValid)
            {
                await SerialOperations.RunIO(async () =>
                {
                    // 8192 serves twice: as the count of leading image bytes dropped and as the
                    // flash address the remaining bytes are written to.
                    uint flashStartAddress = 8192;
                    int binaryBytesPerPacket = 48;
                    byte[] binaryBytes = bootloaderBytes.ToArray();
                    int flashSize = binaryBytes.Length;
                    // E.g. an 8292-byte image leaves 100 bytes and flashSize 100. An image shorter
                    // than 8192 bytes leaves an empty array and a negative flashSize, and
                    // Convert.ToUInt32 in the header then throws OverflowException.
                    binaryBytes = binaryBytes.Skip(Convert.ToInt32(flashStartAddress)).ToArray();
                    flashSize -= Convert.ToInt32(flashStartAddress);
                    // CRC over the trimmed bytes only, matching what is written and what the
                    // device is expected to report.
                    ushort binaryCRC = CRCOperations.ComputeCRC16(binaryBytes);

                    // Progress estimate, e.g. 100 bytes gives 8 + 2 + 1 = 11 steps; the final
                    // report of 9 + totalPackets is 12.
                    int estimatedTotalReportingPackets = 8 + (flashSize / binaryBytesPerPacket) + 1;
                    if (progressReporter != null)
                    {
                        progressReporter.Total = estimatedTotalReportingPackets;
                    }

                    progressReporter?.Report("Starting Write", 0);

                    if (connection.ProtocolVersion == 2)
                    {
                        MIDALORVersion2.Packet writeBootloaderDefPacket = new MIDALORVersion2.Packet
                        {
                            PacketType = PacketType.WriteBootloaderDef,
                            ProtocolVersion = 2,
                        };

                        MIDALORVersion2.BootloaderHeader bootloaderHeader = new MIDALORVersion2.BootloaderHeader
                        {
                            HeaderVersion = 1,
                            Future1 = 0,    
                            Future2 = 0,
                            Future3 = 0,
                            BootloaderFlashAddress = flashStartAddress,
                            BootloaderSize = Convert.ToUInt32(flashSize),
                            BootloaderCRC = binaryCRC,
                            HeaderCRC = 0
                        };

                        // As in the firmware path, HeaderCRC covers the first 14 header bytes and
                        // must be set before the header is copied into the packet data.
                        bootloaderHeader.HeaderCRC = CRCOperations.ComputeCRC16(bootloaderHeader.ToBytes().Take(14).ToArray());

                        bootloaderHeader.ToBytes().CopyTo(writeBootloaderDefPacket.Data, 0);

                        writeBootloaderDefPacket.CRC = CRCOperations.ComputeCRC16(writeBootloaderDefPacket.ToBytes().Take(62).ToArray());

                        progressReporter?.Report("Writing Header", 3);

                        MIDALORVersion2.Packet headerResponse = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port, writeBootloaderDefPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        // The reply must echo the CRC of the packet sent; nothing has been erased
                        // yet if this throws.
                        if (headerResponse.CRC != writeBootloaderDefPacket.CRC)
                        {
                            throw new Exception("Header sent did not match header received");
                        }

                        progressReporter?.Report("Starting Bootloader Update, Erasing Flash", 4);

                        MIDALORVersion2.Packet beginBootloaderUpdatePacket = new MIDALORVersion2.Packet
                        {
                            PacketType = PacketType.BeginBootloaderUpdate,
                            ProtocolVersion = 2,
                        };

                        beginBootloaderUpdatePacket.CRC = CRCOperations.ComputeCRC16(beginBootloaderUpdatePacket.ToBytes().Take(62).ToArray());

                        // The begin reply must echo the sent CRC, and the progress text treats
                        // this step as the flash erase.
                        MIDALORVersion2.Packet beginBootloaderUpdateResponse = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port, beginBootloaderUpdatePacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        if (beginBootloaderUpdateResponse.CRC != beginBootloaderUpdatePacket.CRC)
                        {
                            throw new Exception("Failed to erase flash");
                        }

                        progressReporter?.Report("Writing Binary to Flash", 5);

                        // Same chunking rule as the firmware write: 100 bytes give 3 packets, the
                        // last holding 4 bytes.
                        int totalPackets = flashSize / binaryBytesPerPacket;
                        int lastPacketSize = binaryBytesPerPacket;
                        if ((flashSize % binaryBytesPerPacket) > 0)
                        {
                            lastPacketSize = flashSize % binaryBytesPerPacket;
                            totalPackets += 1;
                        }

                        MIDALORVersion2.Packet writeToFlashPacket = new MIDALORVersion2.Packet
                        {
                            PacketType = PacketType.WriteFlashBuf,
                            ProtocolVersion = 2,
                            CRC = 0
                        };

                        for (int packetNumber = 1; packetNumber <= totalPackets; packetNumber++)
                        {
                            // 0xFF fill clears the previous chunk from the reused buffer and pads
                            // the short last chunk.
                            Array.Fill<byte>(writeToFlashPacket.Data, 0xFF);

                            // Addresses start at 8192, so packet 2 goes to 8192 + 48 = 8240.
                            byte[] flashAddress = BitConverter.GetBytes(flashStartAddress + Convert.ToUInt32(binaryBytesPerPacket * (packetNumber - 1)));
                            writeToFlashPacket.Data[0] = flashAddress[0];
                            writeToFlashPacket.Data[1] = flashAddress[1];
                            writeToFlashPacket.Data[2] = flashAddress[2];
                            writeToFlashPacket.Data[3] = flashAddress[3];
                            writeToFlashPacket.Data[4] = Convert.ToByte(binaryBytesPerPacket);

                            if (packetNumber == totalPackets)
                            {
                                // Copying only lastPacketSize on the final chunk keeps the copy
                                // inside binaryBytes.
                                Buffer.BlockCopy(binaryBytes, binaryBytesPerPacket * (packetNumber - 1), writeToFlashPacket.Data, 5, lastPacketSize);
                            }
                            else
                            {
                                Buffer.BlockCopy(binaryBytes, binaryBytesPerPacket * (packetNumber - 1), writeToFlashPacket.Data, 5, binaryBytesPerPacket);
                            }

                            writeToFlashPacket.CRC = CRCOperations.ComputeCRC16(writeToFlashPacket.ToBytes().Take(62).ToArray());

                            // No reply is read per chunk; the CRC returned for the end packet
                            // confirms the data.
                            await SerialOperations.Send(connection.Port, writeToFlashPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                            progressReporter?.Report("Writing binary to flash", 6 + packetNumber);
                        }

                        MIDALORVersion2.Packet endBootloaderUpdatePacket = new MIDALORVersion2.Packet
                        {
                            PacketType = PacketType.EndBootloaderUpdate,
                            ProtocolVersion = 2,
                            CRC = 0
                        };

                        endBootloaderUpdatePacket.CRC = CRCOperations.ComputeCRC16(endBootloaderUpdatePacket.ToBytes().Take(62).ToArray());

                        // The end packet closes the update, and its reply carries the device's CRC
                        // of the written bootloader.
                        MIDALORVersion2.Packet endBootloaderUpdateResponse = await SerialOperations.SendReceive<MIDALORVersion2.Packet>(connection.Port, endBootloaderUpdatePacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        MIDALORVersion2.VerifyBootloaderResponse verificationResponse = endBootloaderUpdateResponse.Data.ToStructure<MIDALORVersion2.VerifyBootloaderResponse>();

                        // Equality with the local CRC of the trimmed image is the only success
                        // condition; a mismatch throws after writing.
                        if (verificationResponse.CalcCRC == binaryCRC)
                        {
                            progressReporter?.Report("Flash Complete", 9 + totalPackets);
                        }
                        else
                        {
                            throw new Exception("Controller bootloader CRC did not match bootloader flashed CRC");
                        }
                    }

                    // A plain if rather than else if, but a connection has one version, so at most
                    // one of the two branches runs. This branch repeats the version 2 sequence
                    // with version 3 packet and structure types.
                    if (connection.ProtocolVersion == 3)
                    {
                        MIDALORVersion3.Packet writeBootloaderDefPacket = new MIDALORVersion3.Packet
                        {
                            PacketType = PacketType.WriteBootloaderDef,
                            ProtocolVersion = 3,
                        };

                        MIDALORVersion3.BootloaderHeader bootloaderHeader = new MIDALORVersion3.BootloaderHeader
                        {
                            HeaderVersion = 1,
                            Future1 = 0,
                            Future2 = 0,
                            Future3 = 0,
                            BootloaderFlashAddress = flashStartAddress,
                            BootloaderSize = Convert.ToUInt32(flashSize),
                            BootloaderCRC = binaryCRC,
                            HeaderCRC = 0
                        };

                        // Header CRC over the first 14 serialized bytes, set before the header is
                        // copied into the packet.
                        bootloaderHeader.HeaderCRC = CRCOperations.ComputeCRC16(bootloaderHeader.ToBytes().Take(14).ToArray());

                        bootloaderHeader.ToBytes().CopyTo(writeBootloaderDefPacket.Data, 0);

                        writeBootloaderDefPacket.CRC = CRCOperations.ComputeCRC16(writeBootloaderDefPacket.ToBytes().Take(62).ToArray());

                        progressReporter?.Report("Writing Header", 3);

                        MIDALORVersion3.Packet headerResponse = await SerialOperations.SendReceive<MIDALORVersion3.Packet>(connection.Port, writeBootloaderDefPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        if (headerResponse.CRC != writeBootloaderDefPacket.CRC)
                        {
                            throw new Exception("Header sent did not match header received");
                        }

                        progressReporter?.Report("Starting Bootloader Update, Erasing Flash", 4);

                        MIDALORVersion3.Packet beginBootloaderUpdatePacket = new MIDALORVersion3.Packet
                        {
                            PacketType = PacketType.BeginBootloaderUpdate,
                            ProtocolVersion = 3,
                        };

                        beginBootloaderUpdatePacket.CRC = CRCOperations.ComputeCRC16(beginBootloaderUpdatePacket.ToBytes().Take(62).ToArray());

                        // Begin reply must echo the CRC of the packet sent, as in version 2.
                        MIDALORVersion3.Packet beginBootloaderUpdateResponse = await SerialOperations.SendReceive<MIDALORVersion3.Packet>(connection.Port, beginBootloaderUpdatePacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        if (beginBootloaderUpdateResponse.CRC != beginBootloaderUpdatePacket.CRC)
                        {
                            throw new Exception("Failed to erase flash");
                        }

                        progressReporter?.Report("Writing Binary to Flash", 5);

                        // Same chunk count and tail size as the version 2 branch.
                        int totalPackets = flashSize / binaryBytesPerPacket;
                        int lastPacketSize = binaryBytesPerPacket;
                        if ((flashSize % binaryBytesPerPacket) > 0)
                        {
                            lastPacketSize = flashSize % binaryBytesPerPacket;
                            totalPackets += 1;
                        }

                        MIDALORVersion3.Packet writeToFlashPacket = new MIDALORVersion3.Packet
                        {
                            PacketType = PacketType.WriteFlashBuf,
                            ProtocolVersion = 3,
                            CRC = 0
                        };

                        for (int packetNumber = 1; packetNumber <= totalPackets; packetNumber++)
                        {
                            Array.Fill<byte>(writeToFlashPacket.Data, 0xFF);

                            // Chunk address and prefix layout match version 2: four address bytes,
                            // a length byte, then image data from Data[5].
                            byte[] flashAddress = BitConverter.GetBytes(flashStartAddress + Convert.ToUInt32(binaryBytesPerPacket * (packetNumber - 1)));
                            writeToFlashPacket.Data[0] = flashAddress[0];
                            writeToFlashPacket.Data[1] = flashAddress[1];
                            writeToFlashPacket.Data[2] = flashAddress[2];
                            writeToFlashPacket.Data[3] = flashAddress[3];
                            writeToFlashPacket.Data[4] = Convert.ToByte(binaryBytesPerPacket);

                            if (packetNumber == totalPackets)
                            {
                                Buffer.BlockCopy(binaryBytes, binaryBytesPerPacket * (packetNumber - 1), writeToFlashPacket.Data, 5, lastPacketSize);
                            }
                            else
                            {
                                Buffer.BlockCopy(binaryBytes, binaryBytesPerPacket * (packetNumber - 1), writeToFlashPacket.Data, 5, binaryBytesPerPacket);
                            }

                            writeToFlashPacket.CRC = CRCOperations.ComputeCRC16(writeToFlashPacket.ToBytes().Take(62).ToArray());

                            // Sent without a reply; confirmation comes from the end packet's CRC.
                            await SerialOperations.Send(connection.Port, writeToFlashPacket.ToBytes(), MIDALORConnection.PacketTimeout);

                            progressReporter?.Report("Writing binary to flash", 6 + packetNumber);
                        }

                        MIDALORVersion3.Packet endBootloaderUpdatePacket = new MIDALORVersion3.Packet
                        {
                            PacketType = PacketType.EndBootloaderUpdate,
                            ProtocolVersion = 3,
                            CRC = 0
                        };

                        endBootloaderUpdatePacket.CRC = CRCOperations.ComputeCRC16(endBootloaderUpdatePacket.ToBytes().Take(62).ToArray());

                        MIDALORVersion3.Packet endBootloaderUpdateResponse = await SerialOperations.SendReceive<MIDALORVersion3.Packet>(connection.Port, endBootloaderUpdatePacket.ToBytes(), MIDALORConnection.PacketTimeout);

                        // The version 3 reply is decoded with the version 3 structure before the
                        // CRC comparison.
                        MIDALORVersion3.VerifyBootloaderResponse verificationResponse = endBootloaderUpdateResponse.Data.ToStructure<MIDALORVersion3.VerifyBootloaderResponse>();

                        if (verificationResponse.CalcCRC == binaryCRC)
                        {
                            progressReporter?.Report("Flash Complete", 9 + totalPackets);
                        }
                        else
                        {
                            throw new Exception("Controller bootloader CRC did not match bootloader flashed CRC");
                        }

                    }
                }, connection.Port);
            }
            else
            {
                // Raised before RunIO when the first connection is not valid, so nothing is sent.
                throw new Exception("Could not establish a connection");
            }
        }

        /// <summary>
        /// Every operation in this class calls this with the default isBlocking = false. Ports are
        /// requeried before connection info is read, and IsValid is set only when both steps
        /// complete without throwing.
        /// </summary>
        private async Task<MIDALORConnection> InternalCreateConnection(bool isBlocking = false)
        {
            MIDALORConnection connection = new MIDALORConnection();

            try
            {
                // If requerying ports fails, connection info is not requested and
                // successfullyConnected stays false.
                bool successfullyRequeriedPorts = await connection.RequeryPorts(isBlocking);
                bool successfullyConnected = false;
                if (successfullyRequeriedPorts)
                {
                    successfullyConnected = await connection.GetConnectionInfoAsync(isBlocking);
                }
                // The non-short-circuit & is enough here, since successfullyConnected stays false
                // whenever the port query failed.
                connection.IsValid = successfullyRequeriedPorts & successfullyConnected;
            }
            catch
            {
                // Exceptions from either step are swallowed and the connection is returned without
                // IsValid being set here, so callers must rely on IsValid rather than on an
                // exception.
                return connection;
            }
            return connection;
        }
    }
}
