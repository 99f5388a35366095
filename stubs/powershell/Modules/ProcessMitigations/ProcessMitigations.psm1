# Stands in for Windows' ProcessMitigations module (system-wide exploit protection): kept in $env:VELMETIX_STUB_STATE/windows/mitigations.json.
. "$PSScriptRoot/../State.ps1"

$Known = @{ DEP = 'DEP.Enable'; SEHOP = 'SEHOP.Enable'; CFG = 'CFG.Enable'; BottomUp = 'ASLR.BottomUp'; HighEntropy = 'ASLR.HighEntropy' }

function Get-ProcessMitigation {
    [CmdletBinding()]
    param([switch]$System)
    if (-not $System) { throw 'Only -System is stood in for.' }
    $set = ReadState mitigations @{}
    $out = [ordered]@{}
    foreach ($k in $Known.Keys) {
        $group, $name = $Known[$k] -split '\.'
        if (-not $out[$group]) { $out[$group] = [ordered]@{} }
        $out[$group][$name] = if ($set[$k]) { $set[$k] } else { 'NOTSET' }
    }
    [pscustomobject]$out
}

function Set-ProcessMitigation {
    [CmdletBinding()]
    param([switch]$System, [string[]]$Enable)
    if (-not $System) { throw 'Only -System is stood in for.' }
    $set = ReadState mitigations @{}
    foreach ($n in $Enable) { if (-not $Known[$n]) { throw "Unknown mitigation '$n'." }; $set[$n] = 'ON' }
    WriteState mitigations $set
}

Export-ModuleMember -Function *-*
