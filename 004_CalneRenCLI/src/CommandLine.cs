/*
 * Turns the argument vector into one CommandLineRequest for Program to run, and builds the help
 * text shown for Help. TryParse switches on the first argument and checks any board or `--usb`
 * sub-argument. It then builds the request and passes it to Take together with the number of
 * arguments that option uses. Take rejects the request if anything follows those arguments, so
 * every accepted command line is exactly one option and its values. Every failure returns false, a
 * null request and a one-line error that Program prints before the usage hint.
 */
using System.Diagnostics.CodeAnalysis;
using ExtensionsLibrary;
using ProtocolsLibrary.MIDALOR;

namespace CalneRenCLI
{
    /// <summary>What a single invocation asked the program to do.</summary>
    internal enum Operation
    {
        Help,
        Segger,
        UsbFirmware,
        UsbBootloader,
        Erase,
        GetConnection
    }

    /// <summary>
    /// Only `--usb` sets BinaryPath, and an empty path means flash the newest binary. Only
    /// `--segger` and `--erase` set Board, so Board stays UNKNOWN for the other operations.
    /// </summary>
    internal record CommandLineRequest(
        Operation Operation,
        string BinaryPath = "",
        HardwareID Board = HardwareID.UNKNOWN
    );

    /// <summary>
    /// Options:
    ///
    ///   --segger &lt;board&gt;                     erase + program blank board with SEGGER
    ///   --usb firmware [firmware-path]        write firmware over USB; newest if no path
    ///   --usb bootloader [bootloader-path]    write bootloader over USB; newest if no path
    ///   --erase &lt;board&gt;                      erase the chip with SEGGER
    ///   --get-connection                      print the connected device's versions and name
    /// </summary>
    internal static partial class CommandLineParser
    {
        /// <summary>
        /// Every HardwareID except UNKNOWN, so the help lists only real boards. It is recomputed on
        /// each access.
        /// </summary>
        private static IEnumerable<HardwareID> Boards =>
            Enum.GetValues<HardwareID>().Where(hardwareID => hardwareID != HardwareID.UNKNOWN);

        /// <summary>
        /// The board list is built each time this is read, one line per board giving its
        /// description and then its enum name in parentheses. The blank line before the closing
        /// quotes makes the text end with a newline.
        /// </summary>
        public static string HelpText =>
            $"""
            Preferred Updater

            Usage:
              CalneRenCLI [OPTION]

            Options:
              --segger <board>
                  Use a SEGGER programmer to erase the connected device and flash the
                  newest bootloader for the board, as Program Blank Board does.

              --usb firmware [firmware-path]
                  Flash the specified firmware binary to the connected device over USB.
                  Without a path, update to the latest firmware for the connected
                  device, as Update To Latest Firmware does.

              --usb bootloader [bootloader-path]
                  Flash the specified bootloader binary to the connected device over USB.
                  Without a path, update to the latest bootloader for the connected
                  device, as Update To Latest Bootloader does.

              --erase <board>
                  Erase the connected device using the SEGGER programmer.

              --get-connection
                  Check for a connected device.

                  If a device is found, print:
                    - Running binary type (firmware or bootloader)
                    - Bootloader major version
                    - Bootloader minor version
                    - Firmware major version
                    - Firmware minor version
                    - Device string name

              -h, --help
                  Display this help message and exit.

            Boards:
            {string.Join(Environment.NewLine, Boards.Select(board => $"  \"{board.GetDescription()}\" ({board})"))}

            Paths:
              Binary paths may be absolute or relative to the current working directory.

            Exit Status:
              0    Operation completed successfully.
              non-zero
                   An error occurred, the requested operation failed, or no suitable
                   device was found.

            Examples:
              CalneRenCLI --segger "1M Main"
              CalneRenCLI --usb firmware "C:\Images\firmware.bin"
              CalneRenCLI --usb firmware
              CalneRenCLI --usb bootloader "C:\Images\bootloader.bin"
              CalneRenCLI --usb bootloader
              CalneRenCLI --erase "1M Main"
              CalneRenCLI --get-connection

            """;

        /// <summary>
        /// Parses the argument vector. On failure the returned error is one line and names the
        /// offending argument.
        /// </summary>
        public static bool TryParse(string[] args, [NotNullWhen(true)] out CommandLineRequest request, out string error)
        {
            // Both out values must be set on every path. A null request always goes with a false
            // return.
            request = null;
            error = string.Empty;

            // An empty command line is an error, not a request for help.
            if (args.Length == 0)
            {
                error = "no option given";
                return false;
            }

            switch (args[0])
            {
                case "-h" or "--help":
                    // Consuming 1 means that, for example, `-h extra` is rejected as having an
                    // unexpected argument.
                    return Take(args, 1, new CommandLineRequest(Operation.Help), out request, ref error);

                case "--get-connection":
                    return Take(args, 1, new CommandLineRequest(Operation.GetConnection), out request, ref error);

                case "--segger" or "--erase":
                    // Checked before reading args[1], so a bare `--segger` reports a missing board
                    // instead of indexing past the array.
                    if (args.Length < 2)
                    {
                        error = $"{args[0]} requires a board";
                        return false;
                    }

                    // The board is validated here, so Program can use request.Board without
                    // checking it again.
                    if (!TryParseBoard(args[1], out HardwareID board))
                    {
                        error = $"unknown board '{args[1]}'";
                        return false;
                    }

                    Operation operation = args[0] == "--segger" ? Operation.Segger : Operation.Erase;
                    return Take(args, 2, new CommandLineRequest(Operation: operation, Board: board), out request, ref error);

                case "--usb":
                    // Matching is exact and case-sensitive. `--usb`, `--usb Firmware` and `--usb
                    // fw` all fail with this message.
                    if (args.Length < 2 || args[1] is not ("firmware" or "bootloader"))
                    {
                        error = "--usb requires 'firmware' or 'bootloader', optionally followed by a binary path";
                        return false;
                    }

                    Operation usb = args[1] == "firmware" ? Operation.UsbFirmware : Operation.UsbBootloader;
                    // The path is taken as given and its existence is not checked here. Program
                    // resolves it and treats an empty value as update to latest.
                    string path = args.Length > 2 ? args[2] : string.Empty;
                    // The count passed to Take follows whether a path was given. For example,
                    // "--usb firmware a.bin b" consumes 3 and rejects 'b'.
                    return Take(args, args.Length > 2 ? 3 : 2, new CommandLineRequest(Operation: usb, BinaryPath: path), out request, ref error);

                default:
                    // Covers unknown flags and stray values alike, for example a path given
                    // without `--usb`.
                    error = $"unrecognized option '{args[0]}'";
                    return false;
            }
        }

        /// <summary>Accepts the request only if exactly <paramref name="count"/> arguments were consumed.</summary>
        private static bool Take(
            string[] args,
            int count,
            CommandLineRequest parsed,
            [NotNullWhen(true)] out CommandLineRequest request,
            ref string error)
        {
            // Callers only pass counts that are at most args.Length, so args[count] is in range
            // whenever this branch runs. For example, `--erase B extra` has length 3 and count 2,
            // so the error names 'extra'.
            if (args.Length > count)
            {
                request = null;
                error = $"unexpected argument '{args[count]}'";
                return false;
            }

            request = parsed;
            return true;
        }
    }
}
