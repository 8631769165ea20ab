/*
 * A socket message record that adds the account configuration payload, read from the JSON name
 * "ac", to the base message fields. Its ToString, PrintMembers, hash and equality each extend the
 * base record's version so that the payload is included. The payload itself is compared by
 * BinanceAccountConfigData's value equality.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;

internal sealed record BinanceAccountConfigMessage : BinanceSocketMessage
{
	[DataMember(Name = "ac")]
	public BinanceAccountConfigData AccountConfig { get; set; }

	public BinanceAccountConfigMessage()
	{
		// The payload starts as an empty object, so printing, hashing and comparing never see a
		// null payload unless one is assigned later.
		AccountConfig = new BinanceAccountConfigData();
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("BinanceAccountConfigMessage");
		stringBuilder.Append(" { ");
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	protected override bool PrintMembers(StringBuilder builder)
	{
		// The comma is added only when the base printed members of its own, which keeps the
		// separators correct.
		if (base.PrintMembers(builder))
		{
			builder.Append(", ");
		}
		builder.Append("AccountConfig = ");
		builder.Append((object)AccountConfig);
		return true;
	}

	public override int GetHashCode()
	{
		return base.GetHashCode() * -1521134295 + EqualityComparer<BinanceAccountConfigData>.Default.GetHashCode(AccountConfig);
	}

	public bool Equals(BinanceAccountConfigMessage? other)
	{
		if ((object)this != other)
		{
			// The payload is compared only after the base fields match, and it is compared by
			// value rather than by reference.
			return base.Equals((BinanceSocketMessage)other) && EqualityComparer<BinanceAccountConfigData>.Default.Equals(AccountConfig, other.AccountConfig);
		}
		return true;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="T:TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.BinanceAccountConfigMessage" /> class.
	/// </summary>
	/// <param name="original">The existing instance to copy.</param>
	private BinanceAccountConfigMessage(BinanceAccountConfigMessage original)
		: base((BinanceSocketMessage)original)
	{
		// The copy shares the same AccountConfig instance, so changing that payload through one
		// message is visible in the other.
		AccountConfig = original.AccountConfig;
	}
}
