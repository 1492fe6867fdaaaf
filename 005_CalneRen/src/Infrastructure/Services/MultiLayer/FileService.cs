/*
 * Resolves the bundled files under a Files folder next to the executing assembly: firmware and
 * bootloader binaries, fuse hex files, the user guide and the binaries manifest. Folder paths are
 * fixed at construction. File contents are read on each call, and the manifest only when
 * LoadRequiredFiles runs.
 */
using CalneRen.Definitions.BinariesManifest;
using System.Reflection;

namespace CalneRen.Infrastructure.Services.MultiLayer;

public class FileService
{
    private readonly string _filesFolder;
    private readonly string _binariesFolder;
    private readonly string _firmwaresFolder;
    private readonly string _bootloadersFolder;
    private readonly string _referenceFolder;
    private readonly string _fuseFolder;
    private readonly string _binariesManifestFilePath;

    /// <summary>
    /// Null until LoadRequiredFiles has run; callers must load before reading it.
    /// </summary>
    public BinariesManifestDefinition BinariesManifest { get; private set; }
    public string ProgramATSAME54PFusesHexFilePath => Path.Combine(_fuseFolder, "SetMainBoardFusesToProgram.hex");
    public string CompleteATSAME54PFusesHexFilePath => Path.Combine(_fuseFolder, "SetMainBoardFusesComplete.hex");
    public string ProgramATSAMD21FusesHexFilePath => Path.Combine(_fuseFolder, "SetAuxiliaryBoardFusesToProgram.hex");
    public string CompleteATSAMD21FusesHexFilePath => Path.Combine(_fuseFolder, "SetAuxiliaryBoardFusesComplete.hex");
    public string UserGuideFilePath => Path.Combine(_referenceFolder, "UserGuide.pdf");
    public FileService()
    {
        var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location) ?? string.Empty;
        _filesFolder = Path.Join(assemblyFolder, "Files");
        _binariesFolder = Path.Join(_filesFolder, "Binaries");
        _firmwaresFolder = Path.Join(_binariesFolder, "Firmwares");
        _bootloadersFolder = Path.Join(_binariesFolder, "Bootloaders");
        _referenceFolder = Path.Join(_filesFolder, "ReferenceFiles");
        _fuseFolder = Path.Join(_filesFolder, "Fuses");
        _binariesManifestFilePath = Path.Join(_referenceFolder, "BinariesManifest.xml");
    }

    public void LoadRequiredFiles()
    {
        LoadBinariesManifest();
    }

    /// <summary>
    /// Reads the whole file into a byte array on every call; File.ReadAllBytes throws if the name
    /// does not exist under the firmwares folder.
    /// </summary>
    public IEnumerable<byte> OpenFirmware(string fileName)
    {
        return File.ReadAllBytes(Path.Join(_firmwaresFolder, fileName));
    }

    public IEnumerable<byte> OpenBootloader(string fileName)
    {
        return File.ReadAllBytes(Path.Join(_bootloadersFolder, fileName));
    }

    /// <summary>
    /// Only builds the path; unlike OpenBootloader it does not touch the file.
    /// </summary>
    public string GetBootloaderFilePath(string fileName)
    {
        return Path.Join(_bootloadersFolder, fileName);
    }

    /// <summary>
    /// Takes the path as given, not relative to the Files folder.
    /// </summary>
    public IEnumerable<byte> ReadBytes(string filePath)
    {
        return File.ReadAllBytes(filePath);
    }

    private void LoadBinariesManifest()
    {
        BinariesManifest = BinariesManifestDefinition.Parse(_binariesManifestFilePath);
    }
}
