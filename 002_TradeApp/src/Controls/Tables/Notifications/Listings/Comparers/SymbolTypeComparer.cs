/*
 * Orders listing records by symbol type title, ordinal and ignoring case, with null or non-record
 * items sorting first.
 */
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Listings.Comparers;

internal sealed class SymbolTypeComparer : IComparer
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

		// Sign clamps the string comparison to -1, 0 or 1.
		return Math.Sign(string.Compare(a!.SymbolTypeTitle, b!.SymbolTypeTitle, StringComparison.OrdinalIgnoreCase));
	}
}
