/*
 * Authorization form control whose top bar lets the user drag the window that hosts it.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace TradeApp.Controls.Authorization
{
	public partial class AuthorizationFormControl : UserControl
	{
		public AuthorizationFormControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Dragging only starts when the control's top level is a Window; otherwise the press is
		/// ignored.
		/// </summary>
		private void TopBar_PointerPressed(object? sender, PointerPressedEventArgs e)
		{
			// Начало перемещения окна за верхнюю панель
			if (TopLevel.GetTopLevel(this) is Window win)
				win.BeginMoveDrag(e);
		}
	}
}
