/*
 * Converts VisualSettings to and from a JSON object whose properties are written and read in one
 * fixed order, with colors stored as hex text. Both SpanJson encodings go through one generic
 * Write and one generic Read, so UTF-8 and UTF-16 share a layout. Write always emits every
 * property of the current format. Read uses the stored Version to decide which positional
 * properties exist, fills missing ones from colors already read or from theme-based values, and
 * reads the newest tail by name. TryDeserialize first rebuilds raw text through System.Text.Json,
 * adding a trailing comma for files of version 2.2 or lower, then hands it to SpanJson's generic
 * deserializer.
 */
using Avalonia.Media;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;

using SpanJson;

namespace TradeApp.Models.Configuration.DOM;

#region Основные свойства

/// <summary>
/// Пользовательский сериализатор/десериализатор для VisualSettings (SpanJson)
/// 
/// Назначение:
/// - Полностью заменяет стандартный сериализатор SpanJson для VisualSettings
/// - Обеспечивает полный контроль над форматом JSON файлов визуальных настроек
/// 
/// Технические детали:
/// - Использует SpanJson
/// - Поддерживает как UTF-16 (строки), так и UTF-8 (байты) кодировки
/// - Сохраняет совместимость с настройками, сохранёнными в предыдущих версиях формата
/// </summary>
#endregion
public sealed class VisualSettingsCustomSerializer : SpanJson.ICustomJsonFormatter<VisualSettings>
{
    #region Константы и статические поля

    // Экземпляр сериализатора по умолчанию
    public static readonly VisualSettingsCustomSerializer Default = new VisualSettingsCustomSerializer();

    // Версия сохраняемого в файл формата визуальных настроек торгового терминала
    internal const double Version = 2.6d;

    // Цвет линий основной сетки
    internal static readonly Color DefaultGridLinesColor = Color.Parse("#357E7E7E");

    // Цвет линий сделок по умолчанию
    internal static readonly Color DefaultLineDealColor = Color.Parse("#FF353549");

    // Цвет фона вкладки оповещений по умолчанию
    internal static readonly Color DefaultAlertsTabBackColor = Color.Parse("#63FF8000");

    #endregion

    #region ICustomJsonFormatter Implementation (Полная замена)

    public object Arguments { get; set; }

    // ICustomJsonFormatter<VisualSettings, byte> implementation (UTF-8)
    public void Serialize(ref JsonWriter<byte> writer, VisualSettings value)
    {
        // Both writer encodings delegate to the same generic Write, so UTF-8 bytes and UTF-16 text
        // carry an identical property layout.
        Write(ref writer, value);
    }

    /// <summary>
    /// Reading is shared the same way, so a file in either encoding is consumed field by field by
    /// the one generic Read.
    /// </summary>
    public VisualSettings Deserialize(ref JsonReader<byte> reader)
    {
        return Read(ref reader);
    }

    // ICustomJsonFormatter<VisualSettings, char> implementation (UTF-16 - для строк)
    public void Serialize(ref JsonWriter<char> writer, VisualSettings value)
    {
        Write(ref writer, value);
    }

    public VisualSettings Deserialize(ref JsonReader<char> reader)
    {
        return Read(ref reader);
    }

    #endregion

    /// <summary>
    /// Entry point for raw text. It returns null for empty, whitespace-only or non-object JSON, and
    /// otherwise deserializes the normalized text. Malformed JSON makes JsonNode.Parse inside the
    /// normalization throw, and nothing here catches it, so callers must handle that exception.
    /// </summary>
    internal static VisualSettings TryDeserialize(string json)
    {
        // Normalization round-trips the text through System.Text.Json, which drops whitespace and
        // trailing commas. It then adds one trailing comma back for files of version 2.2 or lower.
        var normalized = NormalizeForCurrentFormat(json);
        if (normalized != null)
            return SpanJson.JsonSerializer.Generic.Utf16.Deserialize<VisualSettings>(normalized);
        return null;
    }

    #region Сериализация и десериализация

    #region Сериализация

    /// <summary>
    /// Полная сериализация VisualSettings
    /// </summary>
    // Сериализация для любого типа JsonWriter
    private static void Write<TJsonWriter>(ref JsonWriter<TJsonWriter> writer, VisualSettings value) where TJsonWriter : struct
    {
        // A null instance is written as JSON null. Read turns a JSON null into a fresh
        // VisualSettings rather than null, so null does not survive a round trip.
        if (value is null)
        {
            writer.WriteNull();
            return;
        }

        // Every property follows in a fixed order that Read consumes positionally up to the ADL
        // colors. Reordering or removing an early section shifts every later value into the wrong
        // property for existing files, so new sections belong in the tail that Read matches by
        // name.
        writer.WriteBeginObject();
        writer.WriteNewLine();
        // VERSION
        SpanJsonUtility.WriteSection(ref writer, "Version", Version.ToString(CultureInfoUtility.DefaultCultureInfo), false);
        // HEADER
        SpanJsonUtility.WriteSection(ref writer, "Title", value.Title, false);
        // Creation time is stored as a raw tick count in invariant digits. Read rebuilds it with
        // new DateTime(ticks), which carries no Kind, and uses DateTime.Now when the text does not
        // parse.
        SpanJsonUtility.WriteSection(ref writer, "CreationDate", value.CreationDate.Ticks.ToString(CultureInfo.InvariantCulture), false);
        // GLOBAL
        SpanJsonUtility.WriteSection(ref writer, "Background", ColorsUtility.ToHEX(value.AreaBackColor).ToUpperInvariant(), false);
        // Colors are written as ColorsUtility.ToHEX text in upper case. On reading, any text that
        // Color.TryParse rejects becomes white for every positional field from Background through
        // OrderVolumeForeground.
        SpanJsonUtility.WriteSection(ref writer, "PriceForeground", ColorsUtility.ToHEX(value.PriceFontColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "VolumeForeground", ColorsUtility.ToHEX(value.VolumeFontColor).ToUpperInvariant(), false);
        // QUOTES
        SpanJsonUtility.WriteSection(ref writer, "BidsColor", ColorsUtility.ToHEX(value.QuotesScaleBidBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "BestBidColor", ColorsUtility.ToHEX(value.QuotesBestBidBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "AsksColor", ColorsUtility.ToHEX(value.QuotesScaleAskBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "BestAskColor", ColorsUtility.ToHEX(value.QuotesBestAskBackColor).ToUpperInvariant(), false);
        // Only the bid-side volume colors are written. Read assigns each of these three values to
        // both the ask and the bid property, so an ask volume color that differs from its bid
        // counterpart is lost on save.
        SpanJsonUtility.WriteSection(ref writer, "VolumeColor", ColorsUtility.ToHEX(value.QuotesBidVolumeColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "LargeVolume1Color", ColorsUtility.ToHEX(value.QuotesBidMediumVolumeColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "LargeVolume2Color", ColorsUtility.ToHEX(value.QuotesBidLargeVolumeColor).ToUpperInvariant(), false);
        // CHANGES
        SpanJsonUtility.WriteSection(ref writer, "QuotesPositiveChangesColor", ColorsUtility.ToHEX(value.QuotesPositiveChangesColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "QuotesNegativeChangesColor", ColorsUtility.ToHEX(value.QuotesNegativeChangesColor).ToUpperInvariant(), false);
        // POSITIONS
        SpanJsonUtility.WriteSection(ref writer, "PositivePNLBackground", ColorsUtility.ToHEX(value.PositivePNLBackground).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "NegativePNLBackground", ColorsUtility.ToHEX(value.NegativePNLBackground).ToUpperInvariant(), false);
        // PositionsHeaderForegroundColor is stored under PNLForeground. For files of version 1.5
        // or lower, Read copies it and the two PNL backgrounds into the balance colors.
        SpanJsonUtility.WriteSection(ref writer, "PNLForeground", ColorsUtility.ToHEX(value.PositionsHeaderForegroundColor).ToUpperInvariant(), false);
        // TRADE
        SpanJsonUtility.WriteSection(ref writer, "TradeLabelBackground", ColorsUtility.ToHEX(value.TradeBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "TradeLabelForeground", ColorsUtility.ToHEX(value.TradeForegroundColor).ToUpperInvariant(), false);
        // HOVER
        SpanJsonUtility.WriteSection(ref writer, "CursorMarker", ColorsUtility.ToHEX(value.QuoteHoverColor).ToUpperInvariant(), false);
        // RULER
        SpanJsonUtility.WriteSection(ref writer, "RulerBackground", ColorsUtility.ToHEX(value.QuotesRulerBackColor).ToUpperInvariant(), false);
        // QuotesRulerHoverBackColor is not stored. Read derives it from RulerBackground by keeping
        // the RGB and forcing alpha to 191, so ruler #FF204060 gives hover #BF204060.
        SpanJsonUtility.WriteSection(ref writer, "RulerForeground", ColorsUtility.ToHEX(value.QuotesRulerForeColor).ToUpperInvariant(), false);
        // TOOLBAR
        SpanJsonUtility.WriteSection(ref writer, "VolumeButtonBackground", ColorsUtility.ToHEX(value.VolumeButtonBackgroundColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "ActiveVolumeButtonBackground", ColorsUtility.ToHEX(value.FocusedVolumeButtonBackgroundColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "VolumeButtonForeground", ColorsUtility.ToHEX(value.VolumeButtonFontColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "ActiveVolumeButtonForeground", ColorsUtility.ToHEX(value.VolumeButtonActiveFontColor).ToUpperInvariant(), false);
        // The theme is saved as its integer value, and unparsable text reads back as 0. For older
        // files Read chooses the fixed control-button, ping and funding-text colors by whether
        // this theme is Light.
        SpanJsonUtility.WriteSection(ref writer, "InterfaceTheme", ((int)value.InterfaceTheme).ToString(CultureInfo.InvariantCulture), false);
        // DEALS
        SpanJsonUtility.WriteSection(ref writer, "BuyDealsBackground", ColorsUtility.ToHEX(value.AggressiveBuyColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "BuyDealsBorderColor", ColorsUtility.ToHEX(value.BuyDealBorderColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "SellDealsBackground", ColorsUtility.ToHEX(value.AggressiveSellColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "SellDealsBorderColor", ColorsUtility.ToHEX(value.SellDealBorderColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "DealsForeground", ColorsUtility.ToHEX(value.DealsFontColor).ToUpperInvariant(), false);
        // CLUSTERS
        SpanJsonUtility.WriteSection(ref writer, "ClustersVolumeColor", ColorsUtility.ToHEX(value.ClustersSumColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "ClustersDeltaPositiveColor", ColorsUtility.ToHEX(value.ClusterBidBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "ClustersDeltaNegativeColor", ColorsUtility.ToHEX(value.ClusterAskBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "ClusterForeground", ColorsUtility.ToHEX(value.ClusterFontColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "ClusterMaximumColor", ColorsUtility.ToHEX(value.ClusterHighlightColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "ClusterAreaBorderColor", ColorsUtility.ToHEX(value.ClusterAreaBorderColor).ToUpperInvariant(), false);
        // ORDERS
        SpanJsonUtility.WriteSection(ref writer, "LimitOrderColor", ColorsUtility.ToHEX(value.QuotesLimitOrderBackColor).ToUpperInvariant(), false);
        // For files of version 2.1 or lower, Read copies StopOrderColor into all four buy/sell
        // stop and trigger colors.
        SpanJsonUtility.WriteSection(ref writer, "StopOrderColor", ColorsUtility.ToHEX(value.QuotesStopMainBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "SLOrderColor", ColorsUtility.ToHEX(value.QuotesSLMainBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "TPOrderColor", ColorsUtility.ToHEX(value.QuotesTPMainBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "OrderVolumeBackground", ColorsUtility.ToHEX(value.QuoteBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "OrderVolumeForeground", ColorsUtility.ToHEX(value.OrderVolumeFontColor).ToUpperInvariant(), false);
        // GRID
        SpanJsonUtility.WriteSection(ref writer, "MajorGridLineColor", ColorsUtility.ToHEX(value.GridLinesColor).ToUpperInvariant(), false);
        // ALERTS AND TRADES ANNOTATION
        SpanJsonUtility.WriteSection(ref writer, "AlertsTabBackground", ColorsUtility.ToHEX(value.AlertsTabBackground).ToUpperInvariant(), false);
        // These three are read only when the version exceeds 1.0, 1.1 and 1.2 respectively. Below
        // that, the grid and alerts colors take the class defaults and LineDealColor keeps
        // whatever value VisualSettings starts with.
        SpanJsonUtility.WriteSection(ref writer, "LineDealColor", ColorsUtility.ToHEX(value.LineDealColor).ToUpperInvariant(), false);
        //1.5
        SpanJsonUtility.WriteSection(ref writer, "QuotesAskBackground", ColorsUtility.ToHEX(value.QuotesAskBackColor).ToUpperInvariant(), false);
        // From version 1.5 each of these three backgrounds is read separately. A file of version
        // 1.4 holds a single value, which Read copies to all three.
        SpanJsonUtility.WriteSection(ref writer, "QuotesBidBackground", ColorsUtility.ToHEX(value.QuotesBidBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "QuotesSpreadBackground", ColorsUtility.ToHEX(value.QuotesSpreadBackColor).ToUpperInvariant(), false);
        //1.6
        SpanJsonUtility.WriteSection(ref writer, "PositiveBalanceBackground", ColorsUtility.ToHEX(value.PositiveBalanceBackground).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "NegativeBalanceBackground", ColorsUtility.ToHEX(value.NegativeBalanceBackground).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "BalanceForeground", ColorsUtility.ToHEX(value.BalanceForegroundColor).ToUpperInvariant(), false);
        //1.7
        SpanJsonUtility.WriteSection(ref writer, "ControlButtonBackgroundColor", ColorsUtility.ToHEX(value.ControlButtonBackgroundColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "ControlButtonFontColor", ColorsUtility.ToHEX(value.ControlButtonFontColor).ToUpperInvariant(), false);
        // The 1.7 group is split on reading: the two control-button colors need a version above
        // 1.6, and the ping color needs one above 1.7.
        SpanJsonUtility.WriteSection(ref writer, "MarketDataPingForeground", ColorsUtility.ToHEX(value.MarketDataPingForeground).ToUpperInvariant(), false);
        //1.8
        SpanJsonUtility.WriteSection(ref writer, "LargeVolume1FontColor", ColorsUtility.ToHEX(value.LargeVolume1FontColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "LargeVolume2FontColor", ColorsUtility.ToHEX(value.LargeVolume2FontColor).ToUpperInvariant(), false);
        //1.9
        SpanJsonUtility.WriteSection(ref writer, "LongMoreOrdersBackground", ColorsUtility.ToHEX(value.LongMoreOrdersBackground).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "ShortMoreOrdersBackground", ColorsUtility.ToHEX(value.ShortMoreOrdersBackground).ToUpperInvariant(), false);
        // Files of version 1.9 or lower take these three from the best bid, best ask and volume
        // font colors on reading.
        SpanJsonUtility.WriteSection(ref writer, "MoreOrdersForeground", ColorsUtility.ToHEX(value.MoreOrdersForeground).ToUpperInvariant(), false);
        //2.0
        SpanJsonUtility.WriteSection(ref writer, "ClustersBackground", ColorsUtility.ToHEX(value.ClustersBackground).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "FundingLevelColor", ColorsUtility.ToHEX(value.FundingLevelColor).ToUpperInvariant(), false);
        // For files of version 2.0 or lower, Read sets the clusters background to AreaBackColor,
        // the funding level to a ColorsUtility named color, and the funding text to black or white
        // by theme.
        SpanJsonUtility.WriteSection(ref writer, "FundingTextColor", ColorsUtility.ToHEX(value.FundingTextColor).ToUpperInvariant(), false);
        //2.1
        SpanJsonUtility.WriteSection(ref writer, "BuyStopOrderColor", ColorsUtility.ToHEX(value.QuotesBuyStopMainBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "SellStopOrderColor", ColorsUtility.ToHEX(value.QuotesSellStopMainBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "BuyTriggerOrderColor", ColorsUtility.ToHEX(value.QuotesBuyTriggerMainBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "SellTriggerOrderColor", ColorsUtility.ToHEX(value.QuotesSellTriggerMainBackColor).ToUpperInvariant(), false);
        //2.2
        SpanJsonUtility.WriteSection(ref writer, "DensityLifetimeBackground", ColorsUtility.ToHEX(value.DensityLifetimeBackColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "DensityLifetimeForeground", ColorsUtility.ToHEX(value.DensityLifetimeFontColor).ToUpperInvariant(), false);
        //2.3
        SpanJsonUtility.WriteSection(ref writer, "MarkPriceDeltaTextColor", ColorsUtility.ToHEX(value.MarkPriceDeltaTextColor).ToUpperInvariant(), false);
        // MarkPriceDeltaTextColor and the three ADL colors are the last values read by position,
        // and only for versions above 2.3.
        SpanJsonUtility.WriteSection(ref writer, "AdlRisk1Color", ColorsUtility.ToHEX(value.AdlRisk1Color).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "AdlRisk2Color", ColorsUtility.ToHEX(value.AdlRisk2Color).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "AdlEmptyScaleColor", ColorsUtility.ToHEX(value.AdlEmptyScaleColor).ToUpperInvariant(), false);
        // From here on Read matches properties by name, and only for versions above 2.4, so the
        // order of the remaining sections does not matter to it.
        SpanJsonUtility.WriteSection(ref writer, "PriceMaxColor", ColorsUtility.ToHEX(value.PriceMaxColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "PriceMinColor", ColorsUtility.ToHEX(value.PriceMinColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "QuotesSLMainForeColor", ColorsUtility.ToHEX(value.QuotesSLMainForeColor).ToUpperInvariant(), false);
        SpanJsonUtility.WriteSection(ref writer, "QuotesTPMainForeColor", ColorsUtility.ToHEX(value.QuotesTPMainForeColor).ToUpperInvariant(), false);
        //<-- version 2.5
        SpanJsonUtility.WriteSection(ref writer, "AuctionPriceBackground", ColorsUtility.ToHEX(value.AuctionPriceBackColor).ToUpperInvariant(), true);
        // Only the final section above passes true as WriteSection's last argument; every earlier
        // call passes false.
        writer.WriteEndObject();
    }

    #endregion

    #region Десериализация

    /// <summary>
    /// Полная десериализация VisualSettings
    /// </summary>
    // Десериализация для любого типа JsonReader
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static VisualSettings Read<TJsonReader>(ref JsonReader<TJsonReader> reader) where TJsonReader : struct
    {
        // After this null check, the first section is read as the version by the only ReadSection
        // call with true. Each later ReadSection call takes the next value in Write's order, so
        // the initializer's member order must match Write's section order exactly. A version that
        // does not parse becomes 0, which skips every gated block below.
        if (reader.ReadIsNull())
        {
            // A JSON null yields a settings object with its constructor defaults, not null.
            return new VisualSettings();
        }

        // Начало объекта
        reader.ReadBeginObjectOrThrow();
        //VERSION
        var version = double.TryParse(SpanJsonUtility.ReadSection(ref reader, true), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var v) ? v : 0d;
        //HEADER
        var result = new VisualSettings
        {
            Title = SpanJsonUtility.ReadSection(ref reader, false),
            CreationDate = long.TryParse(SpanJsonUtility.ReadSection(ref reader, false), CultureInfo.InvariantCulture, out long t) ? new DateTime(t) : DateTime.Now,
            //GLOBAL
            AreaBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out var c) ? c : Colors.White,
            PriceFontColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            VolumeFontColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            //QUOTES
            QuotesScaleBidBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesBestBidBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesScaleAskBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesBestAskBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesAskVolumeColor = c = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesBidVolumeColor = c,
            QuoteAskMediumVolumeColor = c = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesBidMediumVolumeColor = c,
            QuoteAskLargeVolumeColor = c = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesBidLargeVolumeColor = c,
            QuotesPositiveChangesColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesNegativeChangesColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            //POSITIONS
            PositivePNLBackground = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            NegativePNLBackground = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            PositionsHeaderForegroundColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            //TRADE
            TradeBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            TradeForegroundColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            //HOVER
            QuoteHoverColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            //RULER
            QuotesRulerBackColor = c = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesRulerHoverBackColor = Color.FromArgb(191, c.R, c.G, c.B),
            QuotesRulerForeColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            //TOOLBAR
            VolumeButtonBackgroundColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            FocusedVolumeButtonBackgroundColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            VolumeButtonFontColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            VolumeButtonActiveFontColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            InterfaceTheme = (DOMThemeType)(int.TryParse(SpanJsonUtility.ReadSection(ref reader, false), CultureInfo.InvariantCulture, out var ts) ? ts : 0),
            //DEALS
            AggressiveBuyColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            BuyDealBorderColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            AggressiveSellColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            SellDealBorderColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            DealsFontColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            //CLUSTERS
            ClustersSumColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            ClusterBidBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            ClusterAskBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            ClusterFontColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            ClusterHighlightColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            ClusterAreaBorderColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            //ORDERS
            QuotesLimitOrderBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesStopMainBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesSLMainBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuotesTPMainBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            QuoteBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            OrderVolumeFontColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White,
            //GRID
            GridLinesColor = DefaultGridLinesColor,
            //ALERTS AND TRADES ANNOTATION
            AlertsTabBackground = DefaultAlertsTabBackColor
        };

        // Each gate is a strict comparison on the stored version. A file saved as 1.1 passes this
        // one and supplies a grid color, while one saved as 1.0 keeps DefaultGridLinesColor from
        // the initializer.
        if (version > 1.0d)
        {
            //1.0
            result.GridLinesColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : DefaultGridLinesColor;
        }
        // Reached for versions above 1.1. Older files keep DefaultAlertsTabBackColor from the
        // initializer.
        if (version > 1.1d)
        {
            //1.2
            result.AlertsTabBackground = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : DefaultAlertsTabBackColor;
        }
        // LineDealColor is assigned only in this branch, so files of version 1.2 or lower keep the
        // VisualSettings initial value. DefaultLineDealColor is used only when the stored text
        // does not parse.
        if (version > 1.2d)
        {
            //1.3
            //Линии сделок
            result.LineDealColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : DefaultLineDealColor;
        }
        // Versions above 1.4 store ask, bid and spread backgrounds separately. Each falls back to
        // AreaBackColor, which was already read positionally.
        if (version > 1.4d)
        {
            //1.5
            result.QuotesAskBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.AreaBackColor;
            result.QuotesBidBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.AreaBackColor;
            result.QuotesSpreadBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.AreaBackColor;
        }
        else if (version > 1.3d)
        {
            //1.4
            var color = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.AreaBackColor;
            // Version 1.4 stored one combined background, which is copied to all three. Files of
            // version 1.3 or lower take neither branch and leave these properties unassigned here.
            result.QuotesBidBackColor = result.QuotesSpreadBackColor = result.QuotesAskBackColor = color;
        }
        // Balance colors are read for versions above 1.5. Unparsable values fall back to the
        // matching PNL colors, which is why the PNL fields must be set before this block.
        if (version > 1.5d)
        {
            //1.6
            result.PositiveBalanceBackground = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.PositivePNLBackground;
            result.NegativeBalanceBackground = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.NegativePNLBackground;
            result.BalanceForegroundColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.PositionsHeaderForegroundColor;
        }
        else
        {
            // Older files mirror the PNL colors; for example, a 1.5 file's PositivePNLBackground
            // also becomes its PositiveBalanceBackground.
            result.PositiveBalanceBackground = result.PositivePNLBackground;
            result.NegativeBalanceBackground = result.NegativePNLBackground;
            result.BalanceForegroundColor = result.PositionsHeaderForegroundColor;
        }
        //1.7
        if (version > 1.6d)
        {
            result.ControlButtonBackgroundColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White;
            result.ControlButtonFontColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White;
        }
        else
        {
            // Files of version 1.6 or lower get fixed control-button colors: one pair for the
            // Light theme and another pair for any other theme value.
            if (result.InterfaceTheme == DOMThemeType.Light)
            {
                result.ControlButtonBackgroundColor = Color.Parse("#ffececf9");
                result.ControlButtonFontColor = Color.Parse("#ff25273b");
            }
            else
            {
                result.ControlButtonBackgroundColor = Color.Parse("#ff17151f");
                result.ControlButtonFontColor = Color.Parse("#FFFFFF");
            }
        }
        // The ping color is stored only above 1.7; older files get a fixed color chosen by Light
        // versus any other theme. Later blocks reuse MarketDataPingForeground as a fallback, so it
        // must be assigned before them.
        if (version > 1.7d)
        {
            result.MarketDataPingForeground = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Colors.White;
        }
        else
        {
            result.MarketDataPingForeground = result.InterfaceTheme == DOMThemeType.Light ? Color.Parse("#ff25273b") : Color.Parse("#FFFFFF");
        }
        // Large-volume font colors fall back to VolumeFontColor both when missing (version 1.8 or
        // lower) and when unparsable.
        if (version > 1.8)
        {
            result.LargeVolume1FontColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.VolumeFontColor;
            result.LargeVolume2FontColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.VolumeFontColor;
        }
        else
        {
            result.LargeVolume1FontColor = result.LargeVolume2FontColor = result.VolumeFontColor;
        }
        if (version > 1.9)
        {
            // Here an unparsable value leaves the property's current value in place, which is the
            // value VisualSettings itself initialised.
            result.LongMoreOrdersBackground = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.LongMoreOrdersBackground;
            result.ShortMoreOrdersBackground = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.ShortMoreOrdersBackground;
            result.MoreOrdersForeground = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.MoreOrdersForeground;
        }
        else
        {
            // Files of version 1.9 or lower reuse the best bid, best ask and volume font colors.
            result.LongMoreOrdersBackground = result.QuotesBestBidBackColor;
            result.ShortMoreOrdersBackground = result.QuotesBestAskBackColor;
            result.MoreOrdersForeground = result.VolumeFontColor;
        }
        // The test is strict, so a file saved as exactly 2.0 takes the else branch, and only files
        // above 2.0 supply these three values.
        if (version > 2d)
        {
            result.ClustersBackground = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.AreaBackColor;
            result.FundingLevelColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : ColorsUtility.GetColor("yellow");
            result.FundingTextColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : ColorsUtility.GetColor("text_01");
        }
        else
        {
            result.ClustersBackground = result.AreaBackColor;
            result.FundingLevelColor = ColorsUtility.GetColor("yellow");
            // In this branch the funding text color depends on the theme. In the branch above, an
            // unparsable stored value falls back to ColorsUtility's text_01 color instead.
            result.FundingTextColor = result.InterfaceTheme == DOMThemeType.Light ? Colors.Black : Colors.White;
        }
        if (version > 2.1d)
        {
            // Unparsable stop and trigger colors fall back to ColorsUtility's StopOrderColor
            // entry, whereas older files copy the stop color read from this same file.
            result.QuotesBuyStopMainBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : ColorsUtility.GetColor("StopOrderColor");
            result.QuotesSellStopMainBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : ColorsUtility.GetColor("StopOrderColor");
            result.QuotesBuyTriggerMainBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : ColorsUtility.GetColor("StopOrderColor");
            result.QuotesSellTriggerMainBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : ColorsUtility.GetColor("StopOrderColor");
        }
        else
        {
            result.QuotesBuyStopMainBackColor = result.QuotesStopMainBackColor;
            result.QuotesSellStopMainBackColor = result.QuotesStopMainBackColor;
            result.QuotesBuyTriggerMainBackColor = result.QuotesStopMainBackColor;
            result.QuotesSellTriggerMainBackColor = result.QuotesStopMainBackColor;
        }
        // Density lifetime colors fall back to AreaBackColor and MarketDataPingForeground, both of
        // which are already set above.
        if (version > 2.2d)
        {
            result.DensityLifetimeBackColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.AreaBackColor;
            result.DensityLifetimeFontColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.MarketDataPingForeground;
        }
        else
        {
            result.DensityLifetimeBackColor = result.AreaBackColor;
            result.DensityLifetimeFontColor = result.MarketDataPingForeground;
        }
        // This is the last positional block. Unparsable ADL colors fall back to fixed literal
        // colors, while files of version 2.3 or lower get SetDefaultAdlColors instead.
        if (version > 2.3d)
        {
            result.MarkPriceDeltaTextColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : result.MarketDataPingForeground;
            result.AdlRisk1Color = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Color.Parse("#5EBC3F");
            result.AdlRisk2Color = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Color.Parse("#E65D3F");
            result.AdlEmptyScaleColor = Color.TryParse(SpanJsonUtility.ReadSection(ref reader, false), out c) ? c : Color.Parse("#FF808080");
        }
        else
        {
            result.MarkPriceDeltaTextColor = result.MarketDataPingForeground;
            result.SetDefaultAdlColors();
        }
        // These values are set unconditionally so that a file without the by-name entries still
        // gets them; the tail loop below overwrites them when the entries are present.
        result.QuotesSLMainForeColor = result.VolumeFontColor;
        result.QuotesTPMainForeColor = result.VolumeFontColor;
        //2.5
        result.AuctionPriceBackColor = Color.Parse("#FFFFBE00");
        // Only files above 2.4 have a by-name tail. For older files only the end of the object
        // remains.
        if (version > 2.4d)
        {
            // Чтение оставшихся свойств объекта по имени
            var separatorCount = 1;
            // separatorCount starts at 1, so with SpanJson's counter semantics the first check
            // demands a comma after the last positional value unless the object closes. Each later
            // pass again demands a comma before the next property, and the loop ends when the
            // closing brace is read.
            while (!reader.TryReadIsEndObjectOrValueSeparator(ref separatorCount))
            {
                var nextCount = 0;
                // A fresh zero counter does not demand a comma, so this second check only detects
                // a closing brace right after a comma, which lets a trailing comma end the object.
                if (reader.TryReadIsEndObjectOrValueSeparator(ref nextCount)) break;
                // Each tail entry is read as a string name and then a string value, so every tail
                // value must be JSON text holding a color.
                var propertyName = reader.ReadString();
                reader.SkipNextSegment();
                var propertyValue = reader.ReadString();
                switch (propertyName)
                {
                    //2.5
                    case "AuctionPriceBackground": result.AuctionPriceBackColor = Color.TryParse(propertyValue, out c) ? c : result.AuctionPriceBackColor; break;
                    // PriceMax and PriceMin keep their current values when absent or unparsable,
                    // while the SL and TP foreground colors fall back to VolumeFontColor.
                    case "PriceMaxColor": result.PriceMaxColor = Color.TryParse(propertyValue, out c) ? c : result.PriceMaxColor; break;
                    case "PriceMinColor": result.PriceMinColor = Color.TryParse(propertyValue, out c) ? c : result.PriceMinColor; break;
                    case "QuotesSLMainForeColor": result.QuotesSLMainForeColor = Color.TryParse(propertyValue, out c) ? c : result.VolumeFontColor; break;
                    case "QuotesTPMainForeColor": result.QuotesTPMainForeColor = Color.TryParse(propertyValue, out c) ? c : result.VolumeFontColor; break;
                    // Unknown names are ignored, so a file with extra string properties still
                    // loads, and tail entries may appear in any order.
                    default: break;
                }
            }
        }
        else
        {
            // Files of version 2.4 or lower have no tail, so this step only closes the object.
            SkipToEndOfObject(ref reader);
        }
        return result;
    }

    /// <summary>
    /// Finishes the object after the positional fields. It returns at once if the closing brace
    /// comes next; otherwise it skips one segment and then requires the closing brace, throwing if
    /// anything else follows.
    /// </summary>
    private static void SkipToEndOfObject<TJsonReader>(ref JsonReader<TJsonReader> reader) where TJsonReader : struct
    {
        var count = 0;
        if (reader.TryReadIsEndObjectOrValueSeparator(ref count))
        {
            return;
        }
        reader.SkipNextSegment();
        reader.ReadEndObjectOrThrow();
    }

    /// <summary>
    /// Конвертация резервных файлов любых форматов сериализации в формат 2.6
    /// </summary>
    private static string NormalizeForCurrentFormat(string json)
    {
        // Empty or whitespace-only input yields null without any parsing.
        if (string.IsNullOrWhiteSpace(json)) return null;

        // Trailing commas are tolerated, so text that already has one parses. A root that is an
        // array or a plain value makes the cast yield null.
        var document = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true }) as JsonObject;
        if (document == null) return null;

        var version = GetVersion(document);
        // ToJsonString writes compact JSON with no trailing commas, so the comma handling below
        // always starts from the same shape.
        var normalized = document.ToJsonString();

        // For example, {"Version":"2.2","Title":"a"} becomes {"Version":"2.2","Title":"a",}, while
        // a 2.3 file is returned exactly as re-serialized.
        if (version <= 2.2d) return AppendTrailingCommaIfMissing(normalized);

        return normalized;
    }

    private static double GetVersion(JsonObject document)
    {
        // Reads Version from either string or number text, using the same culture that Write uses.
        // A missing, null or unparsable Version gives 0, which counts as 2.2 or lower.
        return double.TryParse(document.TryGetPropertyValue("Version", out var v) ? v?.ToString() : null, NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var version) ? version : 0d;
    }

    private static string AppendTrailingCommaIfMissing(string json)
    {
        // Works on the last closing brace in the text, which for compact single-object JSON is the
        // root's closing brace.
        var closingIndex = json.LastIndexOf('}');
        // If there is no brace, or the brace is at index 0, the text is returned unchanged.
        if (closingIndex <= 0) return json;

        var prevIndex = closingIndex - 1;
        while (prevIndex >= 0 && char.IsWhiteSpace(json[prevIndex])) prevIndex--;

        // Whitespace before the brace is skipped first, so an existing comma is found even when
        // spaces follow it, and no second comma is added.
        if (prevIndex >= 0 && json[prevIndex] == ',') return json;

        // если запятой нет, вставляем прямо перед '}' без пробелов
        return json.Insert(closingIndex, ",");
    }

    #endregion

    #endregion
}
