/*
 * Wraps the outcome of a history fetch as a status plus either a protobuf payload or an optional
 * message, with one result type for clusters and one for klines. The constructors are private, so
 * results come only from Success, which carries the payload and no message, or Fail, which carries
 * no payload. ConvertToKlines turns a kline payload into Kline models.
 */
using Google.Protobuf.Collections;
using Braroro.Enums;
using Braroro.HistoryService.Protos;
using TradeApp.Core.Enums;

namespace TradeApp.Models.TradingSystem.History;

internal sealed class BraroroClusterHistoryFetchResult
{
    private BraroroClusterHistoryFetchResult(BraroroHistoryFetchStatus status, RepeatedField<ClusterProto> clusters, string? message)
    {
        Status = status;
        Clusters = clusters;
        Message = message;
    }

    public BraroroHistoryFetchStatus Status { get; }

    public RepeatedField<ClusterProto> Clusters { get; }

    public string? Message { get; }

    public static BraroroClusterHistoryFetchResult Success(RepeatedField<ClusterProto> clusters)
    {
        return new BraroroClusterHistoryFetchResult(BraroroHistoryFetchStatus.Success, clusters, null);
    }

    public static BraroroClusterHistoryFetchResult Fail(BraroroHistoryFetchStatus status, string? message = null)
    {
        // Clusters is null on every Fail result, so readers need to check Status before using the
        // payload.
        return new BraroroClusterHistoryFetchResult(status, null, message);
    }
}

internal sealed class BraroroKlinesHistoryFetchResult
{
    private BraroroKlinesHistoryFetchResult(BraroroHistoryFetchStatus status, RepeatedField<KlineProto> klines, string? message)
    {
        Status = status;
        Klines = klines;
        Message = message;
    }

    public BraroroHistoryFetchStatus Status { get; }

    public RepeatedField<KlineProto> Klines { get; }

    public string? Message { get; }

    public static BraroroKlinesHistoryFetchResult Success(RepeatedField<KlineProto> klines)
    {
        return new BraroroKlinesHistoryFetchResult(BraroroHistoryFetchStatus.Success, klines, null);
    }

    public static BraroroKlinesHistoryFetchResult Fail(BraroroHistoryFetchStatus status, string? message = null)
    {
        return new BraroroKlinesHistoryFetchResult(status, null, message);
    }

    /// <summary>
    /// Builds one Kline per proto in reverse order, each stamped with the interval the caller
    /// passes in.
    /// </summary>
    public Kline[] ConvertToKlines(KlineIntervalType intervalType)
    {
        // A Fail result has no payload, so it yields an empty array instead of throwing.
        if (Klines == null)
            return [];

        var klines = new Kline[Klines.Count];

        // i walks back from the last proto while j fills forward; for example, protos [a, b, c]
        // give klines [c, b, a].
        for (int i = Klines.Count - 1, j = 0; i >= 0; i--, j++)
        {
            var kline = Klines[i];

            klines[j] = new Kline(
                (decimal)kline.Open,
                (decimal)kline.Close,
                kline.TimeMs,
                (decimal)kline.High,
                (decimal)kline.Low,
                (decimal)kline.Volume,
                intervalType
            );
        }

        return klines;
    }
}
