/*
 * Turns enum values into display text: the localised description where the value has one,
 * otherwise the value's AsString form. Converting back always gives an empty string.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using Braroro.Utils;

namespace TradeApp.Core.Converters.XAML
{
    internal sealed class EnumDescriptionConverter : IValueConverter
    {
        public static string GetEnumDescription(Enum enumValue)
        {
            string description = enumValue.GetDescription();
            // A blank or whitespace description falls back to AsString, and that text is not
            // passed through the localizer.
            return string.IsNullOrWhiteSpace(description) ? enumValue.AsString() : ProgramCore.Localizer[description];
        }

        #region IValueConverter Members

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and non-enum values display as an empty string.
            return (value is not Enum enumValue) ? string.Empty : GetEnumDescription(enumValue);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }

        #endregion
    }
}
