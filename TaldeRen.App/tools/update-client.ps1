# Installs a downloaded client update. InstallUpdateClick copies this script into the update folder
# beside package.zip and runs it, then exits: the script waits for that process to end, checks the
# package's SHA-256, replaces the install files with the package's, writes result.json ({"ok": ...})
# in the update folder for ReadPreviousUpdateResult, and starts the program again.
param(
    [Parameter(Mandatory = $true)][string]$Package,
    [Parameter(Mandatory = $true)][string]$InstallRoot,
    [Parameter(Mandatory = $true)][int]$ProcessId,
    [Parameter(Mandatory = $true)][string]$ExpectedSha256
)
$ErrorActionPreference = 'Stop'
$folder = Split-Path -Parent $Package
$ok = $false
$message = ''
try {
    $running = Get-Process -Id $ProcessId -ErrorAction SilentlyContinue
    if ($running -and -not $running.WaitForExit(120000)) { throw 'The client did not exit.' }
    if ((Get-FileHash -LiteralPath $Package -Algorithm SHA256).Hash -ne $ExpectedSha256) { throw 'Package hash mismatch.' }
    $staging = Join-Path $folder 'staging'
    if (Test-Path -LiteralPath $staging) { Remove-Item -LiteralPath $staging -Recurse -Force }
    Expand-Archive -LiteralPath $Package -DestinationPath $staging -Force
    Copy-Item -Path (Join-Path $staging '*') -Destination $InstallRoot -Recurse -Force
    $ok = $true
} catch {
    $message = $_.Exception.Message
}
@{ ok = $ok; message = $message; finished = (Get-Date).ToString('o') } | ConvertTo-Json | Set-Content -LiteralPath (Join-Path $folder 'result.json') -Encoding UTF8
$client = Join-Path $InstallRoot 'Translavo.exe'
if (Test-Path -LiteralPath $client) { Start-Process -FilePath $client -WorkingDirectory $InstallRoot }
if ($ok) { exit 0 } else { exit 1 }
