/*
 * Keeps an ordered, selectable list of PriceLevelViewModel items that mirrors a symbol's price
 * levels for the DOM. Setting DOMViewModel pulls its text brush and symbol, and setting Symbol
 * moves the three PriceLevels handlers to the new symbol and calls UpdateSource. Those handlers do
 * not rebuild directly; they post UpdateSource to the Avalonia UI thread. UpdateSource filters the
 * levels, sorts them from highest to lowest price and reconciles Levels in place, so existing
 * items survive. WhenActivated clears Symbol when the view deactivates, and RemoveSelectedLevel
 * deletes the selected item's source from the symbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables.Fluent;
using Avalonia.Collections;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;

namespace TradeApp.ViewModels.Controls.DOM
{
    /// <summary>
    /// View model contains information about levels of symbol.
    /// </summary>
    internal sealed class SimpleLevelsViewModel : ViewModelBase
    {
        #region Variables

        /// <summary>
        /// DOM view model
        /// </summary>
        private DomViewModel? mDOMViewModel;

        /// <summary>
        /// Selected level.
        /// </summary>
        private PriceLevelViewModel? mSelectedLevel;

        /// <summary>
        /// Text brush.
        /// </summary>
        private SolidColorBrush? mText02Brush;

        /// <summary>
        /// Levels.
        /// </summary>
        private readonly AvaloniaList<PriceLevelViewModel> mLevels;

        /// <summary>
        /// Symbol
        /// </summary>
        private Symbol? mSymbol;

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public SimpleLevelsViewModel()
        {
            this.mLevels = new AvaloniaList<PriceLevelViewModel>(20);
        }

        /// <summary>
        /// Levels.
        /// </summary>
        public AvaloniaList<PriceLevelViewModel> Levels => this.mLevels;

        /// <summary>
        /// Selected level.
        /// </summary>
        public PriceLevelViewModel? SelectedLevel
        {
            get => this.mSelectedLevel;
            set => this.RaiseAndSetIfChanged(ref this.mSelectedLevel, value);
        }

        /// <summary>
        /// DOM view model
        /// </summary>
        internal DomViewModel? DOMViewModel
        {
            get => this.mDOMViewModel;
            set
            {
                if (this.mDOMViewModel == value)
                {
                    return;
                }

                this.mDOMViewModel = value;
                // The brush is set first; assigning Symbol then triggers UpdateSource, and a null
                // owner empties the list.
                this.Text02Brush = this.mDOMViewModel?.RenderSettings.Text02Brush;
                this.Symbol = this.mDOMViewModel?.Symbol;
            }
        }

        /// <summary>
        /// Symbol.
        /// </summary>
        internal Symbol? Symbol
        {
            get => this.mSymbol;
            set
            {
                // Assigning the same reference returns early, so the current symbol is neither
                // re-subscribed nor rebuilt.
                if (this.mSymbol == value)
                {
                    return;
                }

                // Handlers are detached from the old symbol before the field changes, so its
                // events no longer reach this view model.
                if (this.mSymbol != null)
                {
                    this.mSymbol.PriceLevels.OnLevelAdded -= this.PriceLevels_OnLevelAdded;
                    this.mSymbol.PriceLevels.OnLevelsRemoved -= this.PriceLevels_OnLevelsRemoved;
                    this.mSymbol.PriceLevels.OnLevelChanged -= this.PriceLevels_OnLevelChanged;
                }

                this.mSymbol = value;

                if (this.mSymbol != null)
                {
                    this.mSymbol.PriceLevels.OnLevelAdded += this.PriceLevels_OnLevelAdded;
                    this.mSymbol.PriceLevels.OnLevelsRemoved += this.PriceLevels_OnLevelsRemoved;
                    this.mSymbol.PriceLevels.OnLevelChanged += this.PriceLevels_OnLevelChanged;
                }

                this.UpdateSource();
            }
        }

        /// <summary>
        /// Text brush.
        /// </summary>
        internal SolidColorBrush? Text02Brush
        {
            get => this.mText02Brush;
            set
            {
                if (this.mText02Brush == value)
                {
                    return;
                }

                this.mText02Brush = value;
                this.RaisePropertyChanged(nameof(this.Text02Brush));
            }
        }

        /// <summary>
        /// Updates.
        /// </summary>
        internal void UpdateSource()
        {
            // Remembers the selected position before the list changes. IndexOf gives -1 when the
            // selection is no longer in Levels, and the clamp below turns that into 0.
            int lastSelectedLevelIndex = this.SelectedLevel == null
                ? 0
                : this.Levels.IndexOf(this.SelectedLevel);

            Symbol? symbol = this.Symbol;
            List<PriceLevel> levelsBySource = [];
            // Reference equality makes matching depend on object identity, not on any Equals
            // override of PriceLevel.
            HashSet<PriceLevel> sourceTokens = new(ReferenceEqualityComparer.Instance);

            if (symbol != null)
            {
                foreach (PriceLevel level in symbol.PriceLevels)
                {
                    // Simple levels are always listed; signal and server-alert levels only while
                    // they are not yet activated or can fire again.
                    bool isConditionalCandidate =
                        level.Type == Braroro.Enums.PriceLevelType.Simple
                        || ((level.Type == Braroro.Enums.PriceLevelType.Signal
                            || level.Type == Braroro.Enums.PriceLevelType.ServerAlert)
                            && (!level.IsActivated || level.IsRepeatable));

                    if (isConditionalCandidate)
                    {
                        levelsBySource.Add(level);
                        sourceTokens.Add(level);
                    }
                }
            }

            // Sorts descending by PriceLong: levels at 105, 95 and 100 end up ordered 105, 100,
            // 95.
            levelsBySource.Sort(static (left, right) => right.PriceLong.CompareTo(left.PriceLong));

            HashSet<PriceLevel> existingSourceTokens = new(ReferenceEqualityComparer.Instance);
            // Walking backwards keeps RemoveAt from shifting items not yet visited. Items whose
            // source is not a PriceLevel, or is no longer a listed level, are disposed and
            // removed, and the surviving sources are recorded.
            for (int index = this.Levels.Count - 1; index >= 0; index--)
            {
                if (this.Levels[index].Source is PriceLevel level
                    && sourceTokens.Contains(level))
                {
                    existingSourceTokens.Add(level);
                    continue;
                }

                this.Levels[index].Dispose();
                this.Levels.RemoveAt(index);
            }

            if (symbol != null)
            {
                // Example: the sorted levels are A, B, C and Levels holds A, C. Index 0 finds A
                // kept, index 1 inserts B to give A, B, C, and index 2 finds C kept.
                for (int index = 0; index < levelsBySource.Count; index++)
                {
                    PriceLevel level = levelsBySource[index];

                    // Add returns false for levels already shown, so only new ones get a view
                    // model; new ones are inserted at their position in the sorted order.
                    if (existingSourceTokens.Add(level))
                    {
                        this.Levels.Insert(index, new PriceLevelViewModel(symbol, level));
                    }
                }
            }

            // A selection that survived is kept. Otherwise the item at the old index is chosen,
            // clamped to the new range. Removing the selected third of three items selects index
            // 1, the new last item, and an empty list selects null.
            if (this.SelectedLevel == null || !this.Levels.Contains(this.SelectedLevel))
            {
                this.SelectedLevel = this.Levels.Count == 0
                    ? null
                    : this.Levels[Math.Clamp(lastSelectedLevelIndex, 0, this.Levels.Count - 1)];
            }
        }

        /// <summary>
        /// Handles view activation and schedules cleanup on deactivation.
        /// </summary>
        internal void WhenActivated(ReactiveUI.Primitives.Disposables.MultipleDisposable disposables)
        {
            // The disposable runs when the view deactivates. Setting Symbol to null unsubscribes
            // the handlers and makes UpdateSource dispose and remove every item.
            System.Reactive.Disposables.Disposable.Create(() =>
            {
                this.Symbol = null;
            })
                .DisposeWith(disposables);
        }

        /// <summary>
        /// Removes selected level.
        /// </summary>
        internal void RemoveSelectedLevel()
        {
            if (this.SelectedLevel == null)
            {
                return;
            }

            // Levels is not edited here; the list changes only through a later UpdateSource, such
            // as one posted by the OnLevelsRemoved handler.
            if (this.SelectedLevel.Source is PriceLevel level)
            {
                this.Symbol?.PriceLevels.Remove(new[] { level }, false);
                return;
            }

            // Sources that are not PriceLevel go to Drawings.Remove as DrawingObject; the as cast
            // yields null for any other type.
            this.Symbol?.Drawings.Remove(this.SelectedLevel.Source as DrawingObject, null);
        }

        /// <summary>
        /// Updates levels from the UI thread.
        /// </summary>
        private void OnPropertyChanged()
        {
            // Always posts, even from the UI thread, so the rebuild runs after the current handler
            // returns and each event queues its own UpdateSource.
            Avalonia.Threading.Dispatcher.UIThread.Post(this.UpdateSource);
        }

        /// <summary>
        /// Handles when levels are removed.
        /// </summary>
        private void PriceLevels_OnLevelsRemoved(object? sender, EventArgs a)
        {
            this.OnPropertyChanged();
        }

        /// <summary>
        /// Handles when level is added.
        /// </summary>
        private void PriceLevels_OnLevelAdded(object? sender, PriceLevelEventArgs a)
        {
            this.OnPropertyChanged();
        }

        /// <summary>
        /// Handles when level is changed.
        /// </summary>
        private void PriceLevels_OnLevelChanged(object? sender, PriceLevelsChangedEventArgs a)
        {
            // Only these three properties decide whether a level passes the filter in
            // UpdateSource; other property changes post no rebuild.
            if (a.Name is nameof(PriceLevel.Type)
                or nameof(PriceLevel.IsActivated)
                or nameof(PriceLevel.IsRepeatable))
            {
                this.OnPropertyChanged();
            }
        }
    }
}
