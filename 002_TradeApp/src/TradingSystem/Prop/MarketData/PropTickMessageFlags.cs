namespace TradeApp.TradingSystem.Prop.MarketData;

/// <summary>
/// Field-presence bits of a Prop tick message; the fields follow the flags byte in bit order.
/// </summary>
internal static class PropTickMessageFlags
{
    internal const byte IsBuy = 0x01;
    internal const byte DeltaUtcTicks = 0x02;
    internal const byte DeltaRawPrice = 0x04;
    internal const byte Size = 0x08;
    internal const byte DeltaOpenInterest = 0x10;
}
