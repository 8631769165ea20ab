/*
 * Records rendered frames either for a single render object or for a whole window. Object
 * recording registers a FrameRecorder in _objects, and Capture is the hook that hands that
 * object's Skia canvas area to its recorder. Window recording installs a custom composition visual
 * whose handler captures the window on every animation frame. Stopping removes the entry first,
 * then finishes the recorder asynchronously, logs the counts and shows a toast when a host is
 * given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.Composition;
using Avalonia.Skia;
using Avalonia.Threading;
using SkiaSharp;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;

namespace TradeApp.Controls.Render.Recording;

/// <summary>
/// Produced by FrameRecorder.StopAsync, and StopAsync below logs every field, rounding CaptureMs to
/// two decimals.
/// </summary>
internal sealed record RecordingResult(IReadOnlyList<string> Files, int Captured, int Dropped, int Repeated, double CaptureMs);

internal static class RenderRecording {
   internal const string FolderName = "Recordings";
   /// <summary>
   /// An object is recorded exactly while it has an entry here, and Capture checks IsEmpty first so
   /// the usual no-recording case skips the lookup.
   /// </summary>
   private static readonly ConcurrentDictionary<IRenderObject, FrameRecorder> _objects = new();
   /// <summary>
   /// One capture per TopLevel, removed only by ToggleWindow or by StopWindow when the window
   /// closes.
   /// </summary>
   private static readonly Dictionary<TopLevel, WindowCapture> _windows = [];

   /// <summary>
   /// Works as a toggle: removing the recorder before stopping it means later Capture calls for
   /// this object find nothing. The new recorder is registered before WakeCompositor is called.
   /// </summary>
   internal static void ToggleObject(IRenderObject renderObject, string name, INotifiable? host) {
      if (_objects.TryRemove(renderObject, out FrameRecorder? recorder)) {
         _ = StopAsync(recorder, host);
      } else {
         _objects[renderObject] = new FrameRecorder(CreateBasePath(name));
         Started(name, host);
         renderObject.WakeCompositor();
      }
   }

   /// <summary>
   /// Stops without a host, so no toast is shown, though the result is still logged.
   /// </summary>
   internal static void StopObject(IRenderObject renderObject) {
      if (_objects.TryRemove(renderObject, out FrameRecorder? recorder)) {
         _ = StopAsync(recorder, null);
      }
   }

   /// <summary>
   /// Does nothing if the control has no TopLevel, and a start also needs the TopLevel's
   /// composition visual, otherwise no capture is created and no start notice is sent.
   /// </summary>
   internal static void ToggleWindow(Control control, string name, INotifiable? host) {
      if (TopLevel.GetTopLevel(control) is not TopLevel topLevel) return;

      if (_windows.Remove(topLevel, out WindowCapture? capture)) {
         _ = StopAsync(capture.Stop(), host);
      } else if (ElementComposition.GetElementVisual(topLevel)?.Compositor is Compositor compositor) {
         FrameRecorder recorder = new(CreateBasePath("window_" + name));
         // The close callback goes through StopWindow, which removes the entry so a later toggle
         // starts a fresh recording.
         _windows[topLevel] = new WindowCapture(topLevel, compositor, recorder, () => StopWindow(topLevel, host));
         Started("window_" + name, host);
      }
   }

   /// <summary>
   /// Windows without an active capture are ignored.
   /// </summary>
   internal static void OnCompositorChanged(TopLevel topLevel) {
      if (_windows.TryGetValue(topLevel, out WindowCapture? capture)) capture.OnCompositorChanged();
   }

   internal static void Capture(IRenderObject renderObject, ImmediateDrawingContext drawingContext, Vector size, TimeSpan now) {
      if (_objects.IsEmpty || !_objects.TryGetValue(renderObject, out FrameRecorder? recorder)) return;
      using ISkiaSharpApiLease? lease = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>()?.Lease();
      // A null lease means the context offers no Skia access and the frame is skipped; the lease
      // is disposed after the recorder returns.
      if (lease != null) recorder.Capture(lease, GetDeviceArea(lease.SkCanvas, size), now);
   }

   /// <summary>
   /// Maps the local size through the canvas matrix into device pixels, rounds half away from zero
   /// and clears the low bit of width and height so both are even. Example: a translation of 10.5
   /// on both axes with size 101.4 x 50.5 gives x and y 11, width 101 then 100, height 51 then 50.
   /// </summary>
   internal static SKRectI GetDeviceArea(SKCanvas canvas, Vector size) {
      SKRect bounds = canvas.TotalMatrix.MapRect(SKRect.Create(0, 0, (float)size.X, (float)size.Y));
      int x = (int)Math.Round(bounds.Left, MidpointRounding.AwayFromZero);
      int y = (int)Math.Round(bounds.Top, MidpointRounding.AwayFromZero);
      return SKRectI.Create(x, y, (int)Math.Round(bounds.Width, MidpointRounding.AwayFromZero) & ~1, (int)Math.Round(bounds.Height, MidpointRounding.AwayFromZero) & ~1);
   }

   /// <summary>
   /// Creates the Recordings folder under the logs path if needed, replaces characters invalid in
   /// file names with underscores and appends the local time to the second.
   /// </summary>
   private static string CreateBasePath(string name) {
      string path = Path.Combine(SavingManager.LogsPath, FolderName);
      Directory.CreateDirectory(path);
      string safeName = new(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
      return Path.Combine(path, safeName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
   }

   private static void StopWindow(TopLevel topLevel, INotifiable? host) {
      if (_windows.Remove(topLevel, out WindowCapture? capture)) _ = StopAsync(capture.Stop(), host);
   }

   /// <summary>
   /// Callers discard this task, so every exception is caught and logged here. After
   /// ConfigureAwait(false) the continuation may run off the UI thread, so the toast is posted to
   /// the dispatcher, with a dash as its body when no files were saved.
   /// </summary>
   private static async Task StopAsync(FrameRecorder recorder, INotifiable? host) {
      try {
         RecordingResult result = await recorder.StopAsync().ConfigureAwait(false);
         string fileNames = string.Join(", ", result.Files.Select(Path.GetFileName));
         LogManager.Logging(AppNotification.RenderRecordingSaved, [fileNames, result.Captured, result.Dropped, result.Repeated, Math.Round(result.CaptureMs, 2, MidpointRounding.AwayFromZero)]);
         Dispatcher.UIThread.Post(() => NotifiationProcessor(AppNotification.RenderRecordingSaved, host, result.Files.Count > 0 ? fileNames : "-"));
      } catch (Exception ex) {
         LogManager.Logging(AppNotification.RenderError, ex);
      }
   }

   private static void Started(string name, INotifiable? host) {
      LogManager.Logging(AppNotification.RenderRecordingStarted, [name]);
      NotifiationProcessor(AppNotification.RenderRecordingStarted, host, name);
   }

   /// <summary>
   /// Without a host only the log entry is written.
   /// </summary>
   private static void NotifiationProcessor(AppNotification appNotification, INotifiable? host, string body) {
      if (host != null) Notifier.Publish(appNotification, new NotificationSettings(NotificationType.Toast).WithHost(host), body);
   }

   /// <summary>
   /// Ties a window recording to its TopLevel: it owns the capture visual set as the window's child
   /// visual, keeps that visual's size equal to ClientSize and reports window close through
   /// _onClosed.
   /// </summary>
   private sealed class WindowCapture {
      private readonly TopLevel _topLevel;
      private readonly FrameRecorder _recorder;
      private readonly Action _onClosed;
      private CompositionCustomVisual _visual;

      internal WindowCapture(TopLevel topLevel, Compositor compositor, FrameRecorder recorder, Action onClosed) {
         _topLevel = topLevel;
         _recorder = recorder;
         _onClosed = onClosed;
         _visual = CreateVisual(compositor);
         topLevel.PropertyChanged += OnPropertyChanged;
         topLevel.Closed += OnClosed;
      }

      internal void OnCompositorChanged() {
         // Returns early when no compositor is found or it is the one already in use; otherwise
         // the old handler is stopped before a new visual takes its place.
         if (ElementComposition.GetElementVisual(_topLevel)?.Compositor is not Compositor compositor || compositor == _visual.Compositor) return;
         _visual.SendHandlerMessage(WindowCaptureHandler.StopMessage);
         _visual = CreateVisual(compositor);
      }

      /// <summary>
      /// Unsubscribes before detaching, so no later size change or close touches the removed
      /// visual, and returns the recorder for the caller to finish.
      /// </summary>
      internal FrameRecorder Stop() {
         _topLevel.PropertyChanged -= OnPropertyChanged;
         _topLevel.Closed -= OnClosed;
         _visual.SendHandlerMessage(WindowCaptureHandler.StopMessage);
         ElementComposition.SetElementChildVisual(_topLevel, null);
         return _recorder;
      }

      /// <summary>
      /// Every handler shares _recorder, so frames from before and after a compositor change end up
      /// in one recording. The start message is sent only after the visual is installed.
      /// </summary>
      private CompositionCustomVisual CreateVisual(Compositor compositor) {
         CompositionCustomVisual visual = compositor.CreateCustomVisual(new WindowCaptureHandler(_recorder));
         visual.Size = new Vector(_topLevel.ClientSize.Width, _topLevel.ClientSize.Height);
         ElementComposition.SetElementChildVisual(_topLevel, visual);
         visual.SendHandlerMessage(WindowCaptureHandler.StartMessage);
         return visual;
      }

      private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e) {
         if (e.Property == TopLevel.ClientSizeProperty) {
            _visual.Size = new Vector(_topLevel.ClientSize.Width, _topLevel.ClientSize.Height);
         }
      }

      private void OnClosed(object? sender, EventArgs e) {
         _onClosed();
      }
   }
}

/// <summary>
/// After StartMessage the handler invalidates itself and registers again on each animation frame,
/// so OnRender runs every frame and captures the visual's area; StopMessage clears _active, and the
/// loop ends at the next update.
/// </summary>
internal sealed class WindowCaptureHandler : CompositionCustomVisualHandler {
   /// <summary>
   /// Messages are matched by reference against these two objects, so only these exact instances
   /// start or stop the handler.
   /// </summary>
   internal static readonly object StartMessage = new();
   internal static readonly object StopMessage = new();
   private readonly FrameRecorder _recorder;
   private bool _active;

   internal WindowCaptureHandler(FrameRecorder recorder) {
      _recorder = recorder;
   }

   public override void OnMessage(object message) {
      if (message == StartMessage) {
         _active = true;
         RegisterForNextAnimationFrameUpdate();
      } else if (message == StopMessage) {
         _active = false;
      }
   }

   public override void OnAnimationFrameUpdate() {
      if (!_active) return;
      Invalidate();
      RegisterForNextAnimationFrameUpdate();
   }

   public override void OnRender(ImmediateDrawingContext drawingContext) {
      if (!_active) return;
      using ISkiaSharpApiLease? lease = drawingContext.TryGetFeature<ISkiaSharpApiLeaseFeature>()?.Lease();
      // EffectiveSize sets the captured area, and CompositionNow stamps the frame with the
      // compositor's time.
      if (lease != null) _recorder.Capture(lease, RenderRecording.GetDeviceArea(lease.SkCanvas, EffectiveSize), CompositionNow);
   }
}
