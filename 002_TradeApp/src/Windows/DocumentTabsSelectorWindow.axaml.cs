using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Dock.Avalonia.Controls;
using Dock.Model.Avalonia.Controls;
using TradeApp.Core.Utils;
using TradeApp.ViewModels;

namespace TradeApp.Windows;

/// <summary>
/// The drop-down list of a document dock's tabs, opened by DocumentTabsSelectorControl: picking an
/// item activates its tab and closes the list, as does leaving the window or Escape.
/// </summary>
internal sealed partial class DocumentTabsSelectorWindow : Window
{
    public DocumentTabsSelectorWindow()
    {
        InitializeComponent();
    }

    /// <param name="anchor">The arrow button's bottom-right corner in screen pixels, where the list opens.</param>
    public DocumentTabsSelectorWindow(DocumentDock documentDock, DocumentTabStrip documentTabStrip, PixelPoint anchor) : this()
    {
        // The list is kept within the working area below the button.
        if (UserControlUtility.GetScreen(this, anchor) is { } screen)
            MaxHeight = Math.Max(100, (screen.WorkingArea.Bottom - anchor.Y) / screen.Scaling);
        DataContext = new DocumentTabsSelectorWindowViewModel(this, documentDock, documentTabStrip);
    }

    internal void CloseWindow() => Close();

    protected override void OnClosed(EventArgs e)
    {
        Deactivated -= OnDeactivated;
        base.OnClosed(e);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Deactivated += OnDeactivated;
    }

    private void OnDeactivated(object? sender, EventArgs e) => Close();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }
}
