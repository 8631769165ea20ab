using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.VisualTree;
using System;
using System.Linq;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.DOM.Leverages;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Controls.DOM
{
	/// <summary>
	///     Popup выбора плеча.
	/// </summary>
	internal sealed partial class DOMLeveragesPopup : UserControl
	{
		#region Поля

		/// <summary>
		///     Флаг подтверждения выбора (чтобы не применять значение при закрытии).
		/// </summary>
		private bool _isConfirmed;

		/// <summary>
		///     ViewModel Попапа.
		/// </summary>
		private DOMLeveragesPopupViewModel? _vm;

		/// <summary>
		///     ViewModel для DOM.
		/// </summary>
		private readonly DomViewModel? _vmDom;

		#endregion

		#region Методы

		public DOMLeveragesPopup(DomViewModel domViewModel)
		{
			this.InitializeComponent();
			_vmDom = domViewModel;
			// The same DomViewModel feeds the popup ViewModel and receives the chosen leverage.
			this.DataContext = _vm = new(domViewModel);
		}

		/// <summary>
		///     Выделить цифры в поле ввода.
		/// </summary>
		internal void OnPopupOpen()
		{
			UserControlUtility.NumericUpDownSelectAll(this.LeverageNumeric);
		}

		/// <summary>
		///     Обработчик события отображения Попапа.
		/// </summary>
		protected override void OnLoaded(RoutedEventArgs e)
		{
			base.OnLoaded(e);

			//Прокрутка списка кнопок плеч к выбранному плечу
			var vm = this._vm?.Leverages.FirstOrDefault(x => x.IsChecked);
			if (vm == null) return;
			// The container may not exist yet if the item is not realized; then no scrolling
			// happens.
			if (this.LeverageButtonsItemsControl.ContainerFromItem(vm) is not Control button) return;
			button.BringIntoView();
		}

		/// <summary>
		///     Обработчик события отсоединения от визуального дерева.
		/// </summary>
		protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
		{
			//Плечо не задано -> то задать его с текущего значения из Попапа
			if (!_isConfirmed)
			{
				var vm = this._vm;
				if (vm != null && _vmDom != null)
					_vmDom.SetLeverage(Math.Max(vm.MinLeverage, Math.Min(vm.MaxLeverage, vm.CurrentLeverage.Value)));
			}

			base.OnDetachedFromVisualTree(e);
		}

		/// <summary>
		///     Обработчик щелчка по кнопке выбора плеча.
		/// </summary>
		private void LeverageButton_OnClick(object? sender, RoutedEventArgs e)
		{
			if (sender is not ToggleButton tb) return;
			if (tb.DataContext is DOMLeverageValueViewModel vm)
				_vmDom?.SetLeverage(vm.Leverage);

			// Set before closing so that the detach handler does not overwrite the clicked preset
			// with the typed value.
			this._isConfirmed = true;
			ContextMenuManager.CloseContextMenu(_vmDom!.LeveragesMenuId);

		}

		/// <summary>
		///     Обработчик события нажатия клавиши.
		/// </summary>
		private void LeverageNumeric_OnKeyDown(object? sender, KeyEventArgs e)
		{
			var vm = this._vm;
			if (vm is null || this._vmDom is null) return;
			if (e.Key == Avalonia.Input.Key.Enter)
			{
				// The same clamp as on close; the value is applied before closing, and
				// _isConfirmed stays false, so the detach handler applies the clamped value once
				// more.
				this._vmDom.SetLeverage(Math.Max(vm.MinLeverage, Math.Min(vm.MaxLeverage, vm.CurrentLeverage.Value)));
				ContextMenuManager.CloseContextMenu(_vmDom!.LeveragesMenuId);

				// Marked handled so the number field does not process Enter or Escape further.
				e.Handled = true;
				return;
			}

			if (e.Key == Avalonia.Input.Key.Escape)
			{
				// Escape only closes; with _isConfirmed false the detach handler still applies the
				// typed value.
				ContextMenuManager.CloseContextMenu(_vmDom!.LeveragesMenuId);
				e.Handled = true;
				return;
			}
		}

		#endregion
	}
}
