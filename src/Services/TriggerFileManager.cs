using System.IO;

namespace MiveVik.Services;

/// <summary>Data class for trigger file content.</summary>
public class TriggerContent
{
    public required string OutputPath { get; init; }
    public int? LutQuality { get; init; }
    public string? LutTitle { get; init; }
    public string? LutDescription { get; init; }
    public int? DecimalPrecision { get; init; }
    public bool? ClampOutput01 { get; init; }
}

/// <summary>
/// Manages the trigger handshake with Resolve.
/// .NET writes lutgen_request.tmp and waits for it to be removed.
/// A response file returns error content.
/// </summary>
public static class TriggerFileManager
{
    /// <summary>
    /// Both names are fixed in the user's temp folder, so a second request written before the first
    /// is consumed replaces it.
    /// </summary>
    public static string TriggerFilePath =>
        Path.Combine(Path.GetTempPath(), "lutgen_request.tmp");

    public static string ResponseFilePath =>
        Path.Combine(Path.GetTempPath(), "lutgen_response.tmp");

    /// <summary>
    /// Build trigger file content as key=value lines.
    /// </summary>
    public static string BuildTriggerString(TriggerContent content)
    {
        // Only OUTPUT_PATH is always written. Zero or negative quality and precision, and null or
        // empty title and description, are left out. The clamp flag is written whenever it is set,
        // including false, e.g. "OUTPUT_PATH=C:\a.cube\nCLAMP_OUTPUT_01=false".
        var lines = new List<string>
        {
            $"OUTPUT_PATH={content.OutputPath}"
        };

        if (content.LutQuality is > 0)
            lines.Add($"LUT_QUALITY={content.LutQuality}");

        if (!string.IsNullOrEmpty(content.LutTitle))
            lines.Add($"LUT_TITLE={content.LutTitle}");

        if (!string.IsNullOrEmpty(content.LutDescription))
            lines.Add($"LUT_DESCRIPTION={content.LutDescription}");

        if (content.DecimalPrecision is > 0)
            lines.Add($"DECIMAL_PRECISION={content.DecimalPrecision}");

        if (content.ClampOutput01 != null)
            lines.Add($"CLAMP_OUTPUT_01={(content.ClampOutput01.Value ? "true" : "false")}");

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Write trigger file to %TEMP%/lutgen_request.tmp.
    /// </summary>
    public static void WriteTriggerFile(TriggerContent content)
    {
        var text = BuildTriggerString(content);
        // Overwrites any request file already present.
        File.WriteAllText(TriggerFilePath, text);
    }

    /// <summary>Check if trigger file exists (capture in progress).</summary>
    public static bool TriggerFileExists() => File.Exists(TriggerFilePath);

    /// <summary>Delete trigger file (cleanup).</summary>
    public static void DeleteTriggerFile()
    {
        if (TriggerFileExists()) File.Delete(TriggerFilePath);
    }

    /// <summary>
    /// Wait for trigger file to be deleted (Python picked it up).
    /// Polls at 100ms intervals with 5s default timeout.
    /// </summary>
    public static async Task<bool> WaitForDeletion(TimeSpan? timeout = null)
    {
        // Returns true at once if the file is already gone. Otherwise it checks about every 100 ms
        // until the deadline, which is 5 s by default.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(5));
        while (DateTime.UtcNow < deadline)
        {
            if (!TriggerFileExists()) return true;
            await Task.Delay(100);
        }
        return false;
    }

    /// <summary>
    /// Read response file if it exists, then delete it.
    /// </summary>
    public static string? ReadAndDeleteResponseFile()
    {
        if (!File.Exists(ResponseFilePath)) return null;
        try
        {
            // Empty or whitespace content and any IO error both give null. The file is removed
            // after reading so the same response is not returned again.
            var content = File.ReadAllText(ResponseFilePath).Trim();
            File.Delete(ResponseFilePath);
            return string.IsNullOrEmpty(content) ? null : content;
        }
        catch
        {
            return null;
        }
    }
}
