/*
 * Orders listing records by exchange priority, then by exchange description ignoring case, with
 * null or non-record items sorting first.
 */
using System.Collections;
using TradeApp.Models.Tables.Notifications;
using Braroro.Utils;

namespace TradeApp.Controls.Tables.Notifications.Listings.Comparers;

internal sealed class ExchangeComparer : IComparer
{
	public int Compare(object? x, object? y)
	{
		var a = x as ListingRecord;
		var b = y as ListingRecord;

		// Presence flags are subtracted, so both null gives 0 and only x null gives -1.
		if (a is null || b is null)
			return (a is not null ? 1 : 0) - (b is not null ? 1 : 0);

		int priorityComparison = a.Exchange.GetPriority().CompareTo(b.Exchange.GetPriority());
		if (priorityComparison is not 0)
			return priorityComparison;

		// Equal priorities fall back to the description.
		return Math.Sign(string.Compare(a.Exchange.GetDescription(), b.Exchange.GetDescription(), StringComparison.OrdinalIgnoreCase));
	}
}
