/*
 * Builds the title and promo data for the dialog shown when a signal push limit is reached. The
 * title has the current limit filled in, and Create decides whether a higher limit is offered.
 */
using System.Collections.Generic;
using System.Globalization;
using TradeApp.Core;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.ViewModels.Controls.DOM
{
    internal sealed class SignalPushLimitViewModel
    {
        internal const int BraroroCryptoPushLimit = 100;

        private readonly string _title;
        private readonly bool _isPromo;
        private readonly string _increasedLimit;

        /// <summary>
        /// IsPromo is true exactly when an increased limit is given. In that case IncreasedLimit
        /// holds its invariant-culture digits; otherwise it is empty.
        /// </summary>
        internal SignalPushLimitViewModel(int limit, int? increasedLimit)
        {
            _title = string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer["SignalPushLimitTitle"], limit);
            _isPromo = increasedLimit.HasValue;
            _increasedLimit = increasedLimit?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public string Title => _title;

        public bool IsPromo => _isPromo;

        public string IncreasedLimit => _increasedLimit;

        internal static SignalPushLimitViewModel Create(int limit, IEnumerable<IExchangeUserConnection> connections)
        {
            // Offers the higher limit only when the current limit is under 100 and no connection
            // is Braroro; for example, limit 20 with no Braroro connection offers 100.
            if (limit >= BraroroCryptoPushLimit)
            {
                return new SignalPushLimitViewModel(limit, null);
            }
            foreach (IExchangeUserConnection connection in connections)
            {
                if (connection.IsBraroro)
                {
                    return new SignalPushLimitViewModel(limit, null);
                }
            }
            return new SignalPushLimitViewModel(limit, BraroroCryptoPushLimit);
        }
    }
}
