/*
 * Backs the DOM's levels editor for one symbol, holding a header panel, a list view model bound to
 * the same symbol, and the add and remove-all actions. The symbol is fixed at construction. On
 * activation, this view model passes its activation disposables on to the list view model.
 */
using System.Reactive.Disposables;
using ReactiveUI;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Models.TradingSystem.PriceLevels;
using Braroro.Enums;

namespace TradeApp.ViewModels.Controls.DOM
{
    internal sealed class PriceLevelsViewModel : ViewModelBase, IActivatableViewModel
    {
        private readonly Symbol _symbol;
        private readonly ViewModelActivator _activator;
        private readonly ReactiveCommand<Unit, Unit> _addNewCommand;
        private readonly SimpleLevelsViewModel _levelsViewModel;
        private HeaderPanelViewModel _headerViewModel;

        internal PriceLevelsViewModel(Symbol symbol)
        {
            _activator = new ViewModelActivator();
            Header = new HeaderPanelViewModel(true, false, false);
            _symbol = symbol;
            _levelsViewModel = new SimpleLevelsViewModel { Symbol = symbol };
            _addNewCommand = ReactiveCommand.Create(AddNewLevel);
            // ReactiveUI calls OnActivated each time a view activates this view model and disposes
            // what it registers on deactivation.
            this.WhenActivated(OnActivated);
        }

        /// <summary>
        /// The DOM's levels editor: the owner's symbol, with the owner for the list's actions. The
        /// list holds the symbol's own levels whichever kind the editor was opened for.
        /// </summary>
        internal PriceLevelsViewModel(DomViewModel owner, PriceLevelType selectedTab)
            : this(owner.Symbol!)
        {
            _levelsViewModel.DOMViewModel = owner;
        }

        public ViewModelActivator Activator => _activator;

        internal bool IsMacOs => TradeApp.Core.ProgramCore.IsMacOS;

        public ReactiveCommand<Unit, Unit> AddLevelCommand => _addNewCommand;

        internal SimpleLevelsViewModel LevelsViewModel => _levelsViewModel;

        internal HeaderPanelViewModel Header
        {
            get => _headerViewModel;
            private set => _headerViewModel = value;
        }

        internal void RemoveAllLevels()
        {
            // Does nothing when no symbol is set.
            _symbol?.PriceLevels.Clear(PriceLevelType.Undefined);
        }

        private void AddNewLevel()
        {
            Symbol symbol = _symbol;
            if (symbol != null)
            {
                // New levels start as Simple with the symbol's tick size count and carry the
                // symbol's name, exchange and type. The command returns as soon as the add has
                // been started.
                PriceLevel level = new PriceLevel(PriceLevelType.Simple, symbol.TickSizeCount)
                {
                    SymbolName = symbol.Name,
                    ExchangeType = symbol.Exchange,
                    SymbolType = symbol.Type
                };
                symbol.PriceLevels.AddNewLevelAsync(level);
            }
        }

        /// <summary>
        /// Ties the list view model's cleanup to this view model's activation.
        /// </summary>
        private void OnActivated(ReactiveUI.Primitives.Disposables.MultipleDisposable disposables)
        {
            LevelsViewModel.WhenActivated(disposables);
        }
    }
}
