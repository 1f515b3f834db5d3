/*
 * Drives a first-run setup window of nine panels, shown one at a time, and applies the user's
 * choices to the shared capture settings. The Back and Next buttons move the current step through
 * ShowStep, which toggles panels, progress dots, the title and the button text, then calls
 * OnStepShown to refresh whichever step needs fresh data: license state, prerequisite checks,
 * plugin status or version-dependent instructions. The prerequisite results held in _prereqState
 * are produced on step 2 and later read by steps 5 and 6 to choose between manual node labelling
 * and automatic detection. Finishing the last step writes the completion flag and launch-at-login
 * choice, saves the settings and closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MiveVik.Models;
using MiveVik.Services;

namespace MiveVik.Views;

public partial class SetupWizardWindow : Window
{
    /// <summary>
    /// The wizard edits the shared settings instance directly, so changes such as node graph type
    /// or output directory are live on that object before Finish calls Save.
    /// </summary>
    private readonly CaptureSettings _settings = CaptureSettings.Instance;
    /// <summary>
    /// Holds the results of the most recent prerequisite check; the step 5 and 6 updates read its
    /// Resolve version, so their text follows whatever the last completed check found.
    /// </summary>
    private readonly PrerequisitesState _prereqState = new();
    private int _currentStep;
    /// <summary>
    /// Must equal the length of _stepPanels, _dots and _stepTitles, since ShowStep indexes all
    /// three by step number and Next/Back use it to bound navigation.
    /// </summary>
    private const int StepCount = 9;
    private readonly StackPanel[] _stepPanels;
    private readonly Ellipse[] _dots;

    /// <summary>
    /// Indexed by step number, so the order must match the Step0..Step8 panels.
    /// </summary>
    private readonly string[] _stepTitles =
    [
        "Welcome", "License", "Prerequisites", "Install Plugin",
        "Resolve Setup 1/2", "Resolve Setup 2/2", "Node Graph Setup", "Output Directory", "Ready"
    ];

    public SetupWizardWindow()
    {
        InitializeComponent();
        // Binding the window to the settings instance lets XAML bindings read and write settings
        // properties without code here.
        DataContext = _settings;

        _stepPanels =
        [
            Step0, Step1, Step2, Step3, Step4, Step5, Step6, Step7, Step8
        ];
        // Dot i marks step i; ShowStep recolours them all on each change.
        _dots = [Dot0, Dot1, Dot2, Dot3, Dot4, Dot5, Dot6, Dot7, Dot8];

        InitWizardNodeGraphCombo();
        LoadScreenshots();
        LaunchAtLoginCheck.IsChecked = LaunchAtLoginManager.IsEnabled();
        // Starts checked, so unless the user unchecks it, Finish leaves HasCompletedSetup false.
        ShowWizardNextLaunchCheck.IsChecked = true;
        // Built once at construction, so the tip reflects the hotkey as it stood when the window
        // opened.
        HotkeyTip.Text = " Press " + HotkeyManager.FormatShortcut(_settings.HotkeyModifiers, _settings.HotkeyVk);

        // Runs the full step setup for the first panel, hiding every other panel and the Back
        // button.
        ShowStep(0);
    }

    private void InitWizardNodeGraphCombo()
    {
        // The anonymous objects expose Value and Display, the property names that
        // DisplayMemberPath and SelectedValuePath below refer to by string; renaming either
        // property breaks the combo silently.
        var items = Enum.GetValues<NodeGraphType>()
            .Select(t => new { Value = t, Display = t.DisplayName() }).ToList();
        WizardNodeGraphCombo.ItemsSource = items;
        WizardNodeGraphCombo.DisplayMemberPath = "Display";
        WizardNodeGraphCombo.SelectedValuePath = "Value";
        WizardNodeGraphCombo.SelectedValue = _settings.NodeGraphType;
        // The handler is attached after the initial SelectedValue assignment, so filling the combo
        // does not write back to settings; later picks are written immediately.
        WizardNodeGraphCombo.SelectionChanged += (_, _) =>
        {
            // The pattern match ignores a null or non-enum selection, leaving the setting
            // unchanged.
            if (WizardNodeGraphCombo.SelectedValue is NodeGraphType type)
                _settings.NodeGraphType = type;
        };
    }

    private void LoadScreenshots()
    {
        // Load intro icon from assets
        try
        {
            // One pack URI serves both image controls, so if it fails to load both stay empty.
            var uri = new Uri("pack://application:,,,/Assets/intro-icon.png", UriKind.Absolute);
            IntroIcon.Source = new BitmapImage(uri);
            TrayCalloutIcon.Source = new BitmapImage(uri);
        }
        catch { /* Icon not found — skip */ }

        // Load screenshots from assets
        try
        {
            Screenshot1.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/setup_01.png", UriKind.Absolute));
        }
        catch { /* Image not found — skip */ }

        // Each screenshot has its own try so a missing first image does not stop the second from
        // loading.
        try
        {
            Screenshot2.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/setup_02.png", UriKind.Absolute));
        }
        catch { /* Image not found — skip */ }
    }

    private void ShowStep(int step)
    {
        _currentStep = step;

        // Exactly one panel is visible at a time; the rest are collapsed so they take no layout
        // space.
        for (int i = 0; i < _stepPanels.Length; i++)
        {
            _stepPanels[i].Visibility = i == step ? Visibility.Visible : Visibility.Collapsed;
        }

        for (int i = 0; i < _dots.Length; i++)
        {
            // The current step's dot gets one fill and every other dot a second fill; new brushes
            // are created on every call.
            _dots[i].Fill = i == step
                ? new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4))
                : new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0));
        }

        StepTitle.Text = _stepTitles[step];
        BackButton.Visibility = step > 0 ? Visibility.Visible : Visibility.Collapsed;
        // On the last step (index 8, since StepCount is 9) the button reads "Get Started" and
        // Next_Click takes the finish branch.
        NextButton.Content = step < StepCount - 1 ? "Next" : "Get Started";

        // Called last, after the panel is visible, so a step's refresh work runs against its shown
        // controls.
        OnStepShown(step);
    }

    /// <summary>
    /// Being async void, ShowStep does not wait for it; step 2's checks continue after the step has
    /// switched, and the user can press Next before they finish.
    /// </summary>
    private async void OnStepShown(int step)
    {
        // Steps 0, 4, 7 and 8 need no refresh and fall through the switch.
        switch (step)
        {
            case 1:
                UpdateWizardLicenseUI();
                break;
            case 2:
                // Checks run again every time step 2 is shown, unless a check is still running.
                await RunPrerequisiteChecks();
                break;
            case 3:
                UpdatePluginStatus();
                break;
            case 5:
                UpdateStep5Description();
                break;
            case 6:
                UpdateManualLabelVisibility();
                break;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Guards against moving below step 0, which would index the arrays out of range.
        if (_currentStep > 0)
            ShowStep(_currentStep - 1);
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // With StepCount 9, steps 0 to 7 advance; step 8 finishes instead.
        if (_currentStep < StepCount - 1)
        {
            ShowStep(_currentStep + 1);
        }
        else
        {
            // Finish
            _settings.HasCompletedSetup = !(ShowWizardNextLaunchCheck.IsChecked ?? false);
            // Reads the checkbox as false when its state is indeterminate (null).
            LaunchAtLoginManager.SetEnabled(LaunchAtLoginCheck.IsChecked ?? false);
            _settings.Save();
            // Saving before Close ensures the completion flag and other settings are stored with
            // the window closing only afterwards.
            Close();
        }
    }

    // ── Step 1: License ──────────────────────────────────────────────

    private void UpdateWizardLicenseUI()
    {
        var license = LicenseService.Instance;
        // Each call rebuilds visibility from the service's current state and hides any earlier
        // error, so revisiting step 1 shows no stale message.
        if (license.IsLicensed)
        {
            WizardLicensedPanel.Visibility = Visibility.Visible;
            WizardUnlicensedPanel.Visibility = Visibility.Collapsed;
            WizardLicenseEmail.Text = license.MaskedEmail;
            WizardLicenseKey.Text = license.MaskedKey;
        }
        else
        {
            WizardLicensedPanel.Visibility = Visibility.Collapsed;
            WizardUnlicensedPanel.Visibility = Visibility.Visible;
        }
        WizardLicenseError.Visibility = Visibility.Collapsed;
    }

    private async void WizardActivate_Click(object sender, RoutedEventArgs e)
    {
        // Inputs are trimmed, so fields holding only spaces count as empty and fail the check
        // below.
        var email = WizardEmailInput.Text.Trim();
        var key = WizardKeyInput.Text.Trim();

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(key))
        {
            WizardLicenseError.Text = "Email and license key are required.";
            WizardLicenseError.Visibility = Visibility.Visible;
            return;
        }

        // Disabling the button while the request is pending keeps a second click from starting a
        // parallel activation.
        WizardActivateBtn.IsEnabled = false;
        WizardActivateBtn.Content = "Activating...";
        WizardLicenseError.Visibility = Visibility.Collapsed;

        try
        {
            // On success the panels are refreshed to show the licensed view; on any exception the
            // unlicensed panel stays and the exception's message is shown as the error.
            await LicenseService.Instance.ActivateAsync(email, key);
            UpdateWizardLicenseUI();
        }
        catch (Exception ex)
        {
            WizardLicenseError.Text = ex.Message;
            WizardLicenseError.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on both outcomes so the button is always restored after an attempt.
            WizardActivateBtn.IsEnabled = true;
            WizardActivateBtn.Content = "Activate License";
        }
    }

    private void WizardSkipLicense_Click(object sender, RoutedEventArgs e)
    {
        // Advances exactly like Next from step 1, leaving the license state untouched.
        ShowStep(_currentStep + 1);
    }

    // ── Step 2: Prerequisites ────────────────────────────────────────

    private async Task RunPrerequisiteChecks()
    {
        // A disabled RecheckButton means a check is still running; revisiting step 2 then leaves
        // that check to fill the list instead of starting a second one beside it.
        if (!RecheckButton.IsEnabled)
            return;
        // The disabled button doubles as the running flag checked above, and the list is cleared
        // so results from the previous run are not shown next to new ones.
        RecheckButton.IsEnabled = false;
        RecheckButton.Content = "Checking...";
        PrereqPanel.Children.Clear();

        try
        {
            // Rows are added only after every check completes, so during a run the panel stays
            // empty.
            await _prereqState.RunChecksAsync();

            AddPrereqRow("Python 3",
                _prereqState.PythonFound,
                _prereqState.PythonPath ?? "Not found",
                "Install Python 3 from python.org or add it to your PATH");

            AddFusionscriptRow();

            AddPrereqRow("DaVinci Resolve",
                _prereqState.ResolveConnected,
                _prereqState.ResolveConnected == PrereqStatus.Pass ? "Connected" : "Not running or scripting disabled",
                "Launch Resolve, then enable: Preferences > System > General > External Scripting Using: Local");

            // Pass means any detected major version above zero; a zero major version counts as
            // Fail and shows "Unknown" when no version string exists.
            AddPrereqRow("Resolve Version",
                _prereqState.ResolveVersionMajor > 0 ? PrereqStatus.Pass : PrereqStatus.Fail,
                _prereqState.ResolveVersionString ?? "Unknown",
                _prereqState.ResolveVersionMajor > 0 && _prereqState.ResolveVersionMajor < 20
                    ? "Resolve 20+ recommended for auto-detection of nodes and spatial effects"
                    : null);

            AddPrereqRow("Scripting API",
                _prereqState.ScriptingWorks,
                _prereqState.ScriptingWorks == PrereqStatus.Pass ? "Working" : "Cannot load fusionscript module",
                "Check Resolve is Studio edition (free version doesn't support scripting)");

            // For example, major version 19 shows the warning; 20 or higher, or 0 when undetected,
            // hides it.
            if (_prereqState.ResolveVersionMajor > 0 && _prereqState.ResolveVersionMajor < 20)
            {
                ResolveVersionWarning.Text =
                    $"Resolve {_prereqState.ResolveVersionMajor} detected. " +
                    "Auto-discovery of LutBake nodes and spatial effect warnings require Resolve 20+. " +
                    "You'll need to label your HALD node manually.";
                ResolveVersionWarning.Visibility = Visibility.Visible;
            }
            else
            {
                ResolveVersionWarning.Visibility = Visibility.Collapsed;
            }
        }
        finally
        {
            // The finally block re-enables the button even if the checks throw, so a failed run
            // does not block later re-checks.
            RecheckButton.IsEnabled = true;
            RecheckButton.Content = "Re-check";
        }
    }

    private void AddPrereqRow(string title, PrereqStatus status, string detail, string? help)
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

        var header = new DockPanel();
        header.Children.Add(CreateStatusIcon(status));
        var titleText = new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.Medium,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(titleText);

        var detailText = new TextBlock
        {
            Text = detail,
            Foreground = Brushes.Gray,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Being the last child, this text takes the space the DockPanel's default last-child fill
        // leaves after icon and title, and right alignment pushes it to the far edge.
        DockPanel.SetDock(detailText, Dock.Right);
        header.Children.Add(detailText);

        row.Children.Add(header);

        // Help appears only for a non-passing status, so a row whose status is Pass hides its help
        // text even when one was passed.
        if (help != null && status != PrereqStatus.Pass)
        {
            var helpText = new TextBlock
            {
                Text = help,
                FontSize = 10,
                Foreground = Brushes.Gray,
                Margin = new Thickness(24, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            row.Children.Add(helpText);
        }

        PrereqPanel.Children.Add(row);
    }

    private void AddFusionscriptRow()
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

        var header = new DockPanel();
        header.Children.Add(CreateStatusIcon(_prereqState.FusionscriptFound));
        header.Children.Add(new TextBlock
        {
            Text = "fusionscript.dll",
            FontWeight = FontWeights.Medium,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        // A passing row shows the found path, trimmed with an ellipsis past 250 pixels; any other
        // status gets a Browse button instead.
        if (_prereqState.FusionscriptFound == PrereqStatus.Pass)
        {
            header.Children.Add(new TextBlock
            {
                Text = _prereqState.FusionscriptPath ?? "",
                Foreground = Brushes.Gray,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 250
            });
        }
        else
        {
            var browseBtn = new Button
            {
                Content = "Browse...",
                Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            browseBtn.Click += BrowseFusionscriptWizard_Click;
            header.Children.Add(browseBtn);
        }

        row.Children.Add(header);

        // Only Fail adds the explanation; Skip or any other non-Pass status shows the Browse
        // button without it.
        if (_prereqState.FusionscriptFound == PrereqStatus.Fail)
        {
            row.Children.Add(new TextBlock
            {
                Text = "Could not find fusionscript.dll. Click Browse to locate it manually.",
                FontSize = 10,
                Foreground = Brushes.Gray,
                Margin = new Thickness(24, 2, 0, 0)
            });
        }

        PrereqPanel.Children.Add(row);
    }

    /// <summary>
    /// Pass, Fail and Skip map to a check mark, a heavy cross and an em dash; any other status
    /// value falls to the ellipsis.
    /// </summary>
    private static UIElement CreateStatusIcon(PrereqStatus status) => status switch
    {
        PrereqStatus.Pass => new TextBlock { Text = "\u2714", Foreground = Brushes.Green, FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
        PrereqStatus.Fail => new TextBlock { Text = "\u2716", Foreground = Brushes.Red, FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
        PrereqStatus.Skip => new TextBlock { Text = "\u2014", Foreground = Brushes.Gray, FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
        _ => new TextBlock { Text = "\u2026", Foreground = Brushes.Gray, FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
    };

    private async void Recheck_Click(object sender, RoutedEventArgs e)
    {
        await RunPrerequisiteChecks();
    }

    private void BrowseFusionscriptWizard_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select fusionscript.dll",
            Filter = "DLL files (*.dll)|*.dll",
            InitialDirectory = @"C:\Program Files\Blackmagic Design"
        };

        // ShowDialog returns a nullable bool, so cancel and close both count as no selection.
        if (dlg.ShowDialog() == true)
        {
            _prereqState.SetFusionscriptPath(dlg.FileName);
            // The returned task is discarded so the click handler returns while the re-run
            // proceeds and rebuilds the list using the chosen path.
            _ = RunPrerequisiteChecks();
        }
    }

    // ── Step 3: Plugin ───────────────────────────────────────────────

    private void UpdatePluginStatus()
    {
        var plugin = PluginManager.Instance;
        // The status is recomputed on every call before the properties below are read, so the
        // panels reflect the current state on disk rather than a cached one.
        plugin.CheckPluginStatus();

        PluginInstalledPanel.Visibility = plugin.IsPluginInstalled ? Visibility.Visible : Visibility.Collapsed;
        PluginNotInstalledPanel.Visibility = plugin.IsPluginInstalled ? Visibility.Collapsed : Visibility.Visible;
        PluginErrorText.Visibility = plugin.InstallError != null ? Visibility.Visible : Visibility.Collapsed;
        if (plugin.InstallError != null)
            PluginErrorText.Text = plugin.InstallError;
    }

    private void InstallPlugin_Click(object sender, RoutedEventArgs e)
    {
        PluginManager.Instance.InstallPlugin();
        // Refreshes after installing so a success switches panels and a failure shows
        // InstallError.
        UpdatePluginStatus();
    }

    // ── Step 7: Output Directory ─────────────────────────────────────

    private void BrowseWizardOutputDir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Select output directory for LUT files"
            };

            // The dialog opens in the current output folder only when one is set and still exists;
            // otherwise it uses its default location.
            if (!string.IsNullOrEmpty(_settings.OutputDirectory) &&
                System.IO.Directory.Exists(_settings.OutputDirectory))
            {
                dlg.InitialDirectory = _settings.OutputDirectory;
            }

            if (dlg.ShowDialog() == true)
            {
                _settings.OutputDirectory = dlg.FolderName;
            }
        }
        catch { }
    }

    // ── Steps 5–6: Resolve / Node Graph ──────────────────────────────

    private void UpdateStep5Description()
    {
        // An unknown version (0) or anything below 20 selects the labelling instructions; for
        // example, 18 gives the label text and 20 gives the automatic-detection text.
        bool usesLabel = _prereqState.ResolveVersionMajor == 0 || _prereqState.ResolveVersionMajor < 20;
        Step5Description.Text = usesLabel
            ? "Label the HALD node to match your LutBake settings (default: HALD) and ensure it is in the active grade path."
            : "Ensure the node is in the active grade path. Resolve 20+ detects LutBake nodes automatically — no label needed.";
    }

    private void UpdateManualLabelVisibility()
    {
        // Uses the same version rule as UpdateStep5Description so step 6 shows the manual label
        // controls exactly when step 5 asked for a label.
        bool usesLabel = _prereqState.ResolveVersionMajor == 0 || _prereqState.ResolveVersionMajor < 20;
        ManualLabelPanel.Visibility = usesLabel ? Visibility.Visible : Visibility.Collapsed;
        ManualLabelWarning.Visibility = usesLabel ? Visibility.Visible : Visibility.Collapsed;
    }
}
