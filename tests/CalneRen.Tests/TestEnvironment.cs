using System.Reflection;
using System.Runtime.CompilerServices;
using CalneRen.DomainModels;
using CalneRen.Infrastructure.Services;
using CalneRen.Infrastructure.Services.MultiLayer;
using CalneRenCLI;
using JaltaRel;
using ProtocolsLibrary.MIDALOR.Implementation;

// Console output, the preferences file, licences and the serial lock are shared by the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalneRen.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// Preferences and licences live under LocalApplicationData, which XDG_DATA_HOME sets.
        /// </summary>
        [ModuleInitializer]
        internal static void UseOwnDataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "CalneRen.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            Environment.SetEnvironmentVariable("WMI_SERIAL_PORTS", null);
            Environment.SetEnvironmentVariable("ATMEL_CONNECTED_CHIP", null);
        }

        internal static string PreferencesFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Contoso Devices", "Contoso Flasher", "Preferences\\Preferences.json");

        internal static void DeletePreferences()
        {
            if (File.Exists(PreferencesFile))
            {
                File.Delete(PreferencesFile);
            }
        }

        /// <summary>
        /// The domain as Program.Main and App join it.
        /// </summary>
        internal static CalneRenDM NewModel() => new(new FileService(), new MIDALORLibrary(), new DomainEventService(), new LicensingService());
    }

    /// <summary>
    /// Runs the CLI and returns its exit code with what it printed to standard output and error.
    /// </summary>
    internal static class Cli
    {
        internal record Result(int ExitCode, string Output, string Error);

        /// <summary>
        /// Program.Main, gate included.
        /// </summary>
        internal static Result ThroughMain(params string[] args) => Capture(() => Program.Main(args));

        /// <summary>
        /// The code behind Main's mode gate: the parsed request runs through Program.Run, and an
        /// exception ends in Program.Fail, as Main joins them.
        /// </summary>
        internal static Result BehindGate(params string[] args) => Capture(async () =>
        {
            Assert.True(CommandLineParser.TryParse(args, out CommandLineRequest request, out string error), error);
            try
            {
                return await (Task<int>)Invoke("Run", TestEnvironment.NewModel(), request);
            }
            catch (Exception exception)
            {
                return (int)Invoke("Fail", exception.Message);
            }
        });

        private static object Invoke(string method, params object[] arguments) =>
            typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments)!;

        private static Result Capture(Func<Task<int>> run)
        {
            TextWriter output = Console.Out, error = Console.Error;
            var capturedOutput = new StringWriter();
            var capturedError = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(capturedOutput));
            Console.SetError(TextWriter.Synchronized(capturedError));
            try
            {
                int exitCode = run().GetAwaiter().GetResult();
                return new Result(exitCode, capturedOutput.ToString(), capturedError.ToString());
            }
            finally
            {
                Console.SetOut(output);
                Console.SetError(error);
            }
        }
    }
}
