// Stand-in for Hardcodet.NotifyIcon.Wpf, which no registry here serves. It hands on to
// H.NotifyIcon.Wpf, keeping the namespace and XAML namespace that App.xaml and App.xaml.cs use.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>
/// The tray icon, as H.NotifyIcon draws it.
/// </summary>
public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    /// <summary>
    /// An icon declared in resources is never put in the tray by H.NotifyIcon on its own; it is
    /// created here once XAML has set its properties.
    /// </summary>
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        ForceCreate(enablesEfficiencyMode: false);
    }
}
