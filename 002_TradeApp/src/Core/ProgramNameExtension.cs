/*
 * Lets XAML markup get the application name from Program.DefaultAppName.
 */
using System;
using Avalonia.Markup.Xaml;

namespace TradeApp.Core;

public class ProgramNameExtension : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return Program.DefaultAppName;
    }
}
