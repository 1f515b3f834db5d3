/*
 * Edits the shared CaptureSettings instance in a WPF window and saves it when the window closes.
 * Most rows bind straight to the settings through the data context, and the handlers here cover
 * what binding cannot: the file and folder pickers, recording a hotkey and handing it to the app
 * at once, the launch-at-login toggle, and license activation or deactivation through
 * LicenseService. The hotkey text, the login checkbox and the license panel are filled in the
 * constructor. The license panel is refreshed after every activation or deactivation attempt,
 * whether it succeeded or not.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using MiveVik.Models;
using MiveVik.Services;

namespace MiveVik.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The shared instance, so other code reading CaptureSettings.Instance sees edits made here
    /// straight away, before Save runs.
    /// </summary>
    private readonly CaptureSettings _settings = CaptureSettings.Instance;

    public SettingsWindow()
    {
        InitializeComponent();
        // Every bound row reads and writes the shared settings.
        DataContext = _settings;

        // The hotkey box is not bound, so its text is built from the stored modifier bits and
        // virtual-key code.
        HotkeyBox.Text = HotkeyManager.FormatShortcut(_settings.HotkeyModifiers, _settings.HotkeyVk);
        // The checkbox shows LaunchAtLoginManager's answer, not a settings field.
        LaunchAtLoginCheck.IsChecked = LaunchAtLoginManager.IsEnabled();
        UpdateLicenseUI();
    }

    /// <summary>
    /// Settings changed here are persisted when the window closes.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Edits from bindings and from the handlers all live in _settings by now, so this one Save
        // covers them.
        _settings.Save();
        base.OnClosed(e);
    }

    // ── Resolve / Output ─────────────────────────────────────────────

    private void BrowseFusionscript_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select fusionscript.dll",
            Filter = "DLL files (*.dll)|*.dll",
            InitialDirectory = @"C:\Program Files\Blackmagic Design"
        };

        // ShowDialog returns false or null on cancel, and either leaves the stored path unchanged.
        if (dlg.ShowDialog() == true)
            _settings.ResolveFusionscriptPath = dlg.FileName;
    }

    private void BrowseOutputDir_Click(object sender, RoutedEventArgs e)
    {
        // Any exception from creating or showing the folder dialog is swallowed, leaving
        // OutputDirectory as it was.
        try
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Select output directory for LUT files"
            };

            // The current directory is offered only while it still exists; otherwise the dialog
            // opens at its own default.
            if (!string.IsNullOrEmpty(_settings.OutputDirectory) &&
                System.IO.Directory.Exists(_settings.OutputDirectory))
            {
                dlg.InitialDirectory = _settings.OutputDirectory;
            }

            if (dlg.ShowDialog() == true)
                _settings.OutputDirectory = dlg.FolderName;
        }
        catch { }
    }

    // ── Hotkey ───────────────────────────────────────────────────────

    private void HotkeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled is set before any check, so no keystroke, even one rejected below, types into
        // the box.
        e.Handled = true;
        // With Alt held, WPF reports the key itself as SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // The same bits as HotkeyManager's MOD_ values.
        uint modifiers = 0;
        // Example: Ctrl+Shift gives 2 | 4 = 6.
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) modifiers |= 1;
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) modifiers |= 2;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) modifiers |= 4;

        // A key without Ctrl, Alt or Shift, or a modifier on its own, records nothing.
        if (modifiers == 0 || key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
                or Key.LeftShift or Key.RightShift)
            return;

        // Worked case: Ctrl+Alt+L gives modifiers 3 and vk 0x4C. Both are stored in the settings
        // before the app re-registers the hotkey, and the box then shows the formatted shortcut.
        uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        _settings.HotkeyModifiers = modifiers;
        _settings.HotkeyVk = vk;
        (Application.Current as App)?.ReRegisterHotkey(modifiers, vk);
        HotkeyBox.Text = HotkeyManager.FormatShortcut(modifiers, vk);
    }

    private void LaunchAtLogin_Click(object sender, RoutedEventArgs e)
    {
        // An indeterminate (null) IsChecked counts as off.
        LaunchAtLoginManager.SetEnabled(LaunchAtLoginCheck.IsChecked ?? false);
    }

    // ── License ──────────────────────────────────────────────────────

    private void UpdateLicenseUI()
    {
        // Re-reads the service's current state on each call; it runs at construction and after
        // every activate or deactivate attempt.
        var license = LicenseService.Instance;
        LicenseStatusText.Text = license.StatusMessage;
        LicenseEmailText.Text = license.MaskedEmail;
        LicenseKeyText.Text = license.MaskedKey;
        // Deactivation is offered only while a license is active.
        DeactivateButton.Visibility = license.IsLicensed ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowLicenseError(string message)
    {
        LicenseError.Text = message;
        LicenseError.Visibility = Visibility.Visible;
    }

    private void GetActivationCode_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the system open the URL with its default handler instead of trying
        // to run it as a program.
        Process.Start(new ProcessStartInfo(LicenseService.Instance.ActivationUrl) { UseShellExecute = true });
    }

    private void ActivateWithCode_Click(object sender, RoutedEventArgs e)
    {
        // An earlier error is hidden first, so only this attempt's failure is shown.
        LicenseError.Visibility = Visibility.Collapsed;
        try
        {
            LicenseService.Instance.ActivateWithCode(ActivationCodeInput.Text);
            // The code box is cleared only on success; after a failure the text stays so it can be
            // corrected.
            ActivationCodeInput.Clear();
        }
        catch (Exception ex)
        {
            // The exception message is shown as is, as in the setup wizard.
            ShowLicenseError(ex.Message);
        }
        UpdateLicenseUI();
    }

    /// <summary>
    /// The button stays disabled for the whole await so it cannot be pressed twice; finally
    /// re-enables it and refreshes the panel even if DeactivateAsync throws.
    /// </summary>
    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        LicenseError.Visibility = Visibility.Collapsed;
        DeactivateButton.IsEnabled = false;
        try
        {
            await LicenseService.Instance.DeactivateAsync();
        }
        finally
        {
            DeactivateButton.IsEnabled = true;
            UpdateLicenseUI();
        }
    }
}
