using System.Diagnostics.CodeAnalysis;
using System.Text;


using Braroro.Enums;

namespace TradeApp.Models.TradingSystem;

/// <summary>
/// Ticker payload of a <see cref="Symbol"/>; <see cref="UpdateType"/> says whether it is a snapshot or a
/// partial update whose unset fields inherit from the last applied snapshot (see <see cref="ApplyDelta"/>).
/// </summary>
internal readonly record struct Ticker(
    Symbol Symbol,
    long? LastPrice,
    decimal? Turnover = null,
    long? TotalTrades = null,
    decimal? PriceChangePercent = null,
    decimal? BestBid = null,
    decimal? BestAsk = null,
    UpdateType UpdateType = UpdateType.Snapshot,
    long? MarkPrice = null,
    decimal? PriceStepValue = null,
    long? PriceMin = null,
    long? PriceMax = null)
{
    /// <summary>
    /// When at least one tracked field of <paramref name="delta"/> is set and differs, returns a merged
    /// <see cref="UpdateType.Snapshot"/> — unset fields inherit from this snapshot; otherwise returns null.
    /// </summary>
    [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
    public Ticker? ApplyDelta(Ticker delta)
    {
        var isChanged = false;
        var lastPrice = LastPrice;
        var turnover = Turnover;
        var totalTrades = TotalTrades;
        var priceChangePercent = PriceChangePercent;
        var bestBid = BestBid;
        var bestAsk = BestAsk;
        var markPrice = MarkPrice;

        // A null field in the delta means "unchanged", so the field keeps this snapshot's value.
        if (delta.LastPrice != null && delta.LastPrice != LastPrice)
        {
            lastPrice = delta.LastPrice;
            isChanged = true;
        }

        if (delta.Turnover != null && delta.Turnover != Turnover)
        {
            turnover = delta.Turnover;
            isChanged = true;
        }

        if (delta.TotalTrades != null && delta.TotalTrades != TotalTrades)
        {
            totalTrades = delta.TotalTrades;
            isChanged = true;
        }

        if (delta.PriceChangePercent != null && delta.PriceChangePercent != PriceChangePercent)
        {
            priceChangePercent = delta.PriceChangePercent;
            isChanged = true;
        }

        if (delta.BestBid != null && delta.BestBid != BestBid)
        {
            bestBid = delta.BestBid;
            isChanged = true;
        }

        if (delta.BestAsk != null && delta.BestAsk != BestAsk)
        {
            bestAsk = delta.BestAsk;
            isChanged = true;
        }

        if (delta.MarkPrice != null && delta.MarkPrice != MarkPrice)
        {
            markPrice = delta.MarkPrice;
            isChanged = true;
        }

        // PriceStepValue is not part of the change test.
        isChanged |= delta.PriceMin != null && delta.PriceMin != PriceMin;
        isChanged |= delta.PriceMax != null && delta.PriceMax != PriceMax;

        // Null tells the caller that nothing tracked changed, so there is no new snapshot to
        // publish.
        if (!isChanged)
            return null;

        // PriceStepValue and Symbol are copied from this value, never from the delta.
        return this with
        {
            LastPrice = lastPrice,
            Turnover = turnover,
            TotalTrades = totalTrades,
            PriceChangePercent = priceChangePercent,
            BestBid = bestBid,
            BestAsk = bestAsk,
            MarkPrice = markPrice,
            UpdateType = UpdateType.Snapshot,
            PriceMin = delta.PriceMin ?? PriceMin,
            PriceMax = delta.PriceMax ?? PriceMax
        };
    }

    /// <summary>
    /// Spread between best ask and best bid in percent of the best ask. Null when either side is missing
    /// or the ask is zero.
    /// </summary>
    public decimal? GetSpreadPercent()
    {
        if (BestAsk is null || BestBid is null || BestAsk == 0)
            return null;

        // Example: an ask of 100 and a bid of 99 give (1 / 100) * 100 = 1.00. The result has two
        // decimals, with banker's rounding.
        return Math.Round((BestAsk.Value - BestBid.Value) / BestAsk.Value * 100, 2, MidpointRounding.ToEven);
    }

    [SuppressMessage("ReSharper", "ArrangeUncheckedOf")]
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("Ticker");
        stringBuilder.Append(" { ");
        // PrintMembers returns true only when it wrote at least one member, and only then is the
        // space before the closing brace added.
        if (PrintMembers(stringBuilder))
            stringBuilder.Append(' ');
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }
}
