/*
 * Orders listing records by date through a shared nullable date comparison.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Listings.Comparers;

internal sealed class DateComparer : IComparer
{
	public int Compare(object? x, object? y)
	{
		var a = x as ListingRecord;
		var b = y as ListingRecord;
		// Arguments that are not records become null here and pass a null date.
		return NullableDateTimeComparer.CompareDateTime(a?.Date, b?.Date);
	}
}
