/*
 * Switches a DOM's full-scale and big-volume thresholds between three sources: auto-populated
 * values, a manual snapshot and exchange defaults. Enabling auto mode copies the current values
 * into the Manual* fields of GeneralConfig before overwriting them. Disabling reads that snapshot
 * back when IsManualSetLocally is set, and otherwise reloads exchange defaults. Every threshold
 * exists in lots and in USD, and the exchange's ValuesInLots setting for the symbol type decides
 * which unit is written. Auto values come from a recalculation algorithm, and the result is pushed
 * to every open DOM in auto mode on an equal symbol. Except for that recalculation, each change
 * that gets past its early-return checks is passed to DOMUserConfig.AddOrUpdateSettings.
 */
using System;
using TradeApp.Core;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.DOM;
using GeneralConfig = TradeApp.Models.Configuration.DOM.GeneralConfig;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.TradingSystem.AutoPopulate;

internal static class AutoPopulateSettingsHelper
{
    /// <summary>
    /// Puts the DOM into manual mode with a full-scale value chosen by the caller, in the unit the
    /// exchange uses for this symbol type. The disable step runs first and restores the cached
    /// manual or default values. If auto was on, that step also saves, so the settings are saved
    /// twice. Big volumes follow from the multipliers: 100 with BigVolume1Multiplier null and
    /// BigVolume2Multiplier 3 gives BigVolume1 100 and BigVolume2 300.
    /// </summary>
    public static void AdjustToNewFullScaleValue(DomViewModel viewModel, decimal newFullScaleValue)
    {
        DisableLocalAutoPopulateVolumes(viewModel, isLocalCall: true);

        GeneralConfig generalConfig = viewModel.UserSettings.GeneralConfig;
        ClustersConfig clusterConfig = viewModel.UserSettings.ClustersByVolumeConfig;

        // Disable returns early when auto is already off, so these two lines set the flags in that
        // case too, and the off state is marked as a per-DOM choice.
        generalConfig.AutoPopulateVolumes = false;
        generalConfig.IsAutoPopulateVolumesSetLocally = true;

        if (IsInLots(viewModel))
        {
            generalConfig.FullScaleVolume = newFullScaleValue;
            generalConfig.BigVolume1 = newFullScaleValue * (generalConfig.BigVolume1Multiplier ?? 1);
            generalConfig.BigVolume2 = newFullScaleValue * (generalConfig.BigVolume2Multiplier ?? 2);
            // Each lots flag is set and its USD twin cleared, so only the unit just written is
            // marked as set locally.
            generalConfig.IsBigVolume1SetLocally = true;
            generalConfig.IsBigVolume1InUSDSetLocally = false;
            generalConfig.IsBigVolume2SetLocally = true;
            generalConfig.IsBigVolume2InUSDSetLocally = false;
            generalConfig.IsFullScaleVolumeSetLocally = true;
            generalConfig.IsFullScaleVolumeInUSDSetLocally = false;
        
            // Only the volume cluster takes the new value; the bid/ask and delta clusters keep
            // whatever the disable step left in them.
            clusterConfig.FullScaleVolume = newFullScaleValue;
            clusterConfig.IsFullScaleVolumeSetLocally = true;
            clusterConfig.IsFullScaleVolumeInUSDSetLocally = false;
        }
        else
        {
            // Mirrors the lots branch with the flag pairs reversed, and then calls
            // UpdateLotsAndUSDValues on both configs once the USD values are in place, which the
            // lots branch does not do.
            generalConfig.FullScaleVolumeInUSD = newFullScaleValue;
            generalConfig.BigVolume1InUSD = newFullScaleValue * (generalConfig.BigVolume1Multiplier ?? 1);
            generalConfig.BigVolume2InUSD = newFullScaleValue * (generalConfig.BigVolume2Multiplier ?? 2);
            generalConfig.IsBigVolume1InUSDSetLocally = true;
            generalConfig.IsBigVolume1SetLocally = false;
            generalConfig.IsBigVolume2InUSDSetLocally = true;
            generalConfig.IsBigVolume2SetLocally = false;
            generalConfig.IsFullScaleVolumeInUSDSetLocally = true;
            generalConfig.IsFullScaleVolumeSetLocally = false;
        
            clusterConfig.FullScaleVolumeInUSD = newFullScaleValue;
            clusterConfig.IsFullScaleVolumeInUSDSetLocally = true;
            clusterConfig.IsFullScaleVolumeSetLocally = false;
            
            generalConfig.UpdateLotsAndUSDValues(viewModel.Symbol);
            clusterConfig.UpdateLotsAndUSDValues(viewModel.Symbol);
        }
        
        // Per-instrument settings are keyed by the symbol's hash code. The DOM's own settings are
        // stored, not a copy, so the DOM (and its settings dialog) keeps them.
        int hashCode = viewModel.Symbol.GetHashCode();
        DOMUserConfig.AddOrUpdateSettings(
            hashCode,
            viewModel.UserSettings,
            true
        );
    }
    /// <summary>
    /// Flips auto mode for this DOM as a local choice. Turning it off goes through the
    /// manual-snapshot restore, and turning it on takes a fresh snapshot first; both paths mark the
    /// result as set locally.
    /// </summary>
    public static void ToggleLocalAutoPopulateVolumes(DomViewModel viewModel)
    {
        if (viewModel.UserSettings.GeneralConfig.AutoPopulateVolumes)
        {
            DisableLocalAutoPopulateVolumes(viewModel, isLocalCall: true);
            return;
        }

        EnableLocalAutoPopulateVolumes(viewModel, force: true, isLocalCall: true);
    }

    /// <summary>
    /// Re-applies the global DOM auto-populate setting to this DOM and clears its local override.
    /// With global auto on, enable runs with force, so a DOM already in auto mode is zeroed and
    /// recalculated again while its snapshot stays untouched. With global auto off, the snapshot is
    /// not restored, unlike DisableLocalAutoPopulateVolumes, and exchange defaults are loaded
    /// instead.
    /// </summary>
    public static void SetGlobalAutoPopulateVolumes(DomViewModel viewModel)
    {
        if (ProgramCore.ConfigManager.DOM.AutoPopulateVolumes)
        {
            EnableLocalAutoPopulateVolumes(viewModel, force: true);
            return;
        }

        GeneralConfig generalConfig = viewModel.UserSettings.GeneralConfig;
        generalConfig.AutoPopulateVolumes = false;
        generalConfig.IsAutoPopulateVolumesSetLocally = false;

        // This writes values and flags but does not save, so the save below is what persists them.
        RecalculateUsingCurrentExchangeDefaults(viewModel);

        int hashCode = viewModel.Symbol.GetHashCode();
        DOMUserConfig.AddOrUpdateSettings(
            hashCode,
            viewModel.UserSettings,
            true
        );
    }

    /// <summary>
    /// Turns auto mode on in this order: snapshot the manual values, clear the full-scale and
    /// big-volume local flags, zero the three clusters' full scales, save, then recalculate.
    /// Without force it does nothing when auto is already on. With force the whole sequence reruns
    /// except the snapshot. isLocalCall decides whether the auto state is recorded as a per-DOM
    /// override.
    /// </summary>
    public static void EnableLocalAutoPopulateVolumes(DomViewModel viewModel, bool force = false, bool isLocalCall = false)
    {
        GeneralConfig generalConfig = viewModel.UserSettings.GeneralConfig;

        if (generalConfig.AutoPopulateVolumes && !force)
        {
            return;
        }

        // The cache must be filled before the values below are overwritten, or a later disable has
        // nothing manual to restore. When auto is already on, the cache keeps the manual values.
        if (!generalConfig.AutoPopulateVolumes)
        {
            CopyCurrentValuesToManualCache(viewModel, generalConfig);
        }

        // Only the exchange's multipliers are used from this config, to decide the USD big-volume
        // flags.
        BaseDOMExchangeConfig exchangeConfig = TradingCore.ExchangeStorage.GetDOMConfig(viewModel.Symbol.Exchange);

        generalConfig.AutoPopulateVolumes = true;
        generalConfig.IsAutoPopulateVolumesSetLocally = isLocalCall;
        // A USD big-volume flag is set only when the exchange defines a multiplier and the DOM's
        // differs from it, with a null DOM multiplier read as 1 (2 for BigVolume2). For example,
        // exchange 2 and DOM null compares 1 with 2 and gives true, while a null exchange
        // multiplier always gives false.
        generalConfig.IsBigVolume1InUSDSetLocally = exchangeConfig.BigVolume1Multiplier != null && (generalConfig.BigVolume1Multiplier ?? 1) != exchangeConfig.BigVolume1Multiplier;
        generalConfig.IsBigVolume1SetLocally = false;
        generalConfig.IsBigVolume2InUSDSetLocally = exchangeConfig.BigVolume2Multiplier != null && (generalConfig.BigVolume2Multiplier ?? 2) != exchangeConfig.BigVolume2Multiplier;
        generalConfig.IsBigVolume2SetLocally = false;
        generalConfig.IsFullScaleVolumeInUSDSetLocally = false;
        generalConfig.IsFullScaleVolumeSetLocally = false;

        // All three cluster types are zeroed in both units. The recalculation below refills only
        // the volume cluster, so bid/ask and delta stay zero in auto mode, and all three stay zero
        // if the recalculation returns early.
        viewModel.UserSettings.ClustersByBidAskConfig.FullScaleVolume = 0;
        viewModel.UserSettings.ClustersByBidAskConfig.FullScaleVolumeInUSD = 0;
        viewModel.UserSettings.ClustersByBidAskConfig.IsFullScaleVolumeInUSDSetLocally = false;
        viewModel.UserSettings.ClustersByBidAskConfig.IsFullScaleVolumeSetLocally = false;

        viewModel.UserSettings.ClustersByVolumeConfig.FullScaleVolume = 0;
        viewModel.UserSettings.ClustersByVolumeConfig.FullScaleVolumeInUSD = 0;
        viewModel.UserSettings.ClustersByVolumeConfig.IsFullScaleVolumeInUSDSetLocally = false;
        viewModel.UserSettings.ClustersByVolumeConfig.IsFullScaleVolumeSetLocally = false;

        viewModel.UserSettings.ClustersByDeltaConfig.FullScaleVolume = 0;
        viewModel.UserSettings.ClustersByDeltaConfig.FullScaleVolumeInUSD = 0;
        viewModel.UserSettings.ClustersByDeltaConfig.IsFullScaleVolumeInUSDSetLocally = false;
        viewModel.UserSettings.ClustersByDeltaConfig.IsFullScaleVolumeSetLocally = false;

        int hashCode = viewModel.Symbol.GetHashCode();
        DOMUserConfig.AddOrUpdateSettings(
            hashCode,
            viewModel.UserSettings,
            true
        );

        // This runs after the save is queued. The deferred save writes the DOM's settings as they
        // are by then, so it may hold the recalculated values. Nothing is recalculated when the
        // symbol is null or the algorithm returns zero.
        RecalculateAutoPopulateVolumes(viewModel);
    }

    /// <summary>
    /// Turns auto mode off and brings back either the snapshot taken at enable time or, when
    /// IsManualSetLocally is false, the exchange defaults. Returns without saving when auto is
    /// already off.
    /// </summary>
    public static void DisableLocalAutoPopulateVolumes(DomViewModel viewModel, bool isLocalCall = false)
    {
        DOMConfig globalConfig = ProgramCore.ConfigManager.DOM;
        GeneralConfig generalConfig = viewModel.UserSettings.GeneralConfig;

        if (!generalConfig.AutoPopulateVolumes)
        {
            return;
        }

        generalConfig.AutoPopulateVolumes = false;
        // The off state is marked local when the call is local or when the global setting is on,
        // because off then differs from the global value. A non-local call with global auto off
        // matches the global value and is not marked.
        generalConfig.IsAutoPopulateVolumesSetLocally = isLocalCall || globalConfig.AutoPopulateVolumes;
        
        if (generalConfig.IsManualSetLocally)
        {
            // The snapshot is restored into the unit set the exchange uses for this symbol type.
            if (IsInLots(viewModel))
            {
                RestoreManualCacheInLots(viewModel, generalConfig);
            }
            else
            {
                RestoreManualCacheInUsd(viewModel, generalConfig);
            }
        }
        else
        {
            // On this path the Manual* fields are neither read nor cleared.
            RecalculateUsingCurrentExchangeDefaults(viewModel);
        }

        int hashcode = viewModel.Symbol.GetHashCode();
        DOMUserConfig.AddOrUpdateSettings(
            hashcode,
            viewModel.UserSettings,
            true
        );
    }
    
    /// <summary>
    /// Gets its values only from a fresh AvgMaxOrderWithScaleAutoPopulateRecalculationAlgorithm
    /// run. A null view model, a null symbol, auto off on the caller or a zero BaseDensity all
    /// return before any DOM is touched. The caller's own values change only if GetDOMs returns it
    /// in the loop below.
    /// </summary>
    internal static void RecalculateAutoPopulateVolumes(DomViewModel viewModel)
    {
        // The null-conditional lets a null view model reach the guard below instead of throwing
        // here.
        Symbol symbol = viewModel?.Symbol;
        if (viewModel is null || symbol is null || !viewModel.UserSettings.GeneralConfig.AutoPopulateVolumes)
        {
            return;
        }

        var recalculationAlgorithm = new AvgMaxOrderWithScaleAutoPopulateRecalculationAlgorithm();
        AutoPopulateCalculationResult result = recalculationAlgorithm.Recalculate(viewModel);

        // BaseDensity is treated as a USD amount. The USD path stores it as it is, and the lots
        // path first converts it with GetLotsFromUSD.
        decimal fullScaleBase = result.BaseDensity;
        if (fullScaleBase == 0m)
        {
            return;
        }

        bool inLots = IsInLots(viewModel);
        decimal appliedFullScale = inLots ? symbol.GetLotsFromUSD(fullScaleBase) : fullScaleBase;

        // Every open DOM in auto mode on an equal symbol gets the same values, not just the caller,
        // and the lots/USD choice of the caller applies to all of them. None of these DOMs'
        // settings are saved here.
        foreach (DomViewModel dom in ProgramCore.DockingManager.GetDOMs())
        {
            // Symbols are matched with Equals, not by reference. DOMs without a symbol or in
            // manual mode are skipped.
            if (dom.Symbol is null || !dom.Symbol.Equals(symbol) || !dom.UserSettings.GeneralConfig.AutoPopulateVolumes)
            {
                continue;
            }

            GeneralConfig generalConfig = dom.UserSettings.GeneralConfig;

            if (inLots)
            {
                generalConfig.FullScaleVolume = appliedFullScale;
                // Multipliers are read from each DOM's own config, so DOMs on the same symbol can
                // end up with different big volumes from the same full scale. A null multiplier
                // counts as 1 for BigVolume1 and 2 for BigVolume2.
                generalConfig.BigVolume1 = appliedFullScale * (generalConfig.BigVolume1Multiplier ?? 1);
                generalConfig.BigVolume2 = appliedFullScale * (generalConfig.BigVolume2Multiplier ?? 2);
            }
            else
            {
                // For example, ValuesInLots false, BaseDensity 5000 and both multipliers null give
                // FullScaleVolumeInUSD 5000, BigVolume1InUSD 5000 and BigVolume2InUSD 10000.
                generalConfig.FullScaleVolumeInUSD = appliedFullScale;
                generalConfig.BigVolume1InUSD = appliedFullScale * (generalConfig.BigVolume1Multiplier ?? 1);
                generalConfig.BigVolume2InUSD = appliedFullScale * (generalConfig.BigVolume2Multiplier ?? 2);
                generalConfig.UpdateLotsAndUSDValues(symbol);
            }

            ClustersConfig volume = dom.UserSettings.ClustersByVolumeConfig;
            ClustersConfig ba = dom.UserSettings.ClustersByBidAskConfig;
            ClustersConfig delta = dom.UserSettings.ClustersByDeltaConfig;

            // Only the volume cluster receives the full scale, and only in the chosen unit. Its
            // other unit and both units of the bid/ask and delta clusters are forced to zero on
            // every pass.
            if (inLots)
            {
                volume.FullScaleVolume = appliedFullScale;
                volume.FullScaleVolumeInUSD = 0;
                ba.FullScaleVolume = 0;
                ba.FullScaleVolumeInUSD = 0;
                delta.FullScaleVolume = 0;
                delta.FullScaleVolumeInUSD = 0;
            }
            else
            {
                volume.FullScaleVolume = 0;
                volume.FullScaleVolumeInUSD = appliedFullScale;
                volume.UpdateLotsAndUSDValues(symbol);
                ba.FullScaleVolume = 0;
                ba.FullScaleVolumeInUSD = 0;
                delta.FullScaleVolume = 0;
                delta.FullScaleVolumeInUSD = 0;
            }
        }
    }
    
    /// <summary>
    /// Dereferences Symbol and both returned configs without null checks, so the view model must
    /// already have a symbol.
    /// </summary>
    private static bool IsInLots(DomViewModel viewModel)
    {
        BaseDOMExchangeConfig exchangeConfig = TradingCore.ExchangeStorage.GetDOMConfig(viewModel.Symbol.Exchange);
        BaseDOMExchangeBySymbolTypeConfig symbolTypeConfig = exchangeConfig.GetSymbolTypeSettings(viewModel.Symbol);
        return symbolTypeConfig.ValuesInLots;
    }

    /// <summary>
    /// Restores the lots side of the snapshot. A big volume with a multiplier is rebuilt from the
    /// restored full scale and marked not local, so ManualFullScaleVolume 10 with
    /// BigVolume1Multiplier 3 gives BigVolume1 30. Without a multiplier, the cached value and flag
    /// come back. USD fields, including the cached cluster USD values, are left untouched.
    /// </summary>
    private static void RestoreManualCacheInLots(DomViewModel viewModel, GeneralConfig generalConfig)
    {
        generalConfig.FullScaleVolume = generalConfig.ManualFullScaleVolume;
        generalConfig.IsFullScaleVolumeSetLocally = generalConfig.ManualIsFullScaleVolumeSetLocally;
        generalConfig.BigVolume1 = generalConfig.BigVolume1Multiplier != null ? generalConfig.FullScaleVolume * generalConfig.BigVolume1Multiplier.Value : generalConfig.ManualBigVolume1;
        generalConfig.IsBigVolume1SetLocally = generalConfig.BigVolume1Multiplier == null && generalConfig.ManualIsBigVolume1SetLocally;
        generalConfig.BigVolume2 = generalConfig.BigVolume2Multiplier != null ? generalConfig.FullScaleVolume * generalConfig.BigVolume2Multiplier.Value : generalConfig.ManualBigVolume2;
        generalConfig.IsBigVolume2SetLocally = generalConfig.BigVolume2Multiplier == null && generalConfig.ManualIsBigVolume2SetLocally;

        // Each cluster gets its cached lots full scale and lots flag back; its USD flag is not
        // restored here.
        viewModel.UserSettings.ClustersByBidAskConfig.FullScaleVolume = generalConfig.ManualVolumeByBidAsk;
        viewModel.UserSettings.ClustersByBidAskConfig.IsFullScaleVolumeSetLocally = generalConfig.ManualIsVolumeByBidAskSetLocally;
        viewModel.UserSettings.ClustersByVolumeConfig.FullScaleVolume = generalConfig.ManualVolumeByVolume;
        viewModel.UserSettings.ClustersByVolumeConfig.IsFullScaleVolumeSetLocally = generalConfig.ManualIsVolumeByVolumeSetLocally;
        viewModel.UserSettings.ClustersByDeltaConfig.FullScaleVolume = generalConfig.ManualVolumeByDelta;
        viewModel.UserSettings.ClustersByDeltaConfig.IsFullScaleVolumeSetLocally = generalConfig.ManualIsVolumeByDeltaSetLocally;
    }

    /// <summary>
    /// Restores both units of the snapshot, then runs UpdateLotsAndUSDValues over the result for
    /// the general config and for each cluster config. With a multiplier set, the USD big volume is
    /// rebuilt from the restored USD full scale, while the lots big volume is always the cached
    /// one.
    /// </summary>
    private static void RestoreManualCacheInUsd(DomViewModel viewModel, GeneralConfig generalConfig)
    {
        generalConfig.FullScaleVolumeInUSD = generalConfig.ManualFullScaleVolumeInUSD;
        generalConfig.FullScaleVolume = generalConfig.ManualFullScaleVolume;
        generalConfig.IsFullScaleVolumeInUSDSetLocally = generalConfig.ManualIsFullScaleVolumeInUSDSetLocally;
        generalConfig.IsFullScaleVolumeSetLocally = generalConfig.ManualIsFullScaleVolumeSetLocally;
        
        generalConfig.BigVolume1InUSD = generalConfig.BigVolume1Multiplier == null
            ? generalConfig.ManualBigVolume1InUSD
            : generalConfig.FullScaleVolumeInUSD * generalConfig.BigVolume1Multiplier.Value;
        generalConfig.BigVolume1 = generalConfig.ManualBigVolume1;
        BaseDOMExchangeConfig exchangeConfig = TradingCore.ExchangeStorage.GetDOMConfig(viewModel.Symbol.Exchange);
        // A multiplier that differs from the exchange's marks the USD value local and the lots
        // value not. Unlike the enable path, no default of 1 applies, so a DOM multiplier of 3
        // with a null exchange multiplier counts as different. A null DOM multiplier falls back to
        // the cached flags.
        if (generalConfig.BigVolume1Multiplier != null && generalConfig.BigVolume1Multiplier != exchangeConfig.BigVolume1Multiplier)
        {
            generalConfig.IsBigVolume1InUSDSetLocally = true;
            generalConfig.IsBigVolume1SetLocally = false;
        }
        else
        {
            generalConfig.IsBigVolume1InUSDSetLocally = generalConfig.ManualIsBigVolume1InUSDSetLocally;
            generalConfig.IsBigVolume1SetLocally = generalConfig.ManualIsBigVolume1SetLocally;
        }

        generalConfig.BigVolume2InUSD = generalConfig.BigVolume2Multiplier == null
            ? generalConfig.ManualBigVolume2InUSD
            : generalConfig.FullScaleVolumeInUSD * generalConfig.BigVolume2Multiplier.Value;
        generalConfig.BigVolume2 = generalConfig.ManualBigVolume2;
        // Same flag rule as for BigVolume1.
        if (generalConfig.BigVolume2Multiplier!= null && generalConfig.BigVolume2Multiplier != exchangeConfig.BigVolume2Multiplier)
        {
            generalConfig.IsBigVolume2InUSDSetLocally = true;
            generalConfig.IsBigVolume2SetLocally = false;
        }
        else
        {
            generalConfig.IsBigVolume2InUSDSetLocally = generalConfig.ManualIsBigVolume2InUSDSetLocally;
            generalConfig.IsBigVolume2SetLocally = generalConfig.ManualIsBigVolume2SetLocally;
        }

        // Runs only after both units and all general flags are restored, so it sees the complete
        // snapshot.
        generalConfig.UpdateLotsAndUSDValues(viewModel.Symbol);

        // Each cluster gets both cached units and both cached flags back before its own
        // UpdateLotsAndUSDValues call.
        viewModel.UserSettings.ClustersByBidAskConfig.FullScaleVolumeInUSD = generalConfig.ManualVolumeInUSDByBidAsk;
        viewModel.UserSettings.ClustersByBidAskConfig.FullScaleVolume = generalConfig.ManualVolumeByBidAsk;
        viewModel.UserSettings.ClustersByBidAskConfig.IsFullScaleVolumeInUSDSetLocally = generalConfig.ManualIsVolumeInUSDByBidAskSetLocally;
        viewModel.UserSettings.ClustersByBidAskConfig.IsFullScaleVolumeSetLocally = generalConfig.ManualIsVolumeByBidAskSetLocally;
        viewModel.UserSettings.ClustersByBidAskConfig.UpdateLotsAndUSDValues(viewModel.Symbol);

        viewModel.UserSettings.ClustersByVolumeConfig.FullScaleVolumeInUSD = generalConfig.ManualVolumeInUSDByVolume;
        viewModel.UserSettings.ClustersByVolumeConfig.FullScaleVolume = generalConfig.ManualVolumeByVolume;
        viewModel.UserSettings.ClustersByVolumeConfig.IsFullScaleVolumeInUSDSetLocally = generalConfig.ManualIsVolumeInUSDByVolumeSetLocally;
        viewModel.UserSettings.ClustersByVolumeConfig.IsFullScaleVolumeSetLocally = generalConfig.ManualIsVolumeByVolumeSetLocally;
        viewModel.UserSettings.ClustersByVolumeConfig.UpdateLotsAndUSDValues(viewModel.Symbol);

        viewModel.UserSettings.ClustersByDeltaConfig.FullScaleVolumeInUSD = generalConfig.ManualVolumeInUSDByDelta;
        viewModel.UserSettings.ClustersByDeltaConfig.FullScaleVolume = generalConfig.ManualVolumeByDelta;
        viewModel.UserSettings.ClustersByDeltaConfig.IsFullScaleVolumeInUSDSetLocally = generalConfig.ManualIsVolumeInUSDByDeltaSetLocally;
        viewModel.UserSettings.ClustersByDeltaConfig.IsFullScaleVolumeSetLocally = generalConfig.ManualIsVolumeByDeltaSetLocally;
        viewModel.UserSettings.ClustersByDeltaConfig.UpdateLotsAndUSDValues(viewModel.Symbol);
    }

    /// <summary>
    /// Copies both units and both local flags of the full scale, both big volumes and the three
    /// clusters' full scales into the Manual* fields that the two restore methods read back.
    /// Multipliers and IsManualSetLocally are not part of the snapshot.
    /// </summary>
    private static void CopyCurrentValuesToManualCache(DomViewModel viewModel, GeneralConfig generalConfig)
    {
        generalConfig.ManualBigVolume1InUSD = generalConfig.BigVolume1InUSD;
        generalConfig.ManualBigVolume1 = generalConfig.BigVolume1;
        generalConfig.ManualIsBigVolume1InUSDSetLocally = generalConfig.IsBigVolume1InUSDSetLocally;
        generalConfig.ManualIsBigVolume1SetLocally = generalConfig.IsBigVolume1SetLocally;
        generalConfig.ManualBigVolume2InUSD = generalConfig.BigVolume2InUSD;
        generalConfig.ManualBigVolume2 = generalConfig.BigVolume2;
        generalConfig.ManualIsBigVolume2InUSDSetLocally = generalConfig.IsBigVolume2InUSDSetLocally;
        generalConfig.ManualIsBigVolume2SetLocally = generalConfig.IsBigVolume2SetLocally;
        generalConfig.ManualFullScaleVolumeInUSD = generalConfig.FullScaleVolumeInUSD;
        generalConfig.ManualFullScaleVolume = generalConfig.FullScaleVolume;
        generalConfig.ManualIsFullScaleVolumeInUSDSetLocally = generalConfig.IsFullScaleVolumeInUSDSetLocally;
        generalConfig.ManualIsFullScaleVolumeSetLocally = generalConfig.IsFullScaleVolumeSetLocally;

        generalConfig.ManualVolumeByBidAsk = viewModel.UserSettings.ClustersByBidAskConfig.FullScaleVolume;
        generalConfig.ManualVolumeInUSDByBidAsk = viewModel.UserSettings.ClustersByBidAskConfig.FullScaleVolumeInUSD;
        generalConfig.ManualIsVolumeInUSDByBidAskSetLocally = viewModel.UserSettings.ClustersByBidAskConfig.IsFullScaleVolumeInUSDSetLocally;
        generalConfig.ManualIsVolumeByBidAskSetLocally = viewModel.UserSettings.ClustersByBidAskConfig.IsFullScaleVolumeSetLocally;
        
        generalConfig.ManualVolumeByDelta = viewModel.UserSettings.ClustersByDeltaConfig.FullScaleVolume;
        generalConfig.ManualVolumeInUSDByDelta = viewModel.UserSettings.ClustersByDeltaConfig.FullScaleVolumeInUSD;
        generalConfig.ManualIsVolumeInUSDByDeltaSetLocally = viewModel.UserSettings.ClustersByDeltaConfig.IsFullScaleVolumeInUSDSetLocally;
        generalConfig.ManualIsVolumeByDeltaSetLocally = viewModel.UserSettings.ClustersByDeltaConfig.IsFullScaleVolumeSetLocally;
        
        generalConfig.ManualVolumeByVolume = viewModel.UserSettings.ClustersByVolumeConfig.FullScaleVolume;
        generalConfig.ManualVolumeInUSDByVolume = viewModel.UserSettings.ClustersByVolumeConfig.FullScaleVolumeInUSD;
        generalConfig.ManualIsVolumeInUSDByVolumeSetLocally = viewModel.UserSettings.ClustersByVolumeConfig.IsFullScaleVolumeInUSDSetLocally;
        generalConfig.ManualIsVolumeByVolumeSetLocally = viewModel.UserSettings.ClustersByVolumeConfig.IsFullScaleVolumeSetLocally;
    }

    /// <summary>
    /// Loads the exchange's effective defaults for this symbol type into the unit it uses and
    /// clears the local flags the same way enable does. It changes neither the auto flag nor the
    /// saved settings.
    /// </summary>
    private static void RecalculateUsingCurrentExchangeDefaults(DomViewModel viewModel)
    {
        BaseDOMExchangeConfig exchangeConfig = TradingCore.ExchangeStorage.GetDOMConfig(viewModel.Symbol.Exchange);
        BaseDOMExchangeBySymbolTypeConfig symbolTypeConfig =  exchangeConfig.GetSymbolTypeSettings(viewModel.Symbol);
        bool inLots = symbolTypeConfig.ValuesInLots;
        GeneralConfig generalConfig = viewModel.UserSettings.GeneralConfig;
        generalConfig.IsBigVolume1InUSDSetLocally = exchangeConfig.BigVolume1Multiplier != null && (viewModel.UserSettings.GeneralConfig.BigVolume1Multiplier ?? 1) != exchangeConfig.BigVolume1Multiplier;
        viewModel.UserSettings.GeneralConfig.IsBigVolume1SetLocally = false;
        generalConfig.IsBigVolume2InUSDSetLocally = exchangeConfig.BigVolume2Multiplier != null && (viewModel.UserSettings.GeneralConfig.BigVolume2Multiplier ?? 2) != exchangeConfig.BigVolume2Multiplier;
        viewModel.UserSettings.GeneralConfig.IsBigVolume2SetLocally = false;
        viewModel.UserSettings.GeneralConfig.IsFullScaleVolumeInUSDSetLocally = false;
        viewModel.UserSettings.GeneralConfig.IsFullScaleVolumeSetLocally = false;
        decimal? bigVolume1Multiplier = viewModel.UserSettings.GeneralConfig.BigVolume1Multiplier;
        decimal? bigVolume2Multiplier = viewModel.UserSettings.GeneralConfig.BigVolume2Multiplier;

        // Big volumes apply the DOM's multipliers to this base, for example 1000 with multiplier 2
        // gives 2000. A null multiplier takes the exchange's own effective big volume rather than
        // 1 or 2.
        decimal fullScaleBase = symbolTypeConfig.EffectiveFullScaleVolume;
        decimal big1 = bigVolume1Multiplier != null ? fullScaleBase * bigVolume1Multiplier.Value : symbolTypeConfig.EffectiveBigVolume1;
        decimal big2 = bigVolume2Multiplier != null ? fullScaleBase * bigVolume2Multiplier.Value : symbolTypeConfig.EffectiveBigVolume2;

        // The same numbers go into either the lots or the USD fields; in lots mode the general USD
        // fields keep their earlier values.
        if (inLots)
        {
            viewModel.UserSettings.GeneralConfig.FullScaleVolume = fullScaleBase;
            viewModel.UserSettings.GeneralConfig.BigVolume1 = big1;
            viewModel.UserSettings.GeneralConfig.BigVolume2 = big2;
        }
        else
        {
            viewModel.UserSettings.GeneralConfig.FullScaleVolumeInUSD = fullScaleBase;
            viewModel.UserSettings.GeneralConfig.BigVolume1InUSD = big1;
            viewModel.UserSettings.GeneralConfig.BigVolume2InUSD = big2;
            viewModel.UserSettings.GeneralConfig.UpdateLotsAndUSDValues(viewModel.Symbol);
        }

        // Clusters take the per-cluster effective defaults with both local flags cleared, and in
        // USD mode each one then gets its own UpdateLotsAndUSDValues call.
        if (inLots)
        {
            viewModel.UserSettings.ClustersByBidAskConfig.FullScaleVolume = symbolTypeConfig.EffectiveFullScaleVolumeByBidAsk;
            viewModel.UserSettings.ClustersByBidAskConfig.IsFullScaleVolumeSetLocally = false;
            viewModel.UserSettings.ClustersByBidAskConfig.IsFullScaleVolumeInUSDSetLocally = false;
            viewModel.UserSettings.ClustersByVolumeConfig.FullScaleVolume = symbolTypeConfig.EffectiveFullScaleVolumeByVolume;
            viewModel.UserSettings.ClustersByVolumeConfig.IsFullScaleVolumeSetLocally = false;
            viewModel.UserSettings.ClustersByVolumeConfig.IsFullScaleVolumeInUSDSetLocally = false;
            viewModel.UserSettings.ClustersByDeltaConfig.FullScaleVolume = symbolTypeConfig.EffectiveFullScaleVolumeByDelta;
            viewModel.UserSettings.ClustersByDeltaConfig.IsFullScaleVolumeSetLocally = false;
            viewModel.UserSettings.ClustersByDeltaConfig.IsFullScaleVolumeInUSDSetLocally = false;
        }
        else
        {
            viewModel.UserSettings.ClustersByBidAskConfig.FullScaleVolumeInUSD = symbolTypeConfig.EffectiveFullScaleVolumeByBidAsk;
            viewModel.UserSettings.ClustersByBidAskConfig.IsFullScaleVolumeInUSDSetLocally = false;
            viewModel.UserSettings.ClustersByBidAskConfig.IsFullScaleVolumeSetLocally = false;
            viewModel.UserSettings.ClustersByBidAskConfig.UpdateLotsAndUSDValues(viewModel.Symbol);
            viewModel.UserSettings.ClustersByVolumeConfig.FullScaleVolumeInUSD = symbolTypeConfig.EffectiveFullScaleVolumeByVolume;
            viewModel.UserSettings.ClustersByVolumeConfig.IsFullScaleVolumeInUSDSetLocally = false;
            viewModel.UserSettings.ClustersByVolumeConfig.IsFullScaleVolumeSetLocally = false;
            viewModel.UserSettings.ClustersByVolumeConfig.UpdateLotsAndUSDValues(viewModel.Symbol);
            viewModel.UserSettings.ClustersByDeltaConfig.FullScaleVolumeInUSD = symbolTypeConfig.EffectiveFullScaleVolumeByDelta;
            viewModel.UserSettings.ClustersByDeltaConfig.IsFullScaleVolumeInUSDSetLocally = false;
            viewModel.UserSettings.ClustersByDeltaConfig.IsFullScaleVolumeSetLocally = false;
            viewModel.UserSettings.ClustersByDeltaConfig.UpdateLotsAndUSDValues(viewModel.Symbol);
        }
    }
}
