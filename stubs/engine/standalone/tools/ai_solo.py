#!/usr/bin/env python3
"""STAND-IN for the solver engine's AI and report maker (ai_solo.py) -- not the real engine; no AI is asked.

ai_solo.py ai <request folder>        answers <request folder>/request.json with response.json
ai_solo.py report <job folder> <rid>  makes <job>/reports/<rid>/Report.* and status.json
"""
import os, sys
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
sys.dont_write_bytecode = True                # nothing written beside the scripts
import standin as S

if len(sys.argv) >= 3 and sys.argv[1] == "ai":
    sys.exit(S.ai(sys.argv[2]))
if len(sys.argv) >= 4 and sys.argv[1] == "report":
    sys.exit(S.report(sys.argv[2], sys.argv[3]))
sys.exit(__doc__)
