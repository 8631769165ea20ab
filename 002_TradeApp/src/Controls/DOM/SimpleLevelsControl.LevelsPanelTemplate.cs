/*
 * Supplies the levels control's panel: each Build call creates and returns a new, empty StackPanel
 * typed as object.
 */
using System;
using Avalonia.Controls;

namespace TradeApp.Controls.DOM;

public partial class SimpleLevelsControl : UserControl
{
    private static class LevelsPanelTemplate
    {
        public static object Build(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            return panel;
        }
    }
}
