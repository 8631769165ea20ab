using JetBrains.Annotations;

using System.Runtime.Serialization;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot
{
    /// <summary>
    /// Permissions of the API key, derived from the raw authority strings.
    /// </summary>
    [PublicAPI]
    [DataContract]
    internal sealed record BitgetSpotAccountInfo
    {
        [ItemNotNull]
        [DataMember(Name = "authorities")]
        public string[]? Authorities { get; set; }

        /// <summary>
        /// Flag indicating if trading is enabled for the account
        /// </summary>
        public bool CanTrade => Authorities?.Contains("stow", StringComparer.Ordinal) == true;

        /// <summary>
        /// Gets what trading the key is allowed to perform: spot only (<c>stow</c>), futures only
        /// (<c>coow</c> + <c>cpow</c>) or both.
        /// </summary>
        public TradingPermissionType GetPermission()
        {
            // A missing list means nothing is allowed, not an error.
            if (Authorities is null)
                return TradingPermissionType.Disabled;

            bool spot = Authorities.Contains("stow", StringComparer.Ordinal);
            // Futures counts only when both authorities are present; either one alone leaves
            // futures disabled.
            bool futures = Authorities.Contains("coow", StringComparer.Ordinal) && Authorities.Contains("cpow", StringComparer.Ordinal);

            // Both flags give All, one gives Spot or Futures, none gives Disabled.
            return spot && futures
                ? TradingPermissionType.All
                : spot
                    ? TradingPermissionType.Spot
                    : futures
                        ? TradingPermissionType.Futures
                        : TradingPermissionType.Disabled;
        }
    }
}
