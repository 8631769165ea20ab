namespace TradeApp.Core.Enums
{
    /// <summary>
    /// Event that triggers a sound; each value selects its own sound setting.
    /// </summary>
    internal enum SoundSourceType
    {
        SignalPriceLevel,
        ExchangeConnect,
        ExchangeDisconnect,
        OrderExecuted,
        Preview,
        NewChartKline,
        Alert,
        BigVolume,
        LargePrint,
        Listing,
        CancelOrder,
        PlaceOrder,
        VolumeRemoved,
        ExchangeLostConnection,
        // Named by other player and provider versions; no caller passes them.
        FiveMillion, FiftyThousand, BuiltIn, External
    }
}
