/*
 * Runs the programming and erase jobs through the CLI, with the connected chip chosen by the
 * ATMEL_CONNECTED_CHIP variable. Each test then checks standard output for progress and standard
 * error for the ordered log of debugger calls. Dispose clears the variable after each test, so a
 * chip set by one test cannot carry into the next.
 */
namespace CalneRen.Tests
{
    /// <summary>
    /// The SEGGER jobs against the debugger stand-in, whose connected chip ATMEL_CONNECTED_CHIP names.
    /// </summary>
    public sealed class SeggerJobTests : IDisposable
    {
        public void Dispose() => Environment.SetEnvironmentVariable("ATMEL_CONNECTED_CHIP", null);

        /// <summary>
        /// Resolves bundled fuse and binary files under the Files folder beside the test assembly.
        /// </summary>
        private static string Files(string path) => Path.Combine(AppContext.BaseDirectory, "Files", path);

        [Fact]
        public void Segger_probes_P19A_first_then_unlocks_erases_flashes_and_locks_the_connected_chip()
        {
            // Naming P20A makes the first probe, for P19A, report not connected, so the job moves
            // on to the next chip.
            Environment.SetEnvironmentVariable("ATMEL_CONNECTED_CHIP", "ATSAME54P20A");

            var result = Cli.BehindGate("--segger", "UpstreamWheelControllerH");

            Assert.Equal(0, result.ExitCode);
            Assert.Equal("Programming the Upstream Wheel Controller H board with the SEGGER programmer\nProgramming complete\n", result.Output);
            // The expected order is: fuses for programming, full erase, the bootloader image
            // written at address 0, then the completing fuse file.
            Assert.Equal([
                "AtmelAPI: Probe ATSAME54P19A: not connected",
                "AtmelAPI: Probe ATSAME54P20A: connected",
                $"AtmelAPI: ProgramFuses chip=ATSAME54P20A file={Files("Fuses/SetMainBoardFusesToProgram.hex")} address=804000",
                "AtmelAPI: EraseChip chip=ATSAME54P20A file=- address=-",
                $"AtmelAPI: FlashBinary chip=ATSAME54P20A file={Files("Binaries/Bootloaders/UpstreamWheelControllerH_Bootloader_1.0.bin")} address=0",
                $"AtmelAPI: ProgramFuses chip=ATSAME54P20A file={Files("Fuses/SetMainBoardFusesComplete.hex")} address=804000"],
                result.Error.TrimEnd().Split('\n'));
        }

        [Fact]
        public void Erase_erases_the_connected_chip_of_the_board()
        {
            Environment.SetEnvironmentVariable("ATMEL_CONNECTED_CHIP", "ATSAMD21J16");

            var result = Cli.BehindGate("--erase", "1M Main");

            Assert.Equal(0, result.ExitCode);
            Assert.EndsWith("Erase complete\n", result.Output);
            Assert.EndsWith("AtmelAPI: EraseChip chip=ATSAMD21J16 file=- address=-\n", result.Error);
        }

        [Theory]
        [InlineData("Could not map hardware ID to chip type", "--erase", "ATmega2560")]
        [InlineData("Could not connect to any chips related to the specified hardware ID", "--segger", "1M Main")]
        public void A_board_without_a_chip_or_without_its_chip_connected_fails(string message, string option, string board)
        {
            var result = Cli.BehindGate(option, board);

            Assert.Equal(1, result.ExitCode);
            Assert.EndsWith($"CalneRenCLI: {message}\n", result.Output);
            // Neither failure reaches an erase call in the debugger log.
            Assert.DoesNotContain("Erase", result.Error);
        }
    }
}
