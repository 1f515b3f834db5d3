"""What the LutBake scripts share: connecting to Resolve, the node graphs a graph type names,
finding the HALD node, and the list of spatial effects.

Every script prints one line that ResolveConnector reads: "OK:..." or "ERROR: ...".
"""
import argparse
import os
import re
import sys
import tempfile

HALD_TOOL = "LutBake HALD"
TRIGGER_FILE = os.path.join(tempfile.gettempdir(), "lutgen_request.tmp")

# Words in a tool name (Resolve 20+) or a node label (before 20) that mark an effect reading
# neighbouring pixels; such an effect cannot be expressed by a LUT and corrupts the bake.
SPATIAL_WORDS = (
    "blur", "sharpen", "soften", "grain", "noise", "glow", "halation", "bloom", "lens",
    "aperture", "diffusion", "mist", "defocus", "vignette", "chromatic aberration", "warp",
    "mosaic", "emboss", "edge", "deband", "dust", "scratch",
)

# Graph type values, as NodeGraphType sends them, with the names shown to the user.
CLIP, TIMELINE, GROUP_PRE_CLIP, GROUP_POST_CLIP, AUTO = range(5)
GRAPH_NAMES = {CLIP: "Clip", TIMELINE: "Timeline", GROUP_PRE_CLIP: "Group Pre-Clip",
               GROUP_POST_CLIP: "Group Post-Clip"}
PROCESSING_ORDER = (GROUP_PRE_CLIP, CLIP, GROUP_POST_CLIP, TIMELINE)


def parse_args(*options):
    """--lib (may be empty) plus each (name, type, default) the script takes."""
    parser = argparse.ArgumentParser()
    parser.add_argument("--lib", default="")
    for name, kind, default in options:
        parser.add_argument(name, type=kind, default=default)
    return parser.parse_args()


def fail(message):
    """Prints the error line and ends the script; the script itself ran, so it exits 0."""
    print("ERROR: " + message)
    sys.exit(0)


def connect(lib):
    """Returns (resolve, project, major version). A failed import of DaVinciResolveScript raises
    and ends the script with a non-zero exit: the scripting API is not working."""
    if lib:
        os.environ["RESOLVE_SCRIPT_LIB"] = lib
    import DaVinciResolveScript

    resolve = DaVinciResolveScript.scriptapp("Resolve")
    if resolve is None:
        fail("DaVinci Resolve is not running")
    project = resolve.GetProjectManager().GetCurrentProject()
    if project is None:
        fail("no project")
    return resolve, project, major_version(resolve)


def major_version(resolve):
    match = re.match(r"\d+", resolve.GetVersionString() or "")
    return int(match.group()) if match else 0


def graphs(project, graph_type):
    """(name, graph) for each graph the type names that exists; Auto gives all four in
    processing order."""
    timeline = project.GetCurrentTimeline()
    if timeline is None:
        return []
    item = timeline.GetCurrentVideoItem()
    group = item.GetColorGroup() if item else None
    getters = {
        CLIP: lambda: item.GetNodeGraph() if item else None,
        TIMELINE: timeline.GetNodeGraph,
        GROUP_PRE_CLIP: lambda: group.GetPreClipNodeGraph() if group else None,
        GROUP_POST_CLIP: lambda: group.GetPostClipNodeGraph() if group else None,
    }
    types = PROCESSING_ORDER if graph_type == AUTO else (graph_type,)
    found = []
    for kind in types:
        graph = getters[kind]()
        if graph:
            found.append((GRAPH_NAMES[kind], graph))
    return found


def nodes(graph_list):
    """Yields (graph name, graph, 1-based index, label, tools) for every node."""
    for name, graph in graph_list:
        for index in range(1, (graph.GetNumNodes() or 0) + 1):
            yield name, graph, index, graph.GetNodeLabel(index) or "", list(graph.GetToolsInNode(index) or [])


def is_enabled(graph, index):
    # An answer other than False (None included) counts as enabled.
    return graph.GetNodeEnabled(index) is not False


def is_spatial(name):
    name = name.lower()
    return any(word in name for word in SPATIAL_WORDS)


def find_hald(graph_list, major, label):
    """(graph name, graph, index) of the HALD node: on Resolve 20+ the node holding the LutBake
    HALD tool, before 20 the node with the given label."""
    for name, graph, index, node_label, tools in nodes(graph_list):
        if (HALD_TOOL in tools) if major >= 20 else (node_label == label):
            return name, graph, index
    return None


def set_hald(enabled):
    """enable_node.py and disable_node.py: switches the HALD node and prints where it is."""
    args = parse_args(("--label", str, "HALD"), ("--graph-type", int, AUTO))
    _, project, major = connect(args.lib)
    found = find_hald(graphs(project, args.graph_type), major, args.label)
    if found is None:
        fail("HALD node not found")
    name, graph, index = found
    where = f"{name} node {index}"
    if not graph.SetNodeEnabled(index, enabled):
        fail(f"could not {'enable' if enabled else 'disable'} {where}")
    print("OK:" + where)


def scan(graph_list, major):
    """Enabled nodes that may hold a spatial effect, as (tier, tool, location, label, graph,
    index). Resolve 20+ lists each node's tools: a known spatial effect is "blocklist", any other
    tool but LutBake's own "heuristic". Before 20 only labels are known: "legacy"."""
    found = []
    for name, graph, index, label, tools in nodes(graph_list):
        if not is_enabled(graph, index):
            continue
        location = f"{name} node {index}"
        if major >= 20:
            for tool in tools:
                if not tool.startswith("LutBake"):
                    tier = "blocklist" if is_spatial(tool) else "heuristic"
                    found.append((tier, tool, location, label, graph, index))
        elif is_spatial(label):
            found.append(("legacy", label, location, label, graph, index))
    return found
