/*
 * Captures a window's title, size and screen position as a database row. The parameterless
 * constructor sets only ID, while the capturing constructor gives each snapshot a fresh GUID.
 */
using Avalonia.Controls;
using System.ComponentModel.DataAnnotations;
using TradeApp.Core.Utils;

namespace TradeApp.Models.Configuration.Layout
{
    internal sealed class DBWindow
    {
        [Key]
        public string ID { get; set; }
        public string Title { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int LocationX { get; set; }
        public int LocationY { get; set; }
        public bool IsTopMost { get; set; }
        public WindowState WindowState { get; set; }

        public DBWindow()
        {
            this.ID = string.Empty;
        }

        public DBWindow(Window owner)
        {
            // The ID comes from a new GUID rather than from the window, so capturing the same
            // window twice yields two distinct rows.
            this.ID = GuidUtility.GenerateNotCryptoQualityGuid().ToString();

            // Invoke blocks until the UI thread has read the window's properties. Position is in
            // integer pixels, which matches the int location fields.
            Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
            {
                this.Title = owner.Title;
                this.Width = owner.Width;
                this.Height = owner.Height;
                this.LocationX = owner.Position.X;
                this.LocationY = owner.Position.Y;
            });
        }
    }
}
