/*
 * Time resolutions from a tenth of a millisecond to 100 ms, each labelled for display and numbered
 * from 0 in declaration order.
 */
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    public enum TimePrecisions
    {        
        [Description("1/10 ms")]
        OneOfTenMs,
        [Description("1 ms")]
        OneMs,
        [Description("10 ms")]
        TenMs,
        [Description("100 ms")]
        HundredMs
    }
}
