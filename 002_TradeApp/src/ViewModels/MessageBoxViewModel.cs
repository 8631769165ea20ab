using Avalonia.Controls;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.ViewModels.Controls;
using TradeApp.Windows;

namespace TradeApp.ViewModels
{
    /// <summary>
    /// The message box's text, title and answers: Ok and Yes close the box with true, No with false.
    /// </summary>
    internal sealed class MessageBoxViewModel : ViewModelBase
    {
        private readonly Window _owner;

        public MessageBoxViewModel(Window owner, string message, string title, MessageBox.ButtonsType buttonsType)
        {
            _owner = owner;
            Message = message;
            Title = title;
            // Any other buttons type leaves both flags false.
            IsOkButtons = buttonsType == MessageBox.ButtonsType.Ok;
            IsYesNoButtons = buttonsType == MessageBox.ButtonsType.YesNo;
            HeaderButtons = new HeaderPanelViewModel(true, false, false);
            // Closing with a value ends the dialog and hands that value to the caller awaiting
            // ShowDialog.
            OkCommand = ReactiveCommand.Create(() => _owner.Close(true));
            YesCommand = ReactiveCommand.Create(() => _owner.Close(true));
            NoCommand = ReactiveCommand.Create(() => _owner.Close(false));
        }

        internal string Message { get; }
        internal string Title { get; }
        internal bool IsOkButtons { get; }
        internal bool IsYesNoButtons { get; }
        internal bool IsMacOs => ProgramCore.IsMacOS;
        internal HeaderPanelViewModel HeaderButtons { get; }
        internal ReactiveCommand<Unit, Unit> OkCommand { get; }
        internal ReactiveCommand<Unit, Unit> YesCommand { get; }
        internal ReactiveCommand<Unit, Unit> NoCommand { get; }
    }
}
