using System.ComponentModel;

namespace TradeApp.Setup.BA.Common
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the name given.
    /// </summary>
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
