/*
 * Unit for notification volumes, lots or USD, each with a Description.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    public enum NotificationVolumeType
    {
        [Description("LotsCaption")]
        Lots,
        [Description("USDCaption")]
        USD
    }
}
