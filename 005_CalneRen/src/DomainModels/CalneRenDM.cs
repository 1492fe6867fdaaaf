/*
 * Ties the manifest, the MIDALOR link and the Atmel tools together. Connection data read from the
 * device over MIDALOR selects the newest matching firmware or bootloader in the manifest. The
 * definition-based write methods check the image's CRC16 before sending it, while the path-based
 * overloads send file bytes unchecked. The ATMEL methods skip MIDALOR: they map a hardware ID to
 * candidate chip types, probe them to find the one attached, then erase it or run fuse, erase,
 * flash, fuse in that order. The constructor also builds the preference and permission models and
 * derives the application version.
 */
using AtmelAPI;
using AtmelAPI.Common;
using CRCLibrary;
using JaltaRel;
using CalneRen.Definitions.BinariesManifest;
using CalneRen.DomainModels.Interfaces;
using CalneRen.Infrastructure.Services;
using CalneRen.Infrastructure.Services.MultiLayer;
using CalneRen.Models;
using ProtocolsLibrary.MIDALOR;
using ProtocolsLibrary.MIDALOR.Implementation;
using ProtocolsLibrary.Reporter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace CalneRen.DomainModels
{
    /// <summary>
    /// Picks firmware and bootloader images from the manifest, checks their CRC and writes them
    /// over MIDALOR, and flashes or erases bootloaders through the EDBG debugger over SWD.
    /// </summary>
    public class CalneRenDM
    {
        private readonly FileService _fileService;
        private readonly MIDALORLibrary _MIDALORLibrary;
        private readonly LicensingService _licensingService;
        private readonly IDomainEventService _domainEventService;
        public (int major, int backward, int forward, int branch) Version { get; }
        public PermissionsDM PermissionsDM { get; set; }
        public PreferencesDM PreferencesDM { get; set; }
        public CalneRenDM(FileService fileService, MIDALORLibrary midalorLibrary, IDomainEventService domainEventService, LicensingService licensingService)
        {
            _MIDALORLibrary = midalorLibrary;
            _fileService = fileService;
            _licensingService = licensingService;
            _domainEventService = domainEventService;

            // Called once at construction, before any other member here touches _fileService.
            _fileService.LoadRequiredFiles();

            PreferencesDM = new PreferencesDM(_domainEventService);
            // PreferencesDM is created first because the callback handed to PermissionsDM writes
            // PreferencesDM.HasWarned, which needs the object to exist whenever the callback runs.
            PermissionsDM = new PermissionsDM(_domainEventService, _licensingService, () => PreferencesDM.HasWarned = false);

            // Null when the entry assembly or its AssemblyFileVersionAttribute is missing, which
            // the -1 fallbacks below cover.
            var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version.Split(".").Select(int.Parse);
            Version = (version?.ElementAt(0) ?? -1,
            version?.ElementAt(1) ?? -1,
            version?.ElementAt(2) ?? -1,
            version?.ElementAt(3) ?? -1);

        }

        /// <summary>
        /// Returns the original build type when the previous configuration lacks valid access and
        /// the user was already warned. With no access and no warning, a previous configuration
        /// ordered before the original build type (Debug, Factory, Internal, Release) drops to
        /// Release. Otherwise the previous configuration is kept. E.g. no access, not warned,
        /// previous Debug, original Release gives Release.
        /// </summary>
        public Configuration GetStartupConfiguration()
        {
            var prevConfiguration = PreferencesDM.CurrentConfiguration;
            var hasAccess = _licensingService.ValidAccessExists(prevConfiguration);
            return hasAccess is false && PreferencesDM.HasWarned ? PermissionsDM.OriginalBuildType : hasAccess is false && prevConfiguration < PermissionsDM.OriginalBuildType ? Configuration.Release : prevConfiguration;
        }
        public async Task<MIDALORConnectionData> GetConnectionData()
        {
            return await PrivateGetConnectionData();
        }
        /// <summary>
        /// Keeps manifest entries whose ModelID and HardwareID match the device's firmware fields,
        /// then takes the highest major and, among equal majors, the highest minor: (1, 9) and (2,
        /// 0) yield (2, 0). First throws InvalidOperationException when nothing matches.
        /// </summary>
        public async Task<FirmwareBinaryDefinition> GetLatestFirmware()
        {
            var connectionData = await PrivateGetConnectionData();

            var firmware = _fileService.BinariesManifest.FirmwareBinaries
                                                        .Where((firmware) => firmware.ModelID == connectionData.FirmwareModelID)
                                                        .Where((firmware) => firmware.HardwareID == connectionData.FirmwareHardwareID)
                                                        .OrderByDescending((firmware) => firmware.Version.Item1)
                                                        .ThenByDescending((firmware) => firmware.Version.Item2).First();

            return firmware;
        }
        /// <summary>
        /// Same selection as GetLatestFirmware, against the bootloader list and the device's
        /// bootloader model and hardware IDs.
        /// </summary>
        public async Task<BootloaderBinaryDefinition> GetLatestBootloader()
        {
            var connectionData = await PrivateGetConnectionData();

            var bootloader = _fileService.BinariesManifest.BootloaderBinaries
                                                          .Where((bootloader) => bootloader.ModelID == connectionData.BootloaderModelID)
                                                          .Where((bootloader) => bootloader.HardwareID == connectionData.BootloaderHardwareID)
                                                          .OrderByDescending((bootloader) => bootloader.Version.Item1)
                                                          .ThenByDescending((bootloader) => bootloader.Version.Item2).First();
            return bootloader;
        }
        /// <summary>
        /// Reads the named image through the file service and sends it only if its CRC16 equals the
        /// manifest CRC; on a mismatch it throws before anything reaches the device.
        /// </summary>
        public async Task WriteFirmware(FirmwareBinaryDefinition firmwareBinary, ProgressReporter progressReporter)
        {
            var firmwareBytes = _fileService.OpenFirmware(firmwareBinary.FileName);

            if (firmwareBinary.CRC == CRCOperations.ComputeCRC16(firmwareBytes))
            {
                await _MIDALORLibrary.Operations.UpdateFirmware(firmwareBytes, progressReporter);
            }
            else
            {
                throw new Exception("Invalid CRC. Cannot update firmware");
            }
        }
        /// <summary>
        /// Sends the bytes at any path with no CRC or manifest check, so the caller is responsible
        /// for choosing a matching image.
        /// </summary>
        public async Task WriteFirmware(string binaryPath, ProgressReporter progressReporter)
        {
            var firmwareBytes = _fileService.ReadBytes(binaryPath);
            await _MIDALORLibrary.Operations.UpdateFirmware(firmwareBytes, progressReporter);
        }
        public async Task RebootIntoFirmwareMode()
        {
            await _MIDALORLibrary.Operations.RebootIntoFirmwareMode();
        }
        /// <summary>
        /// Same CRC gate as the firmware overload, applied to a bootloader image.
        /// </summary>
        public async Task WriteBootloader(BootloaderBinaryDefinition bootloaderBinary, ProgressReporter progressReporter)
        {
            var bootloaderBytes = _fileService.OpenBootloader(bootloaderBinary.FileName);

            if (bootloaderBinary.CRC == CRCOperations.ComputeCRC16(bootloaderBytes))
            {
                await _MIDALORLibrary.Operations.UpdateBootloader(bootloaderBytes, progressReporter);
            }
            else
            {
                throw new Exception("Invalid CRC. Cannot update bootloader");
            }
        }
        /// <summary>
        /// Path-based counterpart with no CRC check.
        /// </summary>
        public async Task WriteBootloader(string binaryPath, ProgressReporter progressReporter)
        {
            var bootloaderBytes = _fileService.ReadBytes(binaryPath);
            await _MIDALORLibrary.Operations.UpdateBootloader(bootloaderBytes, progressReporter);
        }
        public async Task RebootIntoBootloaderMode()
        {
            await _MIDALORLibrary.Operations.RebootIntoBootloaderMode();
        }
        /// <summary>
        /// Picks the newest bootloader by hardware ID alone, without the model ID, then reprograms
        /// the attached chip through EDBG over SWD using that bootloader's file and the fuse files
        /// of its chip family.
        /// </summary>
        public void ATMELFlashBootloader(HardwareID hardwareID)
        {
            //Find the proper bootloader to flash
            var bootloader = _fileService.BinariesManifest.BootloaderBinaries
                                                          .Where((bootloader) => bootloader.HardwareID == hardwareID)
                                                          .OrderByDescending((bootloader) => bootloader.Version.Item1)
                                                          .ThenByDescending((bootloader) => bootloader.Version.Item2).First();

            //Retrieve possible chips that can be connected to for the hardware ID
            var possibleChipTypes = PrivateMapHardwareIDToATMELChipTypes(bootloader.HardwareID);

            //Determine which chip is actually connected to
            var connectedChip = PrivateGetConnectedChip(possibleChipTypes);

            //Choose fuse files
            string extBootloaderFuseHEXFilePath;
            string intBootloaderFuseHEXFilePath;

            // Each chip family shares one pair of fuse files, and a chip outside these four throws
            // here, before any fuse, erase or flash call is made.
            switch (connectedChip)
            {
                case ChipType.ATSAMD21J16:
                case ChipType.ATSAMD21E16:
                    extBootloaderFuseHEXFilePath = _fileService.ProgramATSAMD21FusesHexFilePath;
                    intBootloaderFuseHEXFilePath = _fileService.CompleteATSAMD21FusesHexFilePath;
                    break;
                case ChipType.ATSAME54P20A:
                case ChipType.ATSAME54P19A:
                    extBootloaderFuseHEXFilePath = _fileService.ProgramATSAME54PFusesHexFilePath;
                    intBootloaderFuseHEXFilePath = _fileService.CompleteATSAME54PFusesHexFilePath;
                    break;
                default:
                    throw new Exception("Could find selected chips fuse files");
            }
            //Enable writing to the external bootloader memory region
            AtmelAPIOperations.ProgramFuses(extBootloaderFuseHEXFilePath,
                                            Tool.EDBG,
                                            Interface.SWD,
                                            connectedChip,
                                            Format.Hex,
                                            804000);
            //Erase all memory
            AtmelAPIOperations.EraseChip(Tool.EDBG, Interface.SWD, connectedChip);

            //Write bootloader binary
            var bootloaderBinaryFilePath = _fileService.GetBootloaderFilePath(bootloader.FileName);
            // Writes the bootloader file in hex format from base address 0, after the erase so it
            // lands on blank memory.
            AtmelAPIOperations.FlashBinary(bootloaderBinaryFilePath,
                                           Tool.EDBG,
                                           Interface.SWD,
                                           connectedChip,
                                           Format.Hex,
                                           baseAddress: 0);

            //Enable write protections
            AtmelAPIOperations.ProgramFuses(intBootloaderFuseHEXFilePath,
                                            Tool.EDBG,
                                            Interface.SWD,
                                            connectedChip,
                                            Format.Hex,
                                            804000);
        }
        /// <summary>
        /// Erases whichever mapped chip type answers first, with no fuse programming before or
        /// after.
        /// </summary>
        public void ATMELEraseChip(HardwareID hardwareID)
        {
            //Retrieve possible chips that can be connected to for the hardware ID
            var possibleChipTypes = PrivateMapHardwareIDToATMELChipTypes(hardwareID);

            //Determine which chip is actually connected to
            var connectedChip = PrivateGetConnectedChip(possibleChipTypes);

            AtmelAPIOperations.EraseChip(Tool.EDBG, Interface.SWD, connectedChip);
        }


        /// <summary>
        /// Shared by every public method that needs the device's identity; nothing is cached, so
        /// each call asks the device again.
        /// </summary>
        private async Task<MIDALORConnectionData> PrivateGetConnectionData()
        {
            return await _MIDALORLibrary.Operations.GetConnectionData();
        }

        /// <summary>
        /// Probes each candidate in order and stops at the first that answers. iteration is
        /// incremented after each probe, so the match sits at iteration - 1: for [ATSAME54P19A,
        /// ATSAME54P20A] with only the second present, the loop ends at 2 and index 1 is returned.
        /// If none answers, it throws.
        /// </summary>
        private ChipType PrivateGetConnectedChip(IEnumerable<ChipType> chipTypes)
        {
            var isConnected = false;
            var iteration = 0;
            do
            {
                isConnected = AtmelAPIOperations.IsConnectedToChipType(Tool.EDBG, Interface.SWD, chipTypes.ElementAt(iteration));
                iteration++;
            }
            while (isConnected is false && iteration < chipTypes.Count());

            if (!isConnected)
            {
                throw new Exception("Could not connect to any chips related to the specified hardware ID");
            }
            return chipTypes.ElementAt(iteration - 1);
        }
        /// <summary>
        /// Maps each supported hardware ID to one or more chip types in probe order; unmapped IDs
        /// throw, so a returned list is never empty.
        /// </summary>
        private IEnumerable<ChipType> PrivateMapHardwareIDToATMELChipTypes(HardwareID hardwareID)
        {
            var chipTypes = new List<ChipType>();

            switch (hardwareID)
            {
                case HardwareID.FrostHMI:
                case HardwareID.Phroster:
                    chipTypes.Add(ChipType.ATSAMD21J16);
                    break;
                case HardwareID.BarcodeScanner:
                    chipTypes.Add(ChipType.ATSAMD21E16);
                    break;
                case HardwareID.UpstreamWheelControllerH:
                case HardwareID.DownstreamWheelControllerH:
                case HardwareID.UpstreamWheelControllerV:
                    chipTypes.Add(ChipType.ATSAME54P19A);
                    chipTypes.Add(ChipType.ATSAME54P20A);
                    break;
                default:
                    throw new Exception("Could not map hardware ID to chip type");
            }


            return chipTypes;
        }
    }
}
