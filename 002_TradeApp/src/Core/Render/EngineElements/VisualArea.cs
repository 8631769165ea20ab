/*
 * A node in a tree of rectangular areas that emits clipped render commands, draws foreground,
 * routes mouse events and resizes against a sibling. The root, the area without a parent, takes
 * the viewport size through SetBounds, which asks the direct sub-areas to update their bounds and
 * flags the root as size-changed until its next build. Build and foreground passes visit SubAreas
 * from last to first, while hover checks them from first to last. Subclasses add behaviour by
 * overriding the protected Internal* hooks, which by default do nothing and return false or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SkiaSharp;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using TradeApp.Core.Interfaces;
using TradeApp.Controls.Render.Commands;
using TradeApp.Windows.DOM.Elements;
using TradeApp.Models.Notification;
using TradeApp.Windows.DOM.Enums;
using EnumsNET;

namespace TradeApp.Core.Render.EngineElements;

internal class VisualArea : IMouseInteractionObject, IDisposable
{
    VisualArea parent;
    /// <summary>
    /// The SortedDictionary yields groups in ascending OrderInteractions order, which fixes the
    /// order in which OnMouseHover asks elements.
    /// </summary>
    readonly SortedDictionary<OrderInteractions, List<IMouseInteractionObject>> interactiveElements;
    string name;
    bool inInteraction;
    bool isAbsoluteWidth;
    readonly Size absoluteBounds;
    readonly Size relativeBounds;
    /// <summary>
    /// Holds pixels when IsAbsoluteWidth is true and otherwise a percentage of the parent's full
    /// width, as ChangeWidth reads it. A value of -1 makes ChangeWidth pass the resize on to a
    /// sibling.
    /// </summary>
    decimal width;
    bool isExpandedArea;
    int minAbsoluteWidth;
    int minRelativeWidth;
    int maxAbsoluteWidth;
    int maxRelativeWidth;
    List<VisualArea> subAreas;

    readonly IMouseInteractionObject.HandledActions supportsActions = IMouseInteractionObject.HandledActions.All;
    Cursor hoveredCursor;
    Cursor interactionCursor;
    SKRect rect;
    bool isHardHover;
    int height;
    bool isSizeChanged;

    /// <summary>
    /// The new area does not add itself to parent.SubAreas; that list is filled separately.
    /// </summary>
    public VisualArea(VisualArea parent, string name)
    {
        Parent = parent;
        Name = name;
        interactiveElements = new SortedDictionary<OrderInteractions, List<IMouseInteractionObject>>();
        SubAreas = [];
        HoveredCursor = Cursor.Default;
        InteractionCursor = Cursor.Default;
    }


    public VisualArea Parent
    {
        get => parent;
        set => parent = value;
    }

    public bool IsRoot => Parent is null;

    public IMouseInteractionObject ParentElement => Parent;

    public SortedDictionary<OrderInteractions, List<IMouseInteractionObject>> InteractiveElements => interactiveElements;

    public string Name
    {
        get => name;
        set => name = value;
    }

    public bool InInteraction
    {
        get => inInteraction;
        protected set => inInteraction = value;
    }

    public bool IsAbsoluteWidth
    {
        get => isAbsoluteWidth;
        set => isAbsoluteWidth = value;
    }

    public Size AbsoluteBounds => absoluteBounds;

    public Size RelativeBounds => relativeBounds;

    public virtual decimal Width
    {
        get => width;
        set => width = value;
    }

    public virtual bool IsExpandedArea
    {
        get => isExpandedArea;
        set => isExpandedArea = value;
    }

    public int MinAbsoluteWidth
    {
        get => minAbsoluteWidth;
        set => minAbsoluteWidth = value;
    }

    public int MinRelativeWidth
    {
        get => minRelativeWidth;
        set => minRelativeWidth = value;
    }


    public int MaxAbsoluteWidth
    {
        get => maxAbsoluteWidth;
        set => maxAbsoluteWidth = value;
    }


    public int MaxRelativeWidth
    {
        get => maxRelativeWidth;
        set => maxRelativeWidth = value;
    }

    public List<VisualArea> SubAreas
    {
        get => subAreas;
        set => subAreas = value;
    }

    public IMouseInteractionObject.HandledActions SupportsActions => supportsActions;

    public virtual Cursor HoveredCursor
    {
        get => hoveredCursor;
        set => hoveredCursor = value;
    }

    public virtual Cursor InteractionCursor
    {
        get => interactionCursor;
        protected set => interactionCursor = value;
    }

    public SKRect Rect
    {
        get => rect;
        protected set => rect = value;
    }

    public bool IsHardHover
    {
        get => isHardHover;
        protected set => isHardHover = value;
    }

    public int Height
    {
        get => height;
        set => height = value;
    }

    /// <summary>
    /// Set on the root by SetBounds or by a descendant's OnUpdateBounds, and cleared when a build
    /// pass starts on that same area.
    /// </summary>
    public bool IsSizeChanged
    {
        get => isSizeChanged;
        private set => isSizeChanged = value;
    }

    /// <summary>
    /// Stores the rectangle only; it neither flags a size change nor touches sub-areas.
    /// </summary>
    public virtual void SetRect(SKRect rect)
    {
        Rect = rect;
    }

    #region Building

    /// <summary>
    /// Emits a save, a clip to GetFullBounds, the subclass content and a matching restore. Unlike
    /// BuildBackground, an exception thrown here propagates to the caller.
    /// </summary>
    public void BuildMiddle(ref List<IRenderCommand> res, IRenderOptions options)
    {
        IsSizeChanged = false;

        var saveCommand = SaveCommand.Add(res);
        ClipRectCommand.Add(res, GetFullBounds());
        InternalBuildMiddle(ref res, options);
        RestoreCommand.Add(res, saveCommand);
    }

    public void BuildBackground(ref List<IRenderCommand> res, IRenderOptions options)
    {
        IsSizeChanged = false;

        var saveCommand = SaveCommand.Add(res);

        // Adding the restore in finally keeps it paired with the save even when a subclass throws.
        // The error is logged as a render error and is not rethrown.
        try
        {
            ClipRectCommand.Add(res, GetFullBounds());
            InternalBuildBackground(ref res, options);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.RenderError, ex);
        }
        finally
        {
            RestoreCommand.Add(res, saveCommand);
        }
    }

    public virtual void UnSubscribe() { }

    /// <summary>
    /// The area draws its own foreground first, then its sub-areas from last to first, the same
    /// order the build passes use.
    /// </summary>
    public void DrawForeground(SKCanvas canvas, IRenderOptions options)
    {
        InternalDrawForeground(canvas, options);
        for (var index = SubAreas.Count - 1; index >= 0; index--)
        {
            SubAreas[index].DrawForeground(canvas, options);
        }
    }
    #endregion

    #region Events

    public virtual void UpdateBounds()
    {
        OnUpdateBounds();
    }

    public virtual bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    /// <summary>
    /// Returns the object that should take the hover, or null if the cursor lies outside
    /// GetFullBounds. The root tries its own InternalHover first, and a hard-hover area answers
    /// only for itself. Otherwise interactive elements are asked in key order, then sub-areas from
    /// first to last, and finally this area.
    /// </summary>
    public IMouseInteractionObject OnMouseHover(Point cursorLocation)
    {
        var fullBounds = GetFullBounds();
        if (!fullBounds.Contains((float)cursorLocation.X, (float)cursorLocation.Y)) return null;

        if (IsRoot)
        {
            var res = SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.Hover)
                ? InternalHover(cursorLocation)
                : null;
            if (res is not null) return res;
        }


        if (IsHardHover)
        {
            return SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.Hover)
                ? InternalHover(cursorLocation)
                : null;
        }

        foreach (var actionsByType in InteractiveElements)
        {
            foreach (var actionHandle in actionsByType.Value)
            {
                if (actionHandle.SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.Hover))
                {
                    var res = actionHandle.OnMouseHover(cursorLocation);
                    // An element in the Inside group that returns itself does not claim the hover,
                    // so the search goes on; a non-null result from any other group wins at once.
                    if (ReferenceEquals(res, actionHandle) && actionsByType.Key == OrderInteractions.Inside)
                        continue;
                    if (res is not null) return res;
                }
            }
        }

        foreach (var area in SubAreas)
        {
            if (area.SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.Hover))
            {
                var res = area.OnMouseHover(cursorLocation);
                if (res is not null) return res;
            }
        }

        // This line is reached only when nothing else claimed the hover, so on the root
        // InternalHover runs a second time.
        return SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.Hover)
            ? InternalHover(cursorLocation)
            : null;
    }

    /// <summary>
    /// Returns only this area's own leave result. Every sub-area is notified as well, and their
    /// results are ignored.
    /// </summary>
    public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos)
    {
        var res = SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.Hover) &&
                  InternalLeave(modifiers, pos);

        foreach (var area in SubAreas)
        {
            area.OnMouseLeave(modifiers, pos);
        }

        return res;
    }

    public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        return SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.Hover) &&
               InternalEnter(modifiers, pos);
    }

    public bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        return SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.Down) &&
               InternalMouseDown(modifiers, pos);
    }

    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        return SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.Up) &&
               InternalMouseUp(modifiers, pos);
    }

    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos)
    {
        return SupportsActions.HasAnyFlags(IMouseInteractionObject.HandledActions.DoubleClick) &&
               InternalDouble(modifiers, pos);
    }
    #endregion

    #region Polymorphic methods / calculations

    /// <summary>
    /// By default this is Rect. Both build passes clip to it, hover hit-tests against it, and on
    /// the parent it gives the reference width for ChangeWidth.
    /// </summary>
    public virtual SKRect GetFullBounds()
    {
        return Rect;
    }

    internal void ResetDragStates()
    {
        InternalResetDragStates();
        foreach (var subArea in SubAreas)
        {
            subArea.ResetDragStates();
        }
    }

    protected virtual void InternalResetDragStates()
    {
    }

    protected virtual IMouseInteractionObject InternalHover(Point cursorLocation)
    {
        return null;
    }

    protected virtual bool InternalLeave(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    protected virtual bool InternalEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    protected virtual bool InternalDouble(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    protected virtual bool InternalMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    protected virtual bool InternalMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }


    /// <summary>
    /// Changes width
    /// </summary>
    /// <param name="change">Change in DIP pixels</param>
    /// <param name="isLeft">Is change belongs to left or right border</param>
    public bool ChangeWidth(int change, bool isLeft)
    {
        // A zero change, or a call on the root, returns false without touching Width.
        if (change == 0) return false;
        if (Parent is null) return false;

        if (Width == -1)
        {
            // First throws if the parent has no sub-area other than this one. The sibling is
            // called with isLeft flipped.
            return Parent.SubAreas.First(IsOtherArea).ChangeWidth(change, !isLeft);
        }

        var parentWidth = Parent.GetFullBounds().Width;
        if (parentWidth == 0) return false;

        // A relative width turns the pixel change into a percentage of the parent width. With
        // Width 30, a parent width of 800 and a change of 40, that is 40*100/800 = 5, so newWidth
        // is 35 and newWidthCalculated is ceil(35*800/100) = 280. An absolute Width of 200 with
        // the same change gives 240 for both.
        var newWidth = (decimal)(IsAbsoluteWidth ? change : change * 100d / parentWidth) + Width;
        var newWidthCalculated = IsAbsoluteWidth ? (int)newWidth : (int)Math.Ceiling(newWidth * (decimal)parentWidth / 100);
        // A limit of 0 or less disables that check.
        if (MinAbsoluteWidth > 0)
        {
            if (newWidthCalculated < MinAbsoluteWidth) return false;
        }

        if (MaxAbsoluteWidth > 0)
        {
            if (newWidthCalculated > MaxAbsoluteWidth) return false;
        }

        // The other sub-area gets what is left of the parent width. In the example 800 - 280 = 520
        // must fall within its own nonzero min and max, or the resize is refused.
        var coSectArea = Parent.SubAreas.First(IsCoSectArea);

        if (coSectArea.MinAbsoluteWidth > 0 && parentWidth - newWidthCalculated < coSectArea.MinAbsoluteWidth)
            return false;
        if (coSectArea.MaxAbsoluteWidth > 0 && parentWidth - newWidthCalculated > coSectArea.MaxAbsoluteWidth)
            return false;

        // Width is stored only after every limit passes, as whole pixels when absolute or as the
        // unrounded percentage when relative.
        Width = IsAbsoluteWidth ? newWidthCalculated : newWidth;
        Parent.UpdateBounds();

        return true;
    }

    /// <summary>
    /// Called from ui to set bounds (height viewport allways fixed)
    /// </summary>
    public void SetBounds(int boundsWidth, int boundsHeight)
    {
        // Only the root accepts a viewport size; the call is ignored on any other area.
        if (!IsRoot) return;

        IsSizeChanged = true;

        Width = boundsWidth;
        Height = boundsHeight;

        // Only direct sub-areas are asked. Deeper levels update only if an override of
        // UpdateBounds goes further down.
        foreach (var area in SubAreas)
        {
            area.UpdateBounds();
        }
    }

    protected virtual void OnUpdateBounds()
    {
        // Walks parent links up to the root and flags it, so the root's next build pass clears the
        // flag.
        if (IsRoot) return;

        var rootParent = Parent;
        while (rootParent is not null && !rootParent.IsRoot)
        {
            rootParent = rootParent.Parent;
        }

        if (rootParent is not null) rootParent.IsSizeChanged = true;
    }

    protected virtual void InternalBuildBackground(ref List<IRenderCommand> res, IRenderOptions options)
    {
        // Progress sub areas in reverce to catch events in right order
        for (var index = SubAreas.Count - 1; index >= 0; index--)
        {
            // Because SubAreas[0] is built last, its commands come after those of later sub-areas
            // in res, while hover checks it first.
            SubAreas[index].BuildBackground(ref res, options);
        }
    }

    protected virtual void InternalDrawForeground(SKCanvas canvas, IRenderOptions options)
    {
    }

    protected virtual void InternalBuildMiddle(ref List<IRenderCommand> res, IRenderOptions options)
    {
        // Progress sub areas in reverce to catch events in right order
        for (var index = SubAreas.Count - 1; index >= 0; index--)
        {
            SubAreas[index].BuildMiddle(ref res, options);
        }
    }
    #endregion

    #region Intrinsic methods

    #region Misc methods

    /// <summary>
    /// Rounds half away from zero: 2.5 becomes 3 and -2.5 becomes -3. Values such as -1.4 become
    /// -1.9 and truncate to -1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int FastRound(float x) =>
        (int)(x + (x >= 0.0f ? 0.5f : -0.5f));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static float DecimToFloat(decimal d) => (float)d;
    #endregion
    #endregion

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// ChangeWidth passes this predicate and the next one to First, so each picks the first
    /// sub-area of the parent that is not this one.
    /// </summary>
    bool IsOtherArea(VisualArea a) => !ReferenceEquals(a, this);

    bool IsCoSectArea(VisualArea a) => !ReferenceEquals(a, this);
}
