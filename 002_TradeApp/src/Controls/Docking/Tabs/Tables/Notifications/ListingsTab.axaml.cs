/*
 * Hosts a listings table inside a dock tab and links it to the enclosing tab strip item and to its
 * view model. On attach it subscribes to theme changes and to pointer presses on the ancestor
 * DocumentTabStripItem, and the detach override removes both, so the two overrides must stay
 * paired. Assigning a ListingsTableViewModel as DataContext sets the alerted-tab background and
 * hands this control to the view model through SetupTab. Right clicks on the tab open a context
 * menu, and the title text box leaves renaming mode on Enter or when it loses focus.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Diagnostics;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using TradeApp.Core;
using TradeApp.Core.Utils;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.ViewModels.Tables.Notifications;

namespace TradeApp.Controls.Docking.Tabs.Tables.Notifications
{
  public partial class ListingsTab : UserControl
  {
    private readonly TabAlertedAnimationProcessor _alertedTabAnimationProcessor;

    private ListingsTableViewModel _viewModel;

    /// <summary>
    /// Stored so that detaching unsubscribes from the same tab item that was found on attach.
    /// </summary>
    private DocumentTabStripItem _documentTabStripItem;

    public ListingsTab()
    {
      InitializeComponent();
      _alertedTabAnimationProcessor = new TabAlertedAnimationProcessor(this);
    }

    internal void SetAlertedState()
    {
      // The global animation flag is raised only when the processor returns true; a false result
      // leaves the flag unchanged rather than clearing it.
      if (_alertedTabAnimationProcessor.SetAlertedState())
      {
        SymbolsManager.IsAnimated = true;
      }
    }

    internal void ResetAlertedState()
    {
      _alertedTabAnimationProcessor.ResetAlertedState();
    }

    internal void RestoreAlertedState()
    {
      _alertedTabAnimationProcessor.RestoreAlertedState();
    }

    #region Override Methods
    /// <inheritdoc />
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
      base.OnAttachedToVisualTree(e);

      ProgramCore.ThemesManager.OnDOMThemeChanged += OnThemeChanged;

      // No ancestor tab item may be found, in which case no right-click handler is attached and
      // null is stored.
      DocumentTabStripItem documentTabStripItem = this.FindAncestorOfType<DocumentTabStripItem>();
      if (documentTabStripItem != null)
        documentTabStripItem.PointerPressed += OnPointerPressed;
      _documentTabStripItem = documentTabStripItem;
    }

    /// <inheritdoc />
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
      ProgramCore.ThemesManager.OnDOMThemeChanged -= OnThemeChanged;

      if (_documentTabStripItem != null)
        _documentTabStripItem.PointerPressed -= OnPointerPressed;
      _documentTabStripItem = null;

      base.OnDetachedFromVisualTree(e);
    }

    /// <inheritdoc />
    protected override void OnDataContextChanged(EventArgs e)
    {
      base.OnDataContextChanged(e);

      // Any other DataContext type yields null, and then the context menu and the close button do
      // nothing.
      _viewModel = DataContext as ListingsTableViewModel;

      if (_viewModel != null)
      {
        // The brush is built from the current default alerts background; OnThemeChanged rebuilds
        // it the same way after a theme switch.
        _alertedTabAnimationProcessor.InitAlertedTabBackColor(new Avalonia.Media.SolidColorBrush(DomViewModel.DefaultSettings.AlertsTabBackground));

        _viewModel.SetupTab(this);
      }
    }
    #endregion
    #region Handlers
    private void OnPointerPressed(object sender, PointerPressedEventArgs a)
    {
      PointerPoint point = a.GetCurrentPoint(this);
      // The point is taken relative to this control, so the menu opens where the tab was clicked.
      if (!UserControlUtility.IsRightButtonClicked(point, a.KeyModifiers))
        return;

      ProgramCore.ContextMenuManager.ShowContextMenu(GetContextMenu(), this, point.Position, null);
    }
    #region ContextMenu
    private ContextMenuWindow GetContextMenu()
    {
      // Without a view model this returns null, and that null is passed straight to
      // ShowContextMenu.
      if (_viewModel == null) return default;

      List<Control> list = [];

      list.AddRange(ContextMenuManager.InitializeBaseContextMenuItems(_viewModel));

      return new ContextMenuWindow(list)
      {
        WindowStartupLocation = WindowStartupLocation.Manual
      };
    }

    #endregion
    private void OnTextBoxKeyDown(object sender, KeyEventArgs a)
    {
      if (a.Key != Key.Enter)
        return;

      if (DataContext is IRenameViewModel viewModel)
        viewModel.IsRenamingMode = false;
    }

    private void OnTextBoxPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs a)
    {
      if (TitleTextBox == null)
        return;

      // When the box becomes visible a rename starts: the caret moves to the end, all text is
      // selected and focus moves into the box. When keyboard focus leaves the box, the else branch
      // ends renaming, as Enter does in OnTextBoxKeyDown.
      if (string.Equals(a.Property.Name, nameof(Visual.IsVisible), StringComparison.Ordinal) && TitleTextBox.IsVisible)
      {
        Dispatcher.UIThread.Invoke(() =>
        {
          // For a title of "Listings" the caret goes to index 8 before everything is selected;
          // null text gives 0.
          TitleTextBox.CaretIndex = TitleTextBox.Text?.Length ?? 0;
          TitleTextBox.SelectAll();
          TitleTextBox?.Focus();
        });
      }
      else if (string.Equals(a.Property.Name, nameof(InputElement.IsKeyboardFocusWithin), StringComparison.Ordinal) && !TitleTextBox.IsKeyboardFocusWithin)
      {
        if (DataContext is IRenameViewModel viewModel)
          viewModel.IsRenamingMode = false;
      }
    }

    private void OnThemeChanged(object sender, DOMThemeChangedEventArgs a)
    {
      _alertedTabAnimationProcessor.OnThemeChanged(new Avalonia.Media.SolidColorBrush(DomViewModel.DefaultSettings.AlertsTabBackground));
    }

    private void OnCloseButtonClick(object sender, Avalonia.Interactivity.RoutedEventArgs a)
    {
      if (_viewModel == null) return;

      // The dock factory closes the tab, using the view model as the dockable.
      ProgramCore.DockingManager.GetFactory().CloseDockable(_viewModel);
    }
    #endregion
  }
}
