using System;
using Avalonia;
using Avalonia.Controls;
using Dock.Avalonia.Controls;
using Dock.Model.Avalonia.Controls;
using TradeApp.Core.Utils;
using TradeApp.ViewModels;

namespace TradeApp.Windows;

/// <summary>
/// The list of all tabs of one document dock, opened below its tab-strip button; choosing a tab
/// activates it and closes the list, and so does leaving the list.
/// </summary>
internal sealed partial class DocumentTabsSelectorWindow : Window
{
    /// <summary>
    /// The markup compiler asks for a public parameterless constructor.
    /// </summary>
    public DocumentTabsSelectorWindow() => InitializeComponent();

    internal DocumentTabsSelectorWindow(DocumentDock documentDock, DocumentTabStrip documentTabStrip, PixelPoint buttonScreenPosition)
    {
        InitializeComponent();

        // The list is no taller than 80 % of the screen the button is on.
        if (UserControlUtility.GetScreen(this, buttonScreenPosition) is { } screen)
            MaxHeight = Math.Min(MaxHeight, screen.WorkingArea.Height * 0.8 / screen.Scaling);

        DataContext = new DocumentTabsSelectorWindowViewModel(this, documentDock, documentTabStrip);
    }

    internal void CloseWindow() => Close();

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // A click outside the list deactivates it, which closes it like a menu.
        Deactivated += (_, _) => CloseWindow();
    }
}
