/*
 * Settings for the LazyScalpBoard chart indicator: visibility switches, volume and NATR
 * thresholds, averaging and correlation parameters, and display colors. A new instance can seed
 * itself from the default chart layout, and Clone and CopyFrom move the same set of values between
 * instances. Most setters skip unchanged values and raise PropertyChanged. The two correlation
 * inputs also raise LazyAdditionalSubscribeChanged, because they change the candle requests.
 * GetSubscribes picks the correlation symbol on first use and turns the lengths and the period
 * into candle counts per symbol and interval.
 */
using SkiaSharp;
using SpanJson;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core;
using TradeApp.Models.Configuration.VChart;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.Windows.ChartNew.Elements;
using Braroro.Enums;
using TradeApp.Models.Configuration.App;
using System;

namespace TradeApp.Models.Configuration.App
{
    [JsonCustomSerializer(typeof(IndicatorSettingsCustomSerializer))]
    internal sealed class LazyScalpSettings : IIndicatorSettings, INotifyPropertyChanged
    {
        #region Fields

        private bool showDailyVolume = true;
        private bool showTitles = true;
        private bool showAverageVolume = true;
        private bool showNATR = true;
        private bool showCorrelation = true;
        private decimal thresholdDayVolume = 100000000;
        private AverageType averageType = AverageType.EMA;
        private int periodOfCorrealation = 20;
        /// <summary>
        /// Left null until GetSubscribes picks a symbol for it.
        /// </summary>
        private Symbol symbolOfCorrelation = null;
        private int lengthNATR = 14;
        private int lengthAverage = 30;
        private decimal thresholdNATR = 1;
        private decimal thresholdAverageVolume = 3000000;
        private SKColor backColor = SKColors.Gray;
        private SKColor textColor = SKColors.Black;
        private SKColor alertBackColor = SKColors.Yellow;
        private SKColor alertTextColor = SKColors.Black;
        /// <summary>
        /// A lookup key into the exchange's SymbolStorage. GetSubscribes uses it once to restore
        /// the correlation symbol and then resets it to 0.
        /// </summary>
        private int loadedSymbolHash;
        #endregion

        #region Browsable properties

        /// <summary>
        /// Built once per type from every AverageType value and shared by all instances through
        /// AverageTypeSource.
        /// </summary>
        private static readonly List<AverageType> averageTypeSource = new List<AverageType>(Enum.GetValues<AverageType>());

        #endregion

        #region Constructor

        /// <summary>
        /// With check true and a default layout present, each LazyScalpBoard indicator whose
        /// settings are LazyScalpSettings is copied in turn, so the last match in plot order wins.
        /// No handlers can be attached yet, so the events raised by CopyFrom reach no one.
        /// </summary>
        internal LazyScalpSettings(bool check = true)
        {
            if (check && ProgramCore.ConfigManager.Chart.DefaultLayout != null)
            {
                foreach (var plot in ProgramCore.ConfigManager.Chart.DefaultLayout.Plots)
                {
                    foreach (var indicatorItem in plot.CustomIndicators)
                    {
                        if (indicatorItem != null)
                        {
                            if (indicatorItem.Type == IndicatorType.LazyScalpBoard)
                            {
                                if ((indicatorItem.Settings) is LazyScalpSettings value)
                                    CopyFrom(value);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region  Interface implementation

        public IIndicatorSettings Clone()
        {
            // The parameterless constructor seeds from the default layout first, and the
            // initializer then overwrites those values. LoadedSymbolHash is not carried over.
            return new LazyScalpSettings()
            {
                ShowDailyVolume = ShowDailyVolume,
                ShowAverageVolume = ShowAverageVolume,
                ShowNATR = ShowNATR,
                ShowCorrelation = ShowCorrelation,
                ShowTitles = ShowTitles,
                SymbolOfCorrelation = SymbolOfCorrelation,
                AlertTextColor = AlertTextColor,
                AlertBackColor = AlertBackColor,
                PeriodOfCorrelation = PeriodOfCorrelation,
                ThresholdDayVolume = ThresholdDayVolume,
                ThresholdAverageVolume = ThresholdAverageVolume,
                ThresholdNATR = ThresholdNATR,
                LengthAverage = LengthAverage,
                AverageType = AverageType,
                BackColor = BackColor,
                TextColor = TextColor,
                LengthNATR = LengthNATR
            };
        }
        #endregion

        #region Properties
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised only by the SymbolOfCorrelation and PeriodOfCorrelation setters, the two inputs
        /// that change which candles GetSubscribes requests.
        /// </summary>
        public event PropertyChangedEventHandler LazyAdditionalSubscribeChanged;

        public static List<AverageType> AverageTypeSource => averageTypeSource;

        public bool OnlyLabel => true;

        internal bool ShowTitles
        {
            get => showTitles;
            set
            {
                // Returning early on an equal value keeps handlers from running when nothing
                // changed. The other notifying setters follow the same pattern.
                if (showTitles == value)
                    return;

                showTitles = value;
                OnPropertyChanged();
            }
        }
        internal bool ShowDailyVolume
        {
            get => showDailyVolume;
            set
            {
                if (showDailyVolume == value)
                    return;

                showDailyVolume = value;
                OnPropertyChanged();
            }
        }

        internal bool ShowAverageVolume
        {
            get => showAverageVolume;
            set
            {
                if (showAverageVolume == value)
                    return;

                showAverageVolume = value;
                OnPropertyChanged();
            }
        }

        internal bool ShowNATR
        {
            get => showNATR;
            set
            {
                if (showNATR == value)
                    return;

                showNATR = value;
                OnPropertyChanged();
            }
        }

        internal bool ShowCorrelation
        {
            get => showCorrelation;
            set
            {
                if (showCorrelation == value)
                    return;

                showCorrelation = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// The four colors are plain assignments and raise no change events.
        /// </summary>
        internal SKColor BackColor { get => backColor; set => backColor = value; }
        internal SKColor TextColor { get => textColor; set => textColor = value; }
        internal SKColor AlertBackColor { get => alertBackColor; set => alertBackColor = value; }
        internal SKColor AlertTextColor { get => alertTextColor; set => alertTextColor = value; }
        internal decimal ThresholdDayVolume
        {
            get => thresholdDayVolume;
            set
            {
                if (thresholdDayVolume == value)
                    return;

                thresholdDayVolume = value;
                OnPropertyChanged();
            }
        }

        internal decimal ThresholdAverageVolume
        {
            get => thresholdAverageVolume;
            set
            {
                if (thresholdAverageVolume == value)
                    return;

                thresholdAverageVolume = value;
                OnPropertyChanged();
            }
        }

        internal decimal ThresholdNATR
        {
            get => thresholdNATR;
            set
            {
                if (thresholdNATR == value)
                    return;

                thresholdNATR = value;
                OnPropertyChanged();
            }
        }

        internal int LengthAverage
        {
            get => lengthAverage;
            set
            {
                if (lengthAverage == value)
                    return;

                lengthAverage = value;
                OnPropertyChanged();
            }
        }

        internal int LengthNATR
        {
            get => lengthNATR;
            set
            {
                if (lengthNATR == value)
                    return;

                lengthNATR = value;
                OnPropertyChanged();
            }
        }
        
        internal Symbol SymbolOfCorrelation
        {
            get => symbolOfCorrelation;
            set
            {
                // The static object.Equals accepts null on either side: two nulls count as equal,
                // and a single null counts as a change.
                if (object.Equals(symbolOfCorrelation, value))
                    return;

                symbolOfCorrelation = value;
                OnPropertyChanged();
                OnChangedLazySubscribe();
            }
        }

        internal int LoadedSymbolHash { get => loadedSymbolHash; set => loadedSymbolHash = value; }

        internal int PeriodOfCorrelation
        {
            get => periodOfCorrealation;
            set
            {
                if (periodOfCorrealation == value)
                    return;

                periodOfCorrealation = value;
                OnPropertyChanged();
                OnChangedLazySubscribe();
            }
        }

        internal AverageType AverageType
        {
            get => averageType;
            set
            {
                if (averageType == value)
                    return;

                averageType = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Always returns an empty dictionary, so this indicator requests no OI data.
        /// </summary>
        public Dictionary<Symbol, KlineIntervalType> GetOISubscribes(Symbol symbol, KlineIntervalType timeFrame)
        {
            var dict = new Dictionary<Symbol, KlineIntervalType>();

            return dict;
        }

        /// <summary>
        /// Returns, per symbol, how many candles to load for each interval. The correlation symbol
        /// may be resolved and assigned here first, which can raise both change events.
        /// </summary>
        public Dictionary<Symbol, Dictionary<KlineIntervalType, int>> GetSubscribes(Symbol symbol, KlineIntervalType timeFrame)
        {
            // A null symbol yields an empty dictionary with no lookup in the storage.
            if (symbol is null)
                return [];

            var dictCandles = new Dictionary<Symbol, Dictionary<KlineIntervalType, int>>();
            // Resolution runs when no correlation symbol is set or a stored key is pending.
            // Resetting the key to 0 afterwards stops it from running again while a symbol is set.
            if ((SymbolOfCorrelation is null || LoadedSymbolHash != 0))
            {
                Symbol loadOfCorrelationSymbol = TradingCore.ExchangeStorage[symbol.Exchange].SymbolStorage[LoadedSymbolHash];
                // When the key lookup returns null, the first symbol of the same type whose base
                // asset is "BTC" is used, or the requested symbol itself if none matches.
                if (loadOfCorrelationSymbol is null)
                    loadOfCorrelationSymbol = TradingCore.ExchangeStorage[symbol.Exchange].SymbolStorage.GetSymbols(symbol.Type, true).Find(x => x.BaseAsset.Equals("BTC")) ?? symbol;
                SymbolOfCorrelation = loadOfCorrelationSymbol ?? symbol;
                LoadedSymbolHash = 0;
            }

            var dict = new Dictionary<KlineIntervalType, int>();
            // When the chart symbol is the correlation symbol, a single entry covers both needs.
            if (symbol.Equals(SymbolOfCorrelation))
            {
                // Adding OneHour twice would make Dictionary.Add throw, so the hourly extra goes
                // in only when the chart interval is not already OneHour.
                if (timeFrame == KlineIntervalType.OneHour)
                {
                    dict.Add(timeFrame, Math.Max(LengthNATR, Math.Max(PeriodOfCorrelation, 100)));
                }
                else
                {
                    // With defaults (LengthNATR 14, period 20) on a 5-minute chart, this asks for
                    // max(14, 20, 100) = 100 five-minute candles and max(20, 25) = 25 hourly
                    // candles.
                    dict.Add(timeFrame, Math.Max(LengthNATR, Math.Max(PeriodOfCorrelation, 100)));
                    dict.Add(KlineIntervalType.OneHour, Math.Max(PeriodOfCorrelation, 25));
                }
                dictCandles.Add(SymbolOfCorrelation, dict);
                return dictCandles;
            }

            // The correlation symbol only needs chart-interval candles, and at least 100 of them;
            // with a period of 150 it asks for 150.
            dict.Add(timeFrame, Math.Max(PeriodOfCorrelation, 100));
            dictCandles.Add(SymbolOfCorrelation, dict);

            // A fresh dictionary is needed because the previous one is now owned by the
            // correlation entry.
            dict = new Dictionary<KlineIntervalType, int>();
            if (timeFrame == KlineIntervalType.OneHour)
            {
                dict.Add(timeFrame, Math.Max(LengthNATR, Math.Max(PeriodOfCorrelation, 100)));
            }
            else
            {
                dict.Add(timeFrame, Math.Max(LengthNATR, Math.Max(PeriodOfCorrelation, 100)));
                dict.Add(KlineIntervalType.OneHour, Math.Max(PeriodOfCorrelation, 25));
            }
            // The chart symbol gets the same counts as in the single-symbol case. With defaults on
            // a 5-minute chart the result is {correlation: {5m: 100}, symbol: {5m: 100, 1h: 25}}.
            dictCandles.Add(symbol, dict);
            return dictCandles;
        }

        /// <summary>
        /// Copies through the setters, so each value that differs raises PropertyChanged, and a
        /// different correlation symbol or period also raises LazyAdditionalSubscribeChanged.
        /// LoadedSymbolHash is not copied.
        /// </summary>
        internal void CopyFrom(LazyScalpSettings setting)
        {
            ShowDailyVolume = setting.ShowDailyVolume;
            ShowAverageVolume = setting.ShowAverageVolume;
            ShowNATR = setting.ShowNATR;
            ShowCorrelation = setting.ShowCorrelation;
            ShowTitles = setting.ShowTitles;
            SymbolOfCorrelation = setting.SymbolOfCorrelation;
            AlertTextColor = setting.AlertTextColor;
            AlertBackColor = setting.AlertBackColor;
            PeriodOfCorrelation = setting.PeriodOfCorrelation;
            ThresholdDayVolume = setting.ThresholdDayVolume;
            ThresholdAverageVolume = setting.ThresholdAverageVolume;
            ThresholdNATR = setting.ThresholdNATR;
            LengthAverage = setting.LengthAverage;
            AverageType = setting.AverageType;
            BackColor = setting.BackColor;
            TextColor = setting.TextColor;
            LengthNATR = setting.LengthNATR;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// CallerMemberName supplies the calling property's name, for example "ShowNATR" from that
        /// setter.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Passes the changed property's name, either "SymbolOfCorrelation" or
        /// "PeriodOfCorrelation", so handlers can tell which input changed.
        /// </summary>
        private void OnChangedLazySubscribe([CallerMemberName] string propertyName = null)
        {
            LazyAdditionalSubscribeChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
