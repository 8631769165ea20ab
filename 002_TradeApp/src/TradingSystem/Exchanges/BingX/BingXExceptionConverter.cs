/*
 * Maps BingX exchange errors to the app's notification info. A null exception, or any code not in
 * the per-instance table, yields a fresh generic unspecified-error entry shown globally, while
 * listed codes return their stored entry. A separate method builds the too-many-requests entry,
 * and no BingX-specific notification text is ever produced.
 */
using System;
using System.Collections.Generic;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.BingX
{
    internal sealed class BingXExceptionConverter : IExchangeExceptionConverter
    {
        /// <summary>
        /// Only code 100410 is mapped. Its entry is created once per converter, so every hit
        /// returns that same instance.
        /// </summary>
        private readonly Dictionary<int, AppRestExceptionInfo> _converterDictionary = new()
        {
            { 100410, new AppRestExceptionInfo(AppNotification.ExchangeServerBusy, 100410, NotificationOutputType.None) },
        };

        public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException? exception)
        {
            if (exception is null)
                return getDefaultException();

            return getDictionaryException(_converterDictionary, exception.Code);
        }

        /// <summary>
        /// Always returns null and leaves bannedUntil as it was passed in.
        /// </summary>
        public string? FillSpecificNotification(IExchangeException apiException, string restMessage, Order order, ref DateTime? bannedUntil)
        {
            return null;
        }

        private static AppRestExceptionInfo getDictionaryException(Dictionary<int, AppRestExceptionInfo> dict, int code)
        {
            if (dict.TryGetValue(code, out var exception))
                return exception;

            return getDefaultException();
        }

        public AppRestExceptionInfo GetTooManyRequestsException()
        {
            return new AppRestExceptionInfo(AppNotification.TooManyRequestsWebAppException, null, NotificationOutputType.Global);
        }

        private static AppRestExceptionInfo getDefaultException()
        {
            return new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = string.Empty
            };
        }
    }
}
