namespace TradeApp.Core.Utils;

internal static class NumbersUtility
{
   /// <summary>
   /// Rounds a number to N significant digits.
   /// </summary>
   /// <param name="value">Number to round.</param>
   /// <param name="digits">How many significant digits to keep.</param>
   /// <returns>Rounded number.</returns>
   public static decimal RoundToSignificantDigits(decimal value, int digits)
   {
      // Zero is returned early because Log10 of zero is undefined.
      if (value == 0.0M)
         return 0.0M;

      // Number of integer digits, e.g. 1234.5 gives 4 and 0.0123 gives -1.
      var magnitude = ((int) Math.Floor(Math.Log10((double) Math.Abs(value))) + 1);
      var decimals = digits - magnitude;

      // Negative decimals clamp to 0, so 1234.5 with 2 digits becomes 1235, not 1200; 0.0123 with
      // 2 digits becomes 0.012.
      return Math.Round(value, decimals < 0 ? 0 : decimals, MidpointRounding.AwayFromZero);
   }
}
