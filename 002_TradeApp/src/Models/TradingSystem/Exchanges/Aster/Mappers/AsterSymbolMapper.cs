/*
 * Turns Aster exchange-info responses into the app's Symbol lists for spot and futures. The list
 * methods pre-filter raw entries, then each ToSymbol maps status, names, assets and listing time,
 * and returns null for symbols it treats as finished trading. Filter helpers then choose the
 * trading-rule filters by type name and attach them to the new Symbol. Null results are left out
 * of the lists.
 */
using System;
using System.Collections.Generic;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers
{
    internal static class AsterSymbolMapper
    {
        /// <summary>
        /// Only TRADING entries are passed on, so from here the PENDING_TRADING branch of the spot
        /// ToSymbol is never reached.
        /// </summary>
        public static List<Symbol> ToSymbols(this AsterSpotExchangeInfo asterSymbols, IExchange exchange)
        {
            var result = new List<Symbol>();

            foreach (var asterSymbol in asterSymbols.Symbols)
            {
                if (asterSymbol.Status == AsterSymbolStatus.TRADING)
                {
                    var symbol = asterSymbol.ToSymbol(exchange);
                    if (symbol != null)
                    {
                        result.Add(symbol);
                    }
                }
            }

            return result;
        }

        public static List<Symbol> ToSymbols(this AsterFuturesExchangeInfo asterSymbols, IExchange exchange)
        {
            var result = new List<Symbol>();

            foreach (var asterSymbol in asterSymbols.Symbols)
            {
                // Keeps perpetual or untyped contracts that accept GTC orders, so dated contracts
                // and symbols without GTC are skipped before mapping. TimeInForce must be non-null
                // for Contains to run.
                if ((asterSymbol.ContractType == null || asterSymbol.ContractType == (AsterContractType.PERPETUAL)) &&
                    asterSymbol.TimeInForce.Contains(AsterTimeInForce.GTC))
                {
                    var symbol = asterSymbol.ToSymbol(exchange);
                    if (symbol != null)
                    {
                        result.Add(symbol);
                    }
                }
            }

            return result;
        }

        public static Symbol? ToSymbol(this AsterFuturesSymbol asterSymbol, IExchange exchange)
        {
            // PENDING_TRADING maps to PreTrading and TRADING maps to Trading. Every other status
            // becomes PostTrading, which makes the method return null.
            var status = asterSymbol.Status switch
            {
                AsterSymbolStatus.PENDING_TRADING => TradeStatus.PreTrading,
                AsterSymbolStatus.TRADING => TradeStatus.Trading,
                _ => TradeStatus.PostTrading
            };

            if (status == TradeStatus.PostTrading)
            {
                return null;
            }

            // Perpetual or untyped contracts become Perpetual; every other contract type
            // becomes Timed.
            var contractType = (asterSymbol.ContractType == null || asterSymbol.ContractType == (AsterContractType.PERPETUAL)) ? ContractType.Perpetual : ContractType.Timed;

            Symbol result = new Symbol(asterSymbol.Name, exchange.Type, SymbolType.Future)
            {
                BaseAsset = asterSymbol.BaseAsset,
                QuoteAsset = asterSymbol.QuoteAsset,
                ContractType = contractType,

                Title = asterSymbol.Name,
                Status = status,
                ListingTime = asterSymbol.ListingTime != null ? asterSymbol.ListingTime.Value.Ticks : long.MaxValue,
                AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask,
            };

            ProcessingSymbolFilterFutures(asterSymbol, result);

            return result;
        }

        /// <summary>
        /// Spot symbols get a BASE/QUOTE title; for example, ABC and USDT give ABC/USDT. Their
        /// listing time is set to long.MaxValue.
        /// </summary>
        public static Symbol? ToSymbol(this AsterSpotSymbol asterSymbol, IExchange exchange)
        {
            Symbol result = new Symbol(asterSymbol.Name, exchange.Type, SymbolType.Spot)
            {
                BaseAsset = asterSymbol.BaseAsset,
                QuoteAsset = asterSymbol.QuoteAsset,

                Title = string.Concat(asterSymbol.BaseAsset, "/", asterSymbol.QuoteAsset),
            };
            result.ListingTime = long.MaxValue;

            result.Status = asterSymbol.Status switch
            {
                AsterSymbolStatus.PENDING_TRADING => result.ListingTime < DateTime.UtcNow.Ticks ? TradeStatus.PreTrading : TradeStatus.Trading,
                AsterSymbolStatus.TRADING => TradeStatus.Trading,
                _ => TradeStatus.PostTrading
            };

            // Any status other than TRADING or PENDING_TRADING ends the mapping with null, before
            // any filters are attached.
            if (result.Status == TradeStatus.PostTrading)
            {
                return null;
            }

            ProcessingSymbolFilterSpot(asterSymbol, result);

            return result;
        }


        /// <summary>
        /// Collects the spot filters by type name. When a type appears more than once the last one
        /// wins, and unknown names are ignored.
        /// </summary>
        private static void ProcessingSymbolFilterSpot(AsterSpotSymbol symbol, Symbol resultSymbol)
        {
            AsterFilterModel? priceFilter = null,
                lotSizeFilter = null,
                marketLotSizeFilter = null,
                percentPriceFilter = null,
                notionalFilter = null;

            foreach (AsterFilterModel filter in symbol.Filters)
            {
                switch (filter.FilterType)
                {
                    case "PRICE_FILTER":
                        priceFilter = filter;
                        break;
                    case "LOT_SIZE":
                        lotSizeFilter = filter;
                        break;
                    case "MARKET_LOT_SIZE":
                        marketLotSizeFilter = filter;
                        break;
                    case "PERCENT_PRICE":
                        percentPriceFilter = filter;
                        break;
                    case "NOTIONAL":
                        notionalFilter = filter;
                        break;
                }
            }

            // Filters are attached in a fixed order. The null-conditional calls skip types the
            // symbol does not list, so those are left unattached.
            priceFilter?.Attach(resultSymbol, AsterSymbolFilterType.PRICE_FILTER);
            lotSizeFilter?.Attach(resultSymbol, AsterSymbolFilterType.LOT_SIZE);
            marketLotSizeFilter?.Attach(resultSymbol, AsterSymbolFilterType.MARKET_LOT_SIZE);
            percentPriceFilter?.Attach(resultSymbol, AsterSymbolFilterType.PERCENT_PRICE);
            notionalFilter?.Attach(resultSymbol, AsterSymbolFilterType.NOTIONAL);

        }

        /// <summary>
        /// Uses the same selection as the spot helper, except that the notional rule is read from
        /// "MIN_NOTIONAL" and attached as MIN_NOTIONAL.
        /// </summary>
        private static void ProcessingSymbolFilterFutures(AsterFuturesSymbol symbol, Symbol resultSymbol)
        {
            AsterFilterModel? priceFilter = null,
                lotSizeFilter = null,
                marketLotSizeFilter = null,
                percentPriceFilter = null,
                notionalFilter = null;

            foreach (AsterFilterModel filter in symbol.Filters)
            {
                switch (filter.FilterType)
                {
                    case "PRICE_FILTER":
                        priceFilter = filter;
                        break;
                    case "LOT_SIZE":
                        lotSizeFilter = filter;
                        break;
                    case "MARKET_LOT_SIZE":
                        marketLotSizeFilter = filter;
                        break;
                    case "PERCENT_PRICE":
                        percentPriceFilter = filter;
                        break;
                    case "MIN_NOTIONAL":
                        notionalFilter = filter;
                        break;
                }
            }

            priceFilter?.Attach(resultSymbol, AsterSymbolFilterType.PRICE_FILTER);
            lotSizeFilter?.Attach(resultSymbol, AsterSymbolFilterType.LOT_SIZE);
            marketLotSizeFilter?.Attach(resultSymbol, AsterSymbolFilterType.MARKET_LOT_SIZE);
            percentPriceFilter?.Attach(resultSymbol, AsterSymbolFilterType.PERCENT_PRICE);
            notionalFilter?.Attach(resultSymbol, AsterSymbolFilterType.MIN_NOTIONAL);
        }
    }
}
