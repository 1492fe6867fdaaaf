/*
 * Drives the USB jobs end to end. Each test starts a ControllerBoard speaking a given protocol
 * version and publishes its entry in WMI_SERIAL_PORTS. It then runs the CLI and reads the printed
 * progress, including the length and CRC16 that the board reports after verifying an image. Images
 * come from temporary files filled with a byte pattern or from the bundled binaries. For
 * bootloaders, only the bytes past the first 8192 are expected to be written. Dispose clears the
 * variable and the board, so the next test starts with no device.
 */
using CalneRen.Definitions.BinariesManifest;
using CRCLibrary;
using MIDALORDevice;
using ProtocolsLibrary.Reporter;

namespace CalneRen.Tests
{
    /// <summary>
    /// The USB jobs against the controller stand-in, which WMI_SERIAL_PORTS points the CLI at.
    /// </summary>
    public sealed class UsbJobTests : IDisposable
    {
        private ControllerBoard? _board;

        /// <summary>
        /// Protocol version 2 is the default; version 3 is used where firmware writes must fail.
        /// </summary>
        private void StartBoard(int protocolVersion = 2)
        {
            _board = new ControllerBoard(protocolVersion);
            _board.Start();
            Environment.SetEnvironmentVariable("WMI_SERIAL_PORTS", _board.WmiSerialPortsEntry);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_SERIAL_PORTS", null);
            _board?.Dispose();
        }

        private static string WriteImage(int size)
        {
            string path = Path.Combine(Path.GetTempPath(), $"CalneRen.Tests.{Guid.NewGuid():N}.bin");
            // The pattern varies with position, so an image written from the wrong offset gives a
            // different CRC. For example, index 300 gives 2100 + 1 = 2101, stored as 2101 mod 256
            // = 53.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(index => (byte)(index * 7 + index / 256)).ToArray());
            return path;
        }

        private static string Bundled(string folder, string fileName) => Path.Combine(AppContext.BaseDirectory, "Files", "Binaries", folder, fileName);

        [Fact]
        public void Get_connection_prints_the_device_or_no_device_found()
        {
            // No board has been started, so the variable is empty, the job finds no device and it
            // exits with 1.
            Assert.Equal(new Cli.Result(1, "CalneRenCLI: no device found\n", string.Empty), Cli.BehindGate("--get-connection"));

            StartBoard();
            var result = Cli.BehindGate("--get-connection");

            Assert.Equal(0, result.ExitCode);
            Assert.Equal(["Running binary type: Firmware", "Bootloader major version: 1", "Bootloader minor version: 0",
                "Firmware major version: 1", "Firmware minor version: 0", "Device name: 1M Main Controller"],
                result.Output.TrimEnd().Split('\n'));
        }

        [Fact]
        public void Usb_firmware_with_a_path_flashes_that_file_or_reports_it_missing()
        {
            string missing = Path.Combine(Path.GetTempPath(), "no-such-firmware.bin");
            // The missing-file message appears even with no device published, so the file is
            // checked before any device lookup.
            Assert.Equal(new Cli.Result(1, $"CalneRenCLI: binary not found: {missing}\n", string.Empty), Cli.BehindGate("--usb", "firmware", missing));

            StartBoard();
            string image = WriteImage(1000);
            var result = Cli.BehindGate("--usb", "firmware", image);

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Rebooting into Bootloader Mode\n", result.Output);
            // The CRC the board reports is compared with one computed here over the same file
            // bytes.
            Assert.Contains($"MIDALORDevice: verified firmware image: 1000 bytes, CRC {CRCOperations.ComputeCRC16(File.ReadAllBytes(image))}\n", result.Output);
            Assert.EndsWith("Rebooting into Firmware Mode\nFlash complete\n", result.Output);
            File.Delete(image);
        }

        [Fact]
        public void Usb_firmware_without_a_path_flashes_the_newest_manifest_firmware()
        {
            StartBoard();
            // With no path, the job picks the newest firmware in the manifest, here 1.2.
            var result = Cli.BehindGate("--usb", "firmware");

            ushort fileCRC = CRCOperations.ComputeCRC16(File.ReadAllBytes(Bundled("Firmwares", "Phroster_Firmware_1.2.bin")));
            Assert.Equal(0, result.ExitCode);
            Assert.StartsWith("Updating to firmware 1.2 (Phroster_Firmware_1.2.bin)\n", result.Output);
            Assert.Contains($"MIDALORDevice: verified firmware image: 1234 bytes, CRC {fileCRC}\n", result.Output);
        }

        [Fact]
        public async Task A_manifest_CRC_that_does_not_match_its_file_writes_nothing()
        {
            StartBoard();
            var model = TestEnvironment.NewModel();
            // CRC 1 does not match the bundled file, so WriteFirmware must throw.
            var firmware = new FirmwareBinaryDefinition { FileName = "Phroster_Firmware_1.2.bin", CRC = 1 };
            var reports = new List<string>();

            var exception = await Assert.ThrowsAsync<Exception>(() => model.WriteFirmware(firmware, new ProgressReporter(report => reports.Add(report.Message))));

            Assert.Equal("Invalid CRC. Cannot update firmware", exception.Message);
            // An empty report list shows the CRC check happens before any progress or write.
            Assert.Empty(reports);
        }

        [Fact]
        public void Usb_bootloader_with_a_path_writes_the_file_past_its_first_8192_bytes()
        {
            StartBoard();
            // 8192 + 500 = 8692 bytes: the first 8192 are skipped, leaving 500 to write.
            string image = WriteImage(8192 + 500);
            var result = Cli.BehindGate("--usb", "bootloader", image);

            ushort writtenCRC = CRCOperations.ComputeCRC16(File.ReadAllBytes(image).Skip(8192));
            Assert.Equal(0, result.ExitCode);
            Assert.Contains($"MIDALORDevice: verified bootloader image: 500 bytes, CRC {writtenCRC}\n", result.Output);
            Assert.EndsWith("Flash complete\n", result.Output);
            File.Delete(image);
        }

        [Fact]
        public void Over_protocol_3_a_firmware_write_fails_and_usb_bootloader_without_a_path_flashes_the_newest_manifest_bootloader()
        {
            StartBoard(protocolVersion: 3);
            // Under protocol 3 the firmware job fails with exit code 1, while a bootloader write
            // to the same board succeeds below.
            var firmwareResult = Cli.BehindGate("--usb", "firmware");
            Assert.Equal(1, firmwareResult.ExitCode);
            Assert.EndsWith("CalneRenCLI: Firmware cannot be written over protocol version 3\n", firmwareResult.Output);

            var result = Cli.BehindGate("--usb", "bootloader");

            byte[] bootloader = File.ReadAllBytes(Bundled("Bootloaders", "Phroster_Bootloader_1.0.bin"));
            Assert.Equal(0, result.ExitCode);
            Assert.StartsWith("Updating to bootloader 1.0 (Phroster_Bootloader_1.0.bin)\n", result.Output);
            // Both the expected length and the CRC cover only the bundled bootloader's bytes past
            // offset 8192.
            Assert.Contains($"MIDALORDevice: verified bootloader image: {bootloader.Length - 8192} bytes, CRC {CRCOperations.ComputeCRC16(bootloader.Skip(8192))}\n", result.Output);
            Assert.EndsWith("Flash complete\n", result.Output);
        }
    }
}
