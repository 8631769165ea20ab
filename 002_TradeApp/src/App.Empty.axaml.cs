using Avalonia;
using Avalonia.Controls;
using Avalonia.Themes.Fluent;
namespace TradeApp;
public partial class App : Application
{
   
	
}
