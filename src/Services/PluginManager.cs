using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace MiveVik.Services;

/// <summary>
/// Instance gives a shared object, but the constructor is public, so other instances can exist;
/// each one checks the plugin status when created.
/// </summary>
public class PluginManager : INotifyPropertyChanged
{
    private static readonly Lazy<PluginManager> _instance = new(() => new PluginManager());
    private const string PluginBundleName = "MiveVik.ofx.bundle";

    // OFX plugin installation path (Resolve's standard location)
    private static readonly string OFXPluginsPath = @"C:\Program Files\Common Files\OFX\Plugins";

    private bool _isPluginInstalled;
    private string? _installError;

    public static PluginManager Instance => _instance.Value;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>True when the MiveVik OFX plugin is installed in the system.</summary>
    public bool IsPluginInstalled
    {
        get => _isPluginInstalled;
        // SetField raises PropertyChanged only when the value actually changes.
        private set => SetField(ref _isPluginInstalled, value);
    }

    /// <summary>Error message if installation failed.</summary>
    public string? InstallError
    {
        get => _installError;
        private set => SetField(ref _installError, value);
    }

    /// <summary>Path where the plugin should be installed.</summary>
    public string InstalledPluginPath => Path.Combine(OFXPluginsPath, PluginBundleName);

    /// <summary>
    /// Path to the embedded plugin bundle in the app's Resources folder.
    /// </summary>
    public string? EmbeddedPluginPath
    {
        get
        {
            // Plugin is embedded in the app's Resources folder
            var appDir = AppContext.BaseDirectory;
            var embeddedPath = Path.Combine(appDir, "Resources", PluginBundleName);
            // Null when the bundle folder is missing, which InstallPlugin reports as an error.
            return Directory.Exists(embeddedPath) ? embeddedPath : null;
        }
    }

    public PluginManager()
    {
        CheckPluginStatus();
    }

    /// <summary>
    /// Checks whether the OFX plugin is already installed.
    /// </summary>
    public void CheckPluginStatus()
    {
        // Counts as installed only when the Win64 binary exists, so a bundle folder without it
        // reads as not installed.
        IsPluginInstalled = Directory.Exists(InstalledPluginPath) &&
                           File.Exists(Path.Combine(InstalledPluginPath, @"Contents\Win64\MiveVik.ofx"));
        // This also clears any earlier install error, including after a successful install.
        InstallError = null;
    }

    /// <summary>
    /// Installs the OFX plugin from the embedded bundle to Resolve's plugin folder.
    /// Sets InstallError if the embedded bundle is not found or the copy fails.
    /// </summary>
    public void InstallPlugin()
    {
        InstallError = null;

        var sourcePath = EmbeddedPluginPath;
        if (sourcePath == null)
        {
            InstallError = "OFX plugin bundle not found in app resources.";
            return;
        }

        try
        {
            // A direct copy is tried first. Only UnauthorizedAccessException, such as writing
            // under Program Files without admin rights, moves on to the elevated copy; files
            // already copied stay in place.
            CopyDirectory(sourcePath, InstalledPluginPath);
            CheckPluginStatus();
        }
        catch (UnauthorizedAccessException)
        {
            // Elevation required - try xcopy with elevation
            try
            {
                InstallElevated(sourcePath, InstalledPluginPath);
                CheckPluginStatus();
            }
            catch (Exception ex)
            {
                InstallError = $"Installation failed: {ex.Message}";
            }
        }
        catch (Exception ex)
        {
            InstallError = $"Installation failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Installs the OFX plugin using elevated xcopy (for protected directories).
    /// </summary>
    private static void InstallElevated(string source, string dest)
    {
        // runas needs UseShellExecute, and the user sees a UAC prompt. If it is declined,
        // Process.Start throws and InstallPlugin records the message. mkdir output is discarded
        // because the folder may exist; '&' runs xcopy either way. /E copies subfolders, /I treats
        // dest as a folder, /Y overwrites without asking.
        var destDir = Path.GetDirectoryName(dest)!;
        var args = $"/c mkdir \"{destDir}\" 2>nul & xcopy /E /I /Y \"{source}\" \"{dest}\"";
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = args,
            Verb = "runas",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        using var p = Process.Start(psi);
        // Waits at most 30 seconds for the elevated copy. A copy still running then has no exit
        // code yet, so it is not reported as failed; CheckPluginStatus shows what is there.
        if (p != null && p.WaitForExit(30000) && p.ExitCode != 0)
            throw new InvalidOperationException($"xcopy exited with code {p.ExitCode}");
    }

    /// <summary>
    /// Recursive copy that overwrites existing files and leaves extra files in dest untouched.
    /// </summary>
    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);

        foreach (var file in Directory.GetFiles(source))
        {
            var destFile = Path.Combine(dest, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }

        foreach (var dir in Directory.GetDirectories(source))
        {
            var destDir = Path.Combine(dest, Path.GetFileName(dir));
            CopyDirectory(dir, destDir);
        }
    }

    /// <summary>
    /// Opens the DaVinci Resolve OFX plugins folder in Explorer.
    /// </summary>
    public void OpenPluginsFolder()
    {
        // Falls back to the OFX folder itself; nothing opens if that is missing too.
        var path = IsPluginInstalled ? InstalledPluginPath : OFXPluginsPath;
        if (Directory.Exists(path))
        {
            Process.Start("explorer.exe", path);
        }
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));

    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
