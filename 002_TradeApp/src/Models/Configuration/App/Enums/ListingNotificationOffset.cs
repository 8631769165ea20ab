/*
 * Lead time for a listing notification. Each value equals its minutes, from 60 down to 0. Because
 * OnListing is 0, it is also the default value.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum ListingNotificationOffset
{
	[Description("ListingNotificationMinutes60")]
	Minutes60 = 60,

	[Description("ListingNotificationMinutes15")]
	Minutes15 = 15,

	[Description("ListingNotificationMinutes5")]
	Minutes5 = 5,

	[Description("ListingNotificationOnListing")]
	OnListing = 0
}
