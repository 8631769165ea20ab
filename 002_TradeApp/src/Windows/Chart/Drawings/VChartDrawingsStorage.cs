/*
 * Keeps one symbol's chart drawing objects, plus per-type default dash style, color and thickness
 * shared by all storages. Add, Remove, Update and Clear post their work to the Avalonia UI thread,
 * change the list under a lock and raise an event. The constructor subscribes the storage to its
 * own three events, so each raised event calls ExchangeStorage.SaveDrawingsToDB for the owner. The
 * instance SaveToDB and LoadFromDB methods store drawings in an ExchangeDBContext under the
 * owner's hash code, while the static overloads keep the default dictionaries as JSON setting
 * items in a LayoutDBContext.
 */
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using static TradeApp.Core.ProgramCore;
using static TradeApp.TradingSystem.TradingCore;
using DashStyle = TradeApp.Core.Enums.DashStyle;

namespace TradeApp.Windows.Chart.Drawings;

/// <summary>
/// Enumerable over drawings and persistable through IDBData, with both an exchange-level (per
/// owner) and a layout-level (static defaults) save and load.
/// </summary>
internal sealed class VChartDrawingsStorage : IEnumerable<VDrawingObject>, IDBData
{
    private readonly Symbol owner;

    /// <summary>
    /// Guards the drawings list; the mutating methods raise their events while still holding it, so
    /// event handlers run inside the lock.
    /// </summary>
    private readonly Lock locker = new();
    private readonly List<VDrawingObject> drawings;

    public event EventHandler<VDrawingObjectsChangedArgs>? OnDrawingObjectChanged;
    public event EventHandler<VDrawingObjectsAddedArgs>? OnDrawingObjectAdded;
    public event EventHandler<VDrawingObjectsRemovedArgs>? OnDrawingObjectsRemoved;

    /// <summary>
    /// Static and shared by every instance; LoadFromDB replaces the style and thickness
    /// dictionaries outright but merges into the color dictionary.
    /// </summary>
    internal static ConcurrentDictionary<VDrawingObjectType, DashStyle> DefaultStyles { get; private set; } = [];
    internal static ConcurrentDictionary<VDrawingObjectType, Color> DefaultColors { get; private set; } = [];
    internal static ConcurrentDictionary<VDrawingObjectType, int> DefaultThicks { get; private set; } = [];

    /// <summary>
    /// Fallback color used when a type has no stored color or a stored hex string fails to parse.
    /// </summary>
    private static readonly Color defaultColor = Color.FromRgb(211, 94, 22);

    public VChartDrawingsStorage(Symbol owner)
    {
        this.owner = owner;
        drawings = [];

        // Self-subscription makes every add, change or removal that raises an event trigger a
        // database save for the owner.
        OnDrawingObjectChanged += VChartDrawingsStorage_OnDrawingObjectChanged;
        OnDrawingObjectAdded += VChartDrawingsStorage_OnDrawingObjectAdded;
        OnDrawingObjectsRemoved += VChartDrawingsStorage_OnDrawingObjectsRemoved;
    }

    private void VChartDrawingsStorage_OnDrawingObjectsRemoved(object? sender, VDrawingObjectsRemovedArgs e)
    {
        ExchangeStorage.SaveDrawingsToDB(owner);
    }

    private void VChartDrawingsStorage_OnDrawingObjectAdded(object? sender, VDrawingObjectsAddedArgs e)
    {
        ExchangeStorage.SaveDrawingsToDB(owner);
    }

    private void VChartDrawingsStorage_OnDrawingObjectChanged(object? sender, VDrawingObjectsChangedArgs e)
    {
        ExchangeStorage.SaveDrawingsToDB(owner);
    }


    #region GetEnumerator***
    public IEnumerator<VDrawingObject> GetEnumerator()
    {
        // The list is copied under the lock, so the returned enumerator walks a snapshot that
        // later Add or Remove calls cannot change.
        using var scope = locker.EnterScope();
        return drawings.ToList().GetEnumerator()!;
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    #endregion

    public void Add(VDrawingObject newDrawing, object? source = null)
    {
        // Post returns at once and the add runs later on the UI thread, so enumerating right after
        // Add may not yet show the new drawing.
        Dispatcher.UIThread.Post(delegate
        {
            using var scope = locker.EnterScope();
            drawings.Add(newDrawing);
            // The sender is the caller-supplied source when given, otherwise this storage.
            OnDrawingObjectAdded?.Invoke(source ?? this, new VDrawingObjectsAddedArgs
            {
                Drawing = newDrawing
            });
        });
    }
    public void Remove(VDrawingObject drawingsToRemove, object? source = null)
    {
        Dispatcher.UIThread.Post(delegate
        {
            using var scope = locker.EnterScope();
            try
            {
                // List.Remove drops only the first equal item; if none matches, no event is raised
                // and nothing is saved.
                if (drawings.Remove(drawingsToRemove))
                {
                    OnDrawingObjectsRemoved?.Invoke(source ?? this, new VDrawingObjectsRemovedArgs
                    {
                        Removed = [drawingsToRemove]
                    });
                }
            }
            catch (Exception ex)
            {
                LogManager.Logging(Models.Notification.AppNotification.UnhandledException, ex);
            }
        });
    }
    public void Update(VDrawingObject drawing, object? source = null)
    {
        Dispatcher.UIThread.Post(delegate
        {
            using var scope = locker.EnterScope();
            try
            {
                // Update leaves the list unchanged; it only raises the change event, and so the
                // save, when the drawing is still stored.
                if (drawings.Contains(drawing))
                {
                    OnDrawingObjectChanged?.Invoke(source ?? this, new VDrawingObjectsChangedArgs
                    {
                        Drawing = drawing
                    });
                }
            }
            catch (Exception ex)
            {
                LogManager.Logging(Models.Notification.AppNotification.UnhandledException, ex);
            }
        });
    }

    public void Clear(object? source = null)
    {
        Dispatcher.UIThread.Post(delegate
        {
            using var scope = locker.EnterScope();
            // An empty list raises no event, so clearing an empty storage triggers no save.
            if (drawings.Count == 0)
            {
                return;
            }
            // The items are copied before clearing so the event args can still carry every removed
            // drawing.
            var removed = drawings.ToList();
            drawings.Clear();
            OnDrawingObjectsRemoved?.Invoke(source ?? this, new VDrawingObjectsRemovedArgs
            {
                Removed = removed
            });
        });
    }

    public void SaveToDB(DbContext context)
    {
        if (context is not ExchangeDBContext exchangeContext)
        {
            return;
        }

        var ownerKeys = new HashSet<string>(StringComparer.Ordinal);
        // ExecuteDelete removes all of this owner's rows in the database immediately, while the
        // rows added below are only tracked and reach the database when the caller saves the
        // context.
        exchangeContext.VChartDrawingObjects.Where(x => x.OwnerID == owner.GetHashCode()).ExecuteDelete();

        List<VDrawingObject> snapshot;
        using (var scope = locker.EnterScope())
        {
            snapshot = [.. drawings];
        }

        foreach (var drawing in snapshot)
        {
            var key = drawing.ID.ToString();
            // Several drawings with the same ID string produce a single row; the set also covers
            // rows added in this loop, which the database query below cannot see before saving.
            if (!ownerKeys.Contains(key))
            {
                ownerKeys.Add(key);
                // Skips an ID that already has a row in the database, for example one stored under
                // another owner.
                if (!exchangeContext.VChartDrawingObjects.Any(x => x.ID == key))
                {
                    exchangeContext.VChartDrawingObjects.Add(new DBVDrawingObject(owner.GetHashCode(), drawing));
                }
            }
        }
    }
    public void LoadFromDB(DbContext context)
    {
        // Loading happens only into an empty storage, so drawings already present are never
        // overwritten by stored ones.
        if (context is not ExchangeDBContext exchangeContext || drawings.Count > 0)
        {
            return;
        }

        var loaded = exchangeContext.VChartDrawingObjects.Where(x => x.OwnerID == owner.GetHashCode()).ToList();

        using var scope = locker.EnterScope();
        drawings.Clear();
        foreach (var item in loaded)
        {
            var drawing = item.GetSource();
            // Stored drawings with no points are dropped on load.
            if (drawing.Points.Count == 0)
            {
                continue;
            }
            drawings.Add(drawing);
        }
    }


    internal static void SaveToDB(LayoutDBContext layoutContext)
    {
        Dictionary<VDrawingObjectType, string> colorDict = new();
        foreach (KeyValuePair<VDrawingObjectType, Color> item in DefaultColors)
        {
            // Colors are stored as hex strings, while styles and thicknesses are serialized as
            // they are.
            colorDict.Add(item.Key, ColorsUtility.ToHEX(item.Value));
        }
        layoutContext.Add(new DBSettingItem(GetKey(nameof(DefaultColors)), SpanJson.JsonSerializer.Generic.Utf16.Serialize(colorDict)));
        layoutContext.Add(new DBSettingItem(GetKey(nameof(DefaultStyles)), SpanJson.JsonSerializer.Generic.Utf16.Serialize(DefaultStyles)));
        layoutContext.Add(new DBSettingItem(GetKey(nameof(DefaultThicks)), SpanJson.JsonSerializer.Generic.Utf16.Serialize(DefaultThicks)));
    }
    internal static void LoadFromDB(LayoutDBContext layoutContext)
    {
        // A missing or blank color entry yields an empty map, leaving current colors unchanged;
        // each stored string that fails Color.TryParse becomes the fallback color.
        var colors = layoutContext.Find<DBSettingItem>(GetKey(nameof(DefaultColors)));
        var rawColors = colors is null || string.IsNullOrWhiteSpace(colors.Data)
            ? new ConcurrentDictionary<VDrawingObjectType, string>()
            : SpanJson.JsonSerializer.Generic.Utf16.Deserialize<ConcurrentDictionary<VDrawingObjectType, string>>(colors.Data);
        foreach (var item in rawColors)
        {
            if (!Color.TryParse(item.Value, out Color color))
            {
                color = defaultColor;
            }
            DefaultColors.AddOrUpdate(item.Key, _ => color, (_, _) => color);
        }

        var style = layoutContext.Find<DBSettingItem>(GetKey(nameof(DefaultStyles)));
        // Unlike colors, the style and thickness dictionaries are replaced, so values set before
        // loading are lost; missing or blank data gives an empty map.
        DefaultStyles = style is null || string.IsNullOrWhiteSpace(style.Data)
            ? []
            : SpanJson.JsonSerializer.Generic.Utf16.Deserialize<ConcurrentDictionary<VDrawingObjectType, DashStyle>>(style.Data);

        var thick = layoutContext.Find<DBSettingItem>(GetKey(nameof(DefaultThicks)));
        DefaultThicks = thick is null || string.IsNullOrWhiteSpace(thick.Data)
            ? []
            : SpanJson.JsonSerializer.Generic.Utf16.Deserialize<ConcurrentDictionary<VDrawingObjectType, int>>(thick.Data);
    }
    /// <summary>
    /// The three setters insert or overwrite the value for one type in the shared dictionaries.
    /// </summary>
    internal static void SetDefaultStyle(VDrawingObjectType type, DashStyle value)
    {
        DefaultStyles.AddOrUpdate(type, _ => value, (_, _) => value);
    }
    internal static void SetDefaultColor(VDrawingObjectType type, Color value)
    {
        DefaultColors.AddOrUpdate(type, _ => value, (_, _) => value);
    }
    internal static void SetDefaultThick(VDrawingObjectType type, int value)
    {
        DefaultThicks.AddOrUpdate(type, _ => value, (_, _) => value);
    }

    /// <summary>
    /// With no stored style a type is drawn solid.
    /// </summary>
    internal static DashStyle GetDefaultStyle(VDrawingObjectType type)
    {
        if (!DefaultStyles.TryGetValue(type, out DashStyle style))
        {
            return DashStyle.Solid;
        }
        return style;
    }
    internal static Color GetDefaultColor(VDrawingObjectType type)
    {
        if (DefaultColors.TryGetValue(type, out Color color))
        {
            return color;
        }
        // With no stored color, the two simple price-level types take the price-level default
        // color and every other type takes the fallback color.
        if (type == VDrawingObjectType.PriceLevelSimpleUp || type == VDrawingObjectType.PriceLevelSimpleDown)
        {
            return PriceLevelsStorage.DefaultSimpleColor;
        }
        return defaultColor;
    }
    internal static int GetDefaultThick(VDrawingObjectType type)
    {
        // With no stored thickness a type gets 1.
        if (!DefaultThicks.TryGetValue(type, out int value))
        {
            return 1;
        }
        return value;
    }
    private static string GetKey(params object[] keys)
    {
        // Only the first argument is used, so GetKey("DefaultThicks") returns
        // "VChartDrawingsStorage.DefaultThicks".
        return $"{nameof(VChartDrawingsStorage)}.{keys[0]}";
    }
}
