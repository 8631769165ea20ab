using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Controls;
using TradeApp.Windows;

namespace TradeApp.Tests.Windows;

/// <summary>
/// The message box (job 14) as its callers await it (MessageBox.ShowDialog): each of its buttons
/// closes it with its answer, Ok and Yes true, No and the header's close button false.
/// </summary>
public sealed class MessageBoxTests
{
    [AvaloniaFact]
    public async Task EachButtonGivesItsAnswerToTheAwaitingCaller()
    {
        await HeadlessSetup.SignInAsync();
        var owner = new Window();
        owner.Show();

        async Task<bool> Answer(MessageBox.ButtonsType buttons, Func<MessageBox, Button> button)
        {
            var answer = MessageBox.ShowDialog(owner, "Message", "Title", buttons);
            Dispatcher.UIThread.RunJobs();
            var box = owner.OwnedWindows.OfType<MessageBox>().Single();
            Assert.Contains(box.GetVisualDescendants().OfType<TextBlock>(), x => x.Text == "Message");
            HeadlessSetup.Click(button(box));
            Assert.True(answer.IsCompleted);
            return await answer;
        }

        Assert.True(await Answer(MessageBox.ButtonsType.Ok, x => x.OkButton));
        Assert.True(await Answer(MessageBox.ButtonsType.YesNo, x => x.YesButton));
        Assert.False(await Answer(MessageBox.ButtonsType.YesNo, x => x.NoButton));
        Assert.False(await Answer(MessageBox.ButtonsType.YesNo,
            x => x.GetVisualDescendants().OfType<HeaderWinButtonPanel>().Single().CloseButton));
        owner.Close();
    }
}
