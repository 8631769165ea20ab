/*
 * Success plus nine other outcomes a history fetch can report.
 */
namespace TradeApp.Core.Enums
{
    internal enum BraroroHistoryFetchStatus
    {
        Success,
        NotConfigured,
        UnsupportedSymbol,
        NotReady,
        AuthError,
        Timeout,
        Canceled,
        ServerError,
        InvalidResponse,
        RateLimited
    }
}
