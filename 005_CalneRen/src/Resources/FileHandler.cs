/*
 * Builds the per-user preference paths under LocalApplicationData; the two public paths are static
 * fields, computed once when the class initializes.
 */
namespace CalneRen.Resources;

internal static class FileHandler
{
    private static string PreferredFiles => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contoso Devices");
    private static string CalneRen => Path.Combine(PreferredFiles, "Contoso Flasher");
    public static string PreferenceFolder = Path.Combine(CalneRen, "Preferences");
    public static string PreferenceFile = Path.Combine(CalneRen, "Preferences\\Preferences.json");
}
