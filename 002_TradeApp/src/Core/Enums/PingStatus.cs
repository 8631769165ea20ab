namespace TradeApp.Core.Enums
{
    /// <summary>
    /// Latency quality grades: unknown, good, average or bad.
    /// </summary>
    public enum PingStatus
    {
        Unknown,
        Good,
        Average,
        Bad
    }
}
