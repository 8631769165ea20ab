using Braroro.Enums;
using TradeApp.Core.Voices;

namespace TradeApp.Tests.Core;

/// <summary>
/// Voice notifications where the Windows speech engine is missing (this machine): the provider
/// the start makes stays silent instead of failing, and phrases name the exchange as users know it.
/// </summary>
public sealed class VoicesTests
{
    [Fact]
    public async Task WithoutASpeechEngineTheProviderHasNoVoicesAndSpeaksNothing()
    {
        using var voices = new WindowsVoiceProvider();
        var finished = false;

        Assert.Empty(voices.GetVoices());
        await voices.PlayAsync("Microsoft Irina Desktop", "BTCUSDT", () => finished = true).WaitAsync(TimeSpan.FromSeconds(1));
        voices.StopPlaying();

        Assert.False(finished);
        Assert.Equal("Binance", voices.PrepareExchangeName(ExchangeType.BinanceBraroro));
        Assert.Equal("ETHUSDT", voices.PrepareTicker("ETHUSDT"));
    }
}
