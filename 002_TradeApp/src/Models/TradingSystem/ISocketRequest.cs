/*
 * A socket request's text, plus a function that builds an authentication string from the request
 * itself.
 */
using System;

namespace TradeApp.Models.TradingSystem;

interface ISocketRequest
{
    public Func<ISocketRequest, string> Authenticate { get; }
    public string RequestStr { get; }
}
