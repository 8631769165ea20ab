/*
 * Sorts groups for a filter box. Names starting with Filter, ignoring case, come first, and each
 * band is then sorted alphabetically, ignoring case. A null Filter puts every group in one band,
 * and null items sort first.
 */
using System.Collections.Generic;

namespace TradeApp.ViewModels.Controls.GroupsSelector;

internal sealed class GroupViewModelComparer : IComparer<GroupViewModel>
{
	public string Filter { get; set; }

	public int Compare(GroupViewModel x, GroupViewModel y)
	{
		if (x == null && y == null)
		{
			return 0;
		}
		if (x == null)
		{
			return -1;
		}
		if (y == null)
		{
			return 1;
		}
		// With Filter "ET", "ETH" sorts before "BETH" even though B precedes E.
		bool xIsStartWith = Filter is null || x.GroupName.StartsWith(Filter, StringComparison.OrdinalIgnoreCase);
		bool yIsStartWith = Filter is null || y.GroupName.StartsWith(Filter, StringComparison.OrdinalIgnoreCase);
		if (xIsStartWith && !yIsStartWith)
		{
			return -1;
		}
		if (!xIsStartWith && yIsStartWith)
		{
			return 1;
		}
		return string.Compare(x.GroupName, y.GroupName, StringComparison.OrdinalIgnoreCase);
	}
}
