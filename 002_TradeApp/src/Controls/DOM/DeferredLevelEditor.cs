/*
 * Shows a value through its normal content template and, on a left press or on keyboard focus,
 * swaps in EditorTemplate, then hands control to the new editor one dispatcher turn later. The
 * press keeps pointer capture in capturedPointer until that later step runs. Losing capture or
 * detaching sets isCancelled, and the later step then gives up. For a NumericUpDownExtended, a
 * press that landed on a spinner button is passed to that button; otherwise the text box gets
 * focus with its text selected. A ComboBox gets focus, and its drop-down opens when a pointer
 * started the edit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;

namespace TradeApp.Controls.DOM;

internal sealed class DeferredLevelEditor : ContentPresenter
{
    /// <summary>
    /// Template used in place of ContentTemplate once editing starts; while it is null, BeginEdit
    /// starts nothing.
    /// </summary>
    public static readonly StyledProperty<IDataTemplate?> EditorTemplateProperty;
    /// <summary>
    /// Set by BeginEdit and checked so further presses and repeated starts are ignored.
    /// </summary>
    private bool isEditing;
    /// <summary>
    /// Pointer captured by the starting press and kept until the deferred step or a release; later
    /// pointer events are matched against it by reference.
    /// </summary>
    private IPointer? capturedPointer;
    /// <summary>
    /// Tells the posted callback in BeginEdit to stop because capture was lost or the control was
    /// detached.
    /// </summary>
    private bool isCancelled;

    static DeferredLevelEditor()
    {
        EditorTemplateProperty = AvaloniaProperty.Register<DeferredLevelEditor, IDataTemplate?>(
            nameof(EditorTemplate),
            defaultValue: null,
            inherits: false,
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);
        // Focusable by default so keyboard navigation can reach the control and start an edit
        // through OnGotFocus.
        FocusableProperty.OverrideDefaultValue<DeferredLevelEditor>(true);
    }

    public IDataTemplate? EditorTemplate
    {
        get => GetValue(EditorTemplateProperty);
        set => SetValue(EditorTemplateProperty, value);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!isEditing)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                isCancelled = false;
                capturedPointer = e.Pointer;
                // Capture keeps release and capture-loss events coming here while the editor is
                // built on a later dispatcher turn.
                e.Pointer.Capture(this);
                BeginEdit(e.GetPosition(this), e);
                e.Handled = true;
            }
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release before the posted step runs clears capturedPointer, so that step raises a
        // plain Click instead of replaying the press.
        if (ReferenceEquals(capturedPointer, e.Pointer) && e.InitialPressMouseButton == MouseButton.Left)
        {
            ReleasePointer();
            e.Handled = true;
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Capture moving to this control itself is not a loss; only capture taken by something
        // else cancels the pending edit.
        if (ReferenceEquals(capturedPointer, e.Pointer) && !ReferenceEquals(e.Pointer.Captured, this))
        {
            isCancelled = true;
            capturedPointer = null;
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Cancel first so a still-queued callback from BeginEdit bails out instead of touching a
        // detached editor.
        isCancelled = true;
        ReleasePointer();
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        // Reacts only to focus on this control, not on a descendant editor, and not to pointer
        // focus, since a press already starts editing; a null position skips the spinner hit test
        // and the drop-down.
        if (ReferenceEquals(e.Source, this) && e.NavigationMethod != NavigationMethod.Pointer)
        {
            BeginEdit(null);
        }
    }

    private void BeginEdit(Point? position, PointerPressedEventArgs? pressArgs = null)
    {
        if (isEditing || EditorTemplate == null)
        {
            ReleasePointer();
            return;
        }

        isCancelled = false;
        isEditing = true;
        // SetCurrentValue changes the values without dropping their styles or bindings; IsTabStop
        // false lets tab navigation skip the presenter while the editor is shown.
        SetCurrentValue(ContentTemplateProperty, EditorTemplate);
        SetCurrentValue(IsTabStopProperty, false);
        // Input priority runs this after the current press finishes; UpdateLayout then applies the
        // new template so Child is the editor.
        Dispatcher.UIThread.Post(() =>
        {
            if (!this.IsAttachedToVisualTree() || isCancelled)
            {
                ReleasePointer();
                return;
            }

            UpdateLayout();
            if (Child is NumericUpDownExtended numericUpDownExtended)
            {
                if (position.HasValue && numericUpDownExtended.ShowButtonSpinner)
                {
                    foreach (Visual item in numericUpDownExtended.GetVisualDescendants())
                    {
                        if (item is RepeatButton repeatButton && repeatButton.IsEffectivelyVisible)
                        {
                            // Maps the press into the button's own space and tests it against a
                            // rect at the origin: if the button's left edge sits at x 80, a press
                            // at x 95 maps to x 15, inside a 20-wide button.
                            var point = this.TranslatePoint(position.Value, repeatButton);
                            if (point.HasValue && new Rect(repeatButton.Bounds.Size).Contains(point.Value))
                            {
                                // Read before ReleasePointer clears capturedPointer; true only
                                // while the starting press is still held.
                                bool flag = pressArgs != null && ReferenceEquals(capturedPointer, pressArgs.Pointer);
                                {
                                    ReleasePointer();
                                    if (repeatButton.IsEffectivelyEnabled)
                                    {
                                        if (flag && pressArgs != null)
                                        {
                                            TopLevel? topLevel = TopLevel.GetTopLevel(repeatButton);
                                            if (topLevel != null)
                                            {
                                                // Replays the press on the button in top-level
                                                // coordinates so the button handles it as its own
                                                // press.
                                                repeatButton.RaiseEvent(new PointerPressedEventArgs(
                                                    repeatButton,
                                                    pressArgs.Pointer,
                                                    topLevel,
                                                    pressArgs.GetPosition(topLevel),
                                                    pressArgs.Timestamp,
                                                    pressArgs.GetCurrentPoint(topLevel).Properties,
                                                    pressArgs.KeyModifiers,
                                                    pressArgs.ClickCount));
                                                return;
                                            }
                                        }

                                        repeatButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                                    }

                                    return;
                                }
                            }
                        }
                    }
                }

                ReleasePointer();
                // Reached when no spinner button was hit.
                numericUpDownExtended.TextBox?.Focus();
                numericUpDownExtended.TextBox?.SelectAll();
            }
            else if (Child is ComboBox comboBox)
            {
                ReleasePointer();
                comboBox.Focus();
                if (position.HasValue)
                {
                    comboBox.IsDropDownOpen = true;
                }
            }
            else
            {
                ReleasePointer();
            }
        }, DispatcherPriority.Input);
    }

    private void ReleasePointer()
    {
        // Clears the field before releasing, so the capture-loss event this triggers finds no
        // matching pointer and does not cancel.
        IPointer? pointer = capturedPointer;
        capturedPointer = null;
        if (pointer != null && pointer.Captured == this)
        {
            pointer.Capture(null);
        }
    }
}
