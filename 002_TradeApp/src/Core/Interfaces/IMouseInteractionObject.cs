/*
 * Contract for a UI element that takes part in mouse handling. It states which actions it
 * supports, which cursors to show, whether an interaction is in progress and which element is its
 * parent.
 */
using System;
using Avalonia;
using Avalonia.Input;

namespace TradeApp.Core.Interfaces;

internal interface IMouseInteractionObject
{
	[Flags]
	internal enum HandledActions
	{
		None = 0,
		Hover = 1,
		Down = 2,
		Up = 4,
		DoubleClick = 8,
		Move = 16,
		/// <summary>
		/// The sum is 1+2+4+8+16 = 31, so every action bit is set; adding works here because each
		/// bit is distinct.
		/// </summary>
		All = Hover + Down + Up + DoubleClick + Move
	}

	HandledActions SupportsActions { get; }
	Cursor? HoveredCursor { get; }
	Cursor? InteractionCursor { get; }
	bool InInteraction { get; }
	IMouseInteractionObject? ParentElement { get; }

	IMouseInteractionObject? OnMouseHover(Point cursorLocation);
	bool OnMouseMove(KeyModifiers modifiers, PointerPoint cursorLocation);
	bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos);
	bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos);
	bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos);
	bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos);
	bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos);
}
