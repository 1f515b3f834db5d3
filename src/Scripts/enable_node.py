"""Enables the HALD node, which makes the LutBake plug-in render the requested LUT."""
from resolve_common import set_hald

set_hald(True)
