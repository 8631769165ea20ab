/*
 * Backs the error screen. Title and Subtitle come either from a compatibility error or from a
 * plain message, and closing shuts down the BA dispatcher so setup ends.
 */
using System.Windows.Input;
using TradeApp.Setup.BA.Common;
using TradeApp.Setup.BA.Localization;

namespace TradeApp.Setup.BA.ViewModels
{
    public class ErrorViewModel : ViewModel
    {
        private string _title;
        private string _subtitle;
        private ICommand _closeCommand;
        private SystemCompatibilityError? _compatibilityError;

        public ErrorViewModel(MainWindowViewModel mainViewModel) : base(mainViewModel)
        {
        }

        public string Title
        {
            get => _title;
            set
            {
                // Equal values return early, so no change notification is raised.
                if (_title == value)
                    return;

                _title = value;

                OnPropertyChanged(nameof(Title));
            }
        }

        public string Subtitle
        {
            get => _subtitle;
            set
            {
                if (_subtitle == value)
                    return;

                _subtitle = value;

                OnPropertyChanged(nameof(Subtitle));
            }
        }

        /// <summary>
        /// Shutting down here ends the BA.Run dispatcher loop, after which the engine is told to
        /// quit.
        /// </summary>
        public ICommand CloseCommand => _closeCommand ?? (_closeCommand = new RelayCommand(param => { Model.Bootstrapper.Dispatcher.InvokeShutdown(); }, param => true));

        public SystemCompatibilityError? CompatibilityError
        {
            get => _compatibilityError;
            set
            {
                // A null value only clears the field and leaves the previous Title and Subtitle in
                // place.
                _compatibilityError = value;

                if (value != null)
                {
                    Title = Localizer.Instance["ErrorViewTitle"];
                    Subtitle = value?.ErrorText();
                }
            }
        }

        internal void SetError(string errorMessage)
        {
            // Clears any earlier compatibility error so the view model reflects only this message.
            _compatibilityError = null;

            Title = Localizer.Instance["ErrorViewTitle"];
            Subtitle = errorMessage;
        }
    }
}
