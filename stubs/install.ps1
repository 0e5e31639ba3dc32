# Stand-in for the Oyster Toolkit's PowerShell installer, which is not in this repository.
# Setup embeds this file as install.ps1 and runs it as: install.ps1 <install|uninstall> "<id,id,...>".
# For each tool it puts a placeholder file where manifest.ini's detect path names the tool, or
# takes it away, and prints one line.
##OYSTER-POWERSHELL-BELOW##
param([string]$Action, [string]$Ids)
$ErrorActionPreference = 'Stop'

$root = Join-Path ([Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify')) 'OysterToolkit'
$files = @{ tray = 'App/OysterToolkit.exe'; hosts = 'tools/hosts.ps1' }
$list = @("$Ids" -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ })

if ($Action -ne 'install' -and $Action -ne 'uninstall') { Write-Output "install.ps1: unknown action '$Action'"; exit 2 }
if ($list.Count -eq 0) { Write-Output 'install.ps1: no tool ids given'; exit 2 }

$rc = 0
foreach ($id in $list) {
    if (-not $files.ContainsKey($id)) { Write-Output "${id}: unknown tool"; $rc = 1; continue }
    $path = Join-Path $root $files[$id]
    if ($Action -eq 'install') {
        New-Item -ItemType Directory -Force -Path (Split-Path $path) | Out-Null
        Set-Content -Path $path -Value "placeholder for $id"
        Write-Output "${id}: installed"
    } else {
        Remove-Item -Force -ErrorAction SilentlyContinue -Path $path
        Write-Output "${id}: removed"
    }
}
exit $rc
