namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// One density level of the density-lifetime overlay: its price, when it appeared, the age text
/// drawn beside its row, and its full price in USD (its notional value).
/// </summary>
internal sealed record DensityLifetimeItem(long Price, DateTimeOffset CreatedTime, string Text, decimal FullPrice)
{
    /// <summary>Where several levels fall on one row, the one with the smallest notional value is shown.</summary>
    internal decimal GetNotionalValue() => FullPrice;
}
