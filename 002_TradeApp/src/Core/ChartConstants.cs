/*
 * Holds app-wide chart colors as mutable static fields. Order-state and palette colors use
 * System.Drawing form, and trend colors are SkiaSharp SKColor values. The trend fields start from
 * built-in values and are replaced when InitDefault reads them from SettingsHolder.Settings, so
 * code reading them before that call gets the built-in values.
 */
using System.Drawing;
using SkiaSharp;
    
using TradeApp.Core.Enums;

namespace TradeApp.Core
{
    public class OrdersConst
    {
        public static Color Active = Color.DodgerBlue;
        public static Color Filled = Color.DimGray;
        public static Color Canceled = Color.DimGray;
        public static Color CanceledReject = Color.DarkRed;

        public static Color Blue = Color.CadetBlue;
        public static Color Cyan = Color.MediumTurquoise;   //Бирюзовый
        public static Color Gray = Color.DimGray;// Темно-серый
        public static Color Lime = Color.SpringGreen;  //Весенний зеленый
        public static Color Red = Color.IndianRed;   //Индийский красный
        public static Color White = Color.LightGray; // Светло-серый
    }

    public class ColorConst
    {
        /// <summary>
        /// SKColor's uint constructor takes a packed ARGB value; each pair gives an up and a down
        /// variant.
        /// </summary>
        public static SKColor UpTrend = new SKColor(0xFF4ADB9A);
        public static SKColor DownTrend = new SKColor(0xFFFF4E78);

        public static SKColor UpTrendDim = new SKColor(0xFF407954);
        public static SKColor DownTrendDim = new SKColor(0xFF773E4F);

        public static SKColor UpTrendAlpha = new SKColor(0xC81C2F26);
        public static SKColor DownTrendAlpha = new SKColor(0xC8341822);

        public static Color AxisLine = Color.FromArgb(255, 29, 29, 33);

        public static Color DOMBack = Color.FromArgb(255, 22, 22, 26);

        /// <summary>
        /// Overwrites only the six trend colors; AxisLine, DOMBack and the OrdersConst colors keep
        /// their initial values. SKColor is a struct, so a copy taken before this call keeps the
        /// old color.
        /// </summary>
        public static void InitDefault()
        {
            var settings = SettingsHolder.Settings;

            UpTrend = settings.GetDrawUpTrendColor();
            DownTrend = settings.GetDrawDownTrendColor();

            UpTrendDim = settings.GetDrawUpTrendColorDim();
            DownTrendDim = settings.GetDrawDownTrendColorDim();

            UpTrendAlpha = settings.GetDrawUpTrendColorAlpha();
            DownTrendAlpha = settings.GetDrawDownTrendColorAlpha();
        }
    }
}
