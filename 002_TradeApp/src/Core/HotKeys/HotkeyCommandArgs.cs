/*
 * Carries to a hotkey command the window it serves, whether the key was released, and a list of
 * extra arguments.
 */
using System.Collections.Generic;
using TradeApp.Core.Interfaces;
namespace TradeApp.Core.HotKeys
{
    internal struct HotkeyCommandArgs
    {
        public HotkeyCommandArgs(IWindow parent, bool isKeyUp = true)
        {
            IsKeyUp = isKeyUp;
            Window = parent;
            // Only this constructor creates the list; default(HotkeyCommandArgs) leaves Args null.
            Args = [];
        }

        public IWindow Window { readonly get; set; }
        public bool IsKeyUp { readonly get; set; }
        public List<object> Args { readonly get; set; }
    }
}
