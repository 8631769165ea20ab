/*
 * Models the envelope of a Coinbase socket message: channel, sequence number and timestamp. The
 * generic subclass adds the typed events payload. Copy constructors serve record with-expressions,
 * and PrintMembers builds the ToString output with base members first.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;

internal record CoinbaseSocketMessage
{
	public CoinbaseSocketMessage()
	{
		Channel = string.Empty;
	}

	protected CoinbaseSocketMessage(CoinbaseSocketMessage original)
	{
		Channel = original.Channel;
		Sequence = original.Sequence;
		Date = original.Date;
	}

	[DataMember(Name = "channel")]
    public string Channel { get; set; }

    [DataMember(Name = "sequence_num")]
    public long Sequence { get; set; }

    /// <summary>
    /// The timestamp arrives as a JSON string, so a custom converter turns it into a DateTime. If
    /// the field is absent, the value stays default(DateTime), since no constructor sets it.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    [DataMember(Name = "timestamp")]
    public DateTime Date { get; set; }
    
    protected virtual bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();;
        builder.Append($"{nameof(Channel)} = ");
        builder.Append(this.Channel);
        builder.Append(", ");
        builder.Append($"{nameof(Sequence)} = ");
        builder.Append(this.Sequence);
        builder.Append(", ");
        builder.Append($"{nameof(Date)} = ");
        builder.Append(this.Date);
        return true;
    }
}

/// <summary>
/// Sealed generic form in which T decides how "events" is deserialized. Events keeps its default
/// until it is set.
/// </summary>
internal sealed record CoinbaseSocketMessage<T> : CoinbaseSocketMessage
{
	public CoinbaseSocketMessage() : base()
	{
	}

	private CoinbaseSocketMessage(CoinbaseSocketMessage<T> original) : base(original)
	{
		Events = original.Events;
	}

	[DataMember(Name = "events")]
    public T Events { get; set; }

    protected override bool PrintMembers(StringBuilder builder)
	{
        // The base always returns true, so a separator always comes before Events.
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append($"{nameof(Events)} = ");
        builder.Append(this.Events);
        return true;
    } 
}
