// Stand-in for the debugger library's shared enums (AtmelAPI.Common): the members CalneRen names.
namespace AtmelAPI.Common
{
    public enum Tool
    {
        EDBG
    }

    public enum Interface
    {
        SWD
    }

    public enum ChipType
    {
        ATSAMD21J16,
        ATSAMD21E16,
        ATSAME54P19A,
        ATSAME54P20A
    }

    public enum Format
    {
        Hex
    }
}
