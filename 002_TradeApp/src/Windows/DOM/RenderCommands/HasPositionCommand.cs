/*
 * Render command that, when executed, sets the DOM window's HasPosition flag to the value fixed at
 * construction.
 */
using SkiaSharp;
using TradeApp.Controls.Render.Commands;

namespace TradeApp.Windows.DOM.RenderCommands
{
    sealed class HasPositionCommand : IRenderCommand
    {
        private readonly DOMWindow _dom;
        private readonly bool _value;

        public HasPositionCommand(DOMWindow dom, bool value)
        {
            _dom = dom;
            _value = value;
        }

        public void Execute(SKCanvas canvas)
        {
            // The canvas is not used; executing only copies the stored flag onto the window.
            _dom.HasPosition = _value;
        }
    }
}
