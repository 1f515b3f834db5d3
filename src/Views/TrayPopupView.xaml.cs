/*
 * Code-behind for the tray popup, bound through DataContext to the shared CaptureSettings
 * singleton so XAML bindings and the handlers here edit the same object. The constructor fills the
 * combos and banners from current settings, then subscribes to settings PropertyChanged and to
 * CaptureService StateChanged. Capture state changes are marshalled onto the UI thread and drive
 * the status dot, the banners and the enabled state of the capture button. Button handlers mostly
 * change settings, and the resulting PropertyChanged events refresh the overwrite warning, the
 * preset combo and the preset update button.
 */
using MiveVik.Models;
using MiveVik.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace MiveVik.Views;

public partial class TrayPopupView : System.Windows.Controls.UserControl
{
    private readonly CaptureSettings _settings = CaptureSettings.Instance;

    public TrayPopupView()
    {
        InitializeComponent();
        DataContext = _settings;

        // Set version
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = version is not null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "";

        UpdateHotkeyLabel();
        InitNodeGraphCombo();
        InitPresetCombo();

        // Listen for preset changes
        _settings.PropertyChanged += OnSettingsPropertyChanged;

        UpdatePluginBanner();
        UpdateDemoBanner();

        // Listen for capture state changes
        CaptureService.Instance.StateChanged += OnCaptureStateChanged;
        // Pulling the service's current state here makes a popup opened in the middle of a capture
        // show it, and also runs the first overwrite check.
        UpdateStatus(CaptureService.Instance.State, "");
    }

    private void InitNodeGraphCombo()
    {
        // Each enum value becomes an anonymous object; the strings "Display" and "Value" below
        // must match these property names or the combo shows and returns nothing useful.
        var items = Enum.GetValues<NodeGraphType>()
            .Select(t => new { Value = t, Display = t.DisplayName() })
            .ToList();

        NodeGraphComboBox.ItemsSource = items;
        NodeGraphComboBox.DisplayMemberPath = "Display";
        NodeGraphComboBox.SelectedValuePath = "Value";
        // The initial selection is set before the handler is attached, so it does not write the
        // same value back into settings.
        NodeGraphComboBox.SelectedValue = _settings.NodeGraphType;

        NodeGraphComboBox.SelectionChanged += (_, _) =>
        {
            if (NodeGraphComboBox.SelectedValue is NodeGraphType selected)
                _settings.NodeGraphType = selected;
        };
    }

    private void InitPresetCombo()
    {
        RefreshPresetCombo();

        // This is a second PropertyChanged subscription, separate from OnSettingsPropertyChanged;
        // both run on every settings change.
        _settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "SavedPresets" or "SelectedPresetId")
                RefreshPresetCombo();
        };
    }

    private void RefreshPresetCombo()
    {
        // The first entry, "Custom", has an empty Id and stands for no saved preset, so a null
        // SelectedPresetId selects it through the ?? "" below.
        var items = new List<object> { new { Id = "", Name = "Custom" } };
        // Ids are compared as strings everywhere in this class because they are stored here via
        // ToString.
        items.AddRange(_settings.SavedPresets.Select(p => new { Id = p.Id.ToString(), Name = p.Name }));

        PresetComboBox.ItemsSource = items;
        PresetComboBox.DisplayMemberPath = "Name";
        PresetComboBox.SelectedValuePath = "Id";
        PresetComboBox.SelectedValue = _settings.SelectedPresetId ?? "";
    }

    private void PresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing "Custom" (empty Id) or an Id with no matching preset applies nothing; the
        // update button is still re-evaluated.
        if (PresetComboBox.SelectedValue is string id && !string.IsNullOrEmpty(id))
        {
            var preset = _settings.SavedPresets.FirstOrDefault(p => p.Id.ToString() == id);
            if (preset is not null)
                _settings.ApplyPreset(preset);
        }

        UpdatePresetButton();
    }

    private void OnSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any setting can change the output path or the warning switch.
        UpdateOverwriteWarning();

        // Only these four name fields are compared in CanUpdatePreset, so other settings cannot
        // change the button's visibility.
        if (e.PropertyName is "ShowName" or "IdtName" or "OdtName" or "NoteName")
            UpdatePresetButton();
    }

    private bool CanUpdatePreset()
    {
        if (string.IsNullOrEmpty(_settings.SelectedPresetId))
            return false;

        var preset = _settings.SavedPresets.FirstOrDefault(p => p.Id.ToString() == _settings.SelectedPresetId);
        if (preset is null)
            return false;

        // True when the current names have drifted from the selected preset, e.g. preset Show "A"
        // while ShowName is now "B".
        return preset.Show != _settings.ShowName ||
               preset.Idt != _settings.IdtName ||
               preset.Odt != _settings.OdtName ||
               preset.Note != _settings.NoteName;
    }

    private void UpdatePresetButton()
    {
        UpdatePresetBtn.Visibility = CanUpdatePreset()
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    private void UpdateHotkeyLabel()
    {
        HotkeyLabel.Text = HotkeyManager.FormatShortcut(_settings.HotkeyModifiers, _settings.HotkeyVk);
    }

    private void UpdatePluginBanner()
    {
        PluginBanner.Visibility = PluginManager.Instance.IsPluginInstalled
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    private void UpdateDemoBanner()
    {
        bool licensed = LicenseService.Instance.IsLicensed;
        DemoBanner.Visibility = licensed
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    private void OnCaptureStateChanged(CaptureState state, string message)
    {
        // The event may be raised off the UI thread; Invoke runs UpdateStatus synchronously on the
        // dispatcher thread, since controls can only be touched there.
        Dispatcher.Invoke(() => UpdateStatus(state, message));
    }

    private void UpdateStatus(CaptureState state, string message)
    {
        // Both banners are hidden first so that only the one belonging to the new state is visible
        // afterwards.
        ErrorBanner.Visibility = System.Windows.Visibility.Collapsed;
        WarningBanner.Visibility = System.Windows.Visibility.Collapsed;

        switch (state)
        {
            case CaptureState.Idle:
                StatusDot.Fill = System.Windows.Media.Brushes.Gray;
                StatusText.Text = "";
                CaptureButton.IsEnabled = true;
                break;

            case CaptureState.Capturing:
                StatusDot.Fill = System.Windows.Media.Brushes.DodgerBlue;
                StatusText.Text = "Capturing...";
                // Disabled while capturing so a second capture cannot be started from this button;
                // every other state re-enables it.
                CaptureButton.IsEnabled = false;
                break;

            case CaptureState.Success:
                StatusDot.Fill = System.Windows.Media.Brushes.Green;
                StatusText.Text = message;
                CaptureButton.IsEnabled = true;
                // Success and Warning both may have produced a file, so the Show in Explorer
                // button is re-checked; the other states leave it unchanged.
                UpdateShowInExplorer();
                break;

            case CaptureState.Warning:
                StatusDot.Fill = System.Windows.Media.Brushes.Orange;
                StatusText.Text = "";
                WarningText.Text = message;
                WarningBanner.Visibility = System.Windows.Visibility.Visible;
                CaptureButton.IsEnabled = true;
                UpdateShowInExplorer();
                break;

            case CaptureState.Error:
                StatusDot.Fill = System.Windows.Media.Brushes.Red;
                StatusText.Text = "";
                ErrorText.Text = message;
                ErrorBanner.Visibility = System.Windows.Visibility.Visible;
                CaptureButton.IsEnabled = true;
                break;
        }

        // Refreshed on every state, so at open and when a capture ends.
        UpdateOverwriteWarning();
    }

    private void UpdateOverwriteWarning()
    {
        var path = _settings.GenerateOutputPath();
        // Shown only when the warning switch is on, a path was generated and a file already exists
        // at that path.
        OverwriteWarning.Visibility = _settings.WarnBeforeOverwrite && path != null && File.Exists(path)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    private void UpdateShowInExplorer()
    {
        var file = CaptureService.Instance.LastCapturedFile;
        // Existence is checked too, so a file deleted since the capture hides the button.
        ShowInExplorerBtn.Visibility = (!string.IsNullOrEmpty(file) && File.Exists(file))
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    private async void Capture_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The result is not used here; the UI learns the outcome through StateChanged.
        await CaptureService.Instance.CaptureAsync(null);
    }

    private void UpdatePreset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_settings.SelectedPresetId))
            return;

        var index = _settings.SavedPresets.FindIndex(p => p.Id.ToString() == _settings.SelectedPresetId);
        if (index < 0)
            return;

        // A new list instance is assigned rather than editing SavedPresets in place, so the
        // property setter runs; if it raises PropertyChanged for SavedPresets, the handler from
        // InitPresetCombo rebuilds the combo.
        var presets = new List<NamingPreset>(_settings.SavedPresets);
        presets[index].Show = _settings.ShowName;
        presets[index].Idt = _settings.IdtName;
        presets[index].Odt = _settings.OdtName;
        presets[index].Note = _settings.NoteName;
        _settings.SavedPresets = presets;

        UpdatePresetButton();
    }

    private void ResetVersion_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _settings.VersionNumber = 1;
    }

    private void VersionDown_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // VersionNumber is kept between 1 and 999 by these buttons; at 1 Down does nothing, and at
        // 999 Up does nothing.
        if (_settings.VersionNumber > 1)
            _settings.VersionNumber--;
    }

    private void VersionUp_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_settings.VersionNumber < 999)
            _settings.VersionNumber++;
    }

    private void PrecisionDown_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // DecimalPrecision is kept between 1 and 16 by these buttons.
        if (_settings.DecimalPrecision > 1)
            _settings.DecimalPrecision--;
    }

    private void PrecisionUp_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_settings.DecimalPrecision < 16)
            _settings.DecimalPrecision++;
    }

    private void InstallPlugin_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        PluginManager.Instance.InstallPlugin();
        UpdatePluginBanner();

        // Show result
        ShowPluginError();
    }

    private void DismissError_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Dismissing also resets the service state, not just the local banner.
        CaptureService.Instance.ResetState();
        ErrorBanner.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void DismissWarning_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        CaptureService.Instance.ResetState();
        WarningBanner.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void OpenSettings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        (System.Windows.Application.Current as App)?.OpenSettings();
    }

    private void ShowPluginError()
    {
        // An empty or null InstallError means there is nothing to show.
        var error = PluginManager.Instance.InstallError;
        if (!string.IsNullOrEmpty(error))
        {
            System.Windows.MessageBox.Show(error, "Plugin Installation",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void PluginMenu_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The menu is built fresh on each click, so its items match the plugin's install state at
        // that moment.
        var menu = new System.Windows.Controls.ContextMenu();

        var pm = PluginManager.Instance;
        if (pm.IsPluginInstalled)
        {
            var statusItem = new System.Windows.Controls.MenuItem { Header = "Plugin Installed" };
            statusItem.IsEnabled = false;
            menu.Items.Add(statusItem);

            var showItem = new System.Windows.Controls.MenuItem { Header = "Show in Explorer" };
            showItem.Click += (_, _) => pm.OpenPluginsFolder();
            menu.Items.Add(showItem);

            menu.Items.Add(new System.Windows.Controls.Separator());

            var reinstallItem = new System.Windows.Controls.MenuItem { Header = "Reinstall Plugin" };
            // Reinstall runs the same three steps as Install: install, refresh the banner, report
            // any error.
            reinstallItem.Click += (_, _) =>
            {
                pm.InstallPlugin();
                UpdatePluginBanner();
                ShowPluginError();
            };
            menu.Items.Add(reinstallItem);
        }
        else
        {
            var installItem = new System.Windows.Controls.MenuItem { Header = "Install OFX Plugin" };
            installItem.Click += (_, _) =>
            {
                pm.InstallPlugin();
                UpdatePluginBanner();
                ShowPluginError();
            };
            menu.Items.Add(installItem);
        }

        // The menu is anchored to the button and opened directly rather than attached as its
        // ContextMenu.
        menu.PlacementTarget = PluginMenuButton;
        menu.IsOpen = true;
    }

    private void ShowInExplorer_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var file = CaptureService.Instance.LastCapturedFile;
        if (!string.IsNullOrEmpty(file) && File.Exists(file))
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{file}\"");
    }

    private void Quit_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Shuts down the whole application, not just the popup.
        System.Windows.Application.Current.Shutdown();
    }
}
