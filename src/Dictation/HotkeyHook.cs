using ObreZa.Core;
using System.Runtime.InteropServices;
using static ObreZa.Foundation.Native;

namespace ObreZa.Dictation;

/// <summary>
/// The low-level keyboard hook, on its own thread with its own message loop.
///
/// A hook proc that cannot return inside the OS timeout is removed, so the hook
/// never waits behind other work: it only reports the signals the tracker decides
/// on — the configured hotkey fired, and recording ended.
///
/// Modifier masking, chord detection, repeat rejection and own-input exemption are
/// one call to <see cref="HotkeyTracker"/>.
/// </summary>
internal sealed class HotkeyHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const uint WM_QUIT = 0x0012;

    private readonly HotkeyTracker _tracker;
    private readonly Action<HotkeySignal> _signal;
    private readonly Thread _thread;
    private HookProc? _proc;
    private nint _hook;
    private uint _threadId;
    private readonly ManualResetEventSlim _started = new();

    public HotkeyHook(HotkeyTracker tracker, Action<HotkeySignal> signal)
    {
        _tracker = tracker;
        _signal = signal;
        // The high bit, 0x8000, is set while the key is down at the moment of the call.
        _tracker.StillDown = vk => (GetAsyncKeyState((int)vk) & 0x8000) != 0;
        _thread = new Thread(Run) { IsBackground = true, Name = "Voice shortcut hook", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
        // Waits up to 5 s for the install, so IsListening is meaningful on return; past that it
        // may still read false.
        _started.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>False when Windows refused the hook.</summary>
    public bool IsListening => _hook != nint.Zero;

    private void Run()
    {
        // Kept for PostThreadMessage in Dispose. A low-level hook is called through this thread's
        // message loop.
        _threadId = GetCurrentThreadId();
        // One reference for the whole of the hook's life: held in a local only, the
        // collector is free to collect the delegate while the hook is installed.
        _proc = OnKeyboard;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc,
            GetModuleHandle(null), 0);
        _started.Set();

        while (GetMessage(out _, nint.Zero, 0, 0) > 0) { }

        if (_hook != nint.Zero) UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
    }

    private nint OnKeyboard(int code, nint wParam, nint lParam)
    {
        // A negative code must be passed on untouched.
        if (code >= 0)
        {
            try
            {
                var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                // Keys this application injects carry Marker and are ignored, so typed text cannot
                // trigger the shortcut.
                if (data.dwExtraInfo != SendInputOutput.Marker)
                {
                    var down = wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN;
                    var (signal, swallow) = _tracker.Feed(data.vkCode, down, data.time);
                    if (signal is (HotkeySignal.HoldBegan or HotkeySignal.HoldTranslateBegan or HotkeySignal.Toggle or HotkeySignal.ToggleTranslate) && _tracker.WinDown)
                        SendInputOutput.MaskWinKey();
                    // This runs on the hook thread inside the callback, so it has to return
                    // quickly.
                    if (signal != HotkeySignal.None) _signal(signal);
                    // Returning nonzero keeps the key from later hooks and the focused window.
                    if (swallow) return 1;
                }
            }
            catch { /* a hook that throws is removed; fail open */ }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        // This is zero when the thread never ran. WM_QUIT ends the loop, and the hook is then
        // removed on its own thread.
        if (_threadId != 0) PostThreadMessage(_threadId, WM_QUIT, nint.Zero, nint.Zero);
        _thread.Join(TimeSpan.FromSeconds(1));
        _started.Dispose();
    }
}
