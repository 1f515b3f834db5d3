// Stand-in for NetSparkleUpdater.UI.WPF, which no registry here serves: the update box as a plain
// message box that offers the download link.
using System.Diagnostics;
using System.Windows;

namespace NetSparkleUpdater.UI.WPF;

public class UIFactory
{
    public void ShowUpdateNeeded(AppCastItem update)
    {
        var answer = MessageBox.Show(
            $"Version {update.Version} is available. Open its download page?",
            "Update available", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (answer == MessageBoxResult.Yes)
            Process.Start(new ProcessStartInfo(update.DownloadLink) { UseShellExecute = true });
    }
}
