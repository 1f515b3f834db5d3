"""Prints "OK:CLEAN", or "WARN:tier|tool|location|nodeLabel;;..." for the enabled nodes that may
hold a spatial effect."""
from resolve_common import AUTO, connect, graphs, parse_args, scan

args = parse_args(("--graph-type", int, AUTO))
_, project, major = connect(args.lib)
warnings = scan(graphs(project, args.graph_type), major)
if warnings:
    print("WARN:" + ";;".join("|".join(w[:4]) for w in warnings))
else:
    print("OK:CLEAN")
