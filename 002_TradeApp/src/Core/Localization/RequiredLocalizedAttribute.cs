/*
 * Uses ErrorMessage as a localization key and returns the translated text, or an empty message
 * when none is set.
 */
using System.ComponentModel.DataAnnotations;

namespace TradeApp.Core.Localization
{
    public class RequiredLocalizedAttribute : RequiredAttribute
    {
        public override string FormatErrorMessage(string name)
        {
            if (ErrorMessage != null)
                return ProgramCore.Localizer[ErrorMessage];
            return string.Empty;
        }
    }
}
