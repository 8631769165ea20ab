/*
 * Keeps the list of a DOM's signal levels that are either not yet activated or repeatable, in step
 * with the symbol's level collection. Setting the DOM moves the add, remove and change
 * subscriptions to the new symbol and rebuilds the list. Each add or remove event, and each change
 * that moves a level into or out of the list, rebuilds it again and tries to keep the selected row
 * position. Rebuilds and deactivation dispose the row view models so they detach from their
 * levels.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using Avalonia.Collections;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.DOM
{
    internal sealed class SignalLevelsViewModel : ViewModelBase
    {
        private DomViewModel _domViewModel;
        private PriceLevelViewModel _selectedLevel;
        /// <summary>
        /// Row to select after the next rebuild; -1 means no row was requested. UpdateSource resets
        /// it to -1 after use.
        /// </summary>
        private int _selectedIndex;
        private SolidColorBrush _text02Brush;
        private readonly AvaloniaList<PriceLevelViewModel> _levels;

        public SignalLevelsViewModel()
        {
            _selectedIndex = -1;
            _levels = new AvaloniaList<PriceLevelViewModel>(20);
        }

        public AvaloniaList<PriceLevelViewModel> Levels => _levels;

        public PriceLevelViewModel SelectedLevel
        {
            get => _selectedLevel;
            set => this.RaiseAndSetIfChanged(ref _selectedLevel, value, nameof(SelectedLevel));
        }

        internal DomViewModel DOMViewModel
        {
            get => _domViewModel;
            set
            {
                if (ReferenceEquals(_domViewModel, value))
                {
                    return;
                }
                // Unsubscribes from the old symbol before switching, so its collection stops
                // calling into this instance.
                if (DOMViewModel?.Symbol != null)
                {
                    DOMViewModel.Symbol.PriceLevels.OnLevelAdded -= OnLevelAdded;
                    DOMViewModel.Symbol.PriceLevels.OnLevelsRemoved -= OnLevelsRemoved;
                    DOMViewModel.Symbol.PriceLevels.OnLevelChanged -= OnLevelChanged;
                }
                _domViewModel = value;
                Text02Brush = _domViewModel?.RenderSettings.Text02Brush;
                if (DOMViewModel?.Symbol != null)
                {
                    DOMViewModel.Symbol.PriceLevels.OnLevelAdded += OnLevelAdded;
                    DOMViewModel.Symbol.PriceLevels.OnLevelsRemoved += OnLevelsRemoved;
                    DOMViewModel.Symbol.PriceLevels.OnLevelChanged += OnLevelChanged;
                }
                UpdateSource();
            }
        }

        internal SolidColorBrush Text02Brush
        {
            get => _text02Brush;
            set
            {
                if (ReferenceEquals(_text02Brush, value))
                {
                    return;
                }
                _text02Brush = value;
                RaisePropertyChanged(nameof(Text02Brush));
            }
        }

        internal void UpdateSource()
        {
            foreach (PriceLevelViewModel level in Levels)
            {
                level.Dispose();
            }
            Levels.Clear();
            Symbol symbol = DOMViewModel?.Symbol;
            if (symbol != null)
            {
                // Only the Signal entries are read, and activated one-shot levels are left out.
                foreach (IPriceLevel level in symbol.PriceLevels[PriceLevelType.Signal])
                {
                    if (!level.IsActivated || level.IsRepeatable)
                    {
                        Levels.Add(new PriceLevelViewModel(symbol, level));
                    }
                }
            }
            // With five rows and index 2, the third row is selected. An index of -1 or one past
            // the end selects the first row, and an empty list selects nothing.
            _selectedIndex = _selectedIndex == -1 || _selectedIndex >= Levels.Count ? 0 : _selectedIndex;
            SelectedLevel = Levels.Count == 0 ? null : Levels[_selectedIndex];
            _selectedIndex = -1;
        }

        /// <summary>
        /// Registers OnDeactivated with the activation's disposables, so it runs when the view
        /// deactivates.
        /// </summary>
        internal void WhenActivated(CompositeDisposable disposables)
        {
            Disposable.Create(OnDeactivated).DisposeWith(disposables);
        }

        /// <summary>
        /// Does nothing without a selection or without a symbol.
        /// </summary>
        internal void RemoveSelectedLevel()
        {
            if (SelectedLevel == null)
            {
                return;
            }
            _selectedIndex = Levels.IndexOf(SelectedLevel) - 1;
            DOMViewModel?.Symbol?.PriceLevels.Remove(new PriceLevel[] { SelectedLevel.Source as PriceLevel }, false);
        }

        /// <summary>
        /// Keeps the selected row position across the rebuild; if the list has shrunk past that
        /// position, the first row is selected.
        /// </summary>
        private void Refresh()
        {
            if (SelectedLevel != null)
            {
                _selectedIndex = Levels.IndexOf(SelectedLevel);
            }
            UpdateSource();
        }

        /// <summary>
        /// Disposes the rows and unsubscribes, so neither the levels nor the collection call into
        /// these objects after the view deactivates.
        /// </summary>
        private void OnDeactivated()
        {
            foreach (PriceLevelViewModel level in Levels)
            {
                level.Dispose();
            }
            Symbol symbol = DOMViewModel?.Symbol;
            if (symbol != null)
            {
                symbol.PriceLevels.OnLevelAdded -= OnLevelAdded;
                symbol.PriceLevels.OnLevelsRemoved -= OnLevelsRemoved;
                symbol.PriceLevels.OnLevelChanged -= OnLevelChanged;
            }
        }

        private void OnLevelsRemoved(object sender, EventArgs e)
        {
            Refresh();
        }

        private void OnLevelAdded(object sender, PriceLevelEventArgs e)
        {
            Refresh();
        }

        private void OnLevelChanged(object sender, PriceLevelsChangedEventArgs e)
        {
            // Rebuilds only when a change crosses the listing rule. For example, a listed one-shot
            // signal that becomes activated should no longer be listed, so the list is rebuilt; a
            // change that leaves listing as it was causes no rebuild.
            bool isSignal = e.ChangedLevel.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert;
            bool shouldBeListed = isSignal && (!e.ChangedLevel.IsActivated || e.ChangedLevel.IsRepeatable);
            if (shouldBeListed != Levels.Any(level => ReferenceEquals(level.Source, e.ChangedLevel)))
            {
                Refresh();
            }
        }
    }
}
