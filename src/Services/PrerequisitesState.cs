using System.IO;
using MiveVik.Models;

namespace MiveVik.Services;

public enum PrereqStatus
{
    /// <summary>Not yet evaluated.</summary>
    Pending,
    Pass,
    Fail,
    Skip
}

/// <summary>
/// The setup wizard's prerequisite checks: Python, fusionscript.dll, and a connect.py run that
/// shows whether scripting works and Resolve answers.
/// </summary>
public class PrerequisitesState
{
    public PrereqStatus PythonFound { get; private set; }
    public string? PythonPath { get; private set; }
    public PrereqStatus FusionscriptFound { get; private set; }
    public string? FusionscriptPath { get; private set; }
    public PrereqStatus ResolveConnected { get; private set; }
    public PrereqStatus ScriptingWorks { get; private set; }
    public string? ResolveVersionString { get; private set; }
    public int ResolveVersionMajor { get; private set; }

    public async Task RunChecksAsync()
    {
        var connector = ResolveConnector.Instance;
        PythonFound = connector.IsPythonAvailable ? PrereqStatus.Pass : PrereqStatus.Fail;
        PythonPath = connector.PythonPath;

        var settings = CaptureSettings.Instance;
        if (string.IsNullOrEmpty(settings.ResolveFusionscriptPath))
            settings.DetectResolve();
        FusionscriptPath = settings.ResolveFusionscriptPath;
        FusionscriptFound = File.Exists(FusionscriptPath) ? PrereqStatus.Pass : PrereqStatus.Fail;

        ResolveVersionString = null;
        ResolveVersionMajor = 0;
        // Without Python no script can run, so neither Resolve check says anything.
        if (!connector.IsPythonAvailable)
        {
            ResolveConnected = PrereqStatus.Skip;
            ScriptingWorks = PrereqStatus.Skip;
            return;
        }

        // connect.py exits non-zero only when Resolve's scripting module cannot be loaded; a
        // Resolve that is not running still lets it print its error line.
        var (success, output) = await connector.RunScriptAsync("connect.py", ["--lib", FusionscriptPath]);
        ScriptingWorks = success ? PrereqStatus.Pass : PrereqStatus.Fail;
        if (success && output.StartsWith("OK:"))
        {
            ResolveConnected = PrereqStatus.Pass;
            ResolveVersionString = output[3..].Trim();
            // "20.1.0.12" gives 20.
            int.TryParse(new string(ResolveVersionString.TakeWhile(char.IsDigit).ToArray()), out var major);
            ResolveVersionMajor = major;
        }
        else
        {
            ResolveConnected = PrereqStatus.Fail;
        }
    }

    /// <summary>
    /// Stored in the settings, so that capture uses the chosen path too.
    /// </summary>
    public void SetFusionscriptPath(string path)
    {
        CaptureSettings.Instance.ResolveFusionscriptPath = path;
    }
}
