/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia.Controls;

namespace TradeApp.Controls.Docking
{
  public partial class EmptyDocumentControl : UserControl
  {
    public EmptyDocumentControl()
    {
      // Loads the paired AXAML markup, so child controls exist after construction.
      InitializeComponent();
		}
  }
}
