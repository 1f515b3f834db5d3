/*
 * Tests the file exchange in TriggerFileManager: a TriggerContent becomes newline-separated
 * KEY=value text, is written to the fixed trigger path, and a wait reports whether that file gets
 * removed in time; a response file is read once, then deleted.
 */
using MiveVik.Services;
using Xunit;

namespace MiveVik.Tests;

[Collection("Shared state")]
public class TriggerFileManagerTests
{
    [Fact]
    public void BuildTriggerString_WritesSetFieldsAndLeavesOutUnsetOnes()
    {
        var full = new TriggerContent
        {
            OutputPath = "/out/a.cube", LutQuality = 33, LutTitle = "Title", LutDescription = "Desc",
            DecimalPrecision = 6, ClampOutput01 = true
        };
        // Zero quality, an empty title and unset description or precision are all left out, but
        // CLAMP_OUTPUT_01 is written even when false.
        var bare = new TriggerContent { OutputPath = "/out/a.cube", LutQuality = 0, LutTitle = "", ClampOutput01 = false };

        Assert.Equal("OUTPUT_PATH=/out/a.cube\nLUT_QUALITY=33\nLUT_TITLE=Title\nLUT_DESCRIPTION=Desc\n" +
                     "DECIMAL_PRECISION=6\nCLAMP_OUTPUT_01=true", TriggerFileManager.BuildTriggerString(full));
        Assert.Equal("OUTPUT_PATH=/out/a.cube\nCLAMP_OUTPUT_01=false", TriggerFileManager.BuildTriggerString(bare));
    }

    [Fact]
    public async Task WaitForDeletion_TrueWhenTheTriggerIsRemoved_FalseOnTimeout()
    {
        var content = new TriggerContent { OutputPath = "/out/b.cube" };
        TriggerFileManager.WriteTriggerFile(content);
        Assert.Equal(TriggerFileManager.BuildTriggerString(content), File.ReadAllText(TriggerFileManager.TriggerFilePath));

        // Nothing removes the trigger here, so the 300 ms wait must end false.
        Assert.False(await TriggerFileManager.WaitForDeletion(TimeSpan.FromMilliseconds(300)));

        // Deleting after about 200 ms lands well inside the five-second wait.
        var remover = Task.Delay(200).ContinueWith(_ => File.Delete(TriggerFileManager.TriggerFilePath));
        Assert.True(await TriggerFileManager.WaitForDeletion(TimeSpan.FromSeconds(5)));
        // Awaiting the remover surfaces any failure from the delete.
        await remover;
    }

    [Fact]
    public void ReadAndDeleteResponseFile_ReturnsTrimmedTextOnce()
    {
        File.WriteAllText(TriggerFileManager.ResponseFilePath, "  Spatial effect found \n");

        Assert.Equal("Spatial effect found", TriggerFileManager.ReadAndDeleteResponseFile());
        Assert.False(File.Exists(TriggerFileManager.ResponseFilePath));
        // The first read already deleted the file, so a second read yields null.
        Assert.Null(TriggerFileManager.ReadAndDeleteResponseFile());
    }
}
