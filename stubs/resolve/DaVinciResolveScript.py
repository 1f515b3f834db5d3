"""Stand-in for DaVinci Resolve's scripting module and the running program, which can't run here:
only the members the LutBake scripts call. It also stands in for Resolve's render with the
LutBake OFX plug-in.

Its state is the JSON file named by RESOLVE_STANDIN_STATE:
  {"version": "20.1.0.12",
   "project": {"graphs": {"clip": [NODE, ...], "timeline": [...], "pre_clip": [...],
                          "post_clip": [...]}} or null,
   "refresh_lut_list_calls": 0}
  NODE: {"label": "HALD", "enabled": false, "tools": ["LutBake HALD"], "gain": [1.0, 1.0, 1.0]}
No state file means Resolve is not running. Importing fails when RESOLVE_SCRIPT_LIB names no
existing file, as the real module does when fusionscript can't be loaded.
"""
import json
import os
import tempfile

if not os.path.isfile(os.environ.get("RESOLVE_SCRIPT_LIB", "")):
    raise ImportError("Could not load fusionscript: " + os.environ.get("RESOLVE_SCRIPT_LIB", ""))

TRIGGER_FILE = os.path.join(tempfile.gettempdir(), "lutgen_request.tmp")
RESPONSE_FILE = os.path.join(tempfile.gettempdir(), "lutgen_response.tmp")
GRAPH_ORDER = ("pre_clip", "clip", "post_clip", "timeline")
SPATIAL_TOOLS = ("blur", "sharpen", "grain", "noise reduction", "glow", "halation", "lens")


class _State:
    def __init__(self, path):
        self.path = path
        with open(path, encoding="utf-8") as f:
            self.data = json.load(f)

    def save(self):
        with open(self.path, "w", encoding="utf-8") as f:
            json.dump(self.data, f, indent=2)

    def graphs(self):
        return self.data["project"]["graphs"]


def scriptapp(name):
    path = os.environ.get("RESOLVE_STANDIN_STATE", "")
    return Resolve(_State(path)) if name == "Resolve" and os.path.isfile(path) else None


class Resolve:
    def __init__(self, state):
        self._state = state

    def GetVersionString(self):
        return self._state.data.get("version", "")

    def GetProjectManager(self):
        return ProjectManager(self._state)


class ProjectManager:
    def __init__(self, state):
        self._state = state

    def GetCurrentProject(self):
        return Project(self._state) if self._state.data.get("project") else None


class Project:
    def __init__(self, state):
        self._state = state

    def GetCurrentTimeline(self):
        return Timeline(self._state)

    def GetGallery(self):
        return Gallery(self._state)

    def RefreshLUTList(self):
        self._state.data["refresh_lut_list_calls"] = self._state.data.get("refresh_lut_list_calls", 0) + 1
        self._state.save()
        return True


class Timeline:
    def __init__(self, state):
        self._state = state

    def GetNodeGraph(self):
        return _graph(self._state, "timeline")

    def GetCurrentVideoItem(self):
        return TimelineItem(self._state)

    def GrabStill(self):
        return GalleryStill()


class TimelineItem:
    def __init__(self, state):
        self._state = state

    def GetNodeGraph(self):
        return _graph(self._state, "clip")

    def GetColorGroup(self):
        graphs = self._state.graphs()
        return ColorGroup(self._state) if "pre_clip" in graphs or "post_clip" in graphs else None


class ColorGroup:
    def __init__(self, state):
        self._state = state

    def GetPreClipNodeGraph(self):
        return _graph(self._state, "pre_clip")

    def GetPostClipNodeGraph(self):
        return _graph(self._state, "post_clip")


def _graph(state, key):
    return Graph(state, key) if key in state.graphs() else None


class Graph:
    """Node indexes are 1-based, as in Resolve."""

    def __init__(self, state, key):
        self._state = state
        self._nodes = state.graphs()[key]

    def _node(self, index):
        return self._nodes[index - 1] if 1 <= index <= len(self._nodes) else None

    def GetNumNodes(self):
        return len(self._nodes)

    def GetNodeLabel(self, index):
        node = self._node(index)
        return node.get("label", "") if node else None

    def GetToolsInNode(self, index):
        node = self._node(index)
        return list(node.get("tools", [])) if node else None

    def GetNodeEnabled(self, index):
        node = self._node(index)
        return node.get("enabled", True) if node else None

    def SetNodeEnabled(self, index, enabled):
        node = self._node(index)
        if node is None:
            return False
        was_enabled = node.get("enabled", True)
        node["enabled"] = bool(enabled)
        self._state.save()
        if enabled and not was_enabled and "LutBake HALD" in node.get("tools", []):
            _render(self._state)
        return True


class GalleryStill:
    pass


class Gallery:
    def __init__(self, state):
        self._state = state

    def GetCurrentStillAlbum(self):
        return GalleryStillAlbum(self._state)


class GalleryStillAlbum:
    def __init__(self, state):
        self._state = state

    def ExportStills(self, stills, folder, prefix, fmt):
        """Writes, in place of Resolve's DRX, a small file listing the clip graph's nodes."""
        if fmt != "drx" or not os.path.isdir(folder):
            return False
        nodes = self._state.graphs().get("clip", [])
        with open(os.path.join(folder, f"{prefix}_1.1.1.drx"), "w", encoding="utf-8") as f:
            json.dump({"nodes": nodes}, f)
        return True

    def DeleteStills(self, stills):
        return True


def _enabled_nodes(state):
    graphs = state.graphs()
    return [node for key in GRAPH_ORDER for node in graphs.get(key, []) if node.get("enabled", True)]


def _render(state):
    """The plug-in's render: with a trigger waiting and an enabled LutBake Generator node, writes
    OUTPUT_PATH as a .cube of the enabled nodes' gains and removes the trigger."""
    enabled = _enabled_nodes(state)
    if not os.path.exists(TRIGGER_FILE) or not any("LutBake Generator" in n.get("tools", []) for n in enabled):
        return
    with open(TRIGGER_FILE, encoding="utf-8") as f:
        request = dict(line.split("=", 1) for line in f.read().splitlines() if "=" in line)

    size = int(request.get("LUT_QUALITY", 33))
    digits = int(request.get("DECIMAL_PRECISION", 6))
    clamp = request.get("CLAMP_OUTPUT_01") == "true"
    gain = [1.0, 1.0, 1.0]
    for node in enabled:
        gain = [g * n for g, n in zip(gain, node.get("gain", [1.0, 1.0, 1.0]))]

    lines = []
    if "LUT_TITLE" in request:
        lines.append(f'TITLE "{request["LUT_TITLE"]}"')
    lines += ["# " + line for line in request.get("LUT_DESCRIPTION", "").splitlines()]
    lines.append(f"LUT_3D_SIZE {size}")
    # Red changes fastest, as .cube files order their points.
    for b in range(size):
        for g in range(size):
            for r in range(size):
                values = [c / (size - 1) * k for c, k in zip((r, g, b), gain)]
                if clamp:
                    values = [min(max(v, 0.0), 1.0) for v in values]
                lines.append(" ".join(f"{v:.{digits}f}" for v in values))
    with open(request["OUTPUT_PATH"], "w", encoding="utf-8") as f:
        f.write("\n".join(lines) + "\n")

    spatial = [n for n in enabled if any(w in t.lower() for t in n.get("tools", []) for w in SPATIAL_TOOLS)]
    if spatial:
        with open(RESPONSE_FILE, "w", encoding="utf-8") as f:
            f.write(f"Spatial effect in node '{spatial[0].get('label', '')}' corrupts the LUT")
    os.remove(TRIGGER_FILE)
