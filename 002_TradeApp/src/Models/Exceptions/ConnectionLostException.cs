using System;

namespace TradeApp.Models.Exceptions;

/// <summary>
/// Websocket connection lost exception
/// </summary>
internal sealed class ConnectionLostException : Exception;
