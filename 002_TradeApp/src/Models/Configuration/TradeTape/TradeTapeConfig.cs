/*
 * Holds the trade tape display settings: four deal colors, display flags, the column layout, and
 * per exchange and symbol type user settings. Each scalar setter raises OnPropertyChanged only
 * when its value actually changes. SaveToDB writes everything as string setting items whose keys
 * come from GetPropertyID. LoadFromDB reads them back, substitutes defaults for missing or
 * unparsable values, and replays column widths, visibility and order into the existing layout
 * while its events are suppressed. A language change handler rewrites the column titles from the
 * localizer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Media;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Windows.TradeTape.Enums;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.Configuration.TradeTape;

internal sealed class TradeTapeConfig : IDBSettings, IDBData
{
    public event EventHandler<PropertyChangedEventArgs>? OnPropertyChanged;
    
    private Color _longDealColor;
    private Color _shortDealColor;
    private Color _longDealAggColor;
    private Color _shortDealAggColor;
    private bool _minimizeVolume;
    private bool _showMilliseconds;
    private bool _aggregateTrades;
    private bool _showExchangeIconInTab;
    private TradeTapeColumnLayout _columns;
    /// <summary>
    /// Keyed by exchange and symbol type. GetUserConfig always stores entries under the exchange's
    /// base type.
    /// </summary>
    private readonly Dictionary<(ExchangeType exchange, SymbolType symbolType), TradeTapeUserConfig> _userConfigByExchange;

    public TradeTapeConfig()
    {
        _columns = new TradeTapeColumnLayout();
        _userConfigByExchange = new Dictionary<(ExchangeType, SymbolType), TradeTapeUserConfig>();
        // Column titles stay empty until the first language change raises this handler.
        ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged;
    }
    
    public Color LongDealColor
    {
        get => _longDealColor;
        set
        {
            // Returning early when the value is unchanged keeps LoadFromDB from raising
            // OnPropertyChanged for values that are already current. The same guard appears in
            // every scalar setter.
            if (_longDealColor == value) 
                return;
            
            _longDealColor = value;
            
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LongDealColor)));
        }
    }

    public Color ShortDealColor
    {
        get => _shortDealColor;
        set
        {
            if (_shortDealColor == value) 
                return;
            
            _shortDealColor = value;
            
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShortDealColor)));
        }
    }

    public Color LongDealAggColor
    {
        get => _longDealAggColor;
        set
        {
            if (_longDealAggColor == value) 
                return;
            
            _longDealAggColor = value;
            
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LongDealAggColor)));
        }
    }

    public Color ShortDealAggColor
    {
        get => _shortDealAggColor;
        set
        {
            if (_shortDealAggColor == value) 
                return;
            
            _shortDealAggColor = value;
            
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShortDealAggColor)));
        }
    }
    
    public bool MinimizeVolume
    {
        get => _minimizeVolume;
        set
        {
            if (_minimizeVolume == value) 
                return;
            
            _minimizeVolume = value;
            
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimizeVolume)));
        }
    }

    public bool ShowMilliseconds
    {
        get => _showMilliseconds;
        set
        {
            if (_showMilliseconds == value) 
                return;
            
            _showMilliseconds = value;
            
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowMilliseconds)));
        }
    }
    
    public bool AggregateTrades
    {
        get => _aggregateTrades;
        set
        {
            if (_aggregateTrades == value) 
                return;
            
            _aggregateTrades = value;
            
            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AggregateTrades)));
        }
    }
    
    /// <summary>
    /// Neither assigning the layout nor changing its columns raises OnPropertyChanged. Layout
    /// changes are reported only through the layout's own event.
    /// </summary>
    public TradeTapeColumnLayout Columns
    {
        get => _columns;
        set => _columns = value;
    }

    public Dictionary<(ExchangeType exchange, SymbolType symbolType), TradeTapeUserConfig> UserConfigByExchange => _userConfigByExchange;
    
    public bool ShowExchangeIconInTab
    {
        get => _showExchangeIconInTab;
        set
        {
            if (_showExchangeIconInTab == value) return;

            _showExchangeIconInTab = value;

            OnPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowExchangeIconInTab)));
        }
    }
    
    /// <summary>
    /// Joins each argument's ToString with dots, so enum values contribute their names. For
    /// example, (Columns, Time, Width) gives "TradeTapeConfig.Columns.Time.Width".
    /// </summary>
    public string GetPropertyID(params object[] properties) => $"{nameof(TradeTapeConfig)}." + String.Join('.', properties);
    
    public void SaveToDB(DbContext context)
    {
        // Stores the column order as comma-joined type names under the key
        // "TradeTapeConfig.Columns.Columns". LoadFromDB splits and parses that value.
        context.AddRange(
            new DBSettingItem(GetPropertyID(nameof(LongDealColor)), LongDealColor.ToString()),
            new DBSettingItem(GetPropertyID(nameof(ShortDealColor)), ShortDealColor.ToString()),
            new DBSettingItem(GetPropertyID(nameof(LongDealAggColor)), LongDealAggColor.ToString()),
            new DBSettingItem(GetPropertyID(nameof(ShortDealAggColor)), ShortDealAggColor.ToString()),
            new DBSettingItem(GetPropertyID(nameof(MinimizeVolume)), MinimizeVolume.ToString()),
            new DBSettingItem(GetPropertyID(nameof(ShowMilliseconds)), ShowMilliseconds.ToString()),
            new DBSettingItem(GetPropertyID(nameof(ShowExchangeIconInTab)), ShowExchangeIconInTab.ToString()),
            new DBSettingItem(GetPropertyID(nameof(AggregateTrades)), AggregateTrades.ToString()),
            new DBSettingItem(GetPropertyID(nameof(Columns), nameof(Columns)), string.Join(',', Array.ConvertAll(Columns.Columns, c => c.Type.ToString()))));
        
        foreach (var column in Columns.Columns)
        {
            // Widths are written with the invariant culture to match the invariant parse in
            // LoadFromDB.
            context.AddRange(
                new DBSettingItem(GetPropertyID(nameof(Columns), 
                    column.Type, nameof(column.Width)), column.Width.ToString(CultureInfo.InvariantCulture)),
                new DBSettingItem(GetPropertyID(nameof(Columns), 
                    column.Type, nameof(column.IsVisible)), column.IsVisible.ToString()));
        }
        
        // Only the entries that already exist in the dictionary are saved.
        foreach (var (exchangeData, tradeTapeUserConfig) in UserConfigByExchange)
        {
            var (exchange, symbolType) = exchangeData;
            // The context string is built from the enum descriptions, in the same way as in
            // LoadFromDB, so that saved and loaded user settings line up.
            var dataContext = $"{exchange.GetDescription()}.{symbolType.GetDescription()}";
            
            tradeTapeUserConfig.SaveToDB(context, dataContext);
        }
    }

    /// <summary>
    /// Find looks items up by the key string. Each setting falls back to a default when its item is
    /// missing or fails to parse: the colors fall back to named palette colors and all four flags
    /// fall back to true.
    /// </summary>
    public void LoadFromDB(DbContext context)
    {
        var longColor = context.Find<DBSettingItem>(GetPropertyID(nameof(LongDealColor)));
        LongDealColor = longColor is not null && Color.TryParse(longColor.Data, out var parsedLongColor) 
            ? parsedLongColor : ColorsUtility.GetColor("text_green");
        
        var shortColor = context.Find<DBSettingItem>(GetPropertyID(nameof(ShortDealColor)));
        ShortDealColor = shortColor is not null && Color.TryParse(shortColor.Data, out var parsedShortColor) 
            ? parsedShortColor : ColorsUtility.GetColor("text_red");
        
        var longAggColor = context.Find<DBSettingItem>(GetPropertyID(nameof(LongDealAggColor)));
        LongDealAggColor = longAggColor is not null && Color.TryParse(longAggColor.Data, out var parsedLongAggColor) 
            ? parsedLongAggColor : ColorsUtility.GetColor("text_aggregated_long");
            
        var shortAggColor = context.Find<DBSettingItem>(GetPropertyID(nameof(ShortDealAggColor)));
        ShortDealAggColor = shortAggColor is not null && Color.TryParse(shortAggColor.Data, out var parsedShortAggColor) 
            ? parsedShortAggColor : ColorsUtility.GetColor("text_aggregated_short");
        
        var minimizeVolume = context.Find<DBSettingItem>(GetPropertyID(nameof(MinimizeVolume)));
        MinimizeVolume = minimizeVolume is not null && bool.TryParse(minimizeVolume.Data,out var parsedMinimizeVolume) ? parsedMinimizeVolume : true;
        
        var showMilliseconds = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowMilliseconds)));
        ShowMilliseconds = showMilliseconds is not null && bool.TryParse(showMilliseconds.Data,out var parsedShowMilliseconds) ? parsedShowMilliseconds : true;
        
        var showExchangeIcon = context.Find<DBSettingItem>(GetPropertyID(nameof(ShowExchangeIconInTab)));
        ShowExchangeIconInTab = showExchangeIcon is not null && bool.TryParse(showExchangeIcon.Data, out var parsedShowExchangeIcon) ? parsedShowExchangeIcon : true;
        
        var aggregateTrades = context.Find<DBSettingItem>(GetPropertyID(nameof(AggregateTrades)));
        AggregateTrades = aggregateTrades is not null && bool.TryParse(aggregateTrades.Data,out var parsedAggregateTrades) ? parsedAggregateTrades : true;
        
        // Replaces every user config with a freshly loaded one, one for each combination of
        // exchange and symbol type, so any entries added by GetUserConfig before this call are
        // discarded.
        UserConfigByExchange.Clear();

        foreach (var exchange in Enum.GetValues<ExchangeType>())
        {
            foreach (var symbolType in Enum.GetValues<SymbolType>())
            {
                var dataContext = $"{exchange.GetDescription()}.{symbolType.GetDescription()}";
                
                var settings = TradeTapeUserConfig.LoadFromDB(context, dataContext);
                UserConfigByExchange[(exchange, symbolType)] = settings;
            }
        }
        
        // Suppresses the layout event so that the per-column SetWidth and SetVisible calls below
        // do not each notify listeners.
        Columns.IsLoading = true;

        // The loop only changes properties of the column objects. The reorder happens after the
        // loop, so the array being iterated does not change under it.
        foreach (var column in Columns.Columns)
        {
            var widthItem = context.Find<DBSettingItem>(GetPropertyID(nameof(Columns), column.Type, nameof(column.Width)));
            // Stored widths are clamped by SetWidth, so a saved 500 loads as 300.
            if (widthItem != null && int.TryParse(widthItem.Data, CultureInfo.InvariantCulture, out var parsedWidth))
            {
                Columns.SetWidth(column.Type, parsedWidth);
            }

            var visibilityItem = context.Find<DBSettingItem>(GetPropertyID(nameof(Columns), column.Type, nameof(column.IsVisible)));
            if (visibilityItem != null && bool.TryParse(visibilityItem.Data, out var parsedVisible))
            {
                Columns.SetVisible(column.Type, parsedVisible);
            }
        }
        
        var columnsOrderItem = context.Find<DBSettingItem>(GetPropertyID(nameof(Columns), nameof(Columns)));
        
        if (columnsOrderItem != null)
        {
            // Names that are empty or that do not match a column type are dropped. ApplyOrder then
            // appends any types left out of the list. For example, a saved "Price,Time" yields
            // Price, Time, Volume, VolumeUsd.
            var typeNames = columnsOrderItem.Data.Split(',', StringSplitOptions.RemoveEmptyEntries);
            var parsedOrder = new System.Collections.Generic.List<TradeTapeColumnType>();
            foreach (var typeName in typeNames)
            {
                if (Enum.TryParse<TradeTapeColumnType>(typeName, out var type))
                    parsedOrder.Add(type);
            }

            Columns.ApplyOrder(parsedOrder);
        }

        // ApplyOrder does not recompute the offsets, so this Recalculate is what positions the
        // columns in their new order. No layout event is raised at the end of loading.
        Columns.IsLoading = false;
        Columns.Recalculate();
    }

    /// <summary>
    /// Looks up the entry under the exchange's base type, so exchanges that share a base type share
    /// one config. A missing entry is created with defaults and stored, so later calls return the
    /// same instance.
    /// </summary>
    internal TradeTapeUserConfig GetUserConfig(ExchangeType exchange, SymbolType symbolType)
    {
        var baseExchangeType = exchange.GetBaseExchangeType();
        var key = (baseExchangeType, symbolType);
        
        if (!UserConfigByExchange.TryGetValue(key, out var userConfig))
        {
            userConfig = new TradeTapeUserConfig();
            UserConfigByExchange[key] = userConfig;
        }
        
        return userConfig;
    }
    
    /// <summary>
    /// Reads the Columns property when the event arrives, so a layout assigned later still gets its
    /// titles. Column types with no mapping get an empty title.
    /// </summary>
    private void OnLanguageChanged(object? sender, string lang)
    {
        foreach (var column in Columns.Columns)
        {
            column.Title = column.Type switch
            {
                TradeTapeColumnType.Time      => ProgramCore.Localizer["TradeTapeTimeColumnTitle"],
                TradeTapeColumnType.Price     => ProgramCore.Localizer["TradeTapePriceColumnTitle"],
                TradeTapeColumnType.Volume    => ProgramCore.Localizer["TradeTapeVolumeColumnTitle"],
                TradeTapeColumnType.VolumeUsd => ProgramCore.Localizer["TradeTapeVolumeUsdColumnTitle"],
                _ => string.Empty
            };
        }
    }
}
