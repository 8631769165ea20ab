using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Tests.Windows;
using TradeApp.TradingSystem;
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

    [AvaloniaFact]
    public async Task ARowOfAnExchangeWithNoConnectionShowsItsNameInAVisibleColour()
    {
        await HeadlessSetup.SignInAsync();
        // As GroupsSelectorViewModel lists the exchanges no user connection covers: by their market data.
        var row = new GroupsConnectionSelectorItemViewModel { DataProvider = TradingCore.ExchangeStorage[ExchangeType.Binance].MarketDataProvider };

        Assert.False(string.IsNullOrEmpty(row.Caption));
        Assert.NotEqual(0, row.Color.Color.A);
    }
}
