/*
 * Turns launch at sign-in on or off by writing or removing a value named after the app under the
 * current user's Run key, and reports the setting by checking whether that value exists.
 */
using System;
using Microsoft.Win32;

namespace MiveVik.Services
{
    /// <summary>
    /// Manages Windows startup registration via HKCU\...\Run.
    /// Quotes the exe path so spaces in paths don't break autostart.
    /// </summary>
    public static class LaunchAtLoginManager
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "MiveVik";

        public static bool IsEnabled()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only the value's presence counts; a value that points at another path still reads as
            // enabled.
            return key?.GetValue(AppName) != null;
        }

        public static void SetEnabled(bool enabled)
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // A missing Run key makes this a silent no-op.
            if (key == null) return;

            if (enabled)
            {
                var exePath = Environment.ProcessPath;
                // If the process path is unknown, enabling silently does nothing.
                if (!string.IsNullOrEmpty(exePath))
                    key.SetValue(AppName, $"\"{exePath}\"");
            }
            else
            {
                // A missing value is tolerated, so disabling twice does not throw.
                key.DeleteValue(AppName, throwOnMissingValue: false);
            }
        }
    }
}
