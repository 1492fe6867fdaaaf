/*
 * Build configurations whose declared order CalneRenDM compares with less-than; each has a display
 * Description.
 */
using System.ComponentModel;

namespace CalneRen.Models
{
    public enum Configuration
    {
        [Description("Debug")]
        Debug,
        [Description("Factory")]
        Factory,
        [Description("Internal")]
        Internal,
        [Description("Release")]
        Release
    }
}
