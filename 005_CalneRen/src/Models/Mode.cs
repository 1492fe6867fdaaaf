/*
 * Display modes with fixed values 0 to 2, each with a Description.
 */
using System.ComponentModel;

namespace CalneRen.Models
{
    public enum Mode
    {
        [Description("Device")]
        Device = 0,
        [Description("Light")]
        Light = 1,
        [Description("Dark")]
        Dark = 2,
    };
}
