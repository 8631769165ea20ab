/*
 * Wraps an account update: it extends the shared socket message base with the payload under key a.
 * Printing, hashing and equality each run the base logic first and then add that payload.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

using System.Runtime.Serialization;
using System.Text;

/// <summary>
///     Модель обновления для события изменения аккаунта
/// </summary>
internal sealed record BinanceFuturesAccountMessage : BinanceSocketMessage
{
    protected override Type EqualityContract => typeof(BinanceFuturesAccountMessage);

    /// <summary>
    /// Defaults to a new data message with empty arrays, so it is not null before deserialization
    /// fills it.
    /// </summary>
    [DataMember(Name = "a")]
    public BinanceFuturesAccountDataMessage UpdateData
    {
        get => field;
        set => field = value;
    } = new();

    public BinanceFuturesAccountMessage()
    {
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("BinanceFuturesAccountMessage");
        sb.Append(" { ");
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }

        sb.Append('}');
        return sb.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // The separator is added only when the base wrote members, so the output reads {
        // UpdateData = ... } otherwise.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("UpdateData = ");
        builder.Append((object)UpdateData);

        return true;
    }

    public override int GetHashCode()
    {
        int num = base.GetHashCode();
        return (num * -1521134295) +
               EqualityComparer<BinanceFuturesAccountDataMessage>.Default.GetHashCode(UpdateData);
    }

    /// <summary>
    /// The payload comparison uses the data message's Equals, so balance and position arrays must
    /// be the same instances to match.
    /// </summary>
    public bool Equals(BinanceFuturesAccountMessage? other)
    {
        return (object)this == other ||
               (base.Equals(other) && EqualityComparer<BinanceFuturesAccountDataMessage>.Default.Equals(
                   UpdateData,
                   other.UpdateData));
    }

    private BinanceFuturesAccountMessage(BinanceFuturesAccountMessage original)
        : base(original)
    {
        // Shares the payload object instead of copying it, so a copy made here and its source see
        // the same arrays.
        UpdateData = original.UpdateData;
    }
}
