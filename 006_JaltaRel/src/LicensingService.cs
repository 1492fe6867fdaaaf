/*
 * Keeps an in-memory list of the codes and tokens found in the app data folders, loaded once at
 * construction. Each import writes the given text into the matching folder and then builds the key
 * by reading that file back, so the stored and listed keys agree. ValidAccessExists answers access
 * checks, and ClearInvalidAccessKeys removes keys that fail validation from both the list and the
 * disk.
 */
namespace JaltaRel;

public class LicensingService
{
    public List<AccessKey> AccessKeys;

    public LicensingService()
    {
        // Find Tokens and Codes
        AccessKeys = new List<AccessKey>();
        LoadAccessKeys();
    }

    public bool ValidAccessExists(AccessLevel accessLevel)
    {
        foreach (AccessKey accessKey in AccessKeys)
        {
            // A single valid key with exactly this level is enough.
            if (accessKey.IsValid() && accessKey.HasAccessLevel(accessLevel))
            {
                return true;
            }
        }

        return false;
    }

    public AccessToken ImportAccessToken(string fileLocation)
    {
        // Takes the part after the last backslash as the file name; a token with the same name is
        // overwritten.
        string savedFileName = Path.Combine(FileHandler.AccessTokenPath, fileLocation.Split("\\")
            .ElementAt(fileLocation.Split("\\").Length - 1));
        AccessToken accessToken = this.ImportAccessKey<AccessToken>(savedFileName, File.ReadAllText(fileLocation));
        return accessToken;
    }

    public AccessCode ImportAccessCode(string accessCode)
    {
        // The name uses the zero-padded local year, month, day, hour and minute, so two imports in
        // the same minute write to the same file.
        string savedFileName = Path.Combine(FileHandler.AccessCodePath,
            "ZenviBex" + DateTime.Now.Year.ToString().PadLeft(4, '0') + DateTime.Now.Month.ToString().PadLeft(2, '0') +
            DateTime.Now.Day.ToString().PadLeft(2, '0') + DateTime.Now.Hour.ToString().PadLeft(2, '0') +
            DateTime.Now.Minute.ToString().PadLeft(2, '0') + ".lic");
        AccessCode accessCodeObj = this.ImportAccessKey<AccessCode>(savedFileName, accessCode);
        return accessCodeObj;
    }

    public void ClearInvalidAccessKeys()
    {
        FileHandler.CheckAppDataFolders();
        // Iterates over a copy, because removing items from AccessKeys while enumerating the list
        // itself would throw.
        foreach (AccessKey accessKey in AccessKeys.ToList())
        {
            if (accessKey.IsValid() == false)
            {
                File.Delete(accessKey.SourceFile);
                AccessKeys.Remove(accessKey);
            }
        }
    }

    private void LoadAccessKeys()
    {
        FileHandler.CheckAppDataFolders();
        foreach (string file in Directory.GetFiles(FileHandler.AccessCodePath))
        {
            // Every file in the folder is parsed as a key, and content that fails to parse throws
            // here.
            AccessKeys.Add(new AccessCode(file));
        }

        foreach (string file in Directory.GetFiles(FileHandler.AccessTokenPath))
        {
            AccessKeys.Add(new AccessToken(file));
        }
    }

    private Type ImportAccessKey<Type>(string fileName, string accessKey) where Type : AccessKey, new()
    {
        FileHandler.CheckAppDataFolders();
        // Writes the text as ASCII bytes, which both key types read back as text.
        File.WriteAllBytes(fileName, System.Text.Encoding.ASCII.GetBytes(accessKey));
        // Activator picks the constructor that takes a file name, which reads back the file just
        // written; the parameterless fallback is used only if that call returns null.
        Type result = (Activator.CreateInstance(typeof(Type), fileName) ?? new Type()) as Type;
        AccessKeys.Add(result);
        return result;
    }
}
