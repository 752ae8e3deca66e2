# Cambio de versión: espera a que el meter se cierre, copia la versión nueva encima y la arranca.
param(
    [Parameter(Mandatory = $true)][string]$AppDir,
    [Parameter(Mandatory = $true)][string]$StagingDir,
    [Parameter(Mandatory = $true)][int]$ProcessId,
    [Parameter(Mandatory = $true)][string]$ExeName
)

$meter = Get-Process -Id $ProcessId -ErrorAction SilentlyContinue
if ($meter) { $meter.WaitForExit() }

Copy-Item -Path (Join-Path $StagingDir '*') -Destination $AppDir -Recurse -Force
Start-Process -FilePath (Join-Path $AppDir $ExeName) -WorkingDirectory $AppDir
