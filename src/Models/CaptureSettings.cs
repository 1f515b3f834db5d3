/*
 * Holds the app's persisted settings as one lazily created shared instance that raises change
 * notifications for UI binding. Every property setter goes through SetField, which ignores
 * unchanged values and raises PropertyChanged; the naming setters also raise FilenamePreview so a
 * bound preview refreshes. GenerateFilename fills the selected naming preset's template with the
 * naming fields and sanitizes the result, and FilenamePreview and GenerateOutputPath build on it.
 * Save serializes the instance through a source-generated JSON context, and Load reads the file
 * back and copies each value onto this same instance, swallowing any error.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiveVik.Models;

/// <summary>
/// Persistent app settings: Resolve path, output directory, LUT generation, and naming.
/// Singleton persisted to %AppData%\Obdenia LutBake\settings.json.
/// </summary>
public class CaptureSettings : INotifyPropertyChanged
{
    // ── Singleton ───────────────────────────────────────────────────────────

    private static readonly Lazy<CaptureSettings> _instance = new(() => new CaptureSettings());
    /// <summary>
    /// The Lazy wrapper creates the single instance on first access; Load copies values onto it
    /// rather than replacing it, so anything bound to Instance stays attached.
    /// </summary>
    public static CaptureSettings Instance => _instance.Value;

    public event PropertyChangedEventHandler? PropertyChanged;

    // ── Resolve ──────────────────────────────────────────────────────────────

    private string _haldNodeLabel = "HALD";
    public string HaldNodeLabel
    {
        get => _haldNodeLabel;
        set => SetField(ref _haldNodeLabel, value);
    }

    private string _resolveFusionscriptPath = "";
    public string ResolveFusionscriptPath
    {
        get => _resolveFusionscriptPath;
        set => SetField(ref _resolveFusionscriptPath, value);
    }

    // ── Output ────────────────────────────────────────────────────────────────

    private string _outputDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Obdenia LutBake");
    public string OutputDirectory
    {
        get => _outputDirectory;
        set => SetField(ref _outputDirectory, value);
    }

    private bool _autoIncrementVersion = true;
    public bool AutoIncrementVersion
    {
        get => _autoIncrementVersion;
        set => SetField(ref _autoIncrementVersion, value);
    }

    // ── LUT Generation Options ────────────────────────────────────────────────

    private int _lutQuality;
    /// <summary>
    /// Composite selection: one <see cref="LutQualityOption"/> per format / HALD size.
    /// </summary>
    public int LutQuality
    {
        get => _lutQuality;
        set
        {
            // The normalized value is what gets compared and stored, so a raw value that
            // normalizes to the current one raises no event and leaves the legacy fields alone.
            int normalized = LutQualityOptionExtensions.NormalizeRawValue(value);
            // The legacy fields are cleared only when the composite value actually changes.
            if (!SetField(ref _lutQuality, normalized))
                return;

            // Keep legacy JSON fields coherent with the composite
            if (_lutSize != 0)
            {
                // Resetting to 0 lets the WhenWritingDefault rule below drop these keys from the
                // next saved file; the backing field is written directly, so the event for LutSize
                // is raised by hand.
                _lutSize = 0;
                OnPropertyChanged(nameof(LutSize));
            }

            if (_haldLevel != 0)
            {
                _haldLevel = 0;
                OnPropertyChanged(nameof(HaldLevel));
            }
        }
    }

    // LutSize/HaldLevel are retained for backward compatibility with older configurations.
    // New UI drives LutQuality.
    private int _lutSize = 0;  // 0 = not set (use LutQuality)
    private int _haldLevel = 0; // 0 = not set (use LutQuality)

    /// <summary>
    /// A value of 0 is not written to JSON but is still read when present, so older files can feed
    /// Load's migration while newer saves omit the key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int LutSize
    {
        get => _lutSize;
        set => SetField(ref _lutSize, value);
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int HaldLevel
    {
        get => _haldLevel;
        set => SetField(ref _haldLevel, value);
    }

    private int _decimalPrecision = 10;
    public int DecimalPrecision
    {
        get => _decimalPrecision;
        set => SetField(ref _decimalPrecision, value);
    }

    private bool _useCustomPrecision = false;
    public bool UseCustomPrecision
    {
        get => _useCustomPrecision;
        set => SetField(ref _useCustomPrecision, value);
    }
    
    private bool _clampOutput01 = true;
    public bool ClampOutput01
    {
        get => _clampOutput01;
        set => SetField(ref _clampOutput01, value);
    }

    private string _lutTitle = "";
    public string LutTitle
    {
        get => _lutTitle;
        set => SetField(ref _lutTitle, value);
    }

    private string _lutDescription = "";  // Template: supports {show}, {idt}, {odt}, {note}, {version}
    public string LutDescription
    {
        get => _lutDescription;
        set => SetField(ref _lutDescription, value);
    }

    private NodeGraphType _nodeGraphType = NodeGraphType.Auto;
    public NodeGraphType NodeGraphType
    {
        get => _nodeGraphType;
        set => SetField(ref _nodeGraphType, value);
    }

    private bool _exportDrx = false;
    public bool ExportDrx
    {
        get => _exportDrx;
        set => SetField(ref _exportDrx, value);
    }

    private string _drxOutputDirectory = "";
    public string DrxOutputDirectory
    {
        get => _drxOutputDirectory;
        set => SetField(ref _drxOutputDirectory, value);
    }

    // ── Naming ───────────────────────────────────────────────────────────────

    private string _showName = "";
    public string ShowName
    {
        get => _showName;
        // FilenamePreview is raised on every set, even when SetField found no change; the same
        // holds for the other naming setters below.
        set { SetField(ref _showName, value); OnPropertyChanged(nameof(FilenamePreview)); }
    }

    private string _idtName = "";
    public string IdtName
    {
        get => _idtName;
        set { SetField(ref _idtName, value); OnPropertyChanged(nameof(FilenamePreview)); }
    }

    private string _odtName = "";
    public string OdtName
    {
        get => _odtName;
        set { SetField(ref _odtName, value); OnPropertyChanged(nameof(FilenamePreview)); }
    }

    private string _noteName = "";
    public string NoteName
    {
        get => _noteName;
        set { SetField(ref _noteName, value); OnPropertyChanged(nameof(FilenamePreview)); }
    }

    private int _versionNumber = 1;
    public int VersionNumber
    {
        get => _versionNumber;
        // FormattedVersion and FilenamePreview are derived from this value, so both are raised on
        // set.
        set { SetField(ref _versionNumber, value); OnPropertyChanged(nameof(FormattedVersion)); OnPropertyChanged(nameof(FilenamePreview)); }
    }

    private string _selectedPresetId = "";
    public string SelectedPresetId
    {
        get => _selectedPresetId;
        // The preset's template shapes the file name, so FilenamePreview changes with it.
        set { SetField(ref _selectedPresetId, value); OnPropertyChanged(nameof(FilenamePreview)); }
    }

    /// <summary>
    /// The setter replaces the list reference; adding to or removing from the list in place raises
    /// no event.
    /// </summary>
    private List<NamingPreset> _savedPresets = [NamingPreset.Default];
    public List<NamingPreset> SavedPresets
    {
        get => _savedPresets;
        set { SetField(ref _savedPresets, value); OnPropertyChanged(nameof(FilenamePreview)); }
    }

    // ── File Safety ───────────────────────────────────────────────────────────
    
    private bool _warnBeforeOverwrite = true;
    public bool WarnBeforeOverwrite
    {
        get => _warnBeforeOverwrite;
        set => SetField(ref _warnBeforeOverwrite, value);
    }

    private bool _warnOnSpatialCorruption = true;
    public bool WarnOnSpatialCorruption
    {
        get => _warnOnSpatialCorruption;
        set => SetField(ref _warnOnSpatialCorruption, value);
    }

    private bool _preflightScanEnabled = true;
    public bool PreflightScanEnabled
    {
        get => _preflightScanEnabled;
        set => SetField(ref _preflightScanEnabled, value);
    }

    // ── UI / Behavior ─────────────────────────────────────────────────────────

    private bool _hasCompletedSetup = false;
    public bool HasCompletedSetup
    {
        get => _hasCompletedSetup;
        set => SetField(ref _hasCompletedSetup, value);
    }

    private bool _refreshLutListAfterCapture = false;
    /// <summary>
    /// When true, refreshes the Resolve LUT list after a capture.
    /// </summary>
    public bool RefreshLutListAfterCapture
    {
        get => _refreshLutListAfterCapture;
        set => SetField(ref _refreshLutListAfterCapture, value);
    }

    private uint _hotkeyModifiers = 6; // Default: Ctrl(2) + Shift(4)
    public uint HotkeyModifiers
    {
        get => _hotkeyModifiers;
        set => SetField(ref _hotkeyModifiers, value);
    }

    private uint _hotkeyVk = 0x4C; // Virtual key 'L'
    public uint HotkeyVk
    {
        get => _hotkeyVk;
        set => SetField(ref _hotkeyVk, value);
    }

    // ── Computed ─────────────────────────────────────────────────────────────

    [JsonIgnore]
    public string FormattedVersion => $"V{VersionNumber:D3}";

    /// <summary>
    /// Computed on every read and not serialized; because {date} and {time} are read at call time,
    /// the preview can differ from a name generated a moment later.
    /// </summary>
    [JsonIgnore]
    public string FilenamePreview => GenerateFilename() + ".cube";

    // ── Methods ──────────────────────────────────────────────────────────────

    public string GenerateFilename()
    {
        // Ids are matched as strings against SelectedPresetId; an empty or unknown id falls back
        // to NamingPreset.Default, and with duplicate ids the first match wins.
        var preset = SavedPresets.FirstOrDefault(p => p.Id.ToString() == SelectedPresetId)
                     ?? NamingPreset.Default;
        var template = preset.Template;

        // Replace tokens
        template = template.Replace("{show}", ShowName, StringComparison.OrdinalIgnoreCase);
        // Matching ignores case, so {SHOW} and {Show} are replaced too; e.g. template
        // "{show}_{version}" with ShowName "Pilot" and VersionNumber 7 gives "Pilot_V007".
        template = template.Replace("{idt}", IdtName, StringComparison.OrdinalIgnoreCase);
        template = template.Replace("{odt}", OdtName, StringComparison.OrdinalIgnoreCase);
        template = template.Replace("{note}", NoteName, StringComparison.OrdinalIgnoreCase);
        template = template.Replace("{version}", FormattedVersion, StringComparison.OrdinalIgnoreCase);
        // {index} is filled with the same formatted version as {version}.
        template = template.Replace("{index}", FormattedVersion, StringComparison.OrdinalIgnoreCase);
        // Both tokens use local time, read by two separate calls.
        template = template.Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase);
        template = template.Replace("{time}", DateTime.Now.ToString("HH-mm-ss"), StringComparison.OrdinalIgnoreCase);

        // Sanitize: remove invalid filename chars, collapse runs, trim edges
        var invalidChars = Path.GetInvalidFileNameChars();
        // Every character the platform rejects in file names is dropped, e.g. "a/b" becomes "ab";
        // the loop below then collapses runs such as "A__B", left by an empty token, to "A_B".
        template = new string(template.Where(c => !invalidChars.Contains(c)).ToArray());
        while (template.Contains("__")) template = template.Replace("__", "_");
        // Trimming removes underscores and hyphens left at the edges by empty leading or trailing
        // tokens; if nothing remains the result is an empty string and the preview is just
        // ".cube".
        template = template.Trim('_', '-');

        return template;
    }

    /// <summary>
    /// Uses the same tokens as the filename except {index}, {date} and {time}, which stay literal,
    /// and applies no sanitizing, so the description can hold any characters.
    /// </summary>
    public string GenerateDescription()
    {
        var result = LutDescription
            .Replace("{show}", ShowName, StringComparison.OrdinalIgnoreCase)
            .Replace("{idt}", IdtName, StringComparison.OrdinalIgnoreCase)
            .Replace("{odt}", OdtName, StringComparison.OrdinalIgnoreCase)
            .Replace("{note}", NoteName, StringComparison.OrdinalIgnoreCase)
            .Replace("{version}", FormattedVersion, StringComparison.OrdinalIgnoreCase);
        return result;
    }

    public string? GenerateOutputPath()
    {
        // Callers must handle null when no output directory is set; otherwise the path uses the
        // same sanitized name and extension as FilenamePreview.
        if (string.IsNullOrEmpty(OutputDirectory)) return null;
        return Path.Combine(OutputDirectory, GenerateFilename() + ".cube");
    }

    public void IncrementVersion()
    {
        // When auto-increment is off the version stays put; when on, the VersionNumber setter
        // refreshes FormattedVersion and FilenamePreview.
        if (AutoIncrementVersion)
            VersionNumber++;
    }

    public void ApplyPreset(NamingPreset preset)
    {
        // Only empty fields take the preset's values, so anything the user already typed is kept.
        if (string.IsNullOrEmpty(ShowName)) ShowName = preset.Show;
        if (string.IsNullOrEmpty(IdtName)) IdtName = preset.Idt;
        if (string.IsNullOrEmpty(OdtName)) OdtName = preset.Odt;
        if (string.IsNullOrEmpty(NoteName)) NoteName = preset.Note;
        // The selection always switches, so the preset's template applies even when all four
        // fields were kept.
        SelectedPresetId = preset.Id.ToString();
    }

    public void DetectResolve()
    {
        // Candidate install locations, checked in this order; the first existing file wins, and if
        // none exists ResolveFusionscriptPath keeps its previous value.
        string[] searchPaths =
        [
            @"C:\Program Files\Blackmagic Design\DaVinci Resolve Studio 20\fusionscript.dll",
            @"C:\Program Files\Blackmagic Design\DaVinci Resolve Studio 19\fusionscript.dll",
            @"C:\Program Files\Blackmagic Design\DaVinci Resolve Studio\fusionscript.dll",
            @"C:\Program Files\Blackmagic Design\DaVinci Resolve\fusionscript.dll",
        ];

        foreach (var path in searchPaths)
        {
            if (File.Exists(path))
            {
                ResolveFusionscriptPath = path;
                return;
            }
        }
    }

    // ── Persistence ──────────────────────────────────────────────────────────

    private static string SettingsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obdenia LutBake");

    private static string SettingsFilePath => Path.Combine(SettingsDir, "settings.json");

    public void Save()
    {
        try
        {
            // Creating the folder is a no-op when it exists and is needed on first run before the
            // write.
            Directory.CreateDirectory(SettingsDir);
            // Properties marked JsonIgnore are left out, and the legacy scalars are left out when
            // they are 0.
            var json = JsonSerializer.Serialize(this, JsonContext.Default.CaptureSettings);
            // Any exception from creating the folder, serializing or writing is swallowed, so
            // callers get no sign that the save failed.
            File.WriteAllText(SettingsFilePath, json);
        }
        catch { /* Silent fail - settings are non-critical */ }
    }

    public void Load()
    {
        try
        {
            // With no file, such as on first run, the field defaults stay in place.
            if (!File.Exists(SettingsFilePath)) return;
            // Any read, parse or copy error is swallowed; a failure partway through leaves earlier
            // properties updated and later ones at their previous values.
            var json = File.ReadAllText(SettingsFilePath);
            // The result is a separate object, not Instance; its values are copied over one by one
            // below.
            var loaded = JsonSerializer.Deserialize(json, JsonContext.Default.CaptureSettings);
            if (loaded == null) return;

            // Copy loaded values
            HaldNodeLabel = loaded.HaldNodeLabel;
            ResolveFusionscriptPath = loaded.ResolveFusionscriptPath;
            OutputDirectory = loaded.OutputDirectory;
            AutoIncrementVersion = loaded.AutoIncrementVersion;
            // Load legacy scalars first (if present from old settings.json)
            LutSize      = loaded.LutSize;
            HaldLevel    = loaded.HaldLevel;
            
            // Then layer LutQuality on top (property setter resets the scalars when the value changes)
            LutQuality   = LutQualityOptionExtensions.MigrateLegacyRawValue(loaded.LutQuality, loaded.LutSize, loaded.HaldLevel);
            DecimalPrecision = loaded.DecimalPrecision;
            UseCustomPrecision = loaded.UseCustomPrecision;
            ClampOutput01 = loaded.ClampOutput01;
            LutTitle = loaded.LutTitle;
            LutDescription = loaded.LutDescription;
            // Assigning the field directly raises no PropertyChanged for NodeGraphType during
            // Load.
            _nodeGraphType = loaded.NodeGraphType;  // Direct backing field access
            ExportDrx = loaded.ExportDrx;
            DrxOutputDirectory = loaded.DrxOutputDirectory;
            ShowName = loaded.ShowName;
            IdtName = loaded.IdtName;
            OdtName = loaded.OdtName;
            NoteName = loaded.NoteName;
            VersionNumber = loaded.VersionNumber;
            SelectedPresetId = loaded.SelectedPresetId;
            // SelectedPresetId is set before the list arrives, and this setter raises
            // FilenamePreview again so the preview reflects the loaded presets; the loaded list
            // reference itself is taken over.
            SavedPresets = loaded.SavedPresets;
            WarnBeforeOverwrite = loaded.WarnBeforeOverwrite;
            WarnOnSpatialCorruption = loaded.WarnOnSpatialCorruption;
            PreflightScanEnabled = loaded.PreflightScanEnabled;
            HasCompletedSetup = loaded.HasCompletedSetup;
            RefreshLutListAfterCapture = loaded.RefreshLutListAfterCapture;
            HotkeyModifiers = loaded.HotkeyModifiers;
            HotkeyVk = loaded.HotkeyVk;
        }
        catch { /* Silent fail - settings are non-critical */ }
    }

    // ── INotifyPropertyChanged Helpers ───────────────────────────────────────

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// The default equality comparer compares lists by reference; the name comes from the calling
    /// property, and the returned flag lets LutQuality skip its extra work when nothing changed.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
