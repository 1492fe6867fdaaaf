// Console start of the controller board stand-in:
//   dotnet run --project stubs/MIDALORDevice -- [--protocol 2|3] [--bootloader]
// It prints the WMI_SERIAL_PORTS setting for its port and serves until stopped.
using MIDALORDevice;

int protocolVersion = args.SkipWhile(argument => argument != "--protocol").Skip(1).Select(int.Parse).FirstOrDefault(2);
using var board = new ControllerBoard(protocolVersion, args.Contains("--bootloader"));
board.Start();
Console.WriteLine($"export WMI_SERIAL_PORTS='{board.WmiSerialPortsEntry}'");
Console.WriteLine($"MIDALORDevice: protocol {protocolVersion}, running {board.RunningBinaryType}; Ctrl+C stops it");
var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (sender, eventArgs) =>
{
    eventArgs.Cancel = true;
    stopped.Set();
};
stopped.Wait();
