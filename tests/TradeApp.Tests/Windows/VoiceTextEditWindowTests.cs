using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Core;
using TradeApp.Core.Voices;
using TradeApp.Models.Configuration;
using TradeApp.Windows;

namespace TradeApp.Tests.Windows;

/// <summary>
/// Voice phrase editing (job 21): the notifications settings page's custom voice entry opens
/// VoiceTextEditWindow with the phrase of the list it was opened from, and Apply stores the edit there.
/// </summary>
public sealed class VoiceTextEditWindowTests
{
    /// <summary>The speech engine this machine lacks, with one voice (the custom voice entry needs one).</summary>
    private sealed class OneVoice : VoiceProviderBase
    {
        /// <summary>
        /// Playback finishes at once, so no sound device is needed.
        /// </summary>
        public override Task PlayAsync(string selectedVoice, string text, Action finishedCallback = null!) => Task.CompletedTask;
        public override void StopPlaying() { }
        protected override VoiceInfo[] LoadInstalledVoices() => [new("Test voice")];
        protected override void DisposeVoiceResources() { }
    }

    [AvaloniaFact]
    public async Task The_custom_voices_edit_opens_the_phrase_and_apply_stores_the_edit()
    {
        await HeadlessSetup.SignInAsync();
        // The property is found with non-public static binding. The old provider is kept here and
        // put back in finally.
        var voices = typeof(ProgramCore).GetProperty(nameof(ProgramCore.VoiceProvider), BindingFlags.NonPublic | BindingFlags.Static)!;
        var provider = ProgramCore.VoiceProvider;
        voices.SetValue(null, new OneVoice());
        var config = ProgramCore.ConfigManager.Notifications;
        // The phrase the editor is expected to open with.
        config.OrderExecutionCustomVoiceText = "Filled #Ticker";
        var owner = new Window();
        owner.Show();
        try
        {
            SettingsWindow.ShowInstance(null, owner, 0);
            var settings = SettingsWindow.Instance!;
            settings.TabSettings.SelectedItem = settings.NotificationsTabItem;
            Dispatcher.UIThread.RunJobs();
            var executions = settings.GetVisualDescendants().OfType<ComboBox>().First(box => (box.Tag as string) == "OrderExecutionSelectedSound");
            executions.IsDropDownOpen = true;
            Dispatcher.UIThread.RunJobs();
            // The render tick, with jobs run on both sides of it, realizes the drop-down's items
            // so their edit buttons can be found.
            Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            // Edit buttons of other entries may be realized but hidden, so only an effectively
            // visible one is taken.
            var edit = executions.GetRealizedContainers().SelectMany(item => item.GetVisualDescendants()).OfType<Button>().First(button => button.Name == "EditCommand" && button.IsEffectivelyVisible);

            HeadlessSetup.Click(edit);
            var window = await HeadlessSetup.UntilAsync(() => settings.OwnedWindows.OfType<VoiceTextEditWindow>().FirstOrDefault());
            Assert.Equal("Filled #Ticker", window.EditTextBox.Text);
            window.EditTextBox.Text = "Price alert ";
            // With the caret at the end, the #Price button's tag is appended: "Price alert " +
            // "#Price" gives "Price alert #Price".
            window.EditTextBox.CaretIndex = window.EditTextBox.Text.Length;
            HeadlessSetup.Click(window.GetVisualDescendants().OfType<Button>().First(button => (button.Tag as string) == "#Price"));
            // The window's last button is taken as Apply.
            HeadlessSetup.Click(window.GetVisualDescendants().OfType<Button>().Last());

            // Apply may store the text on a later pass, so the stored value is polled.
            await HeadlessSetup.UntilAsync(() => config.OrderExecutionCustomVoiceText == "Price alert #Price" ? config : null);
            Assert.False(window.IsVisible);
            settings.Close();
        }
        finally
        {
            voices.SetValue(null, provider);
            // Cleared so the custom text set above does not reach later tests.
            config.OrderExecutionCustomVoiceText = null;
            owner.Close();
        }
    }
}
