using System;
using System.Globalization;

using TradeApp.Models.TradingSystem;

using Braroro.Enums;

namespace TradeApp.Models.Configuration
{
	internal class SymbolLayout
	{
		public SymbolLayout(Symbol symbol)
		{
			Name = symbol.Name;
			Type = symbol.Type;
			Exchange = symbol.Exchange;
		}

		public SymbolLayout(string layoutString)
		{
			// Expects "name/type/exchange" as written by ToString; fewer than three parts throws,
			// and a non-numeric part becomes 0.
			string[] parts = layoutString.Split('/');
			Name = parts[0];
			_ = int.TryParse(parts[1], CultureInfo.InvariantCulture, out int outType);
			Type = (SymbolType)outType;
			_ = int.TryParse(parts[2], CultureInfo.InvariantCulture, out int outExchange);
			Exchange = (ExchangeType)outExchange;
			// BitgetBraroro is folded into Bitget so both refer to the same layout.
			Exchange = (Exchange == ExchangeType.BitgetBraroro) ? ExchangeType.Bitget : Exchange;
		}

		public SymbolLayout(string name, SymbolType type, ExchangeType exchange)
		{
			Name = name;
			Type = type;
			Exchange = exchange;
			Exchange = (Exchange == ExchangeType.BitgetBraroro) ? ExchangeType.Bitget : Exchange;
		}

		public string Name { get; set; }
		public SymbolType Type { get; set; }
		public ExchangeType Exchange { get; set; }

		public static string ToString(string name, SymbolType type, ExchangeType exchange)
		{
			return $"{name}/{(int)type}/{(int)exchange}";
		}

		public override string ToString()
		{
			return ToString(Name, Type, Exchange);
		}

		/// <summary>
		/// Equals is not overridden, so equal hashes do not make two layouts equal. A prop symbol
		/// hashes with the unified type whatever its own (PropBraroroSymbol.GetHashCode).
		/// </summary>
		public override int GetHashCode()
		{
			return Symbol.GetHashCode(this.Name, this.Exchange == ExchangeType.Prop ? SymbolType.Unified : this.Type, this.Exchange);
		}
	}
}
