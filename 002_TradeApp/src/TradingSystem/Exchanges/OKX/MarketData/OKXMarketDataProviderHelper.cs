using EnumsNET;
using SpanJson;
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Encoding = System.Text.Encoding;

namespace TradeApp.TradingSystem.Exchanges.OKX.MarketData;

/// <summary>
/// Вспомогательный класс провайдера данных, работающего с данными по рыночным инструментам.
/// </summary>
internal static class OKXMarketDataProviderHelper
{
    /// <summary>
    /// Возвращает аргументы для подписки по событиям от сокетов рыночного инструмента для получения значения текущего маркпрайса.
    /// </summary>
    /// <param name="symbol">Рыночный инструмент.</param>
    /// <returns>Аргументы для подписки по событиям от сокетов рыночного инструмента для получения значения текущего маркпрайса.</returns>
    internal static OKXMarkPriceSocketArgs[] GetMarkPriceSocketSubscriptionArgs(Symbol symbol)
    {
        // The result is always a one-element array with a single mark-price argument for the
        // symbol name.
        return new[]
        {
            new OKXMarkPriceSocketArgs
            {
                Channel = "mark-price",
                Symbol = symbol.Name
            }
        };
    }

    /// <summary>
    /// Возвращает аргументы для подписки по событиям от сокетов рыночного инструмента.
    /// </summary>
    /// <param name="symbol">Рыночный инструмент.</param>
    /// <param name="subscriptionParams">Параметры подписки по событиям от сокетов.</param>
    /// <returns>Аргументы для подписки по событиям от сокетов рыночного инструмента.</returns>
    internal static OKXSocketArgs[] GetSocketSubscriptionArgs(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        return GetSocketSubscriptionArgs(symbol.Name, symbol.Type, symbol.ContractType, subscriptionParams);
    }

    /// <summary>
    /// Возвращает аргументы для подписки по событиям от сокетов рыночного инструмента.
    /// </summary>
    /// <param name="name">Наименование рыночного инструмента.</param>
    /// <param name="symbolType">Тип рыночного инструмента.</param>
    /// <param name="contractType">Тип рыночного контракта.</param>
    /// <param name="subscriptionParams">Параметры подписки.</param>
    /// <returns>Аргументы для подписки по событиям от сокетов рыночного инструмента.</returns>
    internal static OKXSocketArgs[] GetSocketSubscriptionArgs(string name, SymbolType symbolType,
        ContractType contractType, SubscriptionParams subscriptionParams)
    {
        var subscribeRequestParams = new List<OKXSocketArgs>();

        // Every defined SubscriptionType value is checked. Each flag set in
        // subscriptionParams.Type adds at most one argument, so Tickers together with OrderBook
        // yields two entries.
        foreach (var item in EnumsNET.Enums.GetValues<SubscriptionType>().Cast<SubscriptionType>())
        {
            // None is skipped explicitly; only the flags present in the requested type are turned
            // into subscription arguments.
            if (item == SubscriptionType.None || !subscriptionParams.Type.HasAnyFlags(item)) continue;

            var channel = GetChannelName(item);

            // Types without a channel, such as BookTicker or unmapped values, are dropped. If no
            // requested flag maps to a channel, the result is an empty array.
            if (string.IsNullOrWhiteSpace(channel)) continue;

            subscribeRequestParams.Add(new OKXSocketArgs
            {
                Channel = channel,
                InstrumentType = OKXEnumConverters.ConvertSymbolType(symbolType,
                    contractType is ContractType.Timed),
                Symbol = name
            });
        }

        return subscribeRequestParams.ToArray();
    }

    /// <summary>
    /// Извлечение имени канала из полученных данных.
    /// </summary>
    /// <param name="data">Полученные данные.</param>
    /// <returns>Извлечённое значение.</returns>
    internal static ReadOnlySpan<byte> ExtractChannelName(ReadOnlySpan<byte> data)
    {
        // A pong is matched byte for byte before any parsing and returns an empty span, because it
        // carries no channel.
        if (data.SequenceEqual(OKXConsts.PongMessage))
            return null;

        try
        {
            var eventValue = ExtractEventValue(data);

            // A message with any event value is treated as an acknowledgement or an error, never
            // as channel data, so it always returns an empty span.
            if (eventValue.Length > 0)
            {
                if (eventValue.StartsWith(OKXConsts.ErrorEventBytes))
                {
                    var error = JsonSerializer.Generic.Utf8.Deserialize<OKXSocketMessage>(ref data);
                    // A missing code counts as 0, so it is logged; only code 60018 is left out of
                    // the log.
                    if (error.Code.GetValueOrDefault() != 60018)
                        ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage,
                            Encoding.UTF8.GetString(data), new WebSocketException(error.Message));
                }
                return null;
            }

            // Returns empty when the message has no channel key; the caller gets an empty span in
            // that case too.
            var channelName = ExtractChannelValue(data);
            
            if (channelName.Length == 0)
                return null;

            return channelName;
        }
        catch (Exception exc)
        {
            // Any parsing failure is logged together with the raw message text and returns an
            // empty span, so a malformed message never throws to the caller.
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage,
                   Encoding.UTF8.GetString(data), exc);
            return null;
        }
    }

    /// <summary>
    /// Извлекает значение ключа "channel".
    /// </summary>
    /// <param name="data">Полученные данные.</param>
    /// <returns>Извлечённое значение.</returns>
    internal static ReadOnlySpan<byte> ExtractChannelValue(ReadOnlySpan<byte> data)
    {
        return BinaryPrimitivesUtility.ExtractKeyValueString(OKXConsts.ChannelKey, data);
    }

    /// <summary>
    /// Извлекает значение ключа "event".
    /// </summary>
    /// <param name="data">Полученные данные.</param>
    /// <returns>Извлечённое значение.</returns>
    internal static ReadOnlySpan<byte> ExtractEventValue(ReadOnlySpan<byte> data)
    {
        return BinaryPrimitivesUtility.ExtractKeyValueString(OKXConsts.EventKey, data);
    }

    /// <summary>
    /// Извлекает значение ключа "action".
    /// </summary>
    /// <param name="data">Полученные данные.</param>
    /// <returns>Извлечённое значение.</returns>
    internal static ReadOnlySpan<byte> ExtractActionValue(ReadOnlySpan<byte> data)
    {
        return BinaryPrimitivesUtility.ExtractKeyValueString(OKXConsts.ActionKey, data);
    }

    /// <summary>
    /// Выдаёт имя канала по типу.
    /// </summary>
    /// <param name="type">Тип канала.</param>
    /// <returns>Имя канала или пустая строка.</returns>
    private static string GetChannelName(SubscriptionType type)
    {
        switch (type)
        {
            // AggTickers and Trades map to the same "trades" channel, so requesting both produces
            // two identical arguments.
            case SubscriptionType.Tickers:
                return "tickers";
            case SubscriptionType.AggTickers:
                return "trades";
            case SubscriptionType.Trades:
                return "trades";
            case SubscriptionType.BookTicker:
                return string.Empty;
            case SubscriptionType.OrderBook:
                return "books";
            case SubscriptionType.FundingRate:
                return "funding-rate";
            default:
                // Each unmapped type is logged every time it is requested and then returns empty,
                // which makes the caller skip it.
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionUrlNotSet, type, null);
                return string.Empty;
        }
    }
}
