# Calsavel CFD set-up: copies the program in files/app/ into the folder named as the first
# argument (or the default), writes finish.json beside files/ for the Finish window.
# Exit 0 when installed; 1 on any failure.
param([string]$Target = (Join-Path (Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Programs') 'Calsavel CFD'))
$ErrorActionPreference = 'Stop'
try {
    $app = Join-Path $PSScriptRoot 'app'
    if (-not (Test-Path (Join-Path $app 'Calsavel.exe'))) { throw 'this set-up file carries no Calsavel.exe (a broken build)' }
    Write-Host "  Installing into $Target ..."
    New-Item -ItemType Directory -Force -Path $Target | Out-Null
    Copy-Item -Path (Join-Path $app '*') -Destination $Target -Recurse -Force
    $version = "$(Get-Content (Join-Path $PSScriptRoot 'version.txt') -ErrorAction SilentlyContinue)".Trim()
    $exe = Join-Path (Resolve-Path $Target).Path 'Calsavel.exe'
    @{ version = $version; app_exe = $exe; start_menu = ''; desktop_shortcut = '' } | ConvertTo-Json |
        Set-Content -Encoding UTF8 -Path (Join-Path (Split-Path $PSScriptRoot) 'finish.json')
    exit 0
} catch {
    Write-Host "  Set-up failed: $_"
    exit 1
}
