/*
 * Main builds the domain model and stops unless its startup configuration is Factory or Internal.
 * It then parses the arguments and hands the request to Run, which dispatches on the Operation.
 * Exit code 0 means success and 2 means an argument error. Exit code 1 covers failures reported
 * through Fail, including any exception caught in Main. USB writes first resolve a given path and
 * then require a connected device. After that they either fetch and write the newest binary or
 * write the given file, printing progress through ConsoleProgress.
 */
using CalneRen.Definitions.BinariesManifest;
using CalneRen.DomainModels;
using CalneRen.Infrastructure.Services;
using CalneRen.Infrastructure.Services.MultiLayer;
using CalneRen.Models;
using JaltaRel;
using ProtocolsLibrary.MIDALOR;
using ProtocolsLibrary.MIDALOR.Implementation;
using ExtensionsLibrary;

namespace CalneRenCLI
{
    internal static class Program
    {
        private const int SuccessExitCode = 0;
        private const int FailureExitCode = 1;
        /// <summary>
        /// Separates argument errors from operation failures, which return 1.
        /// </summary>
        private const int UsageExitCode = 2;

        /// <returns>
        /// 0 on success, non-zero on failure.
        /// </returns>
        public static async Task<int> Main(string[] args)
        {
            try
            {
                // The model is built before parsing, because the mode check below needs it.
                CalneRenDM model = new CalneRenDM(
                    new FileService(),
                    new MIDALORLibrary(),
                    new DomainEventService(),
                    new LicensingService());

                Configuration configuration = model.GetStartupConfiguration();
                // This runs before argument parsing, so outside Factory or Internal mode even
                // `--help` exits with 1.
                if (configuration is not Configuration.Factory and not Configuration.Internal)
                {
                    return Fail($"only available in Factory mode, and CalneRen is in " +
                        $"{configuration.GetDescription()} mode. Switch to Factory on its Permissions page.");
                }

                if (!CommandLineParser.TryParse(args, out CommandLineRequest request, out string error))
                {
                    Console.WriteLine($"CalneRenCLI: {error}");
                    Console.WriteLine("Try 'CalneRenCLI --help' for more information.");
                    return UsageExitCode;
                }

                // Awaited inside the try, so exceptions from any operation, such as the
                // FileNotFoundException from ResolveBinary, reach the catch below and become exit
                // code 1.
                return await Run(model, request);
            }
            catch (Exception exception)
            {
                // Only the message is printed, with no stack trace.
                return Fail(exception.Message);
            }
        }

        private static async Task<int> Run(CalneRenDM model, CommandLineRequest request)
        {
            switch (request.Operation)
            {
                case Operation.Help:
                {
                    // Write rather than WriteLine, because the help text already ends with a
                    // newline.
                    Console.Write(CommandLineParser.HelpText);
                    return SuccessExitCode;
                }

                case Operation.GetConnection:
                {
                    return await GetConnection(model);
                }

                case Operation.Segger:
                {
                    /* Flash the device using the SEGGER */
                    Console.WriteLine($"Programming the {request.Board.GetDescription()} board with the SEGGER programmer");
                    // Success is reported only if this returns normally. Any exception propagates
                    // to Main and becomes exit 1.
                    model.ATMELFlashBootloader(hardwareID: request.Board);
                    Console.WriteLine("Programming complete");
                    return SuccessExitCode;
                }

                case Operation.Erase:
                {
                    /* Erase the device using the SEGGER */
                    Console.WriteLine($"Erasing the {request.Board.GetDescription()} board with the SEGGER programmer");
                    model.ATMELEraseChip(hardwareID: request.Board);
                    Console.WriteLine("Erase complete");
                    return SuccessExitCode;
                }

                case Operation.UsbFirmware:
                case Operation.UsbBootloader:
                {
                    return await FlashOverUsb(model, request);
                }

                default:
                {
                    // The parser never produces any other Operation. This guards members added to
                    // the enum later.
                    throw new ArgumentOutOfRangeException(nameof(request), request.Operation, "Unhandled operation");
                }
            }
        }

        private static async Task<int> GetConnection(CalneRenDM model)
        {
            /* Check if a connection exists */
            MIDALORConnectionData connectionData = await model.GetConnectionData();
            // An UNKNOWN running binary type is treated as no device connected.
            if (connectionData.RunningBinaryType == BinaryType.UNKNOWN)
            {
                return Fail("no device found");
            }

            Console.WriteLine($"Running binary type: {connectionData.RunningBinaryType.GetDescription()}");
            Console.WriteLine($"Bootloader major version: {connectionData.BootloaderVersion.Item1}");
            Console.WriteLine($"Bootloader minor version: {connectionData.BootloaderVersion.Item2}");
            Console.WriteLine($"Firmware major version: {connectionData.FirmwareVersion.Item1}");
            Console.WriteLine($"Firmware minor version: {connectionData.FirmwareVersion.Item2}");
            Console.WriteLine($"Device name: {connectionData.ModelFullName}");
            return SuccessExitCode;
        }

        private static async Task<int> FlashOverUsb(CalneRenDM model, CommandLineRequest request)
        {
            // A whitespace-only path also selects update to latest.
            bool isUpdateToLatest = string.IsNullOrWhiteSpace(request.BinaryPath);
            // The path is resolved before the device query, so a missing file fails first, through
            // the exception caught in Main.
            string binaryPath = isUpdateToLatest ? string.Empty : ResolveBinary(request.BinaryPath);

            /* The binary must be written to a connected device */
            MIDALORConnectionData connectionData = await model.GetConnectionData();
            if (connectionData.RunningBinaryType == BinaryType.UNKNOWN)
            {
                return Fail("no device found");
            }

            // One printer serves whichever of the four writes runs.
            ConsoleProgress progress = new ConsoleProgress();

            /* No explicit path means "update to latest" */
            if (request.Operation == Operation.UsbFirmware)
            {
                if (isUpdateToLatest)
                {
                    FirmwareBinaryDefinition latest = await model.GetLatestFirmware();
                    // For a version tuple (3, 7) this prints "Updating to firmware 3.7" followed
                    // by the file name in parentheses.
                    Console.WriteLine($"Updating to firmware {latest.Version.Item1}.{latest.Version.Item2} ({latest.FileName})");
                    await model.WriteFirmware(latest, progress.Reporter);
                }
                else
                {
                    await model.WriteFirmware(binaryPath, progress.Reporter);
                }
            }
            else
            {
                if (isUpdateToLatest)
                {
                    BootloaderBinaryDefinition latest = await model.GetLatestBootloader();
                    Console.WriteLine($"Updating to bootloader {latest.Version.Item1}.{latest.Version.Item2} ({latest.FileName})");
                    await model.WriteBootloader(latest, progress.Reporter);
                }
                else
                {
                    await model.WriteBootloader(binaryPath, progress.Reporter);
                }
            }

            // Reached only when the write returns without throwing.
            Console.WriteLine("Flash complete");
            return SuccessExitCode;
        }

        /// <summary>Resolves the path against the working directory and checks that the file exists.</summary>
        private static string ResolveBinary(string binaryPath)
        {
            // Relative paths are combined with the current working directory.
            string fullPath = Path.GetFullPath(binaryPath);
            if (!File.Exists(fullPath))
            {
                // Thrown rather than returned, so Main's catch prints this message and exits with
                // 1.
                throw new FileNotFoundException($"binary not found: {fullPath}");
            }

            return fullPath;
        }

        private static int Fail(string message)
        {
            // Uses the same prefix as usage errors, but returns exit code 1 rather than 2.
            Console.WriteLine($"CalneRenCLI: {message}");
            return FailureExitCode;
        }
    }
}
