<#
.SYNOPSIS
    Builds the setup exe: one self-contained win-x64 file that carries -Source as its payload zip.
.PARAMETER Source
    The folder to ship, with its installer under installer/. By default this repository.
#>
param(
    [string]$Source = (Split-Path -Parent $PSScriptRoot)
)

$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.IO.Compression, System.IO.Compression.FileSystem

$Source = (Resolve-Path -LiteralPath $Source).ProviderPath.TrimEnd('\', '/')
$project = Join-Path (Split-Path -Parent $PSScriptRoot) 'src'
$work = Join-Path ([IO.Path]::GetTempPath()) ('vgd-build-' + [guid]::NewGuid().ToString('N'))
$zip = Join-Path $work 'payload.zip'
New-Item -ItemType Directory -Path $work | Out-Null

try {
    # Entries are named relative to Source with '/', so installer/ lies at the zip's root.
    $archive = [IO.Compression.ZipFile]::Open($zip, [IO.Compression.ZipArchiveMode]::Create)
    try {
        foreach ($file in Get-ChildItem -LiteralPath $Source -Recurse -File -Force) {
            $entry = $file.FullName.Substring($Source.Length + 1) -replace '\\', '/'
            if (@($entry -split '/' | Where-Object { $_ -in '.git', 'bin', 'obj' }).Count -eq 0) {
                [void][IO.Compression.ZipFileExtensions]::CreateEntryFromFile($archive, $file.FullName, $entry)
            }
        }
    }
    finally {
        $archive.Dispose()
    }

    $out = Join-Path $project 'bin/setup'
    dotnet publish $project -c Release -r win-x64 --self-contained true -o $out `
        -p:PublishSingleFile=true -p:IncludeNativeLibrariesForSelfExtract=true "-p:Payload=$zip" | Out-Host
    if ($LASTEXITCODE -ne 0) {
        throw "dotnet publish failed with exit code $LASTEXITCODE."
    }
    Join-Path $out 'VideoGameDiaries.Setup.exe'
}
finally {
    Remove-Item -LiteralPath $work -Recurse -Force
}
