/*
 * Holds one decoded part of a history reply, as filled by PropHistoryProtocol.ReadDataResponse;
 * the collector groups parts by PartNumber, and the selector and mapper skip parts flagged IsEmpty
 * or carrying no Data.
 */
namespace TradeApp.TradingSystem.Prop.History;

internal sealed class PropHistoryDataResponse
{
    internal int DataType { get; init; }

    internal string RequestId { get; init; }

    internal bool IsFailure { get; init; }

    internal bool IsEmpty { get; init; }

    internal int TotalParts { get; init; }

    internal int PartNumber { get; init; }

    internal bool IsCached { get; init; }

    internal string Date { get; init; }

    internal string Hash { get; init; }

    internal byte[] Data { get; init; }

    public PropHistoryDataResponse()
    {
        // The defaults keep the string and byte properties non-null when an initializer leaves
        // them out.
        RequestId = string.Empty;
        Date = string.Empty;
        Hash = string.Empty;
        Data = [];
    }
}
