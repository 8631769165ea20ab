/*
 * Base for view models that implements INotifyPropertyChanged; CallerMemberName fills in the
 * calling property's name, so setters can notify without naming themselves.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TradeApp.ViewModels
{
    internal class ViewModelBase : INotifyPropertyChanged
    {
        #region Events

        public event PropertyChangedEventHandler? PropertyChanged;

        #endregion //Events

        #region Logic

        /// <summary>
        /// Uses the type's default equality comparer and returns true only when it stored a new
        /// value, letting callers raise dependent properties, as UpdateWindowViewModel.Progress
        /// does for ProgressText.
        /// </summary>
        protected bool RaiseAndSetIfChanged<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                RaisePropertyChanged(propertyName);
                return true;
            }
            return false;
        }

        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // With no subscribers, nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion //Logic
    }
}
