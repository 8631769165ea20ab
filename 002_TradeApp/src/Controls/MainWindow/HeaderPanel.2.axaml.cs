using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradeApp.Core.Configuration;
using TradeApp.Core.Localization;
using Avalonia.Controls.Primitives;
using TradeApp.Core.Notifications.Models;
using TradeApp.Core.Notifications;
using Avalonia.Threading;
using TradeApp.Core.Utils;
using Avalonia.Media;
using TradeApp.Core.Notifications.Enum;
using TradeApp.Core.Markets;
using Avalonia.Controls.Shapes;
using static TradeApp.Core.Services.Emulators.Processor;
using TradeApp.Core.Connection.Enum;
using TradeApp.Core.Models.Markets;
using TradeApp.Core.Connection.Interface;
using TradeApp.Core.Markets.Models;
using TradeApp.Core.Markets.Cached;
using TradeApp.Core.Connection;
using TradeApp.Core.Settings;
using TradeApp.Core.Controllers;
using TradeApp.Core.Settings.Models;
using TradeApp.Core.Events.Services;
using TradeApp.Core.Settings.Models.Interface;
using TradeApp.Core.Interfaces.Connection;

namespace TradeApp.Controls.MainWindow;

public partial class HeaderPanel : UserControl
{
}
