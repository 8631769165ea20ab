/*
 * Hosts a watchlist table and tracks its view model through the data context. On detach or
 * disposal it drops the view model's owner link and disposes the table, and it can tint an alert
 * border.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Controls.Tables.Watchlist;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.Windows.Tables.Watchlist
{
	internal sealed partial class WatchlistWindow : UserControl, IWindow, IDisposable
	{
		public WatchlistWindow()
		{
			InitializeComponent();
		}

		public WatchlistTable TableControl => WatchlistTable;
		public HotkeyType HotkeyType => HotkeyType.Watchlist;
		
		private WatchlistViewModel ViewModel { get; set; }

		public void Dispose()
		{
			if (ViewModel is not null)
			{
				// The row link is only cut when this control is the current owner, so disposing a
				// stale view leaves another owner's link intact.
				if (Equals(ViewModel?.OwnerControl, this))
				{
					ViewModel.UnlinkRecordsRow();

					ViewModel.OwnerControl = null;
					ViewModel = null;
				}
			}
			
			WatchlistTable.Dispose();
			
			GC.SuppressFinalize(this);
		}

		internal void Highlight(bool isActive)
		{
			var alertBorder = this.FindControl<Border>("AlertBorder");

			if (alertBorder is null)
			{
				return;
			}

			alertBorder.Background = isActive ? ColorsUtility.GetBrush("alpha_3_brush") : Avalonia.Media.Brushes.Transparent;
		}
		
		protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
		{
			Dispose();
			
			// Dispose clears ViewModel only when this control owned it, so the tab reset here runs
			// only for a view model owned elsewhere.
			ViewModel?.SetupTab(null);
			
			base.OnDetachedFromVisualTree(e);
		}

		protected override void OnDataContextChanged(EventArgs e)
		{
			ViewModel = this.DataContext as WatchlistViewModel;

			base.OnDataContextChanged(e);
		}
	}
}
