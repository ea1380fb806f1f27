param([switch]$SelfTest)
$ErrorActionPreference = 'Stop'

$exe = Join-Path $TelranorAppDir 'AssistanceTelranor.exe'
if (-not (Test-Path -LiteralPath $exe -PathType Leaf))
{
    throw "Le programme est introuvable: $exe"
}

$taskbarDir = Join-Path ([Environment]::GetFolderPath('ApplicationData')) 'Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar'
$shortcutPath = Join-Path $taskbarDir 'Assistance TELRANOR.lnk'
if ($SelfTest)
{
    Write-Output "Auto-test reussi: le raccourci serait $shortcutPath"
    return
}

$shell = New-Object -ComObject WScript.Shell
$shortcut = $shell.CreateShortcut($shortcutPath)
$shortcut.TargetPath = $exe
$shortcut.WorkingDirectory = $TelranorAppDir
$shortcut.Save()
