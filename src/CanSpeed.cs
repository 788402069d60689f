/*
 * Lists the selectable CAN bus bit rates, each with a display label; None shows as "Auto".
 */
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    public enum CANSpeed
    {

        [Description("Auto")]
        None=0,
        /// <summary>
        /// Values follow declaration order, not speed: KBPS1000 is 6 and KBPS33_3 is 7. Inserting
        /// or reordering members changes the stored numbers.
        /// </summary>
        [Description("100 kbps")]
        KBPS100,
        [Description("125 kbps")]
        KBPS125,
        [Description("200 kbps")]
        KBPS200,
        [Description("250 kbps")]
        KBPS250,
        [Description("500 kbps")]
        KBPS500,
        [Description("1000 kbps")]
        KBPS1000,
        [Description("33.3 kbps")]
        KBPS33_3,
        [Description("50 kbps")]
        KBPS50,
        [Description("83.3 kbps")]
        KBPS83_3,
        [Description("62.5 kbps")]
        KBPS_62_5,
        [Description("20 kbps")]
        KBPS_20,
        [Description("10 kbps")]
        KBPS_10,
        [Description("5 kbps")]
        KBPS_5
    }
}
