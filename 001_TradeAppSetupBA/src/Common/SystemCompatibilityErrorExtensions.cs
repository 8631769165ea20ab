/*
 * Turns a SystemCompatibilityError into its message from the Resources class, which uses
 * Resources.Culture, not Localizer's culture. IsNot64Bit and OldSystem have texts, and any other
 * value yields an empty string.
 */
using TradeApp.Setup.BA.Properties;

namespace TradeApp.Setup.BA.Common
{
    public static class SystemCompatibilityErrorExtensions
    {
        public static string ErrorText(this SystemCompatibilityError systemCompatibilityError)
        {
            string result = "";

            switch (systemCompatibilityError)
            {
                case SystemCompatibilityError.IsNot64Bit:
                    result = Resources.SystemCompatibilityErrorIsNot64Bit; break;
                case SystemCompatibilityError.OldSystem:
                    result = Resources.SystemCompatibilityErrorOldSystem; break;
            }

            return result;
        }
    }
}
