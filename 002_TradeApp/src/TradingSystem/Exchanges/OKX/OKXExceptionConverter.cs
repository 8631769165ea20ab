/*
 * Turns OKX REST errors into notification descriptors and localized messages. The constructor
 * fills one code-to-info table through three grouped fill methods. Convert first tests the error
 * message against fixed prefixes and only then looks up the numeric code, falling back to a
 * generic unspecified error. FillSpecificNotification handles three trading codes by pulling the
 * numbers out of the exchange's message text and inserting them into a localized template.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX
{
    internal sealed class OKXExceptionConverter : IExchangeExceptionConverter
    {
        /// <summary>
        /// Matches whitespace followed by an integer or decimal. A number at the very start of the
        /// text, with no whitespace before it, is not matched.
        /// </summary>
        private readonly Regex _floatRunRegex;

        /// <summary>
        /// Filled once in the constructor and only read afterwards. Each lookup returns the stored
        /// instance itself, so every caller shares that object.
        /// </summary>
        private readonly Dictionary<int, AppRestExceptionInfo> _restExceptionInfos = new();

        public OKXExceptionConverter()
        {
            _floatRunRegex = new Regex(@"\s+\d+(\.\d+)?");

            // The three groups use disjoint codes. Dictionary.Add throws on a duplicate key, so
            // registering one code twice across these methods would fail construction.
            GenericErrors();
            AuthorizationErrors();
            TradingErrors();
        }

        #region Methods

        /// <summary>
        /// A message prefix wins over the code, and the first matching prefix decides the result.
        /// Prefix checks ignore case. A null message skips straight to the code lookup.
        /// </summary>
        public AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException exception)
        {
            if (exception == null)
                return DefaultExceptionInfo();

            if (exception.Message != null)
            {
                if (exception.Message.StartsWith("You can't complete this request under your current account mode", StringComparison.OrdinalIgnoreCase))
                {
                    // Prefix-matched results are created fresh on each call and carry a null code,
                    // unlike the table entries, which hold their own code.
                    return new AppRestExceptionInfo(AppNotification.ExchangeInvalidAccountMode, null, NotificationOutputType.Global)
                    {
                        KnowledgeBaseLink = "OKXExceptionAccountMode"
                    };
                }

                if (exception.Message.StartsWith("All operations failed", StringComparison.OrdinalIgnoreCase))
                {
                    // Output type None, so this result produces no visible notification.
                    return new AppRestExceptionInfo(AppNotification.ExchangeOperationsFailed, null, NotificationOutputType.None)
                    {
                        KnowledgeBaseLink = "OKXExceptionOperationsFailed"
                    };
                }

                if (exception.Message.StartsWith("Order cancellation failed as the order has been filled, cancelled or does not exist", StringComparison.OrdinalIgnoreCase))
                {
                    return new AppRestExceptionInfo(AppNotification.ExchangeOrderCancellationFailed, null, NotificationOutputType.Local)
                    {
                        KnowledgeBaseLink = "OKXExceptionUnknownOrder"
                    };
                }

                if (exception.Message.StartsWith("Parameter posSide error", StringComparison.OrdinalIgnoreCase))
                {
                    return new AppRestExceptionInfo(AppNotification.ExchangeHedgeModeEnabled, null, NotificationOutputType.Local)
                    {
                        KnowledgeBaseLink = String.Empty
                    };
                }

                if (exception.Message.StartsWith("In accordance with the terms of", StringComparison.OrdinalIgnoreCase))
                {
                    return new AppRestExceptionInfo(AppNotification.ExchangeVerificationRequired, null, NotificationOutputType.Local)
                    {
                        KnowledgeBaseLink = String.Empty
                    };
                }
            }

            // Unknown codes fall to the default. For example, code 50011 yields
            // ExchangeTooManyVisits with link KBTooManyRequests, while a code missing from the
            // table yields ExchangeUnspecifiedError with Global output.
            return GetInfoOrDefault(_restExceptionInfos, exception.Code);
        }

        /// <summary>
        /// Returns null for a null exception and for any code other than 51000, 51006 and 51137.
        /// The caller then gets no specific text.
        /// </summary>
        public string FillSpecificNotification(IExchangeException apiException, string restMessage, Order order, ref DateTime? bannedUntil)
        {
            if (apiException == null)
                return null;

            switch (apiException.Code)
            {
                case 51000:
                    {
                        // With an order present, the order's own exchange connection is asked for
                        // a min-notional message first. The info passed by reference is dropped
                        // afterwards. If the lookup yields null or gives no message, the text
                        // parsed from restMessage is used instead.
                        if (order != null)
                        {
                            AppRestExceptionInfo info = null;
                            var message = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID]?.GetMinNotionalNotification(order, ref info);

                            if (message != null)
                                return message;
                        }

                        return GetFormattedMessage(restMessage, "ExchangeMinNotionalErrorNotification", "ExchangeMinNotionalThanErrorNotification");
                    }
                
                case 51006:
                    // For example, a restMessage of "price must be between 10 and 20.5" yields the
                    // arguments "10" and "20.5" for the ExchangePriceThanFilterNotification
                    // template.
                    return GetFormattedMessage(restMessage, "ExchangePriceFilterNotification", "ExchangePriceThanFilterNotification");

                case 51137:
                    return GetFormattedMessage(restMessage, "ExchangeUpPriceFilterNotification", "ExchangeUpPriceThanFilterNotifcation");
            }

            return null;
        }

        /// <summary>
        /// A fresh descriptor with no code and Global output, built apart from the code table.
        /// </summary>
        public AppRestExceptionInfo GetTooManyRequestsException()
        {
            return new AppRestExceptionInfo(AppNotification.TooManyRequestsWebAppException, null, NotificationOutputType.Global);
        }

        private static AppRestExceptionInfo GetInfoOrDefault(Dictionary<int, AppRestExceptionInfo> completedExceptions, int errorCode)
        {
            if (completedExceptions.TryGetValue(errorCode, out var exception))
                return exception;

            return DefaultExceptionInfo();
        }

        /// <summary>
        /// A new instance on every call, so callers never share the fallback object.
        /// </summary>
        private static AppRestExceptionInfo DefaultExceptionInfo()
        {
            return new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, null, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = String.Empty
            };
        }

        #endregion

        #region Private code

        private void GenericErrors()
        {
            // A code of -1 maps to the unspecified error with output None, so it stays silent,
            // unlike the Global default used for codes missing from the table.
            _restExceptionInfos.Add(-1, new AppRestExceptionInfo(AppNotification.ExchangeUnspecifiedError, -1, NotificationOutputType.None));

            // Codes 50011 and 50040 share one notification and one link. The same pairing appears
            // for 50051/50052 and for 50110/50119.
            _restExceptionInfos.Add(50011, new AppRestExceptionInfo(AppNotification.ExchangeTooManyVisits, 50011, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = "KBTooManyRequests"
            });

            _restExceptionInfos.Add(50035, new AppRestExceptionInfo(AppNotification.ExchangeUnmatchedIP, 50035, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = "KBIPNotLinked"
            });

            _restExceptionInfos.Add(50040, new AppRestExceptionInfo(AppNotification.ExchangeTooManyVisits, 50040, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = "KBTooManyRequests"
            });

            _restExceptionInfos.Add(50051, new AppRestExceptionInfo(AppNotification.ExchangeRestrictedArea, 50051, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = String.Empty
            });

            _restExceptionInfos.Add(50052, new AppRestExceptionInfo(AppNotification.ExchangeRestrictedArea, 50052, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = String.Empty
            });
        }

        private void AuthorizationErrors()
        {
            _restExceptionInfos.Add(50102, new AppRestExceptionInfo(AppNotification.ExchangeInvalidTimestamp, 50102, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = "OKXException50102"
            });

            _restExceptionInfos.Add(50110, new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKey, 50110, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = "KBBadApiOrIp"
            });

            _restExceptionInfos.Add(50113, new AppRestExceptionInfo(AppNotification.ExchangeInvalidSignature, 50113, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = "OKXException50113"
            });

            _restExceptionInfos.Add(50119, new AppRestExceptionInfo(AppNotification.ExchangeInvalidAPIKey, 50119, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = "KBBadApiOrIp"
            });
        }

        private void TradingErrors()
        {
            // Codes 51000, 51006 and 51137 in this group also have their own formatted text in
            // FillSpecificNotification. That method uses the info here only through Convert.
            _restExceptionInfos.Add(51005, new AppRestExceptionInfo(AppNotification.ExchangeMaxOrderExceeded, 51005, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = String.Empty
            });

            _restExceptionInfos.Add(51006, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 51006, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = "OKXException51006"
            });

            _restExceptionInfos.Add(51008, new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 51008, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = "KBNotEnoughMargeForOrder"
            });

            _restExceptionInfos.Add(51020, new AppRestExceptionInfo(AppNotification.ExchangeLotFilter, 51020, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = "OKXException51020"
            });

            _restExceptionInfos.Add(51023, new AppRestExceptionInfo(AppNotification.OKXPositionCloseIssue, 51023, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = "OKXException51023"
            });

            _restExceptionInfos.Add(51025, new AppRestExceptionInfo(AppNotification.ExchangeMaxOrderExceeded, 51025, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = "KBDealsLimitExceeded"
            });

            _restExceptionInfos.Add(51031, new AppRestExceptionInfo(AppNotification.ExchangePriceFilter, 51031, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = String.Empty
            });

            _restExceptionInfos.Add(51131, new AppRestExceptionInfo(AppNotification.ExchangeBalanceNotSufficient, 51131, NotificationOutputType.Global)
            {
                KnowledgeBaseLink = "OKXException51131"
            });

            _restExceptionInfos.Add(51000, new AppRestExceptionInfo(AppNotification.ExchangeMinLotFilter, 51000, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = "OKXException51000"
            });
            
            _restExceptionInfos.Add(51278, new AppRestExceptionInfo(AppNotification.ExchangeStopImmediateTrigger, 51278, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = "KBStopOrderDeclined"
            });

            _restExceptionInfos.Add(51137, new AppRestExceptionInfo(AppNotification.ExchangeUpPriceFilter, 51137, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = "KBOrderNotHigher"
            });
            
            _restExceptionInfos.Add(54005, new AppRestExceptionInfo(AppNotification.ExchangePremarketNotSupported, 54005, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = "OKXException54005"
            });
            
            // The only entry built with a fourth constructor argument and without a knowledge base
            // link. Its output type is None.
            _restExceptionInfos.Add(51400, new AppRestExceptionInfo(AppNotification.ExchangeNotSuchOrder, 51400, NotificationOutputType.None, true));

            _restExceptionInfos.Add(59108, new AppRestExceptionInfo(AppNotification.ExchangeMinLeverageFilter, 59108, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = "InsufficientLeverageLink"
            });
            
            _restExceptionInfos.Add(51280, new AppRestExceptionInfo(AppNotification.ExchangeStopImmediateTrigger, 51280, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = "KBStopOrderDeclined"
            });
            
            _restExceptionInfos.Add(51250, new AppRestExceptionInfo(AppNotification.ExchangeStopOrderRejected, 51250, NotificationOutputType.Local)
            {
                KnowledgeBaseLink = "KBStopOrderDeclined"
            });
        }

        /// <summary>
        /// The first key is used when no number is found. The second key is a format template
        /// filled with the numbers in the order they appear. String.Format throws if the template
        /// refers to more placeholders than numbers were found, and Regex.Matches throws on a null
        /// restMessage.
        /// </summary>
        private string GetFormattedMessage(string restMessage, string defaultMessage, string tabledMessage)
        {
            var matches = _floatRunRegex.Matches(restMessage).ToArray();

            if (matches.Length == 0)
                return ProgramCore.Localizer[defaultMessage];

            var values = new List<string>();

            foreach (var match in matches)
            {
                // Trim drops the leading whitespace that the pattern requires, so " 0.5" becomes
                // "0.5".
                values.Add(match.Value.Trim());
            }

            // The invariant culture keeps the placeholder formatting independent of the machine's
            // locale. The values are already strings, copied from the exchange text unchanged.
            return String.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer[tabledMessage], values.ToArray());
        }

        #endregion
    }
}
