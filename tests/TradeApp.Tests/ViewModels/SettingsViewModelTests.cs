using System.Globalization;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration;
using TradeApp.ViewModels.Controls.Settings;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// The settings window's trading and volume panels (job 18), through their view models as the
/// panels bind them.
/// </summary>
public sealed class SettingsViewModelTests
{
    [Fact]
    public void TradingAmountsRefuseNegativesAndAnEmptiedBoxReadsZero()
    {
        var settings = new TradingSettingsViewModel(new TradingSettings { StopSlippage = 3m, AutoTake = 5m });

        // A negative entry is clamped to 0 in both the value and the box.
        settings.StopSlippageInput = -2m;
        // An emptied box sets the value to 0, but the input stays null so the box stays empty.
        settings.AutoTakeInput = null;

        Assert.Equal(0m, settings.StopSlippage);
        Assert.Equal(0m, settings.StopSlippageInput);
        Assert.Equal(0m, settings.AutoTake);
        Assert.Null(settings.AutoTakeInput);
    }

    [Fact]
    public void SlippageInTicksTakesWholeNumbersOnly()
    {
        var settings = new TradingSettingsViewModel(new TradingSettings());

        settings.StopIsTicks = true;
        Assert.Equal(SlippageMode.Ticks, settings.StopSlippageMode);
        // NumberStyles.None allows no decimal point and no sign, so ticks take whole numbers only.
        Assert.Equal(NumberStyles.None, settings.StopNumberStyle);

        settings.StopIsPercent = true;
        Assert.Equal(NumberStyles.AllowDecimalPoint, settings.StopNumberStyle);
    }

    [Fact]
    public void UncheckingAnAutoTakeStopModeKeepsOneModeSelected()
    {
        var settings = new AutoTakeStopSettingsViewModel(1m, AutoTakeStopMode.Percent, 2m, AutoTakeStopMode.Money);

        // Unchecking the only selected stop mode leaves it selected.
        settings.AutoStopIsPercent = false;
        // Checking percent for take moves it off Money and clears the Money box.
        settings.AutoTakeIsPercent = true;

        Assert.Equal(AutoTakeStopMode.Percent, settings.AutoStopMode);
        Assert.Equal(AutoTakeStopMode.Percent, settings.AutoTakeMode);
        Assert.False(settings.AutoTakeIsMoney);
    }

    [Fact]
    public void VolumePresetsFollowTheSizingModeAndPercentIsCappedAt100()
    {
        var volumes = new VolumeSettings
        {
            GlobalVolumeModeType = GlobalVolumeModeType.USDT,
            Volumes = new Dictionary<GlobalVolumeModeType, decimal[]>
            {
                [GlobalVolumeModeType.USDT] = [10m, 50m],
                [GlobalVolumeModeType.PercentFromPurchasingPower] = [25m],
            },
        };
        var panel = new VolumeSettingsControlViewModel(volumes);
        Assert.True(panel.IsUsdtModeSelected);
        // USDT presets have no upper bound.
        Assert.Equal(decimal.MaxValue, panel.Volumes[0].ValueMaximum);

        // Switching the sizing mode swaps in that mode's own presets, here a single 25 capped at
        // 100.
        panel.GlobalVolumeModeType = GlobalVolumeModeType.PercentFromPurchasingPower;

        Assert.Equal(25m, Assert.Single(panel.Volumes).Value);
        Assert.Equal(100m, panel.Volumes[0].ValueMaximum);
    }
}
