using System.IO;
using Microsoft.Toolkit.Uwp.Notifications;

namespace MiveVik.Services;

/// <summary>
/// Shows Windows 10 toast notifications using the official Windows API.
/// Appears in Action Center. Requires PackageReference: Microsoft.Toolkit.Uwp.Notifications
/// </summary>
public static class NotificationService
{
    /// <summary>
    /// The button is added only if the file exists when the toast is shown. Its path travels back
    /// as a toast argument to HandleActivation.
    /// </summary>
    public static void ShowCaptureSuccess(string filename, string? outputPath = null)
    {
        try
        {
            var builder = new ToastContentBuilder()
                .AddText("LUT Captured")
                .AddText(filename);

            if (!string.IsNullOrEmpty(outputPath) && File.Exists(outputPath))
            {
                builder.AddButton(new ToastButton()
                    .SetContent("Show in Explorer")
                    .AddArgument("action", "show")
                    .AddArgument("path", outputPath));
            }

            builder.Show();
        }
        catch
        {
            // Notification not critical - don't fail the capture
        }
    }

    public static void ShowCaptureWarning(string message)
    {
        try
        {
            new ToastContentBuilder()
                .AddText("LUT Saved (Warning)")
                .AddText(message)
                .Show();
        }
        catch
        {
            // Notification not critical - don't fail the capture
        }
    }

    public static void ShowCaptureError(string message)
    {
        try
        {
            new ToastContentBuilder()
                .AddText("Capture Failed")
                .AddText(message)
                .Show();
        }
        catch
        {
            // Notification not critical - don't fail the capture
        }
    }

    /// <summary>
    /// Handles notification button actions. Call from App.xaml.cs.
    /// </summary>
    public static void HandleActivation(string arguments)
    {
        var args = ToastArguments.Parse(arguments);
        if (args.TryGetValue("action", out string? action) && action == "show")
        {
            // The file is checked again because it may have been moved or deleted since the toast
            // appeared. Quoting keeps paths with spaces intact for /select.
            if (args.TryGetValue("path", out string? path) && File.Exists(path))
            {
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
            }
        }
    }

    /// <summary>
    /// Cleans up notifications on app exit. Call from App.xaml.cs OnExit.
    /// </summary>
    public static void Cleanup()
    {
        try
        {
            // Clears this app's toast registration and its notifications from Action Center.
            ToastNotificationManagerCompat.Uninstall();
        }
        catch
        {
            // Best-effort cleanup
        }
    }
}
