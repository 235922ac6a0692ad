# Downloads VB-Audio's official VB-CABLE driver package, checks that its installer carries a valid
# VB-Audio signature and, with -LaunchInstaller, starts it elevated and waits for it. -Automatic
# passes the installer's unattended switches. Prints VB_CABLE_INSTALL_EXIT=<code> with the
# installer's exit code; a failed download, check or start ends the script with a non-zero code.
param(
    [switch]$LaunchInstaller,
    [switch]$Automatic,
    [string]$PackageUrl = 'https://download.vb-audio.com/Download_CABLE/VBCABLE_Driver_Pack43.zip'
)
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
[Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12

$work = Join-Path $env:TEMP 'vbcable-setup'
$package = Join-Path $work 'package'
$zip = Join-Path $work 'VBCABLE_Driver_Pack.zip'
New-Item -ItemType Directory -Force -Path $work | Out-Null
if (Test-Path $package) { Remove-Item -Recurse -Force $package }
Invoke-WebRequest -Uri $PackageUrl -OutFile $zip -UseBasicParsing
Expand-Archive -Path $zip -DestinationPath $package -Force

$setupName = if ([Environment]::Is64BitOperatingSystem) { 'VBCABLE_Setup_x64.exe' } else { 'VBCABLE_Setup.exe' }
$setup = Join-Path $package $setupName
if (-not (Test-Path $setup)) { throw "The package holds no $setupName." }
$signature = Get-AuthenticodeSignature -FilePath $setup
if ($signature.Status -ne 'Valid' -or $signature.SignerCertificate.Subject -notmatch 'Burel|VB-Audio') {
    throw "The installer signature is not VB-Audio's ($($signature.Status))."
}
Write-Output "VB_CABLE_PACKAGE=$setup"
if (-not $LaunchInstaller) { exit 0 }

$arguments = if ($Automatic) { @('-i', '-h') } else { @() }
$start = @{ FilePath = $setup; WorkingDirectory = $package; Verb = 'RunAs'; Wait = $true; PassThru = $true }
if ($arguments.Count -gt 0) { $start.ArgumentList = $arguments }
$process = Start-Process @start
Write-Output "VB_CABLE_INSTALL_EXIT=$($process.ExitCode)"
