/*
 * Groups six chart theme sections (bars, candles, global, axis, indicators and trading) under one
 * titled, dated object, with a static Instance for the current theme. Themes come in from JSON
 * through Deserialize, which returns null instead of throwing. They go out through the UTF-8 or
 * UTF-16 serializer, both run by SpanJson with the custom serializer named on the class. Clone
 * copies values into fresh section objects, so a copy can be edited apart from its source.
 */
using System;
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.Configuration.VChart;
using TradeApp.Models.Notification;
using TradeApp.Windows.ChartNew.Settings.Theme;

namespace TradeApp.Windows.ChartNew.Settings
{
    [JsonCustomSerializer(typeof(ThemeSettingsCustomSerializer))] public sealed class ThemeSettings : ICloneable
    {
        #region Public and private properties, variables
        /// <summary>
        /// One process-wide theme that starts as a default-constructed instance. It is settable, so
        /// code that reads it may get a different object after it is replaced.
        /// </summary>
        public static ThemeSettings Instance {get; set;} = new();

        [System.Runtime.Serialization.DataMember(Name = "Title")] public string Title { get; set; } = string.Empty;
        [System.Runtime.Serialization.DataMember(Name = "CreationDate")] public DateTime CreationDate { get; set; }

        /// <summary>
        /// Each section starts as its own new object, so a freshly built ThemeSettings has no null
        /// sections and Clone can write straight into them.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "Bars")] internal BarsSettings Bars { get; set; } = new();
        [System.Runtime.Serialization.DataMember(Name = "Candles")] internal CandlesSettings Candles { get; set; } = new();
        [System.Runtime.Serialization.DataMember(Name = "Global")] internal GlobalSettings Global { get; set; } = new();
        [System.Runtime.Serialization.DataMember(Name = "Axis")] internal AxisSettings Axis { get; set; } = new();
        [System.Runtime.Serialization.DataMember(Name = "Indicators")] internal IndicatorsSettings Indicators { get; set; } = new();
        [System.Runtime.Serialization.DataMember(Name = "Trading")] internal TradingSettings Trading { get; set; } = new();
        #endregion

        #region Public and private methods
        /// <summary>
        /// Builds a new ThemeSettings and assigns the listed values into its own section objects,
        /// so the clone shares no section object with this one. It returns object to satisfy
        /// ICloneable, so callers must cast the result.
        /// </summary>
        public object Clone()
        {
            var themeSettingsCloned = new ThemeSettings();

            // Strings are immutable, so sharing the reference gives the clone the same title
            // without linking later changes.
            themeSettingsCloned.Title = Title;

            #region Global
            themeSettingsCloned.Global.UIBackColor = Global.UIBackColor;
            themeSettingsCloned.Global.BackColor = Global.BackColor;
            themeSettingsCloned.Global.BackMenuColor = Global.BackMenuColor;
            themeSettingsCloned.Global.BorderColor = Global.BorderColor;
            themeSettingsCloned.Global.ForeColor = Global.ForeColor;
            themeSettingsCloned.Global.SessionStartLineColor = Global.SessionStartLineColor;   
            themeSettingsCloned.Global.ForeBrush = Global.ForeBrush;
                                                      
            themeSettingsCloned.Global.IconColor = Global.IconColor;
            themeSettingsCloned.Global.IconActiveColor = Global.IconActiveColor;

            themeSettingsCloned.Global.GridColor = Global.GridColor;
            themeSettingsCloned.Global.BorderColor = Global.BorderColor;

            themeSettingsCloned.Global.RulerColor = Global.RulerColor;
            themeSettingsCloned.Global.RulerTextColor = Global.RulerTextColor;

            themeSettingsCloned.Global.ControlButtonActiveBackgroundColor = Global.ControlButtonActiveBackgroundColor;
            themeSettingsCloned.Global.ControlButtonBackgroundColor = Global.ControlButtonBackgroundColor;
            themeSettingsCloned.Global.HoveredControlButtonBackgroundColor = Global.HoveredControlButtonBackgroundColor;
            #endregion

            #region Axis
            // SKColor is a struct, so this assignment and the ones for the other SKColor sections
            // copy the color value. Changing a color on the clone leaves this instance unchanged.
            themeSettingsCloned.Axis.BackColor = Axis.BackColor;
            themeSettingsCloned.Axis.ForeColor = Axis.ForeColor;
            themeSettingsCloned.Axis.CrossColor = Axis.CrossColor;
            themeSettingsCloned.Axis.ScaleColor = Axis.ScaleColor;
            themeSettingsCloned.Axis.CrossTextColor = Axis.CrossTextColor;
            themeSettingsCloned.Axis.UpTextColor = Axis.UpTextColor;
            themeSettingsCloned.Axis.UpBackColor = Axis.UpBackColor;
            themeSettingsCloned.Axis.DownTextColor = Axis.DownTextColor;
            themeSettingsCloned.Axis.DownBackColor = Axis.DownBackColor;
            #endregion

            #region Bars
            themeSettingsCloned.Bars.LongColor = Bars.LongColor;
            themeSettingsCloned.Bars.ShortColor = Bars.ShortColor;
            #endregion

            #region Candles
            themeSettingsCloned.Candles.DownFill = Candles.DownFill;
            themeSettingsCloned.Candles.DownBorder = Candles.DownBorder;
            themeSettingsCloned.Candles.DownWick = Candles.DownWick;
            themeSettingsCloned.Candles.UpFill = Candles.UpFill;
            themeSettingsCloned.Candles.UpBorder = Candles.UpBorder;
            themeSettingsCloned.Candles.UpWick = Candles.UpWick;
            #endregion

            #region Indicators
            themeSettingsCloned.Indicators.BackColor = Indicators.BackColor;
            #endregion

            #region Trading
            themeSettingsCloned.Trading.ShortLimitOrderColor  = this.Trading.ShortLimitOrderColor ;
            themeSettingsCloned.Trading.LongLimitOrderColor   = this.Trading.LongLimitOrderColor  ;
            themeSettingsCloned.Trading.StopOrderColor        = this.Trading.StopOrderColor       ;
            themeSettingsCloned.Trading.SLOrderColor          = this.Trading.SLOrderColor         ;
            themeSettingsCloned.Trading.TPOrderColor          = this.Trading.TPOrderColor         ;
            themeSettingsCloned.Trading.ForePositionColor     = this.Trading.ForePositionColor    ;
            themeSettingsCloned.Trading.BackPnlPositiveColor  = this.Trading.BackPnlPositiveColor ;
            themeSettingsCloned.Trading.BackPnlNegativeColor  = this.Trading.BackPnlNegativeColor ;
            themeSettingsCloned.Trading.BackPositionPositiveColor = this.Trading.BackPositionPositiveColor;
            themeSettingsCloned.Trading.BackPositionNegativeColor = this.Trading.BackPositionNegativeColor;
            themeSettingsCloned.Trading.ForeLimitColor            = this.Trading.ForeLimitColor           ;
            themeSettingsCloned.Trading.ForePositionColor2        = this.Trading.ForePositionColor2       ;
            themeSettingsCloned.Trading.ForeStrategicColor        = this.Trading.ForeStrategicColor       ;
            #endregion

            return themeSettingsCloned;

        }

        /// <summary>
        /// Turns theme JSON text into a ThemeSettings. It returns null when the text is null, empty
        /// or whitespace, or when parsing throws, so callers must check for null and cannot tell
        /// blank input from malformed input.
        /// </summary>
        internal static ThemeSettings? Deserialize(string json)
        {
            try
            {
                // IsNullOrWhiteSpace also accepts null, so null or "  " returns null without
                // reaching SpanJson, while "{}" is passed to the deserializer.
                return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Generic.Utf16.Deserialize<ThemeSettings>(json);
            } catch(Exception ex)
            {
                // Logs the rejected JSON text and the exception under the theme-import
                // notification, then falls through to return null.
                ProgramCore.LogManager.Logging(AppNotification.VChartThemeImportException, json, ex);
            }
            
            return null;
        }

        /// <summary>
        /// Both serializers use SpanJson's generic API with the custom serializer named in the
        /// class attribute. The UTF-8 form returns bytes and the UTF-16 form returns a string.
        /// </summary>
        internal byte[] SerializeUtf8() => JsonSerializer.Generic.Utf8.Serialize(this);
        internal string SerializeUtf16() => JsonSerializer.Generic.Utf16.Serialize(this);
        #endregion
    }
}
