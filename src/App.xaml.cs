/*
 * Runs as a single-instance tray application. OnStartup takes a named mutex, loads the shared
 * settings and the cached license, builds the tray icon, menu and popup, registers a global
 * hotkey, and opens the setup wizard until setup is marked complete. The hotkey and the "Capture
 * LUT" menu item both go through CaptureAsync, which turns the capture result's state into a
 * toast. The settings and wizard windows each exist at most once, tracked by fields that their
 * Closed handlers clear. OnExit disposes services, and only an instance that got past startup
 * clears notifications and saves settings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Toolkit.Uwp.Notifications;
using MiveVik.Models;
using MiveVik.Services;
using MiveVik.Views;

namespace MiveVik;

public partial class App : Application
{
    /// <summary>
    /// The mutex is created already owned, so a second launch gets createdNew false; the field
    /// keeps it referenced while the process runs.
    /// </summary>
    private Mutex? _mutex;
    private TaskbarIcon? _trayIcon;
    private HotkeyManager? _hotkeyManager;
    private SettingsWindow? _settingsWindow;
    private SetupWizardWindow? _wizardWindow;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Single instance check
        _mutex = new Mutex(true, "MiveVik_SingleInstance", out bool createdNew);
        // Another process owns the mutex, so this instance shows a message and stops before
        // settings, tray icon or hotkey are touched.
        if (!createdNew)
        {
            MessageBox.Show("Obdenia LutBake is already running.", "Obdenia LutBake",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            // Shutdown does not end this method, so the return is what keeps the rest of startup
            // from running in the duplicate.
            return;
        }

        base.OnStartup(e);

        // Register toast activation handler
        ToastNotificationManagerCompat.OnActivated += args =>
        {
            // Toast activation can arrive on a non-UI thread, so handling is marshalled onto the
            // dispatcher.
            Dispatcher.Invoke(() =>
                NotificationService.HandleActivation(args.Argument));
        };

        // Load settings
        var settings = CaptureSettings.Instance;
        // Loading comes first because the detection check, hotkey registration and wizard check
        // below all read values from these settings.
        settings.Load();

        // Load cached license
        LicenseService.Instance.LoadCachedLicense();

        // Auto-detect if not configured
        if (string.IsNullOrEmpty(settings.ResolveFusionscriptPath))
            settings.DetectResolve();

        // Setup tray icon
        _trayIcon = (TaskbarIcon)FindResource("TrayIcon");
        // The icon comes from the resource named TrayIcon; once it is assigned, OnExit treats this
        // instance as the one that loaded settings.
        _trayIcon.ContextMenu = CreateContextMenu();
        // A left click on the icon opens the popup.
        _trayIcon.TrayPopup = new TrayPopupView();
        _trayIcon.TrayMouseDoubleClick += (_, _) => OpenSettings();

        // Setup hotkey
        _hotkeyManager = new HotkeyManager();
        _hotkeyManager.HotkeyPressed += OnHotkeyPressed;
        _hotkeyManager.Register(settings.HotkeyModifiers, settings.HotkeyVk);

        // Initialize update checks
        UpdateService.Instance.Initialize();

        // Show wizard on first launch
        if (!settings.HasCompletedSetup)
            ShowWizard();
    }

    private ContextMenu CreateContextMenu()
    {
        var menu = new ContextMenu();

        var captureItem = new MenuItem { Header = "Capture LUT" };
        captureItem.Click += async (_, _) => await CaptureAsync();
        menu.Items.Add(captureItem);

        menu.Items.Add(new Separator());

        var settingsItem = new MenuItem { Header = "Settings..." };
        settingsItem.Click += (_, _) => OpenSettings();
        menu.Items.Add(settingsItem);

        var wizardItem = new MenuItem { Header = "Setup Wizard..." };
        wizardItem.Click += (_, _) => ShowWizard();
        menu.Items.Add(wizardItem);

        var updateItem = new MenuItem { Header = "Check for Updates..." };
        updateItem.Click += async (_, _) => await UpdateService.Instance.CheckForUpdatesAsync();
        menu.Items.Add(updateItem);

        menu.Items.Add(new Separator());

        var quitItem = new MenuItem { Header = "Quit" };
        quitItem.Click += (_, _) => Shutdown();
        menu.Items.Add(quitItem);

        return menu;
    }

    /// <summary>
    /// Event handlers must return void, so this wraps CaptureAsync, the same path the menu item
    /// awaits.
    /// </summary>
    private async void OnHotkeyPressed()
    {
        await CaptureAsync();
    }

    private async Task CaptureAsync()
    {
        // The state is checked against three values; any other state shows no toast.
        var result = await CaptureService.Instance.CaptureAsync(null);

        if (result.State == CaptureState.Success)
            NotificationService.ShowCaptureSuccess(result.Message, CaptureService.Instance.LastCapturedFile);
        else if (result.State == CaptureState.Warning)
            NotificationService.ShowCaptureWarning(result.Message);
        else if (result.State == CaptureState.Error)
            NotificationService.ShowCaptureError(result.Message);
    }

    public void OpenSettings()
    {
        // A window that is still loaded is brought forward instead of opening a second one; the
        // Closed handler clears the field so the next call creates a fresh window.
        if (_settingsWindow != null && _settingsWindow.IsLoaded)
        {
            _settingsWindow.Activate();
            return;
        }

        _settingsWindow = new SettingsWindow();
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
    }

    public void ShowWizard()
    {
        if (_wizardWindow != null && _wizardWindow.IsLoaded)
        {
            _wizardWindow.Activate();
            return;
        }

        _wizardWindow = new SetupWizardWindow();
        _wizardWindow.Closed += (_, _) => _wizardWindow = null;
        _wizardWindow.Show();
    }

    public void ReRegisterHotkey(uint modifiers, uint vk)
    {
        // Does nothing when no hotkey manager was created, as in a duplicate instance.
        _hotkeyManager?.ReRegister(modifiers, vk);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // OnExit also runs for a duplicate that called Shutdown, so each field may be null, while
        // UpdateService is disposed in every case.
        UpdateService.Instance.Dispose();
        _hotkeyManager?.Dispose();
        _trayIcon?.Dispose();
        // The tray icon is set only after the settings were loaded. A duplicate instance never gets
        // that far, and must not clear the running instance's toasts or save defaults over its
        // settings.
        if (_trayIcon != null)
        {
            NotificationService.Cleanup();
            CaptureSettings.Instance.Save();
        }
        base.OnExit(e);
    }
}
