using TradeApp.ViewModels.Controls.GroupsSelector;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// The symbol groups list of a tab group's selector: groups matching the typed filter come first.
/// </summary>
public sealed class GroupsSelectorSortingTests
{
    [Fact]
    public void GroupsStartingWithTheFilterComeFirstThenByNameIgnoringCase()
    {
        List<GroupViewModel> groups = [new("ETH"), new("btc"), new("XBT"), new("Bnb")];

        groups.Sort(new GroupViewModelComparer { Filter = "b" });

        Assert.Equal(["Bnb", "btc", "ETH", "XBT"], groups.Select(x => x.GroupName));
    }
}
