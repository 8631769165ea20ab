using System;

namespace TradeApp.Models.Configuration
{
    /// <summary>
    /// Модель настроек для AutoSLTP.
    /// </summary>
    [Obsolete("Please use TradeApp.Models.Configuration.TradingSettings for AutoSLTP settings")]
    internal sealed class AutoTakeStopSettings
    {
        #region Свойства

        /// <summary>
        /// Стоп.
        /// </summary>
        public decimal AutoStop { get; set; }

        /// <summary>
        /// Способ расчета стопа.
        /// </summary>
        public AutoTakeStopMode AutoStopMode { get; set; }

        /// <summary>
        /// Тэйк.
        /// </summary>
        public decimal AutoTake { get; set; }

        /// <summary>
        /// Способ расчета тэйка.
        /// </summary>
        public AutoTakeStopMode AutoTakeMode { get; set; }

        #endregion

        #region ctor

        /// <summary>
        /// Ctor.
        /// </summary>
        public AutoTakeStopSettings()
        {
            // Both modes start as Percent, so a freshly created settings object treats AutoStop
            // and AutoTake as percentages until changed.
            AutoStopMode = AutoTakeStopMode.Percent;
            AutoTakeMode = AutoTakeStopMode.Percent;
        }

        #endregion
    }
}
