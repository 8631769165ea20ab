/*
 * Chooses a message's text brush from two bound flags, from-nickname and viewed, dimming only
 * unviewed nickname messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using TradeApp.Core.Utils;

namespace TradeApp.Controls.MainWindow.BraroroMessages.Converters;

internal sealed class ViewedMessageForegroundConverter : IMultiValueConverter
{
    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        // With fewer than two bound values, the dimmer brush is used.
        if (values.Count < 2)
        {
            return ColorsUtility.GetBrush("text_02_brush");
        }

        // A non-bool value, such as an unset binding, counts as false.
        bool fromNickname = values[0] is bool b1 && b1;
        bool viewed       = values[1] is bool b2 && b2;

        // if viewed: full color
        if (viewed)
            return ColorsUtility.GetBrush("text_01_brush");

        // otherwise: fade depend on the type of the sender
        if (!fromNickname)
            return ColorsUtility.GetBrush("text_01_brush");

        // Reached only for (true, false): from a nickname and not yet viewed.
        return ColorsUtility.GetBrush("text_02_brush");
    }
}
