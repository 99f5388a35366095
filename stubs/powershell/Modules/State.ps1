# Shared by the stand-in modules: their state is small JSON files in $env:VELMETIX_STUB_STATE/windows.
function StatePath($name) {
    if (-not $env:VELMETIX_STUB_STATE) { throw 'The Windows stand-ins run only under stubs/run.sh.' }
    $dir = Join-Path $env:VELMETIX_STUB_STATE windows
    $null = New-Item -ItemType Directory -Force $dir
    Join-Path $dir $name
}

function ReadState($name, $default = @()) {
    $f = StatePath "$name.json"
    if (Test-Path -LiteralPath $f) { Get-Content -Raw -LiteralPath $f | ConvertFrom-Json -AsHashtable -DateKind String } else { $default }
}

function WriteState($name, $value) { ConvertTo-Json -InputObject $value -Depth 6 | Set-Content -LiteralPath (StatePath "$name.json") }
