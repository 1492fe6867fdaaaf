// Stand-in for the EDBG debugger and the chip connected to it. The connected chip is named by the
// environment variable ATMEL_CONNECTED_CHIP (a ChipType name; unset: none). Each call writes one
// line to standard error; ProgramFuses, EraseChip and FlashBinary throw when that chip is not the
// one connected or a file they are given does not exist.
using AtmelAPI.Common;

namespace AtmelAPI
{
    public static class AtmelAPIOperations
    {
        public static bool IsConnectedToChipType(Tool tool, Interface connectionInterface, ChipType chipType)
        {
            bool isConnected = Enum.TryParse(Environment.GetEnvironmentVariable("ATMEL_CONNECTED_CHIP"), out ChipType connected) && connected == chipType;
            Console.Error.WriteLine($"AtmelAPI: Probe {chipType}: {(isConnected ? "connected" : "not connected")}");
            return isConnected;
        }

        public static void ProgramFuses(string filePath, Tool tool, Interface connectionInterface, ChipType chipType, Format format, int address)
        {
            Run("ProgramFuses", chipType, filePath, address);
        }

        public static void EraseChip(Tool tool, Interface connectionInterface, ChipType chipType)
        {
            Run("EraseChip", chipType, null, null);
        }

        public static void FlashBinary(string filePath, Tool tool, Interface connectionInterface, ChipType chipType, Format format, int baseAddress)
        {
            Run("FlashBinary", chipType, filePath, baseAddress);
        }

        private static void Run(string operation, ChipType chipType, string? filePath, int? address)
        {
            Console.Error.WriteLine($"AtmelAPI: {operation} chip={chipType} file={filePath ?? "-"} address={address?.ToString() ?? "-"}");
            if (Environment.GetEnvironmentVariable("ATMEL_CONNECTED_CHIP") != chipType.ToString())
            {
                throw new InvalidOperationException($"{operation}: no {chipType} connected to the EDBG");
            }
            if (filePath is not null && !File.Exists(filePath))
            {
                throw new FileNotFoundException($"{operation}: file not found: {filePath}");
            }
        }
    }
}
