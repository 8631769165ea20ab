namespace TradeApp.Core.HotKeys
{
    internal partial class HotkeyCommand
    {
        /// <summary>
        /// A main-window command named after its class, with its default hot key.
        /// </summary>
        protected HotkeyCommand(Arguments arguments, HotKey? defaultValue) : this()
        {
            Name = TitleKey = GetType().Name;
            ToolTipKey = Name + HintKey;
            DefaultValue = defaultValue;
            CommandParameter = arguments;
            HandledList.Add(typeof(ViewModels.MainWindowViewModel));
        }
    }
}
