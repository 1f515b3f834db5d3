"""Prints "OK:<Resolve's version>" when Resolve runs with a project open."""
from resolve_common import connect, parse_args

args = parse_args()
resolve, _, _ = connect(args.lib)
print("OK:" + (resolve.GetVersionString() or ""))
