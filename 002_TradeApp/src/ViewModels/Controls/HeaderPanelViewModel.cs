using Avalonia.Controls;

using ReactiveUI;

using TradeApp.Core;

namespace TradeApp.ViewModels.Controls;

/// <summary>
/// Represents the view model for the header panel.
/// </summary>
/// <seealso cref="ReactiveUI.ReactiveObject" />
internal sealed class HeaderPanelViewModel
  : ViewModelBase
  {
  /// <summary>
  /// The show hide button
  /// </summary>
  private bool _showHideButton = true;

  /// <summary>
  /// The show maximize button
  /// </summary>
  private bool _showMaximizeButton = true;

  /// <summary>
  /// The show close button
  /// </summary>
  private bool _showCloseButton = true;

  /// <summary>
  /// The show MacOS menu panel
  /// </summary>
  private bool _showMacOSMenuPanel;

  /// <summary>
  /// Gets a value indicating whether this instance is macOS.
  /// </summary>
  /// <value>
  ///   <c>true</c> if this instance is macOS; otherwise, <c>false</c>.
  /// </value>
  internal bool IsMacOS => ProgramCore.IsMacOS;

  /// <summary>
  /// Initializes a new instance of the <see cref="HeaderPanelViewModel"/> class.
  /// </summary>
  public HeaderPanelViewModel( )
    { }

  /// <summary>
  /// Initializes a new instance of the <see cref="HeaderPanelViewModel"/> class.
  /// </summary>
  /// <param name="showClose">if set to <c>true</c> [show close].</param>
  /// <param name="showHide">if set to <c>true</c> [show hide].</param>
  /// <param name="showMaximize">if set to <c>true</c> [show maximize].</param>
  public HeaderPanelViewModel( bool showClose, bool showHide, bool showMaximize )
    {
    // The values go through the setters, so change notifications are raised. Any that equal the
    // true defaults raise nothing.
    ShowCloseButton = showClose;
    ShowHideButton = showHide;
    ShowMaximizeButton = showMaximize;
    }

  /// <summary>
  /// Gets or sets a value indicating whether [show hide button].
  /// </summary>
  /// <value>
  ///   <c>true</c> if [show hide button]; otherwise, <c>false</c>.
  /// </value>
  public bool ShowHideButton
    {
    get => _showHideButton;
    set => this.RaiseAndSetIfChanged( ref _showHideButton, value );
    }

  /// <summary>
  /// Gets or sets a value indicating whether [show maximize button].
  /// </summary>
  /// <value>
  ///   <c>true</c> if [show maximize button]; otherwise, <c>false</c>.
  /// </value>
  public bool ShowMaximizeButton
    {
    get => _showMaximizeButton;
    set => this.RaiseAndSetIfChanged( ref _showMaximizeButton, value );
    }

  /// <summary>
  /// Gets or sets a value indicating whether [show close button].
  /// </summary>
  /// <value>
  ///   <c>true</c> if [show close button]; otherwise, <c>false</c>.
  /// </value>
  public bool ShowCloseButton
    {
    get => _showCloseButton;
    set => this.RaiseAndSetIfChanged( ref _showCloseButton, value );
    }

  /// <summary>
  /// Gets or sets a value indicating whether [show MacOS menu panel].
  /// </summary>
  /// <value>
  ///   <c>true</c> if [show MacOS menu panel]; otherwise, <c>false</c>.
  /// </value>
  internal bool ShowMacOSMenuPanel
    {
    // Always false on other systems, whatever was set. The stored value is kept for macOS only.
    get => IsMacOS && _showMacOSMenuPanel;
    set => this.RaiseAndSetIfChanged( ref _showMacOSMenuPanel, value );
    }

  /// <summary>
  /// Called when [window state changed].
  /// </summary>
  /// <param name="newState">The new state.</param>
  public void OnWindowStateChanged( WindowState newState )
    {
    // The menu panel is hidden only in full screen. Normal, minimized and maximized states all
    // show it.
    ShowMacOSMenuPanel = newState is not WindowState.FullScreen;
    }
  }
