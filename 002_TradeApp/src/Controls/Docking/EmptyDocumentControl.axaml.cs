using Avalonia.Controls;

namespace TradeApp.Controls.Docking
{
  public class EmptyDocumentControl : UserControl
  {
    internal global::Avalonia.Controls.Button OpenDomButton;
    internal global::Avalonia.Controls.Button OpenChartButton;
    internal global::Avalonia.Controls.Button OpenQuotesButton;
    internal global::Avalonia.Controls.Button OpenGroupsButton;

    /// <summary>
    /// Commands and visibility bind to the inherited DataContext.
    /// </summary>
    public EmptyDocumentControl()
    {
      InitializeComponent();
		}

    /// <summary>
    /// Field lookups use the XAML Name values; renaming a button there leaves its field null.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
      if (loadXaml) {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
      }

      global::Avalonia.Controls.INameScope __nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope((global::Avalonia.LogicalTree.ILogical)this);
      OpenDomButton = (global::Avalonia.Controls.Button)(__nameScope?.Find<global::Avalonia.Controls.Button>("OpenDomButton"));
      OpenChartButton = (global::Avalonia.Controls.Button)(__nameScope?.Find<global::Avalonia.Controls.Button>("OpenChartButton"));
      OpenQuotesButton = (global::Avalonia.Controls.Button)(__nameScope?.Find<global::Avalonia.Controls.Button>("OpenQuotesButton"));
      OpenGroupsButton = (global::Avalonia.Controls.Button)(__nameScope?.Find<global::Avalonia.Controls.Button>("OpenGroupsButton"));
    }
  }
}
