/*
 * Holds an error body from the Binance REST API, reading its "code" and "msg" JSON keys into the
 * IExchangeException members, while Label is kept out of serialization and keeps its fixed default
 * text.
 */
using System;
using System.Runtime.Serialization;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST
{
    sealed class BinanceAPIException : IExchangeException
    {
        public BinanceAPIException() { }

        public BinanceAPIException(string message, int code)
        {
            Code = code;
            Message = message;
        }

        [DataMember(Name = "code")]
        public int Code { get; set; }

        [DataMember(Name = "msg")]
        public string Message { get; set; } = String.Empty;

        [IgnoreDataMember]
        public string Label { get; set; } = "Binance REST API Exception";
    }
}
