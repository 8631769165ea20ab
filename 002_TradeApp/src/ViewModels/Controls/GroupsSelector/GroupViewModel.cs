/*
 * A selectable group item whose title is its name followed by "USDT". Equality and hashing both
 * use the title, ignoring case, so "btc" and "BTC" are equal and hash alike, as hash sets need.
 * IsVisible is a plain property with no change notification.
 */
using TradeApp.Core.Utils;

namespace TradeApp.ViewModels.Controls.GroupsSelector;

internal sealed class GroupViewModel : ViewModelBase, IEquatable<GroupViewModel>
{
	public string GroupTitle => GroupName + "USDT";

	private readonly string __groupName;
	public string GroupName
	{
		get => __groupName;
		init => __groupName = value;
	}

	public bool IsVisible { get; set; }

	public GroupViewModel(string groupName)
	{
		GroupName = groupName;
	}

	public override bool Equals(object? obj)
	{
		// Any object that is not a GroupViewModel becomes null through the cast, so the comparison
		// returns false.
		return ReferenceEquals(this, obj) || Equals(obj as GroupViewModel);
	}

	public override int GetHashCode()
	{
		return StringComparer.OrdinalIgnoreCase.GetHashCode(GroupTitle);
	}

	public bool Equals(GroupViewModel? other)
	{
		if (other is null)
		{
			return false;
		}

		return string.Equals(GroupTitle, other.GroupTitle, StringComparison.OrdinalIgnoreCase);
	}
}
