/*
 * Holds a user's per-account quotas for price levels, both signals and tracked server crossings,
 * together with how many of each already exist. It decides whether creating or editing a level
 * would break a quota. GetExceededLimit compares the level before and after the edit.
 * CountsMayChange reports when an edit could shift the created counts.
 */
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;

namespace TradeApp.Models.TradingSystem.BraroroLK
{
    /// <summary>
    /// Плоская структура, содержащая информацию о лимитах для текущего пользователя.
    /// </summary>
    internal sealed record BraroroUserLimits
    {
        [DataMember(Name = "title")]
        public string Title { get; set; } = string.Empty;

        [DataMember(Name = "level_signal_limit")]
        public int SignalLimit { get; set; } = -1;

        [DataMember(Name = "level_signal_created")]
        public int SignalsCreated { get; set; }

        [DataMember(Name = "level_server_crossed_limit")]
        public int CrossingLimit { get; set; } = -1;

        [DataMember(Name = "level_server_crossed_created")]
        public int CrossingsCreated { get; set; }

        internal bool Allows(BraroroPriceLevelConfig? current, BraroroPriceLevelConfig updated)
        {
            return GetExceededLimit(current, updated) is null;
        }

        /// <summary>
        /// Returns the quota that blocks the change, or null when it is allowed; Allows only tests
        /// this for null.
        /// </summary>
        internal int? GetExceededLimit(BraroroPriceLevelConfig? current, BraroroPriceLevelConfig updated)
        {
            // A null current means a new level. A negative limit, including the default -1, means
            // unlimited. With SignalLimit 5 and SignalsCreated 5, a new level returns 5.
            if (current is null
                && SignalLimit >= 0
                && SignalsCreated >= SignalLimit)
            {
                return SignalLimit;
            }

            if (updated.LevelType != BraroroPriceLevelType.SERVER_ALERT)
            {
                return null;
            }

            // The crossing quota is only checked when the edit makes the level tracked, not when
            // it was already tracked. With CrossingLimit 2 and CrossingsCreated 2, that case
            // returns 2.
            return IsTracked(updated) && !IsTracked(current)
                && CrossingLimit >= 0
                && CrossingsCreated >= CrossingLimit
                    ? CrossingLimit
                    : null;
        }

        internal static bool IsTracked(BraroroPriceLevelConfig? level)
        {
            // A level counts as tracked only if it is a server alert with a crossing trigger that
            // has not fired yet or can repeat.
            return level?.LevelType == BraroroPriceLevelType.SERVER_ALERT
                && level.TriggerType == BraroroPriceLevelTriggerType.CROSSING
                && (!level.Triggered || level.Repeatable);
        }

        internal static bool CountsMayChange(
            BraroroPriceLevelConfig? previous,
            BraroroPriceLevelConfig updated)
        {
            var previousIsServerAlert = previous?.LevelType is
                BraroroPriceLevelType.SERVER_ALERT
                or BraroroPriceLevelType.BOTH;
            var updatedIsServerAlert = updated?.LevelType is
                BraroroPriceLevelType.SERVER_ALERT
                or BraroroPriceLevelType.BOTH;

            // Counts may shift in three cases: the level enters or leaves the server-alert group
            // (SERVER_ALERT or BOTH), its type changes within that group, or its tracked state
            // flips.
            return previousIsServerAlert != updatedIsServerAlert
                || ((previousIsServerAlert || updatedIsServerAlert)
                    && previous?.LevelType != updated?.LevelType)
                || IsTracked(previous) != IsTracked(updated);
        }
    }

    internal static class BraroroUserLimitsExtensions
    {
        /// <summary>
        /// A copy that the cloud config may change (counts of created levels) without touching
        /// the limits it was read from. (A record may not declare a member named Clone.)
        /// </summary>
        internal static BraroroUserLimits Clone(this BraroroUserLimits limits) => limits with { };
    }
}
