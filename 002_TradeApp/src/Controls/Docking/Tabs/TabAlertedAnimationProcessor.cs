/*
 * Makes a tab flag itself by blinking the background of the owner's child Border named
 * "AlertBorder" between an alert brush and transparent, and then returns it to its normal look.
 * SetAlertedState marks the tab alerted and queues AnimateStateAsync on the UI thread, which runs
 * a keyframe animation once or endlessly and then calls an optional completion callback.
 * ResetAlertedState clears the state and adds the "notAlerted" class, either at once when
 * cancelling or after the running animation ends. The brush comes from InitAlertedTabBackColor or
 * OnThemeChanged, and a new brush drops the cached animation so that it is rebuilt with the new
 * color.
 */
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;
using Colors = Avalonia.Media.Colors;

namespace TradeApp.Controls.Docking.Tabs;

/// <summary>
/// Processes the tab alerted animation and brings the alerted state to the original state.
/// </summary>
internal sealed class TabAlertedAnimationProcessor
{
    /// <summary>
    /// Every visual change goes to the "AlertBorder" child found inside this control; when it is
    /// absent, all methods quietly do nothing.
    /// </summary>
    private readonly UserControl _owner;
    /// <summary>
    /// Chooses between an infinite IterationCount and a single five-second pass in
    /// CreateTabAlertedAnimation.
    /// </summary>
    private readonly bool _infiniteAnimation;
    /// <summary>
    /// Logical alerted flag, kept apart from whether an animation is running; AnimateStateAsync
    /// reads it after the run to decide whether to add "notAlerted".
    /// </summary>
    private bool _alertedState;

    /// <summary>
    /// Cached animation; null means it must be rebuilt, because its setters hold the brush that was
    /// current when it was built.
    /// </summary>
    private Animation? _tabAlertedAnimation;

    /// <summary>
    /// Prevents overlapping runs: set in SetAlertedState, cleared in AnimateStateAsync's finally
    /// block or by ResetAlertedState with cancellation.
    /// </summary>
    private bool _isAlertedStateAnimated;
    private SolidColorBrush? _alertedTabBackColor;
    /// <summary>
    /// Source for the current run, cleared by that run's continuation only when it is still the
    /// same instance.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private Action? _onAnimationCompleted;

    public TabAlertedAnimationProcessor(UserControl owner)
        : this(owner, false)
    {
    }

    public TabAlertedAnimationProcessor(UserControl owner, bool infiniteAnimation = false)
    {
        _owner = owner;
        _infiniteAnimation = infiniteAnimation;
    }

    /// <summary>
    /// Sets the alerted state and animates the background if not already animating.
    /// </summary>
    /// <returns>True if animation started; false if any animation was already running.</returns>
    internal bool SetAlertedState(Action? onAnimationCompleted = null)
    {
        // Stored before the busy check, so a call made during a running animation returns false
        // but replaces the callback that run will invoke.
        _onAnimationCompleted = onAnimationCompleted;

        if (_isAlertedStateAnimated)
        {
            return false;
        }

        // Passed on so AnimateStateAsync adds "notAlerted" before removing it when the tab was
        // already alerted.
        var previousAlertedState = _alertedState;
        _alertedState = true;
        // Set before the queued work runs, so a second call that arrives first still returns
        // false.
        _isAlertedStateAnimated = true;

        // Fire-and-forget; the returned task is discarded, so nothing here waits on or observes
        // the animation.
        _ = Dispatcher.UIThread.InvokeAsync(() => AnimateStateAsync(previousAlertedState));
        return true;
    }

    /// <summary>
    /// Cancels the pending callback that runs after the alerted state animation has completed,
    /// without stopping the animation itself.
    /// </summary>
    internal void CancelPendingAnimationCompletionCallback()
    {
        // The running animation still ends normally and clears _isAlertedStateAnimated; only the
        // callback is dropped.
        _onAnimationCompleted = null;
    }

    /// <summary>
    /// Resets the alerted state back to default and stops the color change animation.
    /// </summary>
    internal void ResetAlertedState(bool cancelAnimation = false)
    {
        // The callback is dropped even when the tab is not alerted and nothing else changes.
        _onAnimationCompleted = null;

        // When the tab is not alerted, cancelAnimation has no effect.
        if (_alertedState)
        {
            _alertedState = false;
            // Invoke runs the block synchronously on the UI thread, so the class change is done
            // when this method returns.
            Dispatcher.UIThread.Invoke(() =>
            {
                if (cancelAnimation)
                {
                    // Cancelling ends RunAsync early; clearing the flag here lets the class be
                    // added now instead of after the animation.
                    _cancellationTokenSource?.Cancel();
                    _isAlertedStateAnimated = false;
                }

                // While an uncancelled animation is still running, the class is left to
                // AnimateStateAsync, which adds it because _alertedState is now false.
                if (!_isAlertedStateAnimated)
                {
                    _owner.FindControl<Border>("AlertBorder")?.Classes.Add("notAlerted");
                }
            });
        }
    }

    internal void RestoreAlertedState()
    {
        // Paints the brush without animating and without touching _isAlertedStateAnimated.
        _alertedState = true;
        _ = Dispatcher.UIThread.InvokeAsync(ApplyAlertedBackground);
    }

    internal void InitAlertedTabBackColor(SolidColorBrush alertedBrush)
    {
        // The first call always stores the brush; later calls invalidate the cached animation only
        // for a brush that is not Equal to the stored one.
        if (_alertedTabBackColor == null || !_alertedTabBackColor.Equals(alertedBrush))
        {
            _alertedTabBackColor = alertedBrush;
            _tabAlertedAnimation = null;
        }
    }

    internal void OnThemeChanged(SolidColorBrush alertedBrush)
    {
        InitAlertedTabBackColor(alertedBrush);
        // Cleared even when the brush is unchanged, unlike in InitAlertedTabBackColor.
        _tabAlertedAnimation = null;

        // A tab that is not alerted needs no repaint; its next run builds the animation lazily.
        if (!_alertedState)
        {
            return;
        }

        _ = Dispatcher.UIThread.InvokeAsync(ApplyAlertedBackgroundForAnimation);
    }

    /// <summary>
    /// Animation of the color change of the borders when a tab is in the alerted state.
    /// </summary>
    private Animation CreateTabAlertedAnimation()
    {
        // Frames come in pairs that hold one value and then switch within 0.01 of the cue. With 5
        // s, the brush holds 0–0.5 s, fades to transparent over 0.5–0.55 s, and holds until 1 s.
        // This gives five brush phases in total.
        KeyFrame frame1 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, _alertedTabBackColor) },
            Cue = new Cue(0d)
        };
        KeyFrame frame2 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, _alertedTabBackColor) },
            Cue = new Cue(0.1d)
        };
        KeyFrame frame3 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Colors.Transparent) },
            Cue = new Cue(0.11d)
        };
        KeyFrame frame4 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Colors.Transparent) },
            Cue = new Cue(0.2d)
        };

        KeyFrame frame5 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, _alertedTabBackColor) },
            Cue = new Cue(0.21d)
        };

        KeyFrame frame6 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, _alertedTabBackColor) },
            Cue = new Cue(0.3d)
        };
        KeyFrame frame7 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Colors.Transparent) },
            Cue = new Cue(0.31d)
        };
        KeyFrame frame8 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Colors.Transparent) },
            Cue = new Cue(0.4d)
        };

        KeyFrame frame9 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, _alertedTabBackColor) },
            Cue = new Cue(0.41d)
        };


        KeyFrame frame10 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, _alertedTabBackColor) },
            Cue = new Cue(0.5d)
        };
        KeyFrame frame11 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Colors.Transparent) },
            Cue = new Cue(0.51d)
        };
        KeyFrame frame12 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Colors.Transparent) },
            Cue = new Cue(0.6d)
        };

        KeyFrame frame13 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, _alertedTabBackColor) },
            Cue = new Cue(0.61d)
        };

        KeyFrame frame14 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, _alertedTabBackColor) },
            Cue = new Cue(0.7d)
        };
        KeyFrame frame15 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Colors.Transparent) },
            Cue = new Cue(0.71d)
        };
        KeyFrame frame16 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Colors.Transparent) },
            Cue = new Cue(0.8d)
        };

        KeyFrame frame17 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, _alertedTabBackColor) },
            Cue = new Cue(0.81d)
        };

        KeyFrame frame18 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, _alertedTabBackColor) },
            Cue = new Cue(0.9d)
        };
        KeyFrame frame19 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Colors.Transparent) },
            Cue = new Cue(0.91d)
        };

        // Transparent is held until 0.99, so the final 0.05 s returns to the brush that the last
        // frame leaves in place.
        KeyFrame frame20 = new()
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Colors.Transparent) },
            Cue = new Cue(0.99d)
        };
        KeyFrame frame21 = new()
        {
            Setters = {new Setter(TemplatedControl.BackgroundProperty, _alertedTabBackColor)},
            Cue = new Cue(1d)
        };

        // Cues are fractions of this duration; for example, cue 0.3 is 1.5 s.
        const int AnimationIntervalInSeconds = 5;
        var animation = new Animation
        {
            Duration = TimeSpan.FromSeconds(AnimationIntervalInSeconds)
        };

        animation.Children.Add(frame1);
        animation.Children.Add(frame2);
        animation.Children.Add(frame3);
        animation.Children.Add(frame4);
        animation.Children.Add(frame5);
        animation.Children.Add(frame6);
        animation.Children.Add(frame7);
        animation.Children.Add(frame8);
        animation.Children.Add(frame9);
        animation.Children.Add(frame10);
        animation.Children.Add(frame11);
        animation.Children.Add(frame12);
        animation.Children.Add(frame13);
        animation.Children.Add(frame14);
        animation.Children.Add(frame15);
        animation.Children.Add(frame16);
        animation.Children.Add(frame17);
        animation.Children.Add(frame18);
        animation.Children.Add(frame19);
        animation.Children.Add(frame20);
        animation.Children.Add(frame21);

        animation.IterationCount = _infiniteAnimation 
            ? IterationCount.Infinite 
            : new IterationCount(1);
        // Forward fill keeps the last frame's alert brush on the border after a single pass ends.
        animation.FillMode = FillMode.Forward;

        return animation;
    }

    /// <summary>
    /// Runs the alert-border background animation one full cycle (non-infinite animations) or until cancelled.
    /// Removes the <c>notAlerted</c> class when the animation starts; adds it back on completion if the alerted state was reset meanwhile.
    /// </summary>
    private async Task AnimateStateAsync(bool previousAlertedState)
    {
        try
        {
            // Null after a brush or theme change, so the animation is rebuilt with the current
            // color.
            _tabAlertedAnimation ??= CreateTabAlertedAnimation();

            var border = _owner.FindControl<Border>("AlertBorder");

            if (_tabAlertedAnimation != null && border != null)
            {
                // Adding and then removing the class gives an already alerted tab the same class
                // change as a fresh alert.
                if (previousAlertedState)
                {
                    border.Classes.Add("notAlerted");
                }

                border.Classes.Remove("notAlerted");

                // A fresh source for each run; the local copy lets the continuation dispose
                // exactly this run's source.
                _cancellationTokenSource = new CancellationTokenSource();
                var animationToken = _cancellationTokenSource;

                // The continuation runs whether the animation finished or was cancelled, and
                // ConfigureAwait(true) resumes on the UI thread for the class change below.
                await _tabAlertedAnimation.RunAsync(border, animationToken.Token)
                    .ContinueWith(_ =>
                    {
                        // A newer run may already have stored its own source; only a source that
                        // is still this run's is cleared.
                        if (ReferenceEquals(animationToken, _cancellationTokenSource))
                        {
                            _cancellationTokenSource = null;
                        }

                        animationToken.Dispose();
                    })
                    .ConfigureAwait(true);

                // A ResetAlertedState without cancellation during the run left the class change to
                // this step.
                if (!_alertedState)
                {
                    border?.Classes.Add("notAlerted");
                }
            }
        }
        finally
        {
            // Runs even if the animation throws. The callback is read and nulled before it is
            // invoked, so it runs once, and a callback set from inside it through SetAlertedState
            // survives.
            _isAlertedStateAnimated = false;
            var completion = _onAnimationCompleted;
            _onAnimationCompleted = null;

            completion?.Invoke();
        }
    }

    /// <summary>
    /// Used by RestoreAlertedState to show the alert color as a static background.
    /// </summary>
    private void ApplyAlertedBackground()
    {
        var border = _owner.FindControl<Border>("AlertBorder");

        if (border != null)
        {
            border.Background = _alertedTabBackColor;
        }
    }

    private void ApplyAlertedBackgroundForAnimation()
    {
        // Rebuilt eagerly with the current brush, so the next alert run blinks in the new theme
        // color.
        _tabAlertedAnimation = CreateTabAlertedAnimation();

        var border = _owner.FindControl<Border>("AlertBorder");

        if (border != null)
        {
            border.Background = _alertedTabBackColor;
        }
    }
}
