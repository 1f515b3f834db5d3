"""Disables the HALD node again after a capture."""
from resolve_common import set_hald

set_hald(False)
