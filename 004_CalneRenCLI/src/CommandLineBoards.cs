using ExtensionsLibrary;
using ProtocolsLibrary.MIDALOR;

namespace CalneRenCLI
{
    internal static partial class CommandLineParser
    {
        /// <summary>
        /// Takes a board's description or its name, as the help lists them; never UNKNOWN.
        /// </summary>
        private static bool TryParseBoard(string text, out HardwareID board)
        {
            board = Boards.FirstOrDefault(hardwareID => text == hardwareID.GetDescription() || text == hardwareID.ToString());
            return board != HardwareID.UNKNOWN;
        }
    }
}
