/*
 * Shows the prop infrastructure status panel only while a connection state is current when the
 * control joins the visual tree. On attach, it builds a view model from that state and binds it as
 * the DataContext. On detach, Dispose releases the view model and clears the binding, so each
 * re-attach builds a fresh one.
 */
#nullable disable
namespace TradeApp.Controls.MainWindow
{
  using System;

  using Avalonia;
  using Avalonia.Controls;
  using Avalonia.Input;
  using Avalonia.Media;

  using global::TradeApp.Controls;
  using global::TradeApp.Core;
  using global::TradeApp.TradingSystem.Prop.Infrastructure;
  using global::TradeApp.ViewModels.Controls.MainWindow;

  using System.Runtime.CompilerServices;

  public sealed partial class PropInfrastructureStatusControl : UserControl, IDisposable
  {
    private PropInfrastructureStatusViewModel _viewModel;

    public PropInfrastructureStatusControl()
    {
      this.InitializeComponent();
    }

    public void Dispose()
    {
      this._viewModel?.Dispose();
      this._viewModel = null;
      this.DataContext = null;
      GC.SuppressFinalize(this);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
      base.OnAttachedToVisualTree(e);

      // If the current context is null or of another type, the control hides itself and keeps no
      // view model.
      if (PropInfrastructureContext.Current is not PropInfrastructureConnectionState connectionState)
      {
        this.IsVisible = false;
        return;
      }

      // The callback queues each action onto the Avalonia UI thread instead of running it on the
      // calling thread.
      this._viewModel = new(connectionState, action => Avalonia.Threading.Dispatcher.UIThread.Post(action));
      this.DataContext = this._viewModel;
      this.IsVisible = true;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
      // Disposing here means a later re-attach creates a new view model rather than reusing this
      // one.
      this.Dispose();
      base.OnDetachedFromVisualTree(e);
    }
  }
}
