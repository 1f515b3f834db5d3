/*
 * Checks CaptureSettings' file naming, preset application, version increment, and the save and
 * load round trip, including migration of old LUT fields. The last two tests work on the shared
 * Instance and the real settings.json under the user's application data folder. The class is in
 * the "Shared state" collection, so xUnit does not run it in parallel with the other classes that
 * touch that state.
 */
using MiveVik.Models;
using Xunit;

namespace MiveVik.Tests;

[Collection("Shared state")]
public class CaptureSettingsTests
{
    [Fact]
    public void GenerateFilename_FillsTokens_DropsInvalidCharactersAndEmptyFields()
    {
        // Only show, ODT and version are set; IDT and note stay empty, and VersionNumber 7 is
        // written as V007.
        var settings = new CaptureSettings { ShowName = "My/Show", OdtName = "Rec709", VersionNumber = 7 };

        // "My/Show__Rec709__V007": '/' is removed and the runs left by empty fields collapse.
        Assert.Equal("MyShow_Rec709_V007", settings.GenerateFilename());
        // FilenamePreview is the same name with the .cube extension.
        Assert.Equal("MyShow_Rec709_V007.cube", settings.FilenamePreview);
    }

    [Fact]
    public void ApplyPreset_FillsOnlyEmptyFields_AndItsTemplateNamesTheFile()
    {
        var preset = new NamingPreset
        {
            Id = Guid.NewGuid(), Name = "Feature", Template = "{SHOW}-{odt}-{index}", Show = "Preset", Odt = "P3"
        };
        // ShowName is already typed, so the preset's Show must not replace it; OdtName is empty
        // and takes P3.
        var settings = new CaptureSettings { ShowName = "Typed", SavedPresets = [NamingPreset.Default, preset] };

        settings.ApplyPreset(preset);

        Assert.Equal("Typed", settings.ShowName);
        Assert.Equal("P3", settings.OdtName);
        Assert.Equal(preset.Id.ToString(), settings.SelectedPresetId);
        // The expected name shows the upper-case {SHOW} filled from ShowName and {index} written
        // as V001.
        Assert.Equal("Typed-P3-V001", settings.GenerateFilename());
    }

    [Theory]
    [InlineData(true, 4)]
    [InlineData(false, 3)]
    public void IncrementVersion_FollowsAutoIncrement(bool autoIncrement, int expected)
    {
        // With auto-increment off, IncrementVersion leaves 3 as it is.
        var settings = new CaptureSettings { VersionNumber = 3, AutoIncrementVersion = autoIncrement };

        settings.IncrementVersion();

        Assert.Equal(expected, settings.VersionNumber);
    }

    [Fact]
    public void SaveThenLoad_RestoresTheSettings()
    {
        // Each value is changed after Save, so Load has to restore every one of them from the
        // file.
        var settings = CaptureSettings.Instance;
        var preset = new NamingPreset { Id = Guid.NewGuid(), Name = "Kept", Template = "{show}", Show = "S" };
        settings.ShowName = "Round trip";
        settings.LutQuality = 65;
        settings.NodeGraphType = NodeGraphType.Timeline;
        settings.SavedPresets = [NamingPreset.Default, preset];
        settings.Save();

        settings.ShowName = "changed";
        settings.LutQuality = 17;
        settings.NodeGraphType = NodeGraphType.Clip;
        settings.SavedPresets = [];
        settings.Load();

        Assert.Equal("Round trip", settings.ShowName);
        Assert.Equal(65, settings.LutQuality);
        Assert.Equal(NodeGraphType.Timeline, settings.NodeGraphType);
        // Both the preset order and the second preset's Id survive the round trip.
        Assert.Equal(["Default", "Kept"], settings.SavedPresets.Select(p => p.Name));
        Assert.Equal(preset.Id, settings.SavedPresets[1].Id);
    }

    /// <summary>
    /// LutSize 33 is already a cube size and is kept; HaldLevel 8 gives 64 points a side, and the
    /// nearest option is 65.
    /// </summary>
    [Theory]
    [InlineData("{\"LutSize\": 33}", 33)]
    [InlineData("{\"HaldLevel\": 8}", 65)]
    public void Load_MigratesLegacyLutFields(string json, int expectedQuality)
    {
        var settings = CaptureSettings.Instance;
        settings.LutQuality = 0;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obdenia LutBake");
        Directory.CreateDirectory(dir);
        // Overwrites the settings file that Load reads, so only the legacy field is present.
        File.WriteAllText(Path.Combine(dir, "settings.json"), json);

        settings.Load();

        Assert.Equal(expectedQuality, settings.LutQuality);
        // Migration also zeroes both legacy fields.
        Assert.Equal(0, settings.LutSize);
        Assert.Equal(0, settings.HaldLevel);
    }
}
