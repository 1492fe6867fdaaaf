/*
 * Access levels take the values 0 to 3, within the bits AccessCode packs into its first byte. The
 * Description attributes give their display names.
 */
namespace JaltaRel;

public enum AccessLevel
{
    [System.ComponentModel.Description("Debug")]
    Debug = 0b000,
    [System.ComponentModel.Description("Factory")]
    Factory = 0b001,
    [System.ComponentModel.Description("Internal")]
    Internal = 0b010,
    [System.ComponentModel.Description("Release")]
    Release = 0b011
}
