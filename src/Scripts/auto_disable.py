"""Captures with the flagged nodes switched off: disables the nodes the pre-flight scan flags,
writes the trigger, enables the HALD node and waits up to 5 s for the plug-in to remove the
trigger, then disables the HALD node and enables the flagged nodes again."""
import base64
import os
import time

from resolve_common import AUTO, TRIGGER_FILE, connect, fail, find_hald, graphs, parse_args, scan

args = parse_args(("--trigger-content", str, ""))
_, project, major = connect(args.lib)
graph_list = graphs(project, AUTO)
hald = find_hald(graph_list, major, "HALD")
if hald is None:
    fail("HALD node not found")
_, hald_graph, hald_index = hald

disabled = []
for tier, _, _, _, graph, index in scan(graph_list, major):
    if tier in ("blocklist", "heuristic") and (graph, index) not in disabled:
        if graph.SetNodeEnabled(index, False):
            disabled.append((graph, index))

try:
    with open(TRIGGER_FILE, "wb") as trigger:
        trigger.write(base64.b64decode(args.trigger_content))
    hald_graph.SetNodeEnabled(hald_index, True)
    deadline = time.monotonic() + 5
    while os.path.exists(TRIGGER_FILE) and time.monotonic() < deadline:
        time.sleep(0.1)
    consumed = not os.path.exists(TRIGGER_FILE)
finally:
    hald_graph.SetNodeEnabled(hald_index, False)
    for graph, index in disabled:
        graph.SetNodeEnabled(index, True)

if not consumed:
    os.remove(TRIGGER_FILE)
    fail("Capture timed out - ensure LUT Generator node is in the chain")
print(f"OK:captured with {len(disabled)} node(s) disabled")
