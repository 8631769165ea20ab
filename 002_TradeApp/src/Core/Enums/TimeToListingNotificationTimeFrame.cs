/*
 * Lead time for a listing notification: an hour, fifteen minutes or five minutes before, or at the
 * listing itself, each with a Description.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    public enum TimeToListingNotificationTimeFrame
    {
        [Description("ListingNotificationMinutes60")]
        Hour,
        [Description("ListingNotificationMinutes15")]
        FifteenMinutes,
        [Description("ListingNotificationMinutes5")]
        FiveMinutes,
        [Description("ListingNotificationOnListing")]
        Listing
    }
}
