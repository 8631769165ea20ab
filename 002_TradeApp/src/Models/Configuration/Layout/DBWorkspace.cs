/*
 * Captures a root dock's window as a database row, keyed by the root dock's Id, so the workspace
 * can be reopened with its size, location, state, scaling and dock mode. When values are missing
 * the code picks defaults: no window gives a 500×500 normal window at the origin, and NaN sizes or
 * coordinates become 500 or 0.
 */
using Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using System.ComponentModel.DataAnnotations;
using TradeApp.Core;
using TradeApp.ViewModels;

namespace TradeApp.Models.Configuration.Layout
{
    internal sealed class DBWorkspace
    {
        [Key]
        public string ID { get; set; }
        public string Title { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Scaling { get; set; }
        public double LocationX { get; set; }
        public double LocationY { get; set; }
        public DockMode Dock { get; set; }
        public bool IsTopMost { get; set; }
        public WindowState WindowState { get; set; }

        public DBWorkspace()
        {
            this.ID = string.Empty;
            this.Title = string.Empty;
        }

        public DBWorkspace(IRootDock owner)
        {
            this.ID = owner.Id;
            this.Title = owner.Window?.Title ?? string.Empty;
            // A root dock without a window still gets a full row, so loading code always finds
            // usable numbers.
            if (owner.Window == null)
            {
                this.Width = this.Height = 500;
                this.LocationX = this.LocationY = 0;
                this.WindowState = WindowState.Normal;
                this.IsTopMost = false;
            }
            else
            {
                // NaN means no explicit size is set. For example, a NaN width with a height of 300
                // is stored as 500×300.
                this.Width = double.IsNaN(owner.Window.Width) ? 500 : owner.Window.Width;
                this.Height = double.IsNaN(owner.Window.Height) ? 500 : owner.Window.Height;
                this.IsTopMost = owner.Window.Topmost;
                // Only MainWindowViewModel supplies LastPosition and WindowState. Any other window
                // type is stored at 0,0 in Normal state.
                if (owner.Window is MainWindowViewModel mainWindow)
                {
                    this.LocationX = double.IsNaN(mainWindow.LastPosition.X) ? 0 : mainWindow.LastPosition.X;
                    this.LocationY = double.IsNaN(mainWindow.LastPosition.Y) ? 0 : mainWindow.LastPosition.Y;
                    this.WindowState = mainWindow.WindowState;
                }
                else
                {
                    this.LocationX = this.LocationY = 0;
                    this.WindowState = WindowState.Normal;
                }
            }

            // If the host is not an Avalonia Window, or no top level is found, topLevel is null
            // and Scaling falls back to 1.
            var topLevel = TopLevel.GetTopLevel(owner.Window?.Host as Window);
            // On macOS, scaling is always stored as 1, whatever the render scaling reports.
            this.Scaling = ProgramCore.IsMacOS ? 1 : topLevel?.RenderScaling ?? 1;

            this.Dock = owner.Dock;
        }
    }
}
