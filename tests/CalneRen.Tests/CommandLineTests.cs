/*
 * Checks the command-line front end in two ways: the parser alone, which turns an argument array
 * into a request or a usage error, and the whole program, run either behind its mode gate or
 * through Main. The gate test deletes the preferences first, so the saved configuration falls back
 * to Release, which the gate refuses.
 */
using CalneRenCLI;
using ProtocolsLibrary.MIDALOR;

namespace CalneRen.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void Help_lists_every_board_by_description_and_name_but_not_UNKNOWN()
        {
            var result = Cli.BehindGate("--help");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("\"1M Main\" (Phroster)", result.Output);
            Assert.Contains("\"Upstream Wheel Controller V\" (UpstreamWheelControllerV)", result.Output);
            // Counts only the lines that begin with two spaces and a quote, the form each board
            // entry takes, so exactly eight boards must be listed and UNKNOWN must not be one of
            // them.
            Assert.Equal(8, result.Output.Split('\n').Count(line => line.StartsWith("  \"")));
            Assert.DoesNotContain("UNKNOWN", result.Output);
        }

        /// <summary>
        /// The usb target word is matched case-sensitively: 'Firmware' is rejected, while
        /// 'firmware' in the following case passes that check and fails only on its extra argument.
        /// </summary>
        [Theory]
        [InlineData("no option given")]
        [InlineData("unrecognized option '--flash'", "--flash")]
        [InlineData("--segger requires a board", "--segger")]
        [InlineData("unknown board 'Nope'", "--erase", "Nope")]
        [InlineData("unknown board 'UNKNOWN'", "--segger", "UNKNOWN")]
        [InlineData("--usb requires 'firmware' or 'bootloader', optionally followed by a binary path", "--usb", "Firmware")]
        [InlineData("unexpected argument 'b.bin'", "--usb", "firmware", "a.bin", "b.bin")]
        [InlineData("unexpected argument 'x'", "--get-connection", "x")]
        public void Usage_errors_name_the_offending_argument(string expectedError, params string[] args)
        {
            // TryParse signals failure through its return value and the error text; the request
            // out value is discarded.
            Assert.False(CommandLineParser.TryParse(args, out _, out string error));
            Assert.Equal(expectedError, error);
        }

        [Theory]
        [InlineData("1M Main")]
        [InlineData("Phroster")]
        public void A_board_is_named_by_its_description_or_its_name(string board)
        {
            Assert.True(CommandLineParser.TryParse(["--segger", board], out CommandLineRequest request, out _));
            // Both spellings resolve to the same HardwareID, so the parsed request equals one
            // built with only Operation and Board set.
            Assert.Equal(new CommandLineRequest(Operation.Segger, Board: HardwareID.Phroster), request);
        }

        [Fact]
        public void The_gate_refuses_every_option_outside_Factory_mode()
        {
            TestEnvironment.DeletePreferences();

            var result = Cli.ThroughMain("--help");

            Assert.Equal(1, result.ExitCode);
            Assert.Equal("CalneRenCLI: only available in Factory mode, and CalneRen is in Release mode. Switch to Factory on its Permissions page.",
                result.Output.Trim());
        }
    }
}
