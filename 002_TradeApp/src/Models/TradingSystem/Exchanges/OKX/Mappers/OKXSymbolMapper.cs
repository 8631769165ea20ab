/*
 * Converts OKX instrument records into the program's Symbol objects. SPOT instruments go through
 * ToSymbolSpot, while SWAP and FUTURES instruments both go through ToSymbolContract. Any other
 * type, and any suspended or incomplete instrument, yields null. Contract symbols carry
 * ContractValue, which the order and trade mappers use to turn contract counts into asset
 * quantities.
 */
using System;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;

/// <summary>
/// Обработчик для связывания между собой текущих данных OKX и объектами инструментов
/// </summary>
internal static class OKXSymbolMapper
{
	/// <summary>
	/// Преобразование одного торгового инструмента биржевого формата в торговый инструмент из обобщённой версии программы
	/// </summary>
	public static Symbol? ToSymbol(this OKXInstrument okxInstrument, IExchange exchange) => okxInstrument switch
	{
		{ InstrumentType: Enums.OKXInstrumentType.SPOT, } => ToSymbolSpot(okxInstrument, exchange),
		{ InstrumentType: Enums.OKXInstrumentType.SWAP, } => ToSymbolContract(okxInstrument, exchange),
		{ InstrumentType: Enums.OKXInstrumentType.FUTURES, } => ToSymbolContract(okxInstrument, exchange),
		_ => null,
	};

	/// <summary>
	/// Преобразование одного спотового торгового инструмента биржи OKX в торговый инструмент из обобщённой версии программы
	/// </summary>
	private static Symbol? ToSymbolSpot(OKXInstrument okxInstrument, IExchange exchange)
	{
		// Live maps to Trading and suspend to PostTrading. Every other state maps to PreTrading,
		// so such instruments are still returned.
		TradeStatus tradeState = okxInstrument.State switch
		{
			Enums.OKXInstrumentState.live => TradeStatus.Trading,
			Enums.OKXInstrumentState.suspend => TradeStatus.PostTrading,
			_ => TradeStatus.PreTrading
		};
		// A spot instrument with a blank base or quote asset is treated like a suspended one and
		// skipped.
		if (string.IsNullOrWhiteSpace(okxInstrument.QuoteAsset) || string.IsNullOrWhiteSpace(okxInstrument.BaseAsset))
			tradeState = TradeStatus.PostTrading;

		if (tradeState == TradeStatus.PostTrading)
			return null;

		// Spot titles take the form Base/Quote, and an absent listing time becomes long.MaxValue.
		return new Symbol(okxInstrument.Symbol, exchange.Type, SymbolType.Spot)
		{
			BaseAsset = okxInstrument.BaseAsset,
			QuoteAsset = okxInstrument.QuoteAsset,
			Title = okxInstrument.BaseAsset + '/' + okxInstrument.QuoteAsset,
			StepSize = okxInstrument.LotSize,
			TickSize = okxInstrument.TickSize,
			MinQuantity = okxInstrument.MinimumOrderSize,
			Status = tradeState,
			AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask,
			ListingTime = okxInstrument.ListingTime is not null ?
			okxInstrument.ListingTime.Value.Ticks : long.MaxValue,
		};
	}

	/// <summary>
	/// Преобразование одного ф'ючерсного торгового инструмента биржи OKX в торговый инструмент из обобщённой версии программы
	/// </summary>
	private static Symbol? ToSymbolContract(OKXInstrument okxInstrument, IExchange exchange)
	{
		Enums.OKXContractType? contractType = okxInstrument.ContractType;
		// Inverse contracts and instruments with a blank ID are not mapped.
		if (contractType.GetValueOrDefault() == Enums.OKXContractType.inverse || string.IsNullOrWhiteSpace(okxInstrument.Symbol))
			return null;

		TradeStatus tradeState = okxInstrument.State switch
		{
			Enums.OKXInstrumentState.live => TradeStatus.Trading,
			Enums.OKXInstrumentState.suspend => TradeStatus.PostTrading,
			_ => TradeStatus.PreTrading
		};
		if (tradeState == TradeStatus.PostTrading)
			return null;

		// When both assets are missing, they are derived from the instrument ID. For example,
		// "BTC-USDT-SWAP" loses its five-character "-SWAP" suffix and splits into "BTC" and
		// "USDT". Any ID that leaves other than two parts is dropped. Note that this step writes
		// the derived values back into the passed instrument object.
		if (string.IsNullOrWhiteSpace(okxInstrument.ContractValueAsset) &&
			string.IsNullOrWhiteSpace(okxInstrument.SettlementAsset))
		{
			string instrumentId = okxInstrument.Symbol;
			if (instrumentId.EndsWith("-SWAP", StringComparison.OrdinalIgnoreCase))
				instrumentId = instrumentId[..^5];

			string[] parts = instrumentId.Split('-');
			if (parts.Length != 2)
				return null;

			okxInstrument.ContractValueAsset = parts[0];
			okxInstrument.SettlementAsset = parts[1];
		}

		if (string.IsNullOrWhiteSpace(okxInstrument.ContractValueAsset) || string.IsNullOrWhiteSpace(okxInstrument.SettlementAsset))
			return null;

		// Contract titles join the two assets without a separator, such as "BTCUSDT". A missing
		// leverage becomes -1.
		Symbol symbol = new Symbol(okxInstrument.Symbol, exchange.Type, SymbolType.Future)
		{
			BaseAsset = okxInstrument.ContractValueAsset,
			QuoteAsset = okxInstrument.SettlementAsset,
			Title = okxInstrument.ContractValueAsset + okxInstrument.SettlementAsset,
			StepSize = Braroro.Shared.Utils.SymbolUtility.ApplyContractValue(okxInstrument.LotSize, okxInstrument.ContractValue),
			TickSize = okxInstrument.TickSize,
			MinQuantity = Braroro.Shared.Utils.SymbolUtility.ApplyContractValue(okxInstrument.MinimumOrderSize, okxInstrument.ContractValue),
			ContractValue = okxInstrument.ContractValue,
			MaxLeverage = okxInstrument.Leverage ?? -1,
			Status = tradeState,
			AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask,
			ListingTime = okxInstrument.ListingTime is not null ?
			okxInstrument.ListingTime.Value.Ticks : long.MaxValue,
		};

		if (okxInstrument.InstrumentType == Enums.OKXInstrumentType.FUTURES)
		{
			// Dated FUTURES get their expiry appended to the title in yyMMdd form, and swaps are
			// marked Perpetual.
			if (okxInstrument.ExpiredTime is not null)
				symbol.Title += $"-{okxInstrument.ExpiredTime.Value:yyMMdd}";

			symbol.ContractType = ContractType.Timed;
		}
		else
		{
			symbol.ContractType = ContractType.Perpetual;
		}

		return symbol;
	}
}
