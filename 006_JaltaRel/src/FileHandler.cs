/*
 * Builds the per-user folders under local application data where imported codes and tokens are
 * kept, creating them on demand. The paths are recomputed on every access.
 */
namespace JaltaRel;

internal static class FileHandler
{
    internal static string PreferredFiles => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sample Vendor");
    internal static string CalneRen => Path.Combine(PreferredFiles, "Sample Flasher");

    internal static string AccessTokenPath => Path.Combine(CalneRen, "Access Tokens");
    internal static string AccessCodePath => Path.Combine(CalneRen, "Access Codes");
    
    /// <summary>
    /// Directory.CreateDirectory also creates missing parent folders. LicensingService calls this
    /// method before each time it reads or writes these folders.
    /// </summary>
    internal static void CheckAppDataFolders()
    {
        if (!Directory.Exists(AccessTokenPath))
        {
            Directory.CreateDirectory(AccessTokenPath);
        }

        if (!Directory.Exists(AccessCodePath))
        {
            Directory.CreateDirectory(AccessCodePath);
        }
    }
}
