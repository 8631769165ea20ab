/*
 * Holds the state of a chart edit panel and keeps it in step with the selected chart object. The
 * color, dash style, thickness and price setters store a new value and, when it differs, copy it
 * onto Selected. For a LevelElement selection, the source's DashStyle and Color changes are copied
 * back through Source_PropertyChanged. Each setter returns early on an unchanged value, so a value
 * copied one way is not echoed back. Assigning Selected swaps the event subscription and rebuilds
 * SignalLevel, and Dispose clears Selected before disposing the remove command.
 */
using Avalonia;
using Avalonia.Media;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TradeApp.Models;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Controls.DOM;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Elements;

namespace TradeApp.Windows.ChartNew
{
  internal sealed class EditPanelSettings : ViewModelBase, IDisposable
  {
    private bool visible;
    private Color color;
    private bool visibleStyle;
    private bool visiblePrice;
    private DashStyleModel style;
    private decimal? price;
    private ThickViewModel thick;
    private PriceLevelViewModel signalLevel;
    private ChartViewModelNew parent;
    private ISelectedObject selected;
    private ReactiveCommand<Unit, Unit> removeCommand;

    /// <summary>
    /// The thickness choices 1 to 4 are built once and shared by every instance of the panel.
    /// </summary>
    static EditPanelSettings()
    {
      ThicksList = new List<ThickViewModel>()
      {
        new ThickViewModel(1),
        new ThickViewModel(2),
        new ThickViewModel(3),
        new ThickViewModel(4)
      };
    }

    public EditPanelSettings(ChartViewModelNew chartViewModelNew)
    {
      Parent = chartViewModelNew;
      // The remove command deletes whatever the parent chart has selected, through
      // Parent.DeleteSelectedObject.
      this.removeCommand = ReactiveCommand.Create(this.RemoveExecute);
    }

    public static List<ThickViewModel> ThicksList { get; private set; }

    public PriceLevelViewModel SignalLevel
    {
      get => signalLevel;
      private set => signalLevel = value;
    }

    public ChartViewModelNew Parent
    {
      get => parent;
      set => parent = value;
    }

    public bool Visible
    {
      get => visible;
      set
      {
        if (value == visible)
          return;
        visible = value;
        RaisePropertyChanged(nameof (Visible));
      }
    }

    public Color Color
    {
      get => color;
      set
      {
        if (value == color)
          return;
        color = value;
        // Color is copied onto any selection, while Style and Price below are copied only when the
        // selection reports UseStyle or UsePrice.
        if (Selected != null && Selected.SelectedColor != value)
          Selected.SelectedColor = value;
        RaisePropertyChanged(nameof (Color));
      }
    }

    public DashStyleModel Style
    {
      get => style;
      set
      {
        if (value.Style == style.Style)
          return;
        style = value;
        ISelectedObject selected = Selected;
        if (selected != null && selected.UseStyle && Selected.SelectedDashStyle.Style != value.Style)
          Selected.SelectedDashStyle = value;
        RaisePropertyChanged(nameof (Style));
      }
    }

    public ThickViewModel Thick
    {
      get => thick;
      set
      {
        // A null thickness is ignored, so once set, Thick cannot return to null.
        if (object.Equals(value, thick) || value == null)
          return;
        thick = value;
        if (Selected != null && Selected.SelectedDashThick != value.Value)
          Selected.SelectedDashThick = value.Value;
        RaisePropertyChanged(nameof (Thick));
      }
    }

    public string ThickText => $"{Thick}px";

    public bool VisibleStyle
    {
      get => visibleStyle;
      set
      {
        if (value == visibleStyle)
          return;
        visibleStyle = value;
        RaisePropertyChanged(nameof (VisibleStyle));
      }
    }

    public bool VisiblePrice
    {
      get => visiblePrice;
      set
      {
        if (value == visiblePrice)
          return;
        visiblePrice = value;
        RaisePropertyChanged(nameof (VisiblePrice));
      }
    }

    public decimal? Price
    {
      get => price;
      set
      {
        decimal? nullable1 = value;
        decimal? nullable2 = price;
        // Null and a value compare unequal through HasValue. With price 0 and value null, both
        // GetValueOrDefault calls give 0 but HasValue differs, so the null is stored.
        if (nullable1.GetValueOrDefault() == nullable2.GetValueOrDefault() && nullable1.HasValue == nullable2.HasValue)
          return;
        price = value;
        // A cleared (null) price is kept only in this panel; RestoreEmptyPrice can later refill it
        // from the selection.
        if (value.HasValue && Selected != null && Selected.UsePrice && Selected.SelectedPrice != value.Value)
          Selected.SelectedPrice = value.Value;
        RaisePropertyChanged(nameof (Price));
      }
    }

    public ISelectedObject Selected
    {
      get => selected;
      set
      {
        if (selected == value)
          return;
        // The old level view model is disposed and the old source unsubscribed before the new
        // selection is stored, so a replaced LevelElement stops updating this panel.
        SignalLevel?.Dispose();
        if (selected is LevelElement selected1)
          selected1.Source.PropertyChanged -= new PropertyChangedEventHandler(this.Source_PropertyChanged);
        selected = value;
        Symbol symbol;
        // Parent is read only for a LevelElement; without a symbol, SignalLevel stays null.
        if (value is LevelElement levelElement && (symbol = Parent.Symbol) != null)
          SignalLevel = new PriceLevelViewModel(symbol, levelElement.Source);
        else
          SignalLevel = null;
        if (value is LevelElement levelElement1)
          levelElement1.Source.PropertyChanged += new PropertyChangedEventHandler(this.Source_PropertyChanged);
        RaisePropertyChanged(nameof (SignalLevel));
      }
    }

    internal ReactiveCommand<Unit, Unit> RemoveCommand
    {
      get => removeCommand;
      private set => removeCommand = value;
    }

    public void Dispose()
    {
      // Clearing Selected first disposes SignalLevel and detaches the source handler, and only
      // then is the command disposed.
      Selected = null;
      removeCommand.Dispose();
      GC.SuppressFinalize(this);
    }

    internal void RestoreEmptyPrice()
    {
      ISelectedObject selected;
      // Acts only when Price is null and the selection uses price; the selection's current price
      // is then loaded back.
      if (Price.HasValue || (selected = Selected) == null || !selected.UsePrice)
        return;
      Price = new decimal?(selected.SelectedPrice);
    }

    private void Source_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (!(Selected is LevelElement selected))
        return;
      // The Style and Color setters find the selection already holds the value, so they update the
      // panel without writing back.
      if (string.Equals(e.PropertyName, nameof (DashStyle), StringComparison.Ordinal))
        Style = selected.SelectedDashStyle;
      else
      {
        if (!string.Equals(e.PropertyName, nameof (Color), StringComparison.Ordinal))
          return;
        Color = selected.SelectedColor;
      }
    }

    private void RemoveExecute() => Parent.DeleteSelectedObject();
  }
}
