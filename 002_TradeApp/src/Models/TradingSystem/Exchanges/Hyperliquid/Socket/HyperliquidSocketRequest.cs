/*
 * Outgoing subscription request. Its JSON form, {"method": Op, "subscription": Args}, is built on
 * demand by RequestStr.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;

internal sealed class HyperliquidSocketRequest : ISocketRequest
{
	[DataMember(Name = "method")]
	public string Op { get; set; }

	[DataMember(Name = "subscription")]
	public HyperliquidSocketSubscriptionParams Args { get; set; }

	public HyperliquidSocketRequest()
	{
		Op = string.Empty;
	}

	public HyperliquidSocketRequest(string op, HyperliquidSocketSubscriptionParams payload)
	{
		Op = string.Empty;
		Op = op;
		Args = payload;
	}

	[IgnoreDataMember]
	public Func<ISocketRequest, string>? Authenticate { get; set; }

	/// <summary>
	/// Serialized again on every read; Authenticate and this property are excluded from the JSON.
	/// </summary>
	[IgnoreDataMember]
	public string RequestStr => JsonSerializer.Generic.Utf16.Serialize(this);

	public override bool Equals(object obj)
	{
		// The same reference is equal. Otherwise equality rests on hash codes, which cover only
		// Args, so Op plays no part, and a null obj gives false.
		if (this != obj)
		{
			return GetHashCode() == obj?.GetHashCode();
		}

		return true;
	}

	public override int GetHashCode()
	{
		HashCode hashCode = default(HashCode);
		hashCode.Add(Args);
		return hashCode.ToHashCode();
	}
}
