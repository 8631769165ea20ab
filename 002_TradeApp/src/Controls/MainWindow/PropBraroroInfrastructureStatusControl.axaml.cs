/*
 * Each time the control joins the visual tree it builds a new view model and binds it as
 * DataContext. Leaving the tree disposes that view model and clears the binding.
 */
using Avalonia.Controls;
using TradeApp.ViewModels.Controls.MainWindow;

namespace TradeApp.Controls.MainWindow;

public sealed partial class PropBraroroInfrastructureStatusControl : UserControl, IDisposable
{
	private PropBraroroInfrastructureStatusViewModel? viewModel;

	public PropBraroroInfrastructureStatusControl()
	{
		InitializeComponent();
	}

	public void Dispose()
	{
		viewModel?.Dispose();
		viewModel = null;
		DataContext = null;
		GC.SuppressFinalize(this);
	}

	protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		viewModel = new PropBraroroInfrastructureStatusViewModel();
		DataContext = viewModel;
		IsVisible = true;
	}

	protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
	{
		// Disposing here means a later reattach starts with a freshly created view model instead
		// of reusing a disposed one.
		Dispose();
		base.OnDetachedFromVisualTree(e);
	}
}
