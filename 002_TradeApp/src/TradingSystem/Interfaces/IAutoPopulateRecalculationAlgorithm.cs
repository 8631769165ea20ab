/*
 * Declares a strategy that recalculates auto-populate values from a DOM view model.
 */
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.TradingSystem.AutoPopulate;

namespace TradeApp.TradingSystem.Interfaces
{
    interface IAutoPopulateRecalculationAlgorithm
    {
        AutoPopulateCalculationResult Recalculate(DomViewModel dom);
    }
}
