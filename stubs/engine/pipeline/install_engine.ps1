# STAND-IN for Calsavel's engine installer (install_engine.ps1) -- not the real installer.
#
# The real one downloads and sets up OpenFOAM v2606, Microsoft MPI, ParaView and the engine's Python.
# This one "installs" the engine's stand-in (stubs/engine) under -Root, downloading nothing:
#   pipeline/    the stand-in's scripts (run_job.py, measurements.py, ai_solo.py ...), copied from beside the program
#   python/python.exe                                          a link to Debian's python3
#   python/Lib/site-packages/imageio_ffmpeg/binaries/ffmpeg.exe  a link to Debian's ffmpeg (the video encoder)
#   openfoam/, msmpi/, paraview/   one small marker file each where the record names them: the stand-in
#                                  engine solves no flow and needs none of them
#   engine.json  the record SoloEngine.Check and DirectRunner read, with the self-test's outcome
# SoloEngine.Install starts it: -Root <engine folder> [-Repair] [-NoWatcher] [-Python <the record's python>].
# -Repair lays every piece again (as every run does); there is no watcher to leave out; the python link
# always hands on to Debian's python3, so -Python is only reported.
param([string]$Root, [switch]$Repair, [switch]$NoWatcher, [string]$Python)
$ErrorActionPreference = 'Stop'
$note = "Stand-in engine: no flow is solved; every figure is a hand formula from the job's own inputs."
if (-not $Root) { Write-Host 'install_engine.ps1 (stand-in): -Root <engine folder> is needed.'; exit 2 }
Write-Host "Calsavel engine installer (STAND-IN): the engine's stand-in into $Root$(if ($Repair) { ' (repair)' })$(if ($Python) { "; the record's python was $Python" })"
$from = Split-Path -Parent $PSScriptRoot                       # the program's folder: run_job.py, standalone/tools
$py, $ff = '/usr/bin/python3', '/usr/bin/ffmpeg'                 # Debian's python3 and ffmpeg packages
$pipeline = (New-Item -ItemType Directory -Force (Join-Path $Root 'pipeline')).FullName
Copy-Item (Join-Path $from 'run_job.py'), (Join-Path $from 'standalone/tools/*.py') $pipeline -Force
$bin = New-Item -ItemType Directory -Force (Join-Path $Root 'python/Lib/site-packages/imageio_ffmpeg/binaries')
$python = Join-Path $Root 'python/python.exe'
New-Item -ItemType SymbolicLink -Force -Path $python -Target $py | Out-Null
New-Item -ItemType SymbolicLink -Force -Path (Join-Path $bin 'ffmpeg.exe') -Target $ff | Out-Null
# Where the record names OpenFOAM's solver, Microsoft MPI and ParaView: a marker each, saying what it is.
$openfoam = Join-Path $Root 'openfoam'; $msmpi = Join-Path $Root 'msmpi'; $paraview = Join-Path $Root 'paraview/bin/pvpython.exe'
foreach ($f in (Join-Path $openfoam 'msys64/home/ofuser/OpenFOAM/OpenFOAM-v2606/platforms/win64MingwDPInt32Opt/bin/simpleFoam.exe'),
               (Join-Path $msmpi 'mpiexec.exe'), $paraview) {
    New-Item -ItemType Directory -Force (Split-Path -Parent $f) | Out-Null
    Set-Content -Path $f -Value "Marker of the stand-in engine (stubs/engine/pipeline/install_engine.ps1), not $(Split-Path -Leaf $f). $note"
}
# The self-test: the stand-in's scripts load in its python, and its ffmpeg encodes H.264.
$ok = $true
& $python -c "import sys; sys.path.insert(0, r'$pipeline'); import standin" 2>&1 | Write-Host; if ($LASTEXITCODE -ne 0) { $ok = $false }
$encoders = & (Join-Path $bin 'ffmpeg.exe') -hide_banner -encoders 2>&1
if ($LASTEXITCODE -ne 0 -or -not ($encoders -match 'libx264')) { $ok = $false; Write-Host 'ffmpeg has no H.264 encoder (libx264).' }
[ordered]@{
    python = $python; runner = (Join-Path $pipeline 'run_job.py'); openfoam = $openfoam; msmpi = $msmpi; paraview = $paraview
    selftest = [ordered]@{ ok = $ok; utc = (Get-Date).ToUniversalTime().ToString('yyyy-MM-ddTHH:mm:ssZ') }
    standin = $note
} | ConvertTo-Json | Set-Content -Path (Join-Path $Root 'engine.json') -Encoding utf8
Write-Host $(if ($ok) { 'Self-test PASSED' } else { 'Self-test FAILED' })
exit $(if ($ok) { 0 } else { 1 })
