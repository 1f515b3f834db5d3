/*
 * Register must run first: it creates a zero-size hidden WPF window whose handle receives
 * WM_HOTKEY, hooks WndProc into it and registers the key combination. Unregister and ReRegister
 * reuse that window and do nothing before it exists. Dispose unregisters, unhooks and closes the
 * window. FormatShortcut builds the display text for a modifier and key pair independently of any
 * registration.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;

namespace MiveVik.Services
{
    /// <summary>
    /// Registers a single global hotkey via Win32 RegisterHotKey API.
    /// Configurable modifier+key combination (defaults to Ctrl+Shift+L).
    /// </summary>
    public class HotkeyManager : IDisposable
    {
        /// <summary>
        /// One id ties together RegisterHotKey, UnregisterHotKey and the wParam that WndProc
        /// checks.
        /// </summary>
        private const int HOTKEY_ID = 9001;
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        /// <summary>
        /// OR-ed into every registration so that holding the keys down fires once instead of
        /// auto-repeating.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private HwndSource _source;
        private System.Windows.Window _hiddenWindow;
        private bool _registered;

        public event Action HotkeyPressed;

        /// <summary>
        /// Register a global hotkey with the specified modifiers and virtual key.
        /// Default: Ctrl+Shift+L.
        /// </summary>
        public void Register(uint modifiers = MOD_CONTROL | MOD_SHIFT, uint vk = 0x4C)
        {
            // Stored before the attempt, so these report the requested combination even when
            // registration fails.
            CurrentModifiers = modifiers;
            CurrentVk = vk;

            _hiddenWindow = new System.Windows.Window
            {
                Width = 0,
                Height = 0,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                ShowActivated = false
            };
            // Showing and then hiding forces the HWND to be created; until then
            // WindowInteropHelper.Handle is zero.
            _hiddenWindow.Show();
            _hiddenWindow.Hide();

            var helper = new WindowInteropHelper(_hiddenWindow);
            _source = HwndSource.FromHwnd(helper.Handle);
            _source?.AddHook(WndProc);
            // A failure, such as the combination already being held elsewhere, is not thrown; it
            // shows only as IsRegistered false.
            _registered = RegisterHotKey(helper.Handle, HOTKEY_ID, modifiers | MOD_NOREPEAT, vk);
        }

        public uint CurrentModifiers { get; private set; }
        public uint CurrentVk { get; private set; }
        public bool IsRegistered => _registered;

        public void Unregister()
        {
            if (_hiddenWindow != null && _registered)
            {
                var helper = new WindowInteropHelper(_hiddenWindow);
                UnregisterHotKey(helper.Handle, HOTKEY_ID);
                _registered = false;
            }
        }

        /// <summary>
        /// Re-register with new modifiers/key without creating a new window.
        /// </summary>
        public void ReRegister(uint modifiers, uint vk)
        {
            // The old combination is released first, so if the new one can't be registered no
            // hotkey remains active.
            Unregister();
            if (_hiddenWindow != null)
            {
                var helper = new WindowInteropHelper(_hiddenWindow);
                CurrentModifiers = modifiers;
                CurrentVk = vk;
                _registered = RegisterHotKey(helper.Handle, HOTKEY_ID, modifiers | MOD_NOREPEAT, vk);
            }
        }

        /// <summary>
        /// Modifiers are listed as Ctrl, Alt, Shift in that order, followed by the key name; e.g.
        /// 0x0006 with 0x4C gives "Ctrl+Shift+L". MOD_NOREPEAT and other bits are ignored.
        /// </summary>
        public static string FormatShortcut(uint modifiers, uint vk)
        {
            var parts = new System.Collections.Generic.List<string>();
            if ((modifiers & MOD_CONTROL) != 0) parts.Add("Ctrl");
            if ((modifiers & MOD_ALT) != 0) parts.Add("Alt");
            if ((modifiers & MOD_SHIFT) != 0) parts.Add("Shift");
            var key = KeyInterop.KeyFromVirtualKey((int)vk);
            parts.Add(key.ToString());
            return string.Join("+", parts);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Matching the id leaves other WM_HOTKEY messages unhandled; returning zero with
            // handled set stops further processing of this one.
            if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
            {
                HotkeyPressed?.Invoke();
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Unregisters while the handle is still valid, then removes the hook and closes the
        /// window.
        /// </summary>
        public void Dispose()
        {
            if (_hiddenWindow != null)
            {
                var helper = new WindowInteropHelper(_hiddenWindow);
                if (_registered)
                {
                    UnregisterHotKey(helper.Handle, HOTKEY_ID);
                    _registered = false;
                }
                _source?.RemoveHook(WndProc);
                _source?.Dispose();
                _hiddenWindow.Close();
            }
        }
    }
}
