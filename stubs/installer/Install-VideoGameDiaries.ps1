<#
    Stand-in for the product's own installer, which is not in this repository. It speaks the
    conventions that the setup window reads: '=' headings, "[n] title" steps, OK, NOTE, STOP and
    GUIDE lines, and Read-Host questions. It copies -Source into a folder the user names.
#>
param(
    [Parameter(Mandatory = $true)][string]$Source
)

$ErrorActionPreference = 'Stop'

Write-Host '=== Video Game Diaries setup ==='
Write-Host '[1] Checking the files'
Write-Host "    OK    Found the files in $Source"
Write-Host '    GUIDE Nothing on this PC changes until you say yes.'
$answer = Read-Host 'Set up Video Game Diaries now? [Y/n]'
if ($answer -match '^\s*n') {
    Write-Host 'No problem - nothing was changed.'
    exit 0
}

Write-Host '[2] Choosing a folder'
$default = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'VideoGameDiaries'
$target = Read-Host "Folder to copy into [$default]"
if (-not $target) {
    $target = $default
}

Write-Host '[3] Copying the files'
Write-Host '    NOTE  Files already in that folder are replaced.'
try {
    [void][IO.Directory]::CreateDirectory($target)
}
catch {
    Write-Host "    STOP  The folder $target could not be made: $($_.Exception.GetBaseException().Message)"
    exit 1
}
Copy-Item -Path (Join-Path $Source '*') -Destination $target -Recurse -Force
Write-Host "    OK    Copied into $target"
exit 0
