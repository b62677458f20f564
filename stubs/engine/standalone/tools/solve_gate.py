#!/usr/bin/env python3
"""STAND-IN for the solver engine's gate (solve_gate.py) -- not the real engine.

The program only checks that this file exists beside solo_runner.py (GuardRunner.Find/ForInstalled,
SoloEngine.InSourceTree). The stand-in has no solver to guard, so it lets everything through.
"""
print("stand-in solver engine: no gate, nothing to guard")
