/*
 * Runs the Python scripts through ResolveConnector against a Resolve whose state lives in a JSON
 * file named by the RESOLVE_STANDIN_STATE environment variable. Each test gets a fresh temporary
 * folder with an empty fusionscript.dll. It writes that state (a version plus clip-graph nodes
 * with a label, an enabled flag and tools), calls the connector, then reads the file back to see
 * what the scripts changed. Deleting the file makes Resolve appear not to be running. Dispose
 * removes any trigger and response files so a test that leaves a trigger behind does not feed the
 * next one.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MiveVik.Models;
using MiveVik.Services;
using Xunit;

namespace MiveVik.Tests;

/// <summary>
/// The scripts, run through ResolveConnector as CaptureService runs them, against the Resolve
/// stand-in and a state file each test writes.
/// </summary>
[Collection("Shared state")]
public class ResolveScriptTests : IDisposable
{
    /// <summary>
    /// A single shared connector; this, the environment variable and the shared settings are why
    /// the class is in the "Shared state" collection.
    /// </summary>
    private readonly ResolveConnector _connector = ResolveConnector.Instance;
    private readonly string _dir = TestEnvironment.NewTempDir();
    private readonly string _lib;
    private readonly string _state;

    public ResolveScriptTests()
    {
        _lib = Path.Combine(_dir, "fusionscript.dll");
        // An empty file is enough: the path only has to exist and is passed to the scripts as
        // --lib.
        File.WriteAllText(_lib, "");
        _state = Path.Combine(_dir, "state.json");
        // The variable is process-wide, so scripts started later inherit it; each test's
        // constructor points it at that test's own file.
        Environment.SetEnvironmentVariable("RESOLVE_STANDIN_STATE", _state);
    }

    public void Dispose()
    {
        TriggerFileManager.DeleteTriggerFile();
        TriggerFileManager.ReadAndDeleteResponseFile();
    }

    /// <summary>
    /// A node as the state file describes it, with its tools as a JSON string array.
    /// </summary>
    private static JsonObject Node(string label, bool enabled, params string[] tools) =>
        new() { ["label"] = label, ["enabled"] = enabled, ["tools"] = new JsonArray(tools.Select(t => JsonValue.Create(t)).ToArray()) };

    /// <summary>
    /// The HALD node starts disabled with the HALD tool; the Generator node is enabled with the
    /// generator tool.
    /// </summary>
    private static JsonObject Hald() => Node("HALD", false, "LutBake HALD");
    private static JsonObject Generator() => Node("Generator", true, "LutBake Generator");

    /// <summary>
    /// Replaces the whole state with one project whose clip graph holds the given nodes in order,
    /// so ClipNode's index follows that order.
    /// </summary>
    private void WriteState(string version, params JsonObject[] clipNodes)
    {
        var state = new JsonObject
        {
            ["version"] = version,
            ["project"] = new JsonObject { ["graphs"] = new JsonObject { ["clip"] = new JsonArray(clipNodes) } }
        };
        File.WriteAllText(_state, state.ToJsonString());
    }

    /// <summary>
    /// Re-reads the file so that assertions see what the scripts wrote.
    /// </summary>
    private JsonNode ClipNode(int index) => JsonNode.Parse(File.ReadAllText(_state))!["project"]!["graphs"]!["clip"]![index]!;

    [Fact]
    public async Task Connect_SucceedsWhileResolveRuns_AndReportsWhenItDoesNot()
    {
        WriteState("20.1.0.12", Hald());
        await _connector.Connect(_lib);

        File.Delete(_state);
        // With the state file gone, Connect throws an InvalidOperationException carrying the
        // script's message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _connector.Connect(_lib));
        Assert.Equal("DaVinci Resolve is not running", error.Message);
    }

    [Fact]
    public async Task Capture_WritesTheCubeAskedFor_AndTurnsTheHaldNodeOffAgain()
    {
        WriteState("20.1.0.12", Hald(), Node("Grade", true), Generator());
        var output = Path.Combine(_dir, "grade_V001.cube");

        // The steps CaptureService takes after its pre-flight scan.
        TriggerFileManager.WriteTriggerFile(new TriggerContent { OutputPath = output, LutQuality = 17, LutTitle = "Show A" });
        // Enabling the HALD node leads to the trigger being consumed and the cube being written;
        // the test waits up to five seconds for the trigger to disappear before it disables the
        // node again.
        await _connector.EnableNode("HALD", _lib, (int)NodeGraphType.Auto);
        Assert.True(await TriggerFileManager.WaitForDeletion(TimeSpan.FromSeconds(5)));
        await _connector.DisableNode("HALD", _lib, (int)NodeGraphType.Auto);

        var lines = File.ReadAllLines(output);
        Assert.Equal("TITLE \"Show A\"", lines[0]);
        Assert.Equal("LUT_3D_SIZE 17", lines[1]);
        // Two header lines plus one line per lattice point: 2 + 17³ = 4915.
        Assert.Equal(2 + 17 * 17 * 17, lines.Length);
        // Node 0 is the HALD node, which must be off again after DisableNode.
        Assert.False((bool)ClipNode(0)["enabled"]!);
    }

    [Fact]
    public async Task Capture_WithoutGeneratorNode_LeavesTheTrigger()
    {
        WriteState("20.1.0.12", Hald());

        TriggerFileManager.WriteTriggerFile(new TriggerContent { OutputPath = Path.Combine(_dir, "never.cube") });
        await _connector.EnableNode("HALD", _lib, (int)NodeGraphType.Auto);

        // With no generator node nothing removes the trigger, so it is still there after one
        // second; Dispose deletes it afterwards.
        Assert.False(await TriggerFileManager.WaitForDeletion(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task EnableNode_ThrowsWhenNoHaldNodeIsInTheGraph()
    {
        WriteState("20.1.0.12", Hald());

        // The only HALD node is in the clip graph, so a Timeline-only search finds nothing.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _connector.EnableNode("HALD", _lib, (int)NodeGraphType.Timeline));
        Assert.Equal("HALD node not found", error.Message);
    }

    [Fact]
    public async Task PreflightScan_NamesToolsOnResolve20_AndLabelsBefore()
    {
        WriteState("20.1.0.12", Hald(), Node("Soft", true, "Gaussian Blur"), Node("Odd", true, "Custom FX"),
            Node("Off", false, "Film Grain"), Generator());
        // Resolve 20 reports tools: a known tool gets the blocklist tier, an unknown one the
        // heuristic tier, and the disabled node is skipped. Location numbers nodes from 1,
        // counting the HALD node, so Soft at index 1 is Clip node 2.
        var modern = await _connector.PreflightScan(_lib, (int)NodeGraphType.Clip);

        Assert.Equal(["blocklist|Gaussian Blur|Clip node 2|Soft", "heuristic|Custom FX|Clip node 3|Odd"],
            modern.Select(w => $"{w.Tier}|{w.ToolName}|{w.Location}|{w.NodeLabel}"));

        // Version 19 gives only labels: Blur is flagged as legacy, while Grade and the HALD node
        // are not.
        WriteState("19.1.4.11", Node("HALD", false), Node("Blur", true), Node("Grade", true));
        var legacy = await _connector.PreflightScan(_lib, (int)NodeGraphType.Clip);

        Assert.Equal(["legacy|Blur"], legacy.Select(w => $"{w.Tier}|{w.NodeLabel}"));
    }

    [Fact]
    public async Task CaptureWithAutoDisable_RendersWithoutTheFlaggedNodes_ThenEnablesThemAgain()
    {
        var unknown = Node("Odd", true, "Custom FX");
        // A gain of 0.5 would halve every output value, so the last cube line shows whether this
        // node took part in the render.
        unknown["gain"] = new JsonArray(0.5, 0.5, 0.5);
        WriteState("20.1.0.12", Hald(), Node("Soft", true, "Gaussian Blur"), unknown, Generator());
        var output = Path.Combine(_dir, "auto.cube");
        // CaptureWithAutoDisable takes the trigger text base64-encoded rather than as a
        // TriggerContent.
        var trigger = TriggerFileManager.BuildTriggerString(new TriggerContent { OutputPath = output });

        await _connector.CaptureWithAutoDisable(Convert.ToBase64String(Encoding.UTF8.GetBytes(trigger)), _lib);

        // Neither flagged node took part in the render: no spatial warning, and no gain of 0.5.
        Assert.Equal("1.000000 1.000000 1.000000", File.ReadLines(output).Last());
        Assert.Null(TriggerFileManager.ReadAndDeleteResponseFile());
        // Both flagged nodes, at indexes 1 and 2, are enabled again afterwards, and the HALD node
        // at index 0 is left off.
        Assert.True((bool)ClipNode(1)["enabled"]!);
        Assert.True((bool)ClipNode(2)["enabled"]!);
        Assert.False((bool)ClipNode(0)["enabled"]!);
    }

    [Fact]
    public async Task ExportDrx_LeavesTheNamedFile()
    {
        WriteState("20.1.0.12", Hald());

        var path = await _connector.ExportDrx(_dir, "grade_V002", _lib);

        // The returned path is the folder joined with the given name plus .drx.
        Assert.Equal(Path.Combine(_dir, "grade_V002.drx"), path);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public async Task RefreshLutList_AsksResolveToRefresh()
    {
        WriteState("20.1.0.12", Hald());

        await _connector.RefreshLutList(_lib);

        // The state file counts refresh calls, so 1 means exactly one refresh request.
        Assert.Equal(1, (int)JsonNode.Parse(File.ReadAllText(_state))!["refresh_lut_list_calls"]!);
    }

    [Fact]
    public async Task PrerequisiteChecks_PassWhileResolveRuns_AndFailTheConnectionWhenItDoesNot()
    {
        // RunChecksAsync reads the library path from the shared settings, and a non-empty path
        // there skips DetectResolve.
        CaptureSettings.Instance.ResolveFusionscriptPath = _lib;
        var checks = new PrerequisitesState();
        WriteState("20.1.0.12", Hald());

        await checks.RunChecksAsync();

        // All four checks pass; the text after "OK:" is kept as the version, and its leading
        // digits give 20.
        Assert.All(new[] { checks.PythonFound, checks.FusionscriptFound, checks.ResolveConnected, checks.ScriptingWorks },
            status => Assert.Equal(PrereqStatus.Pass, status));
        Assert.Equal("20.1.0.12", checks.ResolveVersionString);
        Assert.Equal(20, checks.ResolveVersionMajor);

        File.Delete(_state);
        // Without a state file, connect.py still loads its module and exits with zero, so
        // scripting passes while the connection fails and the major version resets to 0.
        await checks.RunChecksAsync();

        Assert.Equal(PrereqStatus.Fail, checks.ResolveConnected);
        Assert.Equal(PrereqStatus.Pass, checks.ScriptingWorks);
        Assert.Equal(0, checks.ResolveVersionMajor);
    }
}
