using System.Runtime.CompilerServices;
using Xunit;

namespace MiveVik.Tests;

/// <summary>
/// Tests that share the fixed trigger path, the settings file or a singleton run one at a time.
/// </summary>
[CollectionDefinition("Shared state")]
public class SharedStateCollection { }

internal static class TestEnvironment
{
    /// <summary>
    /// Runs before any test: settings and the licence database go to a fresh folder, and the
    /// Resolve stand-in is put on PYTHONPATH. ResolveConnector appends ";Modules" with the Windows
    /// separator, so the trailing ':' keeps the stand-in's folder a path of its own.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewTempDir());
        Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(AppContext.BaseDirectory, "resolve") + ":");
    }

    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "MiveVik.Tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
