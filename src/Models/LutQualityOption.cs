namespace MiveVik.Models;

/// <summary>
/// The raw value is the .cube size that capture sends as LUT_QUALITY; Default leaves the size to
/// the plug-in.
/// </summary>
public enum LutQualityOption
{
    Default = 0,
    Cube17 = 17,
    Cube33 = 33,
    Cube65 = 65
}

public static class LutQualityOptionExtensions
{
    /// <summary>
    /// Keeps a value that names an option; anything else becomes Default (0).
    /// </summary>
    public static int NormalizeRawValue(int rawValue) =>
        Enum.IsDefined((LutQualityOption)rawValue) ? rawValue : (int)LutQualityOption.Default;

    /// <summary>
    /// Older settings stored a .cube size (LutSize) or a HALD level, whose cube has level² points
    /// a side; the first non-zero of LutQuality, LutSize and HaldLevel wins.
    /// </summary>
    public static int MigrateLegacyRawValue(int lutQuality, int lutSize, int haldLevel)
    {
        if (lutQuality != 0) return NormalizeRawValue(lutQuality);
        if (lutSize != 0) return NormalizeRawValue(lutSize);
        if (haldLevel != 0)
        {
            // e.g. level 6 gives 36 points, nearest to Cube33.
            int points = haldLevel * haldLevel;
            return (int)Enum.GetValues<LutQualityOption>()
                .Where(o => o != LutQualityOption.Default)
                .MinBy(o => Math.Abs((int)o - points));
        }
        return (int)LutQualityOption.Default;
    }
}
