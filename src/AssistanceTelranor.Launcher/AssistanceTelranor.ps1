param([switch]$SelfTest)
$ErrorActionPreference = 'Stop'

$quickSupport = Join-Path $TelranorAppDir 'TeamViewerQS.exe'
if (-not (Test-Path -LiteralPath $quickSupport -PathType Leaf))
{
    throw "TeamViewer QuickSupport est introuvable: $quickSupport"
}

if ($SelfTest)
{
    Write-Output "Auto-test reussi: $quickSupport est present."
    return
}

Start-Process -FilePath $quickSupport -WorkingDirectory $TelranorAppDir -Wait
