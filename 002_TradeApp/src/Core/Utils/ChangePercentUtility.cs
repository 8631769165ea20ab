namespace TradeApp.Core.Utils
{
    /// <summary>
    /// Вспомогательные методы для сравнения процентных изменений.
    /// </summary>
    internal static class ChangePercentUtility
    {
        /// <summary>
        /// Равны ли два процента как они отображаются в UI.
        /// Округляет оба значения до 2 знаков и сравнивает. Считает <see langword="null"/> равным
        /// <see langword="null"/> и не равным любому числу.
        /// </summary>
        internal static bool IsShownEqual(decimal? first, decimal? second)
        {
            // Null equals only null, never a number.
            if (!first.HasValue || !second.HasValue)
                return first == second;

            // Rounds to cents away from zero, so 1.005 and 1.01 are both shown as 1.01 and compare
            // equal.
            return Math.Round(first.Value, 2, MidpointRounding.AwayFromZero)
                == Math.Round(second.Value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Совпадает ли знак двух значений.
        /// <see langword="null"/> трактуется как 0.
        /// </summary>
        internal static bool IsSignEqual(decimal? first, decimal? second)
        {
            // Null counts as zero, so null and 0 have the same sign while null and -0.5 do not.
            return Math.Sign(first ?? 0m) == Math.Sign(second ?? 0m);
        }
    }
}
