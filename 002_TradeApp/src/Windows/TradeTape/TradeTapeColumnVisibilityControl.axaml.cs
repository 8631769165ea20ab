using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace TradeApp.Windows.TradeTape
{
    /// <summary>
    /// Контрол для управления видимостью колонок в промежуточном окне настроек ленты сделок
    /// </summary>
    public partial class TradeTapeColumnVisibilityControl : UserControl
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public TradeTapeColumnVisibilityControl()
        {
            // No code-behind logic; the list and check states come from the bound Items, each with
            // IsChecked and Title.
            InitializeComponent();
        }
    }
}
