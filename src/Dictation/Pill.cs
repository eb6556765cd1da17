/*
 * Shows a topmost, transparent, non-activating WPF window that hosts a capsule view driven by a
 * capsule model. ShowListening and ShowMessage record the foreground window, apply the theme and
 * DPI scale to the view, update the model's state, and then call Present. Present renders once,
 * shows the window, places it, and, unless reduced motion is on, hooks CompositionTarget.Rendering
 * so OnFrame can tick and render the model every frame. Once the model reports Hidden, AfterHide
 * unhooks the frame handler and hides the window. Place sets the position in physical pixels at
 * the bottom centre of that monitor's work area.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ObreZa.Foundation;
using Forms = System.Windows.Forms;
using Native = ObreZa.Foundation.Native;

namespace ObreZa.Dictation;

/// <summary>Bottom 16 DIP, centered on the monitor whose foreground window owns the capture.</summary>
internal sealed class Pill : Window
{
    public const double BottomGap = 16;
    public const double ShadowRoom = 14;

    public event Action<bool>? MessageShown;   // true while a message is shown
    private readonly CapsuleView _view = new();
    private readonly CapsuleModel _model = new();
    private readonly System.Diagnostics.Stopwatch _clock = new();
    /// <summary>
    /// Area uses this window's screen and falls back to the pill's own handle while it is zero.
    /// </summary>
    private nint _monitorWindow;
    /// <summary>
    /// Guards against adding OnFrame to Rendering twice when Present runs again during an
    /// animation.
    /// </summary>
    private bool _ticking;
    private double _last;

    public Pill()
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; ShowActivated = false; Topmost = true; Focusable = false;
        SizeToContent = SizeToContent.WidthAndHeight; Title = "Voice";
        _view.Margin = new Thickness(ShadowRoom);    // the shadow draws in this gap instead of clipping
        Content = _view;

        SourceInitialized += (_, _) =>
        {
            IntPtr h = new WindowInteropHelper(this).Handle;
            // tool window keeps it off the taskbar and alt-tab; noactivate leaves the focus where it was.
            nint style = Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE);
            Native.SetWindowLongPtr(h, Native.GWL_EXSTYLE, new(style.ToInt64() | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW));
        };
        // SizeToContent resizes the window as the words or message change, so it is re-centred
        // after each size change.
        SizeChanged += (_, _) => Place();
    }

    internal CapsuleState State => _model.State;

    public void ShowListening(string? translateInto = null)
    {
        _model.ReducedMotion = !SystemParameters.ClientAreaAnimation;
        // Captured before the pill is shown, so Area and Scale measure the monitor of the window
        // being dictated into.
        _monitorWindow = Native.GetForegroundWindow();
        _view.Apply(WindowHelpers.IsDarkTheme, Scale());
        _view.Reset(translateInto, Preferences.Shared.ShowWords);
        _model.Listen();
        MessageShown?.Invoke(false);
        Present();
    }

    public void SetLevel(double level)
    {
        _model.SetLevel(level);
        if (_model.ReducedMotion) _view.Render(_model);   // no Rendering pass to do it for us
    }

    public void SetLive(string? text) => _view.SetWords(text);
    public void SetTranslation(string? text) => _view.SetTranslation(text);
    public void ShowFinishing() { _model.Finish(); if (_model.ReducedMotion) _view.Render(_model); }

    public void Done() { _model.Done(); AfterHide(); }

    public void Dismiss()
    {
        _model.Cancel();
        MessageShown?.Invoke(false);
        AfterHide();
    }

    public void ShowMessage(string message, string? copyText, Action? openSettings)
    {
        _model.ReducedMotion = !SystemParameters.ClientAreaAnimation;
        // Only capture the monitor when the pill was not already showing.
        if (_model.State == CapsuleState.Hidden) _monitorWindow = Native.GetForegroundWindow();
        _view.Apply(WindowHelpers.IsDarkTheme, Scale());
        // The settings action dismisses the pill before it runs, and the plain dismiss action is
        // Dismiss itself.
        _view.ShowMessage(message, copyText,
            openSettings is null ? null : () => { Dismiss(); openSettings(); },
            Dismiss);
        _model.ShowMessage();
        MessageShown?.Invoke(true);
        Present();
    }

    private void Present()
    {
        _view.Render(_model);
        Opacity = _model.Opacity;
        if (!IsVisible && !WindowClosing.IsClosingOrClosed(this)) Show();   // a shut window cannot be revived
        Place();
        if (!_model.ReducedMotion && !_ticking)
        {
            // Restarting the clock and zeroing _last makes the first frame's delta the time since
            // presenting, not a leftover from an earlier run.
            _ticking = true; _clock.Restart(); _last = 0;
            CompositionTarget.Rendering += OnFrame;
        }
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        double now = _clock.Elapsed.TotalSeconds;
        _model.Tick(now, now - _last);
        _last = now;
        _view.Render(_model);
        Opacity = _model.Opacity;
        if (_model.State == CapsuleState.Hidden) AfterHide();
    }

    private void AfterHide()
    {
        // Done and Dismiss call this directly; if the model is not Hidden yet, OnFrame calls it
        // again once the model gets there.
        if (_model.State != CapsuleState.Hidden) return;
        if (_ticking) { CompositionTarget.Rendering -= OnFrame; _ticking = false; }
        if (IsVisible && !WindowClosing.IsClosingOrClosed(this)) Hide();
    }

    private double Scale()
    {
        var bounds = Area();
        Native.GetDpiForMonitor(Native.MonitorFromPoint(
            new Native.POINT { X = bounds.Left + bounds.Width / 2, Y = bounds.Top + bounds.Height / 2 },
            Native.MONITOR_DEFAULTTONEAREST), 0, out uint dpiX, out _);
        // For example, 144 dpi gives a scale of 1.5, and a zero reading falls back to 1.0.
        return dpiX > 0 ? dpiX / 96.0 : 1.0;
    }

    private System.Drawing.Rectangle Area() => Forms.Screen.FromHandle(
        _monitorWindow != IntPtr.Zero ? _monitorWindow : new WindowInteropHelper(this).Handle).WorkingArea;

    /// <summary>Physical placement, so WPF DPI virtualization can never misplace it.</summary>
    private void Place()
    {
        if (!IsVisible) return;
        IntPtr h = new WindowInteropHelper(this).Handle;
        var bounds = Area();
        double scale = Scale();
        // Example: 200 by 40 DIP at scale 1.5 becomes 300 by 60 px, and a work area at Left 0 and
        // Width 1920 puts left at 810.
        int width = (int)Math.Round(ActualWidth * scale), height = (int)Math.Round(ActualHeight * scale);
        int left = bounds.Left + (bounds.Width - width) / 2;
        // With the constants above, the extra gap is 2 DIP, which is 3 px at scale 1.5, so top is
        // the work area's bottom minus 63.
        int top = bounds.Bottom - height - (int)Math.Round((BottomGap - ShadowRoom) * scale);   // the shadow margin already counts toward the gap
        // SWP_NOSIZE and SWP_NOACTIVATE keep the current size and leave focus where it was.
        for (int i = 0; i < 2; i++) Native.SetWindowPos(h, Native.HWND_TOPMOST, left, top, 0, 0, 0x0001 | 0x0010);
    }
}
