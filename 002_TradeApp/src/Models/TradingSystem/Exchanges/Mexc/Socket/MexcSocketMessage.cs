/*
 * Defines the socket message envelope. The base record carries channel, symbol and timestamp, and
 * the generic record adds a Data payload of type T, so one envelope shape serves every payload
 * type.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket;

internal record MexcSocketMessage
{
    private string channel;
    private string symbol;
    private long timestamp;

    public MexcSocketMessage()
    {
    }

    /// <summary>
    /// Protected so the generic record's copy constructor can call it; with-expressions copy the
    /// three envelope fields through here.
    /// </summary>
    protected MexcSocketMessage(MexcSocketMessage original)
    {
        channel = original.channel;
        symbol = original.symbol;
        timestamp = original.timestamp;
    }


    [DataMember(Name = "channel")]
    public string Channel
    {
        get => channel;
        set => channel = value;
    }

    [DataMember(Name = "symbol")]
    public string Symbol
    {
        get => symbol;
        set => symbol = value;
    }

    [DataMember(Name = "ts")]
    public long Timestamp
    {
        get => timestamp;
        set => timestamp = value;
    }
}

/// <summary>
///     Typed socket message supporting de- and serialization
/// </summary>
internal sealed record MexcSocketMessage<T> : MexcSocketMessage
{
    private T data;

    public MexcSocketMessage()
    {
    }

    /// <summary>
    /// Copies the base fields via base(original), then the payload reference.
    /// </summary>
    private MexcSocketMessage(MexcSocketMessage<T> original) : base(original)
    {
        data = original.data;
    }

    [DataMember(Name = "data")]
    public T Data
    {
        get => data;
        set => data = value;
    }
}
