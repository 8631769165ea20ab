/*
 * User control whose code only loads its markup when constructed.
 */
using Avalonia.Controls;

namespace TradeApp.Controls
{
    public partial class LoadingIndicator : UserControl
    {
        public LoadingIndicator()
        {
            InitializeComponent();
        }
    }
}
