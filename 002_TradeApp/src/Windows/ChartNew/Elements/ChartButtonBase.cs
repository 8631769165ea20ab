/*
 * A clickable button on a chart panel that hit-tests the pointer, tracks hover, draws its own
 * hover highlight and hands clicks and drawing to subclasses through CustomMouseDown and
 * CustomBuildFrame. Its on-screen rectangle is always Bounds moved by Shift, with the sums
 * truncated to whole pixels, and the same rectangle is used for drawing and for hit-testing.
 * Drawing, entering and clicking do nothing until the chart has a view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.ChartNew.Settings.Theme;

namespace TradeApp.Windows.ChartNew.Elements {
    internal class ChartButtonBase : IMouseInteractionObject, IDisposable, IChartButton {
        protected readonly ChartWindowNew _chart;
        private readonly PanelElement _parentElement;

        private bool _isHovered;

        private Rect _bounds;

        private Point _shift;

        private readonly bool _isActive;

        private  readonly Cursor _hoveredCursor;

        public ChartButtonBase(PanelElement parent) {
            _chart = parent.Chart;
            this._parentElement = parent;
            // The default size is the theme's big panel button width by the panel button height;
            // Bounds has a public setter, so it can be resized or placed later.
            this.Bounds = new Rect(0, 0, ThemeSettings.Instance.Global.MainPanelButtonBig, ThemeSettings.Instance.Global.MainPanelButtonHeight);
            // Each button owns its own cursor instance, which Dispose releases.
            this._hoveredCursor = new Cursor(StandardCursorType.Hand);
        }

        public bool IsHovered {
            get => _isHovered;
            set => _isHovered = value;
        }

        public Rect Bounds {
            get => _bounds;
            set => _bounds = value;
        }

        public IMouseInteractionObject ParentElement => this._parentElement;

        public Point Shift {
            get => _shift;
            set => _shift = value;
        }

        /// <summary>
        /// The readonly field is not set by the constructor, so the base property is false unless a
        /// subclass overrides it.
        /// </summary>
        public virtual bool IsActive => this._isActive;

        public IMouseInteractionObject.HandledActions SupportsActions => IMouseInteractionObject.HandledActions.Hover | IMouseInteractionObject.HandledActions.Up | IMouseInteractionObject.HandledActions.Move;
        public Cursor HoveredCursor => this._hoveredCursor;
        public Cursor InteractionCursor => this.HoveredCursor;
        public bool InInteraction => false;

        public void BuildFrame(ref List<IRenderCommand> res) {
            // Skips a button pushed off the left edge: with Bounds.Left 0 and width 30, a Shift.X
            // of -31 puts the right edge below zero.
            if (this._chart?.ViewModel is not { } chartViewModel || this.Shift.X < -this.Bounds.Width)
                return;
            if (ThemeSettings.Instance.Global is not { } theme)
                return;
            var rect = new SKRect((int) (this.Shift.X + this.Bounds.Left), (int) (this.Shift.Y + this.Bounds.Top), (int) (this.Shift.X + this.Bounds.Right), (int) (this.Shift.Y + this.Bounds.Bottom));
            this.CustomBuildFrame(ref res, rect);
        }

        public IMouseInteractionObject OnMouseHover(Point cursorLocation) {
            // Example: Bounds (10,0)-(40,20) with Shift (5,2) gives the screen rectangle
            // (15,2)-(45,22); a cursor at (20,10) is inside and the button returns itself,
            // otherwise null.
            var l = (int)(this.Shift.X + this.Bounds.Left);
            var t = (int)(this.Shift.Y + this.Bounds.Top);
            var r = (int)(this.Shift.X + this.Bounds.Right);
            var b = (int)(this.Shift.Y + this.Bounds.Bottom);
            var rect = new SKRect(l, t, r, b);
            if (rect.Contains((float) cursorLocation.X, (float) cursorLocation.Y))
                return this;
            return null;
        }

        public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos) => false;

        public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos) {
            // Leaving always clears hover and reports the event as handled.
            this.IsHovered = false;
            return true;
        }

        public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos) {
            // Without a view model the enter is refused and hover stays false.
            if (this._chart?.ViewModel is not { } chartViewModel)
                return false;
            this.IsHovered = true;
            return true;
        }

        public virtual void DrawHovered(ChartViewModelNew chartViewModel, SKCanvas frame) {
            // If the parent is not a MainPanelElement the lifted null falls to "?? true" and the
            // method returns, so the highlight only shows for a visible MainPanelElement parent.
            if (!this.IsHovered || (!(this._parentElement as MainPanelElement)?.GetVisible() ?? true))
                return;

            var theme = ThemeSettings.Instance.Global;
            if (theme == null)
                return;
            // Each part is truncated on its own here, so fractional values can land a pixel off
            // from BuildFrame: Shift.X 0.6 plus Bounds.X 0.6 gives 0 here but 1 there.
            var rect = new SKRect((int)this.Shift.X  + (int)this.Bounds.X, (int)this.Shift.Y + (int)this.Bounds.Y, (int)this.Shift.X + (int)this.Bounds.X + (int)this.Bounds.Width, (int)this.Shift.Y + (int)this.Bounds.Y + (int)this.Bounds.Height);
            // ControlButtonRound is the horizontal corner radius and MainPanelButtonRadius the
            // vertical one.
            frame.DrawRoundRect(rect, theme.ControlButtonRound, theme.MainPanelButtonRadius, RenderInfo.GetFillPaint(chartViewModel, theme.HoveredControlButtonBackgroundColor, true));
        } 
        
        public virtual bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos) {
            if (_chart?.ViewModel is not { } chartViewModel)
                return false;
            // The subclass result is not used; the press counts as handled whenever a view model
            // exists.
            this.CustomMouseDown(chartViewModel);
            return true;
        }

        public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos) => false;

        public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos) => false;
        
        public void Dispose() {
            this._hoveredCursor?.Dispose();
        }

        /// <summary>
        /// Hook for subclasses to act on a click; the base does nothing.
        /// </summary>
        protected virtual bool CustomMouseDown(ChartViewModelNew chartViewModel) => false;

        /// <summary>
        /// Hook for subclasses to add render commands for the pixel rectangle computed in
        /// BuildFrame.
        /// </summary>
        protected virtual void CustomBuildFrame(ref List<IRenderCommand> res, SKRect rect) { }
    }
}
