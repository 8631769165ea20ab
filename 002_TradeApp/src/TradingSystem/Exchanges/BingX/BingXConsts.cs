using System;
using System.Text;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.BingX
{
    internal static class BingXConsts
    {
        // Constants

        /// <summary>
        /// TRADEAPP_BINGX_ENDPOINT (a base URL such as http://127.0.0.1:5102) points the REST and
        /// websocket hosts below at that one server, as BinanceConsts does for Binance.
        /// </summary>
        private static readonly Uri? EndpointOverride = ExchangeEndpoint.Server("TRADEAPP_BINGX_ENDPOINT");

        /// <summary>Keeps the path and swaps scheme and authority for the override's (ws/wss for socket URLs).</summary>
        internal static string Endpoint(string url) => ExchangeEndpoint.Wrap(url, EndpointOverride);

        /// <summary>
        /// Url сокета для публичных данных спота.
        /// </summary>
        internal static readonly string SpotSocketPublicUrl = Endpoint("wss://open-api-ws.bingx.com/market");

        /// <summary>
        /// Url сокета для публичных данных фьючерсов.
        /// </summary>
        internal static readonly string FuturesSocketPublicUrl = Endpoint("wss://open-api-swap.bingx.com/swap-market");

        /// <summary>
        /// REST host of spot and futures.
        /// </summary>
        internal static readonly string DefaultBaseRESTUrl = Endpoint("https://open-api.bingx.com");

        /// <summary>
        /// Суффикс названия канала, на который происходит подписка на сокет для получения данных о тикерах.
        /// </summary>
        internal const string TickersDataType = "@ticker";

        /// <summary>
        /// Суффикс названия канала, на который происходит подписка на сокет для получения данных о mark цене и ставки финансирования.
        /// </summary>
        internal const string MarkPriceDataType = "@markPrice";

        /// <summary>
        /// Суффикс названия канала, на который происходит подписка на сокет для получения данных о сделках.
        /// </summary>
        internal const string TradesDataType = "@trade";

        /// <summary>
        /// Суффикс названия канала, на который происходит подписка на сокет для получения данных о ордербуке.
        /// </summary>
        internal const string OrderbookDataType = "@incrDepth";

        /// <summary>
        /// Ключ запроса для подписки на канал.
        /// </summary>
        internal const string SubscribeRequest = "sub";

        /// <summary>
        /// Ключ запроса для отписки от канала.
        /// </summary>
        internal const string UnSubscribeRequest = "unsub";

        /// <summary>
        /// Ключ, который возвращается в сообщении от сервера в ответ на пинг-сообщение.
        /// </summary>
        internal const string PongMessage = "Pong";

        /// <summary>
        /// Uri метода для получения серверного времени.
        /// </summary>
        internal const string GetServerTimeUri = "/openApi/swap/v2/server/time";

        /// <summary>
        /// Uri метода для получения информации о торговых парах на споте.
        /// </summary>
        internal const string GetSpotSymbolInfoUri = "/openApi/spot/v1/common/symbols";

        /// <summary>
        /// Uri метода для получения свечей спота.
        /// </summary>
        internal const string GetSpotKlinesUri = "/openApi/spot/v2/market/kline";

        /// <summary>
        /// Uri метода для получения информации о последних сделках на споте.
        /// </summary>
        internal const string GetSpotTradesUri = "/openApi/spot/v1/market/trades";

        /// <summary>
        /// Uri метода для получения информации о торговых парах на фьючерсах.
        /// </summary>
        internal const string GetFuturesSymbolInfoUri = "/openApi/swap/v2/quote/contracts";

        /// <summary>
        /// Uri метода для получения свечей фьючерсов.
        /// </summary>
        internal const string GetFuturesKlinesUri = "/openApi/swap/v3/quote/klines";

        /// <summary>
        /// Uri метода для получения информации о последних сделках на фьючерсах.
        /// </summary>
        internal const string GetFuturesTradesUri = "/openApi/swap/v2/quote/trades";

        /// <summary>
        /// Uri метода для получения информации ставке финансирования фьючерса.
        /// </summary>
        internal const string GetFuturesFundingRateUri = "/openApi/swap/v2/quote/premiumIndex";

        // Bytes

        internal static readonly byte[] DataTypeKey = "\"dataType\":\""u8.ToArray();

        /// <summary>
        /// Кэшированный массив байт подписки на ордербук.
        /// </summary>
        internal static readonly byte[] OrderbookDataTypeBytes = Encoding.UTF8.GetBytes(OrderbookDataType);

        /// <summary>
        /// Кэшированный массив байт подписки на список сделок.
        /// </summary>
        internal static readonly byte[] TradesDataTypeBytes = Encoding.UTF8.GetBytes(TradesDataType);

        /// <summary>
        /// Кэшированный массив байт подписки на изменения тикера.
        /// </summary>
        internal static readonly byte[] TickersDataTypeBytes = Encoding.UTF8.GetBytes(TickersDataType);

        /// <summary>
        /// Кэшированный массив байт подписки на изменения funding rate.
        /// </summary>
        internal static readonly byte[] MarkPriceDataTypeBytes = Encoding.UTF8.GetBytes(MarkPriceDataType);

        /// <summary>
        /// Builds a channel name as symbol plus suffix. Example: "BTC-USDT" with Trades gives
        /// "BTC-USDT@trade". Any other subscription type gives an empty string, and callers need to
        /// handle that.
        /// </summary>
        internal static string GetSubscriptionDataType(string symbolName, SubscriptionType type)
        {
            return type switch
            {
                SubscriptionType.Tickers => symbolName + TickersDataType,
                SubscriptionType.FundingRate => symbolName + MarkPriceDataType,
                SubscriptionType.Trades => symbolName + TradesDataType,
                SubscriptionType.OrderBook => symbolName + OrderbookDataType,
                _ => string.Empty
            };
        }
    }
}
