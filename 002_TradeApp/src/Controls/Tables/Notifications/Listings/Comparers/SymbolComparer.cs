/*
 * Orders listing records by symbol name, ordinal and ignoring case, with null or non-record items
 * sorting first.
 */
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Listings.Comparers;

internal sealed class SymbolComparer : IComparer
{
	public int Compare(object? x, object? y)
	{
		var a = x as ListingRecord;
		var b = y as ListingRecord;

		if (a is null && b is null)
			return 0;

		if (a is not null && b is null)
			return 1;

		if (a is null && b is not null)
			return -1;

		// Unlike the earlier checks, this result is not clamped to -1, 0 or 1.
		return string.Compare(a!.SymbolName, b!.SymbolName, StringComparison.OrdinalIgnoreCase);
	}
}
