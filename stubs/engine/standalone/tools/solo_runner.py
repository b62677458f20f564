#!/usr/bin/env python3
"""STAND-IN for the solver engine's guarded runner (solo_runner.py) -- not the real engine.

solo_runner.py <job> --cores N --label L --log G [--engine-json E]           a run or mesh job
solo_runner.py <request> --measure --cores 1 --label L --log G               a measurement request
solo_runner.py <job> --report <rid> --cores 1 --label L --log G --python P   a report request
Writes the guard record G ({label, folder, exit, reason, ...}); exit 2 = refused (reason in G).
"""
import argparse, os, sys
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import standin as S

ap = argparse.ArgumentParser()
ap.add_argument("folder")
ap.add_argument("--measure", action="store_true")
ap.add_argument("--report")
ap.add_argument("--cores", type=int, default=1)
for opt in ("--label", "--log", "--python", "--engine-json"):
    ap.add_argument(opt)
a, _ = ap.parse_known_args()
rec = {"label": a.label, "folder": os.path.abspath(a.folder), "started_utc": S.utc(), "standin": S.STANDIN}
if not os.path.isdir(a.folder):
    code, reason = 2, f"{a.folder} is not a folder"
elif a.measure:
    code, reason = S.measure(a.folder), None
elif a.report:
    code, reason = S.report(a.folder, a.report), None
else:
    code = S.run_job(a.folder, max(1, a.cores))
    reason = "job.json is missing or unreadable" if code == 2 else None
rec.update(ended_utc=S.utc(), exit=code, reason=reason)
if a.log:
    S.write(a.log, rec)
sys.exit(code)
