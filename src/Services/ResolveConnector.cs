using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace MiveVik.Services;

/// <summary>
/// Wraps Resolve Python scripting calls via subprocess for the .NET wrapper.
/// </summary>
public class ResolveConnector
{
    /// <summary>
    /// Shared instance. Lazy builds it on first use and, by default, only once across threads.
    /// </summary>
    public static ResolveConnector Instance => _instance.Value;
    private static readonly Lazy<ResolveConnector> _instance = new(() => new ResolveConnector());

    private string? _pythonPath;
    private string? _scriptsDir;

    /// <summary>
    /// Python and the scripts folder are located once, here. If either is missing at this point,
    /// every script call on this instance fails with a message and the lookup is not retried.
    /// </summary>
    public ResolveConnector()
    {
        _pythonPath = FindPython();
        _scriptsDir = FindScriptsDir();
    }

    public bool IsPythonAvailable => _pythonPath != null;
    public string? PythonPath => _pythonPath;

    /// <summary>
    /// Search order is the bundled runtime, then fixed install folders from newest to oldest, then
    /// names resolved through PATH. The first hit wins.
    /// </summary>
    private string? FindPython()
    {
        // Frozen build bundles Python in python/ subdir next to exe
        string bundledPython = Path.Combine(AppContext.BaseDirectory, "python", "python.exe");
        if (File.Exists(bundledPython)) return bundledPython;

        // Explicit paths first: Windows Store Python stubs produce garbage PYTHONPATH
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] explicitCandidates = [
            @"C:\Python313\python.exe",
            @"C:\Python312\python.exe",
            @"C:\Python311\python.exe",
            @"C:\Python310\python.exe",
            Path.Combine(appData, @"Programs\Python\Python313\python.exe"),
            Path.Combine(appData, @"Programs\Python\Python312\python.exe"),
            Path.Combine(appData, @"Programs\Python\Python311\python.exe"),
            Path.Combine(appData, @"Programs\Python\Python310\python.exe"),
        ];
        // These paths are accepted if the file exists. Only the PATH names below are actually run.
        foreach (var candidate in explicitCandidates)
        {
            if (File.Exists(candidate)) return candidate;
        }

        // Validate PATH candidates: only accept one whose `--version` exits cleanly.
        foreach (var candidate in new[] { "python", "python3", "py" })
        {
            if (TryRunPython(candidate)) return candidate;
        }

        return null;
    }

    private bool TryRunPython(string pythonCmd)
    {
        try
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = pythonCmd,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            // If the process is still running after 3 seconds, reading ExitCode throws, and the
            // catch reports the candidate as unusable.
            proc?.WaitForExit(3000);
            return proc?.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private string? FindScriptsDir()
    {
        // Scripts are next to the app exe
        string sibling = Path.Combine(AppContext.BaseDirectory, "Scripts");
        if (Directory.Exists(sibling)) return sibling;
        return null;
    }

    /// <summary>
    /// Run a Python script via subprocess.
    /// Returns (success, stdout). On failure, stderr is in stdout.
    /// </summary>
    public async Task<(bool Success, string Output)> RunScriptAsync(
        string scriptName,
        string[] args,
        string? fusionscriptPath = null)
    {
        // A missing runtime, scripts folder or script is reported as a failed result, not thrown.
        if (_pythonPath == null)
            return (false, "Python not found");
        if (_scriptsDir == null)
            return (false, "Scripts directory not found");

        string scriptPath = Path.Combine(_scriptsDir, scriptName);
        if (!File.Exists(scriptPath))
            return (false, $"Script not found: {scriptName}");

        // Build args as a list so ProcessStartInfo.ArgumentList handles quoting
        // per-element. Windows Store Python mangles args containing `=` when
        // passed via the old string-escaped Arguments form.
        var allArgs = new List<string> { scriptPath };
        allArgs.AddRange(args);

        var psi = new ProcessStartInfo
        {
            FileName = _pythonPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in allArgs) psi.ArgumentList.Add(a);

        // An explicit path overrides the saved setting. When both are empty, the variable keeps
        // whatever value this process inherited.
        var libPath = fusionscriptPath ?? Models.CaptureSettings.Instance.ResolveFusionscriptPath;
        if (!string.IsNullOrEmpty(libPath))
        {
            psi.Environment["RESOLVE_SCRIPT_LIB"] = libPath;
        }

        string scriptApiDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Blackmagic Design\DaVinci Resolve\Support\Developer\Scripting");
        psi.Environment["RESOLVE_SCRIPT_API"] = scriptApiDir;

        // Add Modules dir to PYTHONPATH for DaVinciResolveScript import
        var modulesDir = Path.Combine(scriptApiDir, "Modules");
        // Environment starts as a copy of this process's variables, so an inherited PYTHONPATH is
        // kept and Modules is appended with the Windows separator. For example, "C:\lib" becomes
        // "C:\lib;<api>\Modules".
        var existingPath = psi.Environment.ContainsKey("PYTHONPATH") ? psi.Environment["PYTHONPATH"] : "";
        psi.Environment["PYTHONPATH"] = string.IsNullOrEmpty(existingPath) ? modulesDir : existingPath + ";" + modulesDir;

        try
        {
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start Python process");

            // One 30-second budget covers reading output and waiting for exit. When it expires,
            // the script and any child it started are killed, so nothing keeps acting on Resolve,
            // and the OperationCanceledException branch below reports a timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The kill runs on the timer's thread, where a throw would end the program.
            using var kill = cts.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });
            // Both streams are drained at the same time before waiting for exit, so a child that
            // fills one pipe cannot stall.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(cts.Token);
            await Task.WhenAll(stdoutTask, stderrTask);
            await process.WaitForExitAsync(cts.Token);

            var stdout = stdoutTask.Result;
            var stderr = stderrTask.Result;

            // A zero exit counts as success even when stdout begins with "ERROR:", so callers
            // check the prefix themselves.
            if (process.ExitCode != 0)
            {
                // Python crash or error - output is stderr
                return (false, string.IsNullOrEmpty(stderr) ? stdout.Trim() : $"Script error: {stderr.Trim()}");
            }

            return (true, stdout.Trim());
        }
        catch (OperationCanceledException)
        {
            return (false, "Script timed out after 30 seconds");
        }
        catch (Exception ex)
        {
            return (false, $"Failed to run script: {ex.Message}");
        }
    }

    /// <summary>Run connect.py to establish Resolve connection.</summary>
    public async Task Connect(string? fusionscriptPath = null)
    {
        var (success, output) = await RunScriptAsync("connect.py",
            ["--lib", fusionscriptPath ?? Models.CaptureSettings.Instance.ResolveFusionscriptPath]);

        // Anything not starting with "OK:" counts as failure. "ERROR: no project" is thrown as "no
        // project", dropping the six-character prefix.
        if (!success || !output.StartsWith("OK:"))
        {
            var message = output.StartsWith("ERROR:") ? output[6..].Trim() : output;
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>Run enable_node.py to enable the capture node.</summary>
    public async Task EnableNode(string label, string fusionscriptPath, int graphType)
    {
        var (success, output) = await RunScriptAsync("enable_node.py",
            ["--lib", fusionscriptPath, "--label", label, "--graph-type", graphType.ToString()]);

        // Unlike Connect, output without an "OK:" prefix is accepted here. Only a failed run or an
        // "ERROR:" prefix throws.
        if (!success || output.StartsWith("ERROR:"))
        {
            var message = output.StartsWith("ERROR:") ? output[6..].Trim() : output;
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>Run disable_node.py to disable the capture node.</summary>
    public async Task DisableNode(string label, string fusionscriptPath, int graphType)
    {
        // The result is discarded, so a failing script never makes this throw.
        await RunScriptAsync("disable_node.py",
            ["--lib", fusionscriptPath, "--label", label, "--graph-type", graphType.ToString()]);
    }

    /// <summary>Run preflight_scan.py to scan for display tools that affect output.</summary>
    public async Task<List<PreflightWarning>> PreflightScan(string fusionscriptPath, int graphType)
    {
        var (success, output) = await RunScriptAsync("preflight_scan.py",
            ["--lib", fusionscriptPath, "--graph-type", graphType.ToString()]);

        // A failed scan yields the same empty list as a clean one.
        if (!success) return [];

        // Output format: "OK:CLEAN" or "WARN:tier|tool|location|nodeLabel;;tier|tool|location|nodeLabel"
        if (output.StartsWith("OK:CLEAN")) return [];

        // Only the first WARN: line is parsed, and any other output lines are ignored.
        var warnLine = output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("WARN:"));
        if (warnLine == null) return [];

        var warnings = new List<PreflightWarning>();
        var items = warnLine[5..].Split(";;");
        foreach (var item in items)
        {
            var parts = item.Split('|');
            // Each entry needs at least a tier and a tool. "A|Grain;;B|LUT|Timeline" gives two
            // warnings, the first with empty Location and NodeLabel, while an entry "C" on its own
            // is dropped.
            if (parts.Length >= 2)
            {
                warnings.Add(new PreflightWarning
                {
                    Tier = parts[0],
                    ToolName = parts[1],
                    Location = parts.Length > 2 ? parts[2] : "",
                    NodeLabel = parts.Length > 3 ? parts[3] : ""
                });
            }
        }
        return warnings;
    }

    /// <summary>Run auto_disable.py with the given trigger content.</summary>
    public async Task CaptureWithAutoDisable(string triggerContent, string fusionscriptPath)
    {
        var (success, output) = await RunScriptAsync("auto_disable.py",
            ["--lib", fusionscriptPath, "--trigger-content", triggerContent]);

        if (!success || output.StartsWith("ERROR:"))
        {
            var message = output.StartsWith("ERROR:") ? output[6..].Trim() : output;
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>Run refresh_lut_list.py (best-effort after capture).</summary>
    public async Task RefreshLutList(string fusionscriptPath)
    {
        await RunScriptAsync("refresh_lut_list.py", ["--lib", fusionscriptPath]);
        // Silently ignore failures - this is best-effort
    }

    /// <summary>Run grab_drx.py to export current node graph state as .drx file.</summary>
    public async Task<string?> ExportDrx(string outputDir, string desiredFilename, string fusionscriptPath)
    {
        // Returns the trimmed text after "OK:". Any other output, including a failed run, yields
        // null.
        var (success, output) = await RunScriptAsync("grab_drx.py",
            ["--lib", fusionscriptPath, "--output-dir", outputDir, "--filename", desiredFilename]);

        if (!success || output.StartsWith("ERROR:")) return null;
        if (output.StartsWith("OK:")) return output[3..].Trim();
        return null;
    }
}
