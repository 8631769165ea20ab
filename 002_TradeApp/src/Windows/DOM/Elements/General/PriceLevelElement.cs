using System.Collections.Generic;
using System.Linq;
using Avalonia.Skia;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Models;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;

namespace TradeApp.Windows.DOM.Elements.General
{
	/// <summary>
	/// Represents a price level element
	/// </summary>
	/// <remarks>
	/// Initializes a new instance of the <see cref="PriceLevelElement"/> class.
	/// </remarks>
	/// <param name="parent">Parent element</param>
	/// <param name="source">Source element</param>
	internal sealed class PriceLevelElement(DOMWindow parent, IPriceLevel source) : IMouseInteractionObject, System.IDisposable
	{
		/// <summary>
		/// Cursor used while moving the element
		/// </summary>
		private Avalonia.Input.Cursor? _crosshair;

		/// <summary>
		/// Cursor of hovered element
		/// </summary>
		private Avalonia.Input.Cursor? _hoveredCursor;

		/// <summary>
		/// Checks if element is hovered
		/// </summary>
		private bool _isHovered;

		/// <summary>
		/// Price level rectangle area to enable and disable
		/// </summary>
		private SkiaSharp.SKRect? _activableArea;

		/// <summary>
		/// Price the level is moved to
		/// </summary>
		private long? _movedPrice;

		/// <summary>
		/// Supported actions on interaction
		/// </summary>
		private IMouseInteractionObject.HandledActions _supports =
			IMouseInteractionObject.HandledActions.Hover |
			IMouseInteractionObject.HandledActions.Down;

		/// <summary>
		/// Cursor which will be set on moving
		/// </summary>
		private Avalonia.Input.Cursor? _interactionCursor;

		/// <summary>
		/// Checks if element is in interaction state
		/// </summary>
		private bool _interaction;

		/// <summary>
		/// Source element
		/// </summary>
		private IPriceLevel _source = source;

		/// <summary>
		/// Checks if element is clicked
		/// </summary>
		private bool _isClicked;

		/// <summary>
		/// Gets source element
		/// </summary>
		public IPriceLevel Source => _source;

		/// <summary>
		/// Gets value indicating that element is clicked
		/// </summary>
		internal bool IsPressed
		{
			get => _isClicked;
			private set => _isClicked = value;
		}

		/// <summary>
		/// Gets parent interaction object
		/// </summary>
		public IMouseInteractionObject? ParentElement => null;

		/// <summary>
		/// Gets actions which is supported by interaction object
		/// </summary>
		public IMouseInteractionObject.HandledActions SupportsActions
		{
			get => _supports;
			private set => _supports = value;
		}

		/// <summary>
		/// Cursor used while moving the element
		/// </summary>
		private Avalonia.Input.Cursor CrosshairCursor
		{
			get
			{
				// The cursor is created once and reused; if the system cannot provide the resize
				// cursor, the arrow cursor is used instead.
				if (_crosshair is null)
					try
					{ _crosshair = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeNorthSouth); }
					catch { _crosshair = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow); }
				return _crosshair;
			}
		}

		/// <summary>
		/// Cursor of hovered element
		/// </summary>
		public Avalonia.Input.Cursor HoveredCursor
		{
			get
			{
				// Same lazy creation as the move cursor, with the arrow as the fallback when the
				// hand cursor cannot be created.
				if (_hoveredCursor is null)
					try
					{ _hoveredCursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand); }
					catch { _hoveredCursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow); }
				return _hoveredCursor;
			}
		}

		/// <summary>
		/// Gets cursor used during interaction
		/// </summary>
		public Avalonia.Input.Cursor InteractionCursor
		{
			get => _interactionCursor!;
			private set => _interactionCursor = value;
		}

		/// <summary>
		/// Gets value indicating that object is in interaction state
		/// </summary>
		/// <remarks>True if object is in interaction state</remarks>
		public bool InInteraction
		{
			get => _interaction;
			private set => _interaction = value;
		}

		/// <summary>
		/// Gets or sets value indicating that current element is hovered
		/// </summary>
		public bool IsHovered
		{
			get => _isHovered;
			set => _isHovered = value;
		}

		/// <summary>
		/// Icon of notification drawn near the element
		/// </summary>
		private const string _kMobileNotificationIcon =
			"M10.265 8.125C10.22 8.125 9.21 7.945 9.21 5C9.21 2.92 8 1.625 6 1.625C4 1.625 2.79 2.92 2.79 5C2.79 8 1.745 8.125 1.75 8.125C1.65054 8.125 1.55516 8.16451 1.48483 8.23483C1.41451 8.30516 1.375 8.40054 1.375 8.5C1.375 8.59946 1.41451 8.69484 1.48483 8.76517C1.55516 8.83549 1.65054 8.875 1.75 8.875H4.165C4.24847 9.30035 4.47711 9.68349 4.81183 9.9589C5.14654 10.2343 5.56654 10.3849 6 10.3849C6.43346 10.3849 6.85346 10.2343 7.18817 9.9589C7.52289 9.68349 7.75153 9.30035 7.835 8.875H10.255C10.3545 8.875 10.4498 8.83549 10.5202 8.76517C10.5905 8.69484 10.63 8.59946 10.63 8.5C10.63 8.40054 10.5905 8.30516 10.5202 8.23483C10.4498 8.16451 10.3545 8.125 10.255 8.125H10.265ZM6 9.625C5.76815 9.62456 5.54215 9.55218 5.35318 9.41784C5.16421 9.28351 5.02159 9.09383 4.945 8.875H7.055C6.97841 9.09383 6.83579 9.28351 6.64682 9.41784C6.45785 9.55218 6.23185 9.62456 6 9.625ZM2.88 8.125C3.24 7.58 3.54 6.625 3.54 5C3.54 3.375 4.44 2.375 6 2.375C7.56 2.375 8.46 3.33 8.46 5C8.46 6.67 8.76 7.58 9.12 8.125H2.88Z";

		/// <summary>
		/// On mouse double click
		/// </summary>
		/// <param name="modifiers">Supported modifiers for the interaction</param>
		/// <param name="pos">Mouse position</param>
		/// <returns>True if event was handled</returns>
		/// <remarks>
		/// Opens the levels editor for the level type when no levels processing is active.
		/// </remarks>
		public bool OnMouseDoubleClick(Avalonia.Input.KeyModifiers modifiers, Avalonia.Input.PointerPoint pos)
		{
			DomViewModel? model = parent.ViewModel;
			if (model is null)
				return false;
			// While either levels processing mode is active, a double click is not handled, so the
			// editor opens only in normal mode.
			if (DomViewModel.IsLevelsProcessing is false && DomViewModel.IsSignalLevelsProcessing is false)
			{
				model.ShowLevelsEditor(Source.Type);
				// The press from the first click of the double click is cleared so that no drag
				// starts after the editor opens.
				IsPressed = false;
				_movedPrice = null;
				return true;
			}
			return false;
		}

		/// <summary>
		/// On mouse down
		/// </summary>
		/// <param name="modifiers">Supported modifiers for the interaction</param>
		/// <param name="pos">Mouse position</param>
		/// <returns>True if event was handled</returns>
		public bool OnMouseDown(Avalonia.Input.KeyModifiers modifiers, Avalonia.Input.PointerPoint pos)
		{
			if (IsHovered)
			{
				// Only an activated alert or simple level has the round toggle drawn in
				// BuildFrame, so only those can be reset by clicking inside it.
				if ((Source.Type is (PriceLevelType.ServerAlert or PriceLevelType.Simple))
					&& Source.IsActivated)
				{
					SkiaSharp.SKPoint offset = pos.Position.ToSKPoint();
					// _activableArea holds the last toggle drawn and is null outside signal levels
					// processing; a click inside it resets the active state and does not start a drag.
					if (_activableArea is not null && _activableArea.Value.Contains(offset))
					{
						parent.ViewModel?.Symbol?.PriceLevels.ResetActiveState(Source as PriceLevel);
						return true;
					}
				}
				// The drag starts from the current price, so a release without any movement still
				// has a valid target price.
				_movedPrice = Source.PriceLong;
				IsPressed = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// On mouse enter
		/// </summary>
		/// <param name="modifiers">Supported modifiers for the interaction</param>
		/// <param name="pos">Mouse position</param>
		/// <returns>True if event was handled</returns>
		public bool OnMouseEnter(Avalonia.Input.KeyModifiers modifiers, Avalonia.Input.PointerPoint pos)
		{
			if (parent.ViewModel is null)
				return false;
			// Hover is decided by the same hit test as OnMouseHover, so enter and hover agree on
			// whether the level is under the cursor.
			IsHovered = OnMouseHover(pos.Position) is not null;
			return IsHovered;
		}

		/// <summary>
		/// On mouse hover
		/// </summary>
		/// <param name="cursorLocation">Cursor location</param>
		/// <returns>True if event was handled</returns>
		public IMouseInteractionObject? OnMouseHover(Avalonia.Point cursorLocation)
		{
			DomViewModel? model = parent.ViewModel;
			if (model is null)
				return null;

			// Both prices are taken through the Y mapping, so the match is made at pixel-row
			// resolution and any price that rounds to the same row as the level counts as a hit.
			long newPrice = model.YToPrice((int)cursorLocation.Y);
			// The second if has no braces, so the else below belongs to it; the else branch is
			// reached only when the row matches. A row that does not match falls through and
			// returns null.
			if (model.YToPrice(model.PriceToY(Source.PriceLong)) == newPrice)
				if ((DomViewModel.IsLevelsProcessing && Source.Type is PriceLevelType.Simple)
					|| (DomViewModel.IsSignalLevelsProcessing && Source.Type is PriceLevelType.ServerAlert or PriceLevelType.Simple))
			{
				// In a processing mode the level takes a click (Up added, no Move), which
				// OnMouseUp treats as removal.
				InteractionCursor = HoveredCursor;
				SupportsActions = IMouseInteractionObject.HandledActions.Hover |
					IMouseInteractionObject.HandledActions.Down |
					IMouseInteractionObject.HandledActions.Up;
				return this;
			}
			else if (!DomViewModel.IsLevelsProcessing && !DomViewModel.IsSignalLevelsProcessing)
			{
				// In normal mode the level can be dragged, so Move is supported and the resize
				// cursor is shown.
				InteractionCursor = CrosshairCursor;
				SupportsActions = IMouseInteractionObject.HandledActions.Hover |
					IMouseInteractionObject.HandledActions.Down |
					IMouseInteractionObject.HandledActions.Move;
				return this;
			}
			return null;
		}

		/// <summary>
		/// On mouse leave
		/// </summary>
		/// <param name="modifiers">Supported modifiers for the interaction</param>
		/// <param name="pos">Mouse position</param>
		/// <returns>True if event was handled</returns>
		public bool OnMouseLeave(Avalonia.Input.KeyModifiers modifiers, Avalonia.Input.PointerPoint pos)
		{
			IsHovered = false;
			return false;
		}

		/// <summary>
		/// On mouse move
		/// </summary>
		/// <param name="modifiers">Supported modifiers for the interaction</param>
		/// <param name="pos">Mouse position</param>
		/// <returns>True if event was handled</returns>
		public bool OnMouseMove(Avalonia.Input.KeyModifiers modifiers, Avalonia.Input.PointerPoint pos)
		{
			if (IsPressed)
			{
				DomViewModel? model = parent.ViewModel;
				if (model is null)
					return false;
				Symbol? symbol = parent.ViewModel?.Symbol;
				if (symbol is null)
					return false;
				long newPrice = model.YToPrice((int)pos.Position.Y);
				// The price is increased until no other level sits on it, so two levels never end
				// on the same price. A level moved onto a run of filled prices is pushed above the
				// whole run.
				while (symbol.PriceLevels.Any(x => x != Source && x.PriceLong == newPrice))
					newPrice++;
				_movedPrice = newPrice;
				// InInteraction marks that a real drag took place; OnMouseUp uses it to choose
				// between applying a new price and removing the level.
				InInteraction = true;
				model.PriceLevelChanged();
				return true;
			}
			return false;
		}

		/// <summary>
		/// On mouse up
		/// </summary>
		/// <param name="modifiers">Supported modifiers for the interaction</param>
		/// <param name="pos">Mouse position</param>
		/// <returns>True if event was handled</returns>
		public bool OnMouseUp(Avalonia.Input.KeyModifiers modifiers, Avalonia.Input.PointerPoint pos)
		{
			if (IsPressed)
			{
				DomViewModel? model = parent.ViewModel;
				Symbol? symbol = model?.Symbol;
				if (symbol is not null)
				{
					if (InInteraction)
					{
						// The new price is written to the level only on release, so while dragging
						// only _movedPrice and the drawing change.
						if (_movedPrice.HasValue)
							symbol.PriceLevels.ChangePrice(Source as PriceLevel, _movedPrice.Value);
					}
					else if (DomViewModel.IsLevelsProcessing || DomViewModel.IsSignalLevelsProcessing)
						symbol.PriceLevels.Remove([Source as PriceLevel]);
				}
				// The flags and the redraw request are reset even when the symbol is missing, so
				// the element never stays stuck in the pressed state nor drawn at the pressed price.
				_movedPrice = null;
				InInteraction = false;
				IsPressed = false;
				model?.PriceLevelChanged();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Disposes the element
		/// </summary>
		public void Dispose() { }

		/// <summary>
		/// Disables interaction mode for the element
		/// </summary>
		/// <remarks>
		/// Set off all interaction flags
		/// </remarks>
		internal void DisableInteraction()
		{
			IsPressed = InInteraction = false;
		}

		/// <summary>
		/// Prepares rendering commands for current element
		/// </summary>
		/// <param name="res">The list to store carried out rendering commands</param>
		/// <param name="domOptions">DOM render options</param>
		/// <param name="fullBounds">Full element bounds</param>
		/// <param name="mobileIconRight">Right position of the notification icon</param>
		/// <param name="drawIcon">Indicates if icon need to be draw</param>
		/// <remarks>During the preparation phase the bounds which contain the element icon is updated as well, which is later needed to interact with the element specifically with the icon.</remarks>
		internal void BuildFrame(
			ref List<IRenderCommand> res,
			DomRenderOptions domOptions,
			SkiaSharp.SKRect fullBounds,
			float mobileIconRight, bool drawIcon = true
			)
		{
			var model = parent.ViewModel;
			var owner = model?.OwnerWindow;
			if (model is null || owner is null)
				return;

			// While dragging, the line is drawn at _movedPrice instead of the stored price, which
			// gives live feedback before the change is applied.
			int y = model.PriceToY(
				domOptions.MiddlePrice,
				domOptions.ScalePrice,
				_movedPrice ?? Source.PriceLong,
				domOptions.MiddleY);

			DashStyleModel source = DashStyleModel.DashStyles[Source.DashStyle];
			DashStyleModel dashStyle = new(source, 1.0);
			Avalonia.Media.Color drawingColor = Source.VisibleColor;
			// Rendering DPI against the 96 DPI base: at 144 DPI the scale is 1.5 and the inverse
			// is about 0.667.
			float fDpiScale = owner.RenderDPI / 96.0f, invDpiScale = 1 / fDpiScale;
			// Y is snapped to whole device pixels and then converted back to logical units.
			float _y = VisualArea.FastRound(y * fDpiScale) * invDpiScale;
			// A line with an odd device-pixel thickness is shifted by half a device pixel so it
			// fills whole pixel rows instead of blurring across two. For example, thickness 1 at
			// 144 DPI rounds to 2 (even) and gets no shift.
			if ((VisualArea.FastRound(Source.Thick * fDpiScale) & 0x1) == 0x1)
				_y += invDpiScale * 0.5f;

			DrawLineCommand.Add(res,
				new(fullBounds.Left, _y),
				new(fullBounds.Right, _y),
				RenderInfo.GetDrawSkPaint(
				model, drawingColor, Source.Thick, 0, false, dashStyle)
				);

			// Non-short-circuit & on bools; the result is the same as &&.
			if (Source.Type is PriceLevelType.ServerAlert & drawIcon)
			{
				int iconSize = model.MobileNotificationIconSize;
				MobileNotificationIcon.Add(res, mobileIconRight - (iconSize / 2.0f), y,
					iconSize, RenderInfo.GetBlendPaint(model, drawingColor));
			}

			if (!DomViewModel.IsSignalLevelsProcessing)
				_activableArea = null;
			if (Source.Type is (PriceLevelType.ServerAlert or PriceLevelType.Simple)
				&& DomViewModel.IsSignalLevelsProcessing
				&& drawIcon)
			{
				// The toggle is a 16x16 box ending 4 px before the right edge and centred on the
				// line; the same rectangle is stored for the hit test in OnMouseDown.
				_activableArea = new(fullBounds.Right - 20, y - 8, fullBounds.Right - 4, y + 8);
				SkiaSharp.SKPath path = SkiaSharp.SKPath.ParseSvgPathData(_kMobileNotificationIcon);
				path.MoveTo(9, 9);
				// Moves the icon path to the left of the toggle box and 6 px above the line.
				path.Offset(fullBounds.Right - 18, y - 6);
				DrawOvalCommand.Add(res, _activableArea.Value,
					RenderInfo.GetFillPaint(model, drawingColor));
				DrawPath2Command.Add(res, path,
					RenderInfo.GetDrawSkPaint(model, Avalonia.Media.Colors.White, 0.5f));
			}
		}
	}
}
