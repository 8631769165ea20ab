/*
 * Holds one row of the groups selector, backed by a user connection or, when there is none, a
 * market data provider. Exchange type, caption and icon come from the connection first and fall
 * back to the provider. Toggle-row values are read live from Owner. The enabled state is derived
 * from the DOM and chart checks, and it decides how VisualOrder sorts the row.
 */
using System;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Controls.GroupsSelector;

internal sealed class GroupsConnectionSelectorItemViewModel : ViewModelBase
{
    private SolidColorBrush? _color;
    private SymbolType _symbolType;
    private int _visualOrder;

    public GroupsSelectorViewModel? Owner
    {
        get;
        set;
    }

    /// <summary>
    /// Read from Owner on every access, and 0 without one; Owner changes raise nothing, so
    /// NotifyToggleRowChanged must be used to refresh bindings.
    /// </summary>
    public int DomToggleButtonRow => Owner?.DomToggleButtonRow ?? 0;

    public int ChartToggleButtonRow => Owner?.ChartToggleButtonRow ?? 0;

    public IExchangeUserConnection? Connection
    {
        get;
        set;
    }

    public IMarketDataProvider? DataProvider
    {
        get;
        set;
    }

    /// <summary>
    /// A connection wins and its type is mapped to the base exchange type; the provider's exchange
    /// type is used only without a connection, and the result is null when both are absent.
    /// </summary>
    public ExchangeType? ExchangeType => Connection == null ?
        DataProvider?.Exchange.Type :
        Connection?.Type.GetBaseExchangeType();

    /// <summary>
    /// The null-forgiving operator changes nothing at runtime, so a null connection title still
    /// falls back to the provider's exchange title.
    /// </summary>
    public string? Caption => Connection?.Settings.Title!
        ?? DataProvider?.Exchange.Title;

    public SolidColorBrush Color
    {
        // No connection or a disconnected one shows the theme's text colour; otherwise the
        // connection colour is cached after the first read and not rebuilt when settings change.
        get => Connection == null || Connection.Status == ExchangeStatus.Disconnected
            ? ColorsUtility.GetBrush("text_01_brush")
            : _color ??= new SolidColorBrush(
                new Color(
                    Connection.Settings.Color.A,
                    Connection.Settings.Color.R,
                    Connection.Settings.Color.G,
                    Connection.Settings.Color.B
                )
            );
        // Stores into the same cache the getter fills, but the getter ignores it while the
        // connection is absent or disconnected.
        set => RaiseAndSetIfChanged(ref _color, value);
    }

    public bool IsEnabled
    {
        get => IsDomChecked || IsChartChecked;
        // Setting both checks together means true is a no-op when only one is checked (DOM on,
        // chart off stays so), while false clears both; neither check raises change notifications.
        set
        {
            if (IsEnabled == value)
                return;
            
            IsDomChecked = IsChartChecked = value;
        }
    }

    public int VisualOrder
    {
        // Enabled rows use the stored order; disabled rows sort by the exchange type's numeric
        // value, with UpBit pushed back by 5 (value n gives n+5), and by 0 without a type.
        get => IsEnabled ?
            _visualOrder :
            (ExchangeType is { } exchangeType) ?
                exchangeType is Braroro.Enums.ExchangeType.UpBit ?
                    (int)exchangeType + 5 :
                    (int)exchangeType :
                0;
        set => _visualOrder = value;
    }

    /// <summary>
    /// Looked up in the exchange storage on every read.
    /// </summary>
    public SvgImage? ExchangeIcon => ExchangeType == null ?
        null :
        TradingCore.ExchangeStorage[ExchangeType.Value].Icon;
    
    public SymbolType SymbolType
    {
        get => _symbolType;
        // Also refreshes the label, but raises no notification for either property.
        set
        {
            _symbolType = value;
            SymbolTypeLable = _symbolType.GetLabel();
        }
    }

    public string SymbolTypeLable { get; private set; } = string.Empty;
    
    public bool IsDomChecked { get; set; }

    public bool IsChartChecked { get; set; }

    internal void NotifyToggleRowChanged(string propertyName)
    {
        RaisePropertyChanged(propertyName);
    }
}
