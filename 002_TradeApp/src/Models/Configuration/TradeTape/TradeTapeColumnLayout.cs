/*
 * Keeps an ordered array of trade tape columns and turns widths, visibility and order into pixel
 * offsets. The constructor creates four columns, one per column type. Every change to width,
 * visibility or position goes through a mutator that clamps or reorders, then calls Recalculate so
 * the X offsets stay consistent, then raises OnLayoutChanged unless IsLoading is set. HitTest and
 * HitTestIndex map a horizontal pixel position back to a column or an array index, and they rely
 * on those offsets. CopyFrom and Clone replay another layout through the same mutators while
 * changes are batched.
 */
using System;
using System.Collections.Generic;
using TradeApp.Windows.TradeTape.Enums;

namespace TradeApp.Models.Configuration.TradeTape;

public sealed class TradeTapeColumnLayout
{
    /// <summary>
    /// Raised after each single change, and once at the end of CopyFrom. While IsLoading is true,
    /// no event is raised.
    /// </summary>
    internal event EventHandler<EventArgs>? OnLayoutChanged;
    
    private TradeTapeColumn[] _columns;
    private bool _isLoading;

    public TradeTapeColumnLayout()
    {
        _columns = new[]
        {
            new TradeTapeColumn(TradeTapeColumnType.Time,      90),
            new TradeTapeColumn(TradeTapeColumnType.Price,     90),
            new TradeTapeColumn(TradeTapeColumnType.Volume,    80),
            new TradeTapeColumn(TradeTapeColumnType.VolumeUsd, 90),
        };
    }

    public TradeTapeColumn[] Columns
    {
        get => _columns;
        set => _columns = value;
    }
    
    public int TotalWidth
    {
        get
        {
            var totalWidth = 0;
            foreach (var column in Columns)
            {
                if (column.IsVisible)
                    totalWidth += column.Width;
            }
                
            return totalWidth;
        }
    }

    /// <summary>
    /// A flag for batching changes. While it is set, the mutators still recalculate offsets but do
    /// not raise OnLayoutChanged.
    /// </summary>
    internal bool IsLoading
    {
        get => _isLoading;
        set => _isLoading = value;
    }
    
    /// <summary>
    /// Places visible columns side by side from zero in array order. For example, with widths 90,
    /// 90, 80 and 90 and the second column hidden, the X offsets become 0, 90 and 170.
    /// </summary>
    public void Recalculate()
    {
        var currentPos = 0;
        foreach (var column in Columns)
        {
            if (!column.IsVisible) continue;
            
            column.X = currentPos;
            currentPos += column.Width;
        }
    }

    /// <summary>
    /// Does a linear search by type and returns the first match. A type that is not in the array
    /// throws instead of returning null.
    /// </summary>
    public TradeTapeColumn Get(TradeTapeColumnType type)
    {
        foreach (var column in Columns)
        {
            if (column.Type == type)
                return column;
        }
        throw new ArgumentOutOfRangeException(nameof(type));
    }

    public void SetWidth(TradeTapeColumnType type, int width)
    {
        var col = Get(type);
        
        // For example, a request of 20 becomes 40 and a request of 500 becomes 300.
        col.Width = Math.Clamp(width, TradeTapeColumn.MinWidth, TradeTapeColumn.MaxWidth);
        
        Recalculate();
        
        if (!IsLoading)
            OnLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetVisible(TradeTapeColumnType type, bool isVisible)
    {
        var col = Get(type);

        col.IsVisible = isVisible;

        Recalculate();

        if (!IsLoading)
            OnLayoutChanged?.Invoke(this, EventArgs.Empty);
    }
    
    /// <summary>
    /// Returns the column under x, or null if x is past every visible column. isOnResizeGrip is
    /// true when x lies within 3 pixels of a column's right edge.
    /// </summary>
    public TradeTapeColumn? HitTest(int x, out bool isOnResizeGrip)
    {
        isOnResizeGrip = false;

        foreach (var column in Columns)
        {
            if (!column.IsVisible) continue;
            
            int colRight = column.X + column.Width;
            // The grip test runs before the body test, and columns are checked from left to right.
            // At the shared edge x = 90 between columns at 0..90 and 90..180, the left column wins
            // as the grip owner, so dragging resizes the left column.
            if (x >= colRight - 3 && x <= colRight + 3)
            {
                isOnResizeGrip = true;
                return column;
            }

            if (x >= column.X && x < colRight)
                return column;
        }
        
        return null;
    }
    
    /// <returns>
    /// >= 0 — индекс колонки, куда встала бы перетаскиваемая колонка;
    /// -1   — нет ни одной видимой колонки;
    ///       </returns>
    public int HitTestIndex(int x)
    {
        TradeTapeColumn? prev = null;
        var prevIndex = -1;

        for (var i = 0; i < Columns.Length; i++)
        {
            var col = Columns[i];
            if (!col.IsVisible) continue;

            // Integer halving. A column at X 90 with width 90 has its center at 135, and any x
            // below 135 returns that column's array index.
            var center = col.X + col.Width / 2;
            
            if (x < center)
                return i; 

            prev = col;
            prevIndex = i;
        }
        
        // Any x past the center of the last visible column returns that column's index. For
        // example, with two visible columns at X 0 and 90 and width 90 each, x = 200 returns 1.
        // The returned value is an index into the full array, so it can skip over hidden columns.
        return prev == null ? -1 : prevIndex;
    }

    public void MoveColumn(int fromIndex, int toIndex)
    {
        if (fromIndex == toIndex) return;
        // The casts to uint also reject negative indices, and an out-of-range move is silently
        // ignored.
        if ((uint)fromIndex >= (uint)Columns.Length) return;
        if ((uint)toIndex >= (uint)Columns.Length) return;

        var movedColumn = Columns[fromIndex];
        
        // Columns between the two positions shift by one toward the gap. For example, moving
        // [A,B,C,D] from index 0 to index 2 gives [B,C,A,D].
        if (fromIndex < toIndex)
        {
            for (var i = fromIndex; i < toIndex; i++)
                Columns[i] = Columns[i + 1];
        }
        else
        {
            for (var i = fromIndex; i > toIndex; i--)
                Columns[i] = Columns[i - 1];
        }
        
        Columns[toIndex] = movedColumn;
        
        Recalculate();
        
        if (!IsLoading)
            OnLayoutChanged?.Invoke(this, EventArgs.Empty);
    }
    
    /// <summary>
    /// Reorders the array by the given types. Unknown types and repeated types in the list are
    /// skipped, and columns not named in the list are appended in their current relative order. It
    /// neither recalculates offsets nor raises the event, so callers must call Recalculate
    /// themselves, as CopyFrom and the config loader do.
    /// </summary>
    public void ApplyOrder(IReadOnlyList<TradeTapeColumnType> orderedTypes)
    {
        var byType = new Dictionary<TradeTapeColumnType, TradeTapeColumn>();
        foreach (var col in Columns)
            byType[col.Type] = col;

        var reordered = new List<TradeTapeColumn>(Columns.Length);
        foreach (var type in orderedTypes)
        {
            if (byType.TryGetValue(type, out var col))
            {
                reordered.Add(col);
                byType.Remove(type);
            }
        }

        foreach (var col in Columns)
        {
            if (byType.ContainsKey(col.Type))
                reordered.Add(col);
        }

        // The array is overwritten in place, not replaced, so references to the Columns array stay
        // valid.
        for (var i = 0; i < reordered.Count; i++)
            Columns[i] = reordered[i];
    }

    public TradeTapeColumnLayout Clone()
    {
        var clone = new TradeTapeColumnLayout();
        clone.CopyFrom(this);
        return clone;
    }

    /// <summary>
    /// Copies order, widths, visibility and titles into this layout's own column objects. Widths
    /// pass through SetWidth and are therefore clamped to MinWidth..MaxWidth.
    /// </summary>
    public void CopyFrom(TradeTapeColumnLayout source)
    {
        var wasLoading = IsLoading;
        // Suppresses the event from each SetWidth and SetVisible call so that listeners see a
        // single notification at the end. The previous value is restored afterwards, which lets
        // this method nest inside an outer load.
        IsLoading = true;
        
        ApplyOrder(Array.ConvertAll(source.Columns, c => c.Type));
        foreach (var col in source.Columns)
        {
            SetWidth(col.Type, col.Width);
            SetVisible(col.Type, col.IsVisible);

            Get(col.Type).Title = col.Title;
        }
        
        IsLoading = wasLoading;
        Recalculate();
        if (!IsLoading)
            OnLayoutChanged?.Invoke(this, EventArgs.Empty);
    }
}
