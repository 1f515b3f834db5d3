"""Refreshes Resolve's LUT list so that a new .cube shows up."""
from resolve_common import connect, parse_args

args = parse_args()
_, project, _ = connect(args.lib)
project.RefreshLUTList()
print("OK:")
