/*
 * Keeps one overlay window on the UI thread, opening it on demand, pinning it to a corner of the
 * work area and letting F5 toggle it system-wide while it is open. Show creates the window lazily
 * and wires its events; Loaded hooks the window's message loop and registers the hotkey, and
 * WndProc turns hotkey messages into Toggle. A user closing the window sets _userClosed, which
 * blocks Show until Toggle clears it, while Dispose sets _disposed first so its own Close is not
 * taken as a user close.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using GaldaRen.WPF.ViewModels;
using GaldaRen.WPF.Views;

namespace GaldaRen.WPF.Services;

public sealed class OverlayService : IDisposable
{
    private const int    HotkeyId = 0x4E56; // "NV"
    private const uint   WM_HOTKEY = 0x0312;
    private const uint   VK_F5     = 0x74;

    private OverlayWindow?   _window;
    private HwndSource?      _source;
    private readonly OverlayViewModel _vm;
    private bool _disposed;
    private bool _userClosed; // true once the user explicitly closes the overlay

    // ── Win32 hotkey ─────────────────────────────────────────────

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    // ── Public API ───────────────────────────────────────────────

    public OverlayViewModel ViewModel => _vm;

    public OverlayService(OverlayViewModel vm) => _vm = vm;

    public void Show()
    {
        if (!SettingsService.Instance.Current.OverlayEnabled) return;
        // A window the user closed is not brought back by Show; only Toggle clears this flag.
        if (_userClosed) return; // respect explicit user close

        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_window == null)
            {
                _window = new OverlayWindow(_vm);
                // Dropping the reference makes the next Show build a new window, and the hotkey is
                // unregistered because its window handle is going away.
                _window.Closed += (_, _) =>
                {
                    _window = null;
                    UnregisterHotkey();
                    if (!_disposed) _userClosed = true; // user closed → don't auto-reopen
                };
                _window.Loaded += OnWindowLoaded;
                PositionWindow();
            }

            _window.Show();
        });
    }

    public void Hide()
    {
        Application.Current.Dispatcher.Invoke(() => _window?.Hide());
    }

    public void Toggle()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_window == null || !_window.IsVisible)
            {
                // Toggling is an explicit request, so it overrides an earlier user close; Show
                // still returns early if the overlay is disabled in settings.
                _userClosed = false;
                Show();
            }
            else
            {
                Hide();
            }
        });
    }

    public void UpdatePosition()
    {
        Application.Current.Dispatcher.Invoke(PositionWindow);
    }

    // ── Positioning ──────────────────────────────────────────────

    private void PositionWindow()
    {
        if (_window == null) return;
        var screen   = SystemParameters.WorkArea;
        var settings = SettingsService.Instance.Current;
        const double margin = 20;

        // Any other value, including null, places it bottom-left. Bottom rows subtract a fixed 200
        // rather than the window height: with a 1920×1040 work area and a 300-wide window,
        // "BottomRight" gives left 1600, top 820.
        var (left, top) = settings.OverlayPosition switch
        {
            "TopRight"    => (screen.Right  - _window.Width - margin, screen.Top    + margin),
            "BottomRight" => (screen.Right  - _window.Width - margin, screen.Bottom - 200 - margin),
            "TopLeft"     => (screen.Left   + margin,                 screen.Top    + margin),
            _             => (screen.Left   + margin,                 screen.Bottom - 200 - margin),
        };

        _window.Left = left;
        _window.Top  = top;
        _window.Opacity = settings.OverlayOpacity;
    }

    // ── Global hotkey ─────────────────────────────────────────────

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // The HWND exists only once the window has loaded, so hotkey registration waits for this
        // event.
        var helper = new WindowInteropHelper(_window!);
        _source    = HwndSource.FromHwnd(helper.Handle);
        _source?.AddHook(WndProc);
        // A modifier mask of 0 means bare F5, with no Ctrl, Alt or Shift.
        RegisterHotKey(_source!.Handle, HotkeyId, 0, VK_F5); // no modifier → F5
    }

    private void UnregisterHotkey()
    {
        if (_source != null)
        {
            UnregisterHotKey(_source.Handle, HotkeyId);
            _source.RemoveHook(WndProc);
            // Clearing the source makes a repeat call a no-op, so both the Closed handler and
            // Dispose can call it.
            _source = null;
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // For WM_HOTKEY, wParam carries the id given to RegisterHotKey, so other hotkeys pass
        // through.
        if (msg == (int)WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            Toggle();
            handled = true;
        }
        return nint.Zero;
    }

    // ── IDisposable ───────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        // Set before closing so the window's Closed handler sees it and does not mark the overlay
        // as user-closed.
        _disposed = true;
        Application.Current.Dispatcher.Invoke(() =>
        {
            UnregisterHotkey();
            _window?.Close();
            _window = null;
        });
    }
}
