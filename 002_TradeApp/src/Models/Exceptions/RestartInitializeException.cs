/*
 * Exception that, like InitializeException, carries no message or inner exception.
 */
using System;

namespace TradeApp.Models.Exceptions
{
    internal sealed class RestartInitializeException : Exception
    {
        public RestartInitializeException() : base() { }
    }
}
