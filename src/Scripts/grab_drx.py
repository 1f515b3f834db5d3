"""Exports the current grade as <output-dir>/<filename>.drx through a still of the current frame,
and removes the still from the album again."""
import os
import time

from resolve_common import connect, fail, parse_args

args = parse_args(("--output-dir", str, ""), ("--filename", str, ""))
_, project, _ = connect(args.lib)
timeline = project.GetCurrentTimeline()
if timeline is None:
    fail("no timeline")
album = project.GetGallery().GetCurrentStillAlbum()
if album is None:
    fail("no still album")
still = timeline.GrabStill()
if not still:
    fail("could not grab a still")

started = time.time()
try:
    exported = album.ExportStills([still], args.output_dir, args.filename, "drx")
finally:
    album.DeleteStills([still])

# Resolve adds its own suffix to the file prefix: the .drx it has just written becomes F.drx.
written = [os.path.join(args.output_dir, name) for name in os.listdir(args.output_dir)
           if name.startswith(args.filename) and name.endswith(".drx")]
written = [path for path in written if os.path.getmtime(path) >= started - 1]
if not exported or not written:
    fail("DRX export failed")
target = os.path.join(args.output_dir, args.filename + ".drx")
os.replace(max(written, key=os.path.getmtime), target)
print("OK:" + target)
