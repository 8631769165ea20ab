/*
 * Exception that carries no message or inner exception of its own.
 */
using System;

namespace TradeApp.Models.Exceptions
{
    internal sealed class InitializeException : Exception
    {
        public InitializeException() : base() { }
    }
}
