/*
 * Exception whose message is always the fixed text "Invalid symbol status".
 */
using System;

namespace TradeApp.Models.Exceptions
{
    internal sealed class InvalidSymbolStatusException : Exception
    {
        public InvalidSymbolStatusException()
            : base("Invalid symbol status") { }
    }
}
