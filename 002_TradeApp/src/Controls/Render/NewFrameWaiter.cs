/*
 * Runs an action on the UI dispatcher once the render object's presenter appears to show a frame
 * newer than the one published when WhenShown was called. A Render-priority timer checks every 15
 * ms and stops before running the action, so the action runs once. Once 500 ms have elapsed the
 * action runs whether or not a new frame was seen.
 */
using System;
using System.Diagnostics;
using Avalonia.Threading;

namespace TradeApp.Controls.Render {
    internal static class NewFrameWaiter {
        internal static void WhenShown(IRenderObject renderObject, Action action) {
            var presenter = renderObject.Info?.Presenter;
            var startFrame = presenter?.PublishedFrame ?? 0L;
            var timer = Stopwatch.StartNew();
            var shownTimer = new DispatcherTimer(DispatcherPriority.Render) {
                Interval = TimeSpan.FromMilliseconds(15)
            };
            shownTimer.Tick += (_, _) => {
                // The condition is checked only on ticks, so the earliest run is about 15 ms after
                // the call. Example: if frames never advance, the first tick at or past 500 ms
                // runs the action.
                if (!IsShown(renderObject, presenter, startFrame, timer.ElapsedMilliseconds) &&
                    timer.ElapsedMilliseconds < 500)
                    return;

                shownTimer.Stop();
                action();
            };
            shownTimer.Start();
        }

        private static bool IsShown(IRenderObject renderObject, IFramePresenter startPresenter,
                                    long startFrame, long elapsedMs) {
            var presenter = renderObject.Info?.Presenter;
            // With no presenter, only time decides: the frame counts as shown after 100 ms.
            if (presenter == null)
                return elapsedMs >= 100;

            // A replaced presenter or a published-frame counter past startFrame both count as
            // progress. A frame must also exist and none may still be pending.
            return (!ReferenceEquals(presenter, startPresenter) || presenter.PublishedFrame > startFrame) &&
                   presenter.HasFrame &&
                   !presenter.HasNewFrame;
        }
    }
}
