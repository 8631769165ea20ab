/*
 * Draws one clickable button inside a deals area and responds to the mouse. BuildFrame queues
 * render commands for an optional rounded background and a vector icon parsed from SVG path data.
 * DrawHovered paints a hover fill straight onto a canvas, using the IsHovered flag that
 * OnMouseEnter and OnMouseLeave maintain. A mouse press opens the DOM settings through the view
 * model taken from the parent at construction. Protected virtual hooks choose the background,
 * path, color and icon placement, so a derived button can change its look without touching the
 * mouse logic.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using TradeApp.Controls.Docking;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration.DOM;
using TradeApp.ViewModels.Docking.Documents;


using SkiaSharp;
using System;

namespace TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;

/// <summary>
/// The parent is read only once, to take its DOM view model; the button keeps no other reference to
/// it.
/// </summary>
internal class SettingsButton(DealsArea parent) : IMouseInteractionObject, IDisposable
{
    /// <summary>
    /// SVG path data for the default icon, returned by GetSettingsPath and parsed anew on each
    /// BuildFrame call; its coordinates are used unscaled unless the view-box hooks apply a scale.
    /// </summary>
    private static readonly string SettingsIconPath = "M 8.05013,15.2904 C 7.80648,15.2893 7.56544,15.2401 7.34086,15.1456 7.11628,15.0511 6.91258,14.9131 6.74145,14.7397 6.57033,14.5662 6.43515,14.3607 6.34368,14.1349 6.25222,13.909 6.20627,13.6673 6.20846,13.4237 6.20517,13.3485 6.18075,13.2758 6.138,13.2139 6.09526,13.152 6.03592,13.1034 5.9668,13.0737 5.89032,13.0386 5.80515,13.027 5.72207,13.0403 5.639,13.0537 5.56175,13.0914 5.50013,13.1487 5.15414,13.4921 4.68757,13.6865 4.20013,13.6904 3.70962,13.6935 3.23724,13.5052 2.88346,13.1654 2.71162,12.9936 2.5753,12.7896 2.4823,12.5651 2.38929,12.3406 2.34143,12.1 2.34143,11.857 c 0,-0.243 0.04786,-0.4836 0.14087,-0.7081 0.093,-0.2244 0.22932,-0.4284 0.40116,-0.6002 C 2.94223,10.4951 2.98445,10.4259 3.00512,10.3491 3.02579,10.2723 3.02406,10.1912 3.00013,10.1154 2.95953,10.045 2.90127,9.98651 2.83111,9.94558 2.76096,9.90466 2.68134,9.88276 2.60013,9.88203 2.10982,9.88011 1.63941,9.68787 1.28807,9.34586 0.936729,9.00385 0.731913,8.53878 0.716797,8.0487 0.717889,7.80575 0.766822,7.5654 0.860804,7.34137 0.954785,7.11733 1.09197,6.914 1.26454,6.74299 1.4371,6.57197 1.64166,6.43662 1.86653,6.34466 2.0914,6.2527 2.33218,6.20594 2.57513,6.20703 2.65029,6.20374 2.723,6.17932 2.78491,6.13657 2.84682,6.09383 2.89542,6.03449 2.92513,5.96537 2.96023,5.88889 2.97184,5.80372 2.95849,5.72064 2.94513,5.63757 2.90742,5.56032 2.85013,5.4987 2.50676,5.15271 2.31236,4.68613 2.30846,4.1987 2.3042,3.95537 2.34843,3.71363 2.43857,3.48757 2.5287,3.26152 2.66294,3.05567 2.83346,2.88203 3.00526,2.71019 3.20922,2.57387 3.43371,2.48087 3.6582,2.38786 3.89881,2.33999 4.1418,2.33999 c 0.24299,0 0.4836,0.04787 0.70808,0.14088 0.22449,0.093 0.42845,0.22932 0.60025,0.40116 0.06,0.05709 0.13366,0.09779 0.21392,0.11822 C 5.74431,3.02068 5.82847,3.02015 5.90846,2.9987 5.98138,2.95876 6.0432,2.90127 6.0883,2.83142 6.13341,2.76158 6.16039,2.68159 6.1668,2.5987 6.16656,2.10694 6.35784,1.63442 6.70007,1.2813 7.04231,0.92817 7.50861,0.722195 8.00013,0.707031 8.24308,0.70921 8.48322,0.759222 8.70684,0.854212 8.93046,0.949202 9.13317,1.08731 9.30342,1.26065 c 0.17024,0.17333 0.30467,0.37851 0.39562,0.6038 0.09094,0.2253 0.13662,0.4663 0.13442,0.70925 0.00316,0.07625 0.02641,0.15031 0.06738,0.2147 0.04097,0.06438 0.09822,0.11681 0.16596,0.15196 0.0735,0.02701 0.1532,0.03273 0.2299,0.01652 0.0766,-0.01621 0.1471,-0.05371 0.2034,-0.10818 0.346,-0.34337 0.8126,-0.53778 1.3,-0.54167 0.2438,-0.00764 0.4865,0.03504 0.713,0.12537 0.2266,0.09032 0.4321,0.22636 0.6037,0.39963 0.1718,0.1718 0.3082,0.37576 0.4012,0.60025 0.093,0.22449 0.1408,0.46509 0.1408,0.70808 0,0.24299 -0.0478,0.4836 -0.1408,0.70809 -0.093,0.22449 -0.2294,0.42845 -0.4012,0.60025 -0.0528,0.06241 -0.0889,0.13719 -0.1049,0.21735 -0.0161,0.08015 -0.0115,0.16307 0.0132,0.24098 0.04,0.07292 0.0975,0.13474 0.1673,0.17984 0.0698,0.04511 0.1498,0.07209 0.2327,0.0785 0.4874,0.00621 0.9537,0.20034 1.3014,0.5419 0.3478,0.34157 0.5503,0.8042 0.5653,1.29143 -0.0022,0.24295 -0.0522,0.48309 -0.1472,0.70671 -0.095,0.22362 -0.2331,0.42633 -0.4064,0.59658 -0.1734,0.17024 -0.3785,0.30467 -0.6038,0.39562 -0.2253,0.09094 -0.4663,0.13662 -0.7093,0.13442 -0.0762,0.00316 -0.1503,0.0264 -0.2147,0.06738 -0.0644,0.04097 -0.1168,0.09822 -0.1519,0.16599 -0.027,0.0735 -0.0328,0.1532 -0.0166,0.2298 0.0163,0.0767 0.0538,0.1472 0.1082,0.2035 0.3434,0.346 0.5378,0.8126 0.5417,1.3 0.0043,0.2433 -0.04,0.4851 -0.1301,0.7111 -0.0901,0.2261 -0.2244,0.4319 -0.3949,0.6056 -0.1718,0.1718 -0.3758,0.3081 -0.6003,0.4011 -0.2244,0.093 -0.465,0.1409 -0.708,0.1409 -0.243,0 -0.4836,-0.0479 -0.7081,-0.1409 -0.2245,-0.093 -0.4285,-0.2293 -0.6003,-0.4011 -0.0563,-0.0545 -0.1268,-0.092 -0.2034,-0.1082 -0.0767,-0.0162 -0.1564,-0.0105 -0.2299,0.0165 -0.0703,0.0406 -0.12886,0.0989 -0.16979,0.169 -0.04092,0.0702 -0.06282,0.1498 -0.06355,0.231 -0.00621,0.4874 -0.20034,0.9536 -0.5419,1.3014 -0.34157,0.3478 -0.8042,0.5503 -1.29143,0.5653 z M 5.7918,11.782 c 0.22102,-0.0026 0.43996,0.0429 0.64166,0.1334 0.29765,0.124 0.55292,0.3318 0.73485,0.598 0.18194,0.2663 0.28273,0.5796 0.29015,0.902 -0.0023,0.1607 0.05826,0.316 0.16878,0.4327 0.11052,0.1168 0.26226,0.1858 0.42289,0.1923 0.16061,-0.0127 0.31034,-0.0862 0.41871,-0.2054 0.10838,-0.1192 0.16724,-0.2752 0.16462,-0.4363 0.00198,-0.3235 0.09534,-0.6399 0.26932,-0.9127 0.17398,-0.2727 0.42149,-0.4908 0.71402,-0.629 0.3043,-0.1266 0.6393,-0.1601 0.9627,-0.0963 0.3233,0.0638 0.6205,0.222 0.854,0.4547 0.1105,0.1105 0.2603,0.1726 0.4166,0.1726 0.1563,0 0.3062,-0.0621 0.4167,-0.1726 0.1105,-0.1105 0.1726,-0.2604 0.1726,-0.4167 0,-0.1563 -0.0621,-0.3062 -0.1726,-0.4167 C 12.0355,11.1477 11.8789,10.85 11.8166,10.5267 11.7543,10.2034 11.7892,9.86888 11.9168,9.56536 12.0482,9.27295 12.2612,9.02465 12.5302,8.85024 12.7993,8.67582 13.1129,8.5827 13.4335,8.58203 13.592,8.58434 13.7452,8.52465 13.8604,8.4157 13.9755,8.30674 14.0436,8.15712 14.0501,7.9987 14.0394,7.83734 13.9666,7.68642 13.8469,7.57764 13.7273,7.46886 13.5701,7.4107 13.4085,7.41537 13.0823,7.40649 12.765,7.30659 12.4926,7.12694 12.2202,6.94729 12.0034,6.69505 11.8668,6.3987 11.7421,6.09132 11.7096,5.75427 11.7732,5.42872 11.8368,5.10316 11.9939,4.80317 12.2251,4.56536 12.2798,4.51065 12.3233,4.44569 12.3529,4.3742 12.3825,4.3027 12.3977,4.22608 12.3977,4.1487 12.3977,4.07132 12.3825,3.99469 12.3529,3.9232 12.3233,3.85171 12.2798,3.78675 12.2251,3.73203 12.1704,3.67731 12.1055,3.63391 12.034,3.6043 11.9625,3.57468 11.8858,3.55944 11.8085,3.55944 c -0.0774,0 -0.154,0.01524 -0.2255,0.04486 -0.0715,0.02961 -0.1365,0.07301 -0.1912,0.12773 -0.2343,0.21761 -0.5262,0.36322 -0.841,0.41948 C 10.236,4.20777 9.91171,4.17228 9.61654,4.0493 9.32138,3.92632 9.06783,3.72102 8.88613,3.4579 8.70443,3.19478 8.60226,2.88495 8.5918,2.56536 8.5941,2.40683 8.53442,2.25366 8.42546,2.13847 8.3165,2.02329 8.16688,1.9552 8.00846,1.9487 7.84711,1.95941 7.69618,2.03225 7.58741,2.1519 7.47863,2.27156 7.42046,2.42872 7.42513,2.59036 7.41626,2.91657 7.31636,3.2338 7.13671,3.50622 6.95705,3.77864 6.70481,3.99541 6.40846,4.13203 6.10108,4.25675 5.76404,4.28928 5.43848,4.22564 5.11292,4.16201 4.81293,4.00497 4.57513,3.7737 4.52041,3.71898 4.45545,3.67558 4.38396,3.64596 4.31247,3.61635 4.23585,3.60111 4.15846,3.60111 c -0.07738,0 -0.154,0.01524 -0.2255,0.04485 C 3.86147,3.67558 3.79651,3.71898 3.7418,3.7737 3.68708,3.82842 3.64368,3.89337 3.61406,3.96487 3.58445,4.03636 3.56921,4.11298 3.56921,4.19036 c 0,0.07739 0.01524,0.15401 0.04485,0.2255 C 3.64368,4.48735 3.68708,4.55231 3.7418,4.60703 3.97166,4.84233 4.12677,5.14038 4.18756,5.46366 4.24836,5.78693 4.21214,6.12097 4.08346,6.4237 3.9594,6.72135 3.75165,6.97661 3.4854,7.15855 3.21916,7.34048 2.90585,7.44127 2.58346,7.4487 2.42272,7.44639 2.26743,7.50695 2.15068,7.61747 2.03394,7.72799 1.96496,7.87973 1.95846,8.04037 1.97116,8.20097 2.04459,8.3507 2.1638,8.45908 2.28301,8.56745 2.43904,8.62632 2.60013,8.6237 2.92365,8.62568 3.24002,8.71904 3.51279,8.89301 3.78555,9.06699 4.0036,9.31451 4.1418,9.60703 c 0.12659,0.30431 0.16011,0.63927 0.09633,0.96267 -0.06378,0.3234 -0.22201,0.6206 -0.45467,0.854 -0.05471,0.0547 -0.09812,0.1197 -0.12773,0.1912 -0.02961,0.0715 -0.04486,0.1481 -0.04486,0.2255 0,0.0773 0.01525,0.154 0.04486,0.2255 0.02961,0.0715 0.07302,0.1364 0.12773,0.1911 0.05472,0.0547 0.11968,0.0982 0.19117,0.1278 0.07149,0.0296 0.14812,0.0448 0.2255,0.0448 0.07738,0 0.15401,-0.0152 0.2255,-0.0448 0.07149,-0.0296 0.13645,-0.0731 0.19117,-0.1278 0.31674,-0.3024 0.73708,-0.4723 1.175,-0.475 z m 2.20846,-1.3401 c -0.48291,0 -0.95499,-0.1432 -1.35652,-0.4115 C 6.24221,9.76214 5.92926,9.3808 5.74446,8.93465 5.55965,8.48849 5.5113,7.99755 5.60551,7.52392 5.69972,7.05028 5.93227,6.61522 6.27374,6.27374 6.61522,5.93227 7.05028,5.69972 7.52392,5.60551 7.99755,5.5113 8.48849,5.55965 8.93465,5.74446 c 0.44615,0.1848 0.82749,0.49775 1.09575,0.89928 0.2683,0.40153 0.4115,0.87361 0.4115,1.35652 0,0.64757 -0.2572,1.26862 -0.71512,1.72652 -0.4579,0.45792 -1.07895,0.71512 -1.72652,0.71512 z m 0,-3.63331 c -0.23569,0 -0.46608,0.0699 -0.66205,0.20084 C 7.14224,7.14037 6.9895,7.32648 6.8993,7.54423 6.80911,7.76198 6.78551,8.00158 6.83149,8.23274 6.87747,8.46391 6.99097,8.67624 7.15763,8.8429 7.32428,9.00956 7.53662,9.12305 7.76778,9.16903 7.99894,9.21501 8.23854,9.19141 8.45629,9.10122 8.67404,9.01102 8.86015,8.85828 8.9911,8.66232 9.12204,8.46635 9.19193,8.23595 9.19193,8.00026 9.19193,7.68421 9.06638,7.38111 8.8429,7.15763 8.61942,6.93415 8.31631,6.80859 8.00026,6.80859 Z";

    /// <summary>
    /// Taken once when the button is built, so a later view model change on the parent is not seen.
    /// The drawing and click methods check it for null before use, except GetSettingsColor, which
    /// BuildFrame reaches only after its own null check.
    /// </summary>
    private readonly DomViewModel _viewModel = parent.DomParent.ViewModel;
    
    public IMouseInteractionObject ParentElement => null;
    public bool IsHovered { get; set; }
    public Rect Bounds { get; set; }
    /// <summary>
    /// Offset added to Bounds wherever the button is drawn or hit-tested; Bounds alone is not the
    /// on-screen rectangle.
    /// </summary>
    public Point Shift { get; set; }
    public IMouseInteractionObject.HandledActions SupportsActions =>
        IMouseInteractionObject.HandledActions.Hover | IMouseInteractionObject.HandledActions.Up;

    /// <summary>
    /// Created once per button and released in Dispose; InteractionCursor hands out this same
    /// instance.
    /// </summary>
    public Cursor HoveredCursor { get; } = new (StandardCursorType.Hand);
    public Cursor InteractionCursor => HoveredCursor;
    /// <summary>
    /// Always false: a click acts at once in OnMouseDown, so the button never holds an interaction
    /// across moves.
    /// </summary>
    public bool InInteraction => false;

    public void BuildFrame(ref List<IRenderCommand> res)
    {
        var parentViewModel = _viewModel;
        if (parentViewModel == null) return;

        // Each edge is truncated to a whole pixel after Shift and Bounds are added, e.g. Shift.X
        // 10.7 plus Bounds.X 5.6 gives 16.3 and a left edge of 16.
        var settingsBounds = new SKRect(
            (int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y), 
            (int)(Shift.X + Bounds.X + Bounds.Width), (int)(Shift.Y + Bounds.Y + Bounds.Height)
        );

        if (ShouldDrawBackground())
        {
            DrawRoundRectCommand.Add(res, settingsBounds,
                parentViewModel.RenderSettings.ControlButtonRound,
                RenderInfo.GetFillPaint(parentViewModel,
                    parentViewModel.RenderSettings.ControlButtonBackgroundColor));
        }

        // Parsed on every frame, so the transforms below act on a fresh path and never pile up
        // across frames.
        var settingsPath = SKPath.ParseSvgPathData(GetSettingsPath());
        if (ShouldPreserveSettingsViewBox())
        {
            // View-box mode scales the raw coordinates by one uniform factor and pins the path to
            // the top-left of the bounds instead of centering it.
            var viewBoxScale = GetSettingsViewBoxScale();
            settingsPath.Transform(SKMatrix.CreateScale(viewBoxScale, viewBoxScale));

            // With left alignment the offset cancels the path's own left margin: scaled path
            // bounds starting at x 1.4 and a button left edge of 100 give an offset of 98.6, which
            // puts the visible edge at 100. Otherwise the path's origin lands on the left edge and
            // any margin in the path data stays visible.
            var settingsX = ShouldAlignVisibleSettingsPathLeft()
                ? settingsBounds.Left - settingsPath.Bounds.Left
                : settingsBounds.Left;

            settingsPath.Offset(settingsX, settingsBounds.Top);
        }
        else
        {
            // Adding a point at the origin makes Bounds span from (0,0) to the path's far edge, so
            // the centering below treats any margin in the path data as part of the icon. For a
            // 20-wide button at x 100 and a path reaching x 14, the offset is 100 + 10 - 7 = 103.
            settingsPath.MoveTo(0, 0);
            settingsPath.Offset(settingsBounds.Left + settingsBounds.Width * 0.5f - settingsPath.Bounds.Width * 0.5f, settingsBounds.Top + settingsBounds.Height * 0.5f - settingsPath.Bounds.Height * 0.5f);
        }
        // Appended after the background so that the icon is drawn over it.
        DrawPath2Command.Add(res, settingsPath,
            RenderInfo.GetDrawSkPaint(parentViewModel, GetSettingsColor(), 0.5f));
    }

    /// <summary>
    /// Hit-tests against the same truncated rectangle that BuildFrame draws. It returns the button
    /// itself on a hit and null otherwise, and does not change IsHovered.
    /// </summary>
    public IMouseInteractionObject OnMouseHover(Point cursorLocation)
    {
        var settingsBounds = new SKRect(
            (int)(Shift.X + Bounds.X), (int)(Shift.Y + Bounds.Y), 
            (int)(Shift.X + Bounds.X + Bounds.Width), (int)(Shift.Y + Bounds.Y + Bounds.Height)
        );

        if (!settingsBounds.Contains((float)cursorLocation.X, (float)cursorLocation.Y)) return null;

        return this;
    }

    public bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    public bool OnMouseLeave(KeyModifiers modifiers, PointerPoint pos)
    {
        IsHovered = false;

        return false;
    }

    public bool OnMouseEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        // Without a view model the button never becomes hovered, so DrawHovered paints nothing;
        // the method returns false in every case.
        if (_viewModel == null) return false;

        IsHovered = true;

        return false;
    }
    /// <summary>
    /// Paints directly onto the canvas instead of queueing a command, and only while IsHovered is
    /// set and the background hook allows a background.
    /// </summary>
    public void DrawHovered(DomViewModel domViewModel, SKCanvas frame)
    {
        if(!IsHovered || !ShouldDrawBackground()) return;

        var renderSettings = _viewModel?.RenderSettings;
        if(renderSettings == null) return;

        // Here each of Shift and Bounds is truncated separately before adding, e.g. Shift.X 10.7
        // and Bounds.X 5.6 give 10 + 5 = 15.
        var bounds = new SKRect((int)Shift.X + ((int)Bounds.X), (int)Shift.Y + (int)Bounds.Y,
            (int)Shift.X + ((int)Bounds.X) + ((int)Bounds.Width),
            (int)Shift.Y + (int)Bounds.Y + (int)Bounds.Height);
        
        // Uses the same corner radius as the normal background but the hovered color, and builds
        // the paint from the domViewModel argument rather than the stored view model.
        frame.DrawRoundRect(bounds, renderSettings.ControlButtonRound, renderSettings.ControlButtonRound, 
            RenderInfo.GetFillPaint(domViewModel,
                renderSettings.HoveredControlButtonBackgroundColor));
    }
    /// <summary>
    /// Acts on press, not release. It opens the settings, then clears IsHovered so the hover fill
    /// is no longer painted after the click, and returns true to report the event as handled.
    /// </summary>
    public bool OnMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        if (_viewModel == null) return false;

        _viewModel?.OpenDOMSettings();
        IsHovered = false;

        return true;
    }

    public bool OnMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }
    public bool OnMouseDoubleClick(KeyModifiers modifiers, PointerPoint pos)
    {
        return false;
    }

    /// <summary>
    /// Disposes the shared cursor, which also ends InteractionCursor because both return the same
    /// object.
    /// </summary>
    public void Dispose()
    {
        HoveredCursor?.Dispose();
    }
    /// <summary>
    /// These hooks hold the default look, and overrides in derived classes change drawing only.
    /// Returning false skips both the BuildFrame background and the hover fill.
    /// </summary>
    protected virtual bool ShouldDrawBackground()
    {
        return true;
    }

    protected virtual string GetSettingsPath()
    {
        return SettingsIconPath;
    }

    /// <summary>
    /// Reads the view model without a null check; BuildFrame calls it only after confirming that
    /// the view model is set.
    /// </summary>
    protected virtual Color GetSettingsColor()
    {
        return _viewModel.RenderSettings.ControlButtonFontColor;
    }

    /// <summary>
    /// True switches BuildFrame from centered placement to scaled, top-left placement driven by the
    /// two hooks below.
    /// </summary>
    protected virtual bool ShouldPreserveSettingsViewBox()
    {
        return false;
    }

    /// <summary>
    /// Applied to both axes alike, and used only when ShouldPreserveSettingsViewBox returns true.
    /// </summary>
    protected virtual float GetSettingsViewBoxScale()
    {
        return 1f;
    }

    /// <summary>
    /// Checked only in view-box mode; in centered mode it has no effect.
    /// </summary>
    protected virtual bool ShouldAlignVisibleSettingsPathLeft()
    {
        return false;
    }
}
