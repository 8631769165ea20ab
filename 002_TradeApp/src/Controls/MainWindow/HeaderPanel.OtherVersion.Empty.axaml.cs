using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradeApp.Core.Configuration;
using TradeApp.Core.Localization;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using TradeApp.Core.Utils;
using Avalonia.Media;
using Avalonia.Controls.Shapes;

namespace TradeApp.Controls.MainWindow;

public partial class HeaderPanel : UserControl
{
}
