/*
 * A mutable value type pairing a display title with a font name; copies are independent.
 */
namespace TradeApp.Models.Configuration
{
    internal struct FontInfo
    {
        public FontInfo(string userTitle, string fontName)
        {
            UserTitle = userTitle;
            FontName = fontName;
        }

        public string UserTitle { get; set; }
        public string FontName { get; set; }
    }
}
