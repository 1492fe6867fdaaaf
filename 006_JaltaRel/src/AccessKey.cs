/*
 * Base type for both license kinds; it keeps the file each key was loaded from so that invalid
 * keys can be deleted.
 */
namespace JaltaRel;

public abstract class AccessKey
{
    public string SourceFile { get; set; }

    public AccessKey()
    {
        SourceFile = string.Empty;
    }
    
    public abstract bool IsValid();
    public abstract bool HasAccessLevel(AccessLevel accessLevel);
    public abstract bool HasExpired();
}
