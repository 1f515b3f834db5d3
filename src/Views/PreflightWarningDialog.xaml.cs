/*
 * Modal dialog that lists preflight warnings grouped by tier and records which of its three
 * buttons was clicked. The constructor shows the auto-disable button only when asked, then fills
 * WarningsPanel with a heading for each non-empty tier followed by one bullet row per warning.
 * Setting DialogResult closes the dialog, after which the caller reads Choice and SuppressWarning.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MiveVik.Services;

namespace MiveVik.Views;

public partial class PreflightWarningDialog : Window
{
    /// <summary>
    /// Result of the dialog.
    /// </summary>
    public PreflightChoice Choice { get; private set; }

    /// <summary>
    /// Whether the user checked "don't show again".
    /// </summary>
    public bool SuppressWarning => SuppressCheckBox.IsChecked == true;

    public PreflightWarningDialog(List<PreflightWarning> warnings, bool hasAutoDisable)
    {
        InitializeComponent();
        AutoDisableButton.Visibility = hasAutoDisable ? Visibility.Visible : Visibility.Collapsed;
        PopulateWarnings(warnings);
    }

    private void PopulateWarnings(List<PreflightWarning> warnings)
    {
        // Tiers are matched by exact string, so a warning with any other Tier value is not listed;
        // sections always appear in blocklist, heuristic, legacy order whatever the input order.
        var blocklisted = warnings.Where(w => w.Tier == "blocklist").ToList();
        var heuristic = warnings.Where(w => w.Tier == "heuristic").ToList();
        var legacy = warnings.Where(w => w.Tier == "legacy").ToList();

        if (blocklisted.Count > 0)
        {
            // Blocklisted tools get a red heading, while the two other tiers use orange.
            AddSection("Known spatial effects (will corrupt LUT):", "#D32F2F");
            foreach (var w in blocklisted)
                AddWarningItem($"{w.ToolName} ({w.Location})");
        }

        if (heuristic.Count > 0)
        {
            AddSection("Possible spatial effects (unknown tool):", "#F57C00");
            foreach (var w in heuristic)
                AddWarningItem($"{w.ToolName} ({w.Location})");
        }

        if (legacy.Count > 0)
        {
            AddSection("Suspicious node labels:", "#F57C00");
            foreach (var w in legacy)
                AddWarningItem(w.NodeLabel);
        }
    }

    private void AddSection(string title, string colorHex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
        WarningsPanel.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = brush,
            FontSize = 12,
            Margin = new Thickness(0, WarningsPanel.Children.Count > 0 ? 8 : 0, 0, 4)
        });
    }

    private void AddWarningItem(string text)
    {
        // Bullet and text sit side by side, and the text wraps so long names stay inside the row.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = "•",
            Margin = new Thickness(8, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Top
        });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 2)
        });
        WarningsPanel.Children.Add(panel);
    }

    // --- Button handlers ---

    private void AutoDisable_Click(object sender, RoutedEventArgs e)
    {
        // Choice is set before DialogResult, which closes the dialog and makes ShowDialog return
        // true.
        Choice = PreflightChoice.AutoDisable;
        DialogResult = true;
    }

    private void ContinueAnyway_Click(object sender, RoutedEventArgs e)
    {
        Choice = PreflightChoice.ContinueAnyway;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = PreflightChoice.Cancel;
        // Closing by the title bar instead leaves Choice at the enum's default value.
        DialogResult = false;
    }
}
