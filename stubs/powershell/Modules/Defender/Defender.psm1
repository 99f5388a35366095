# Stands in for Windows' Defender module: scans walk the folder and detect files holding the EICAR test string; signatures,
# threats, quarantine, scans and preferences live in $env:VELMETIX_STUB_STATE/windows. MpCmdRun.exe shares that state.
. "$PSScriptRoot/../State.ps1"

# In two parts, so that this file itself is not detected.
$Eicar = 'X5O!P%@AP[4\PZX54(P^)7CC)7}$' + 'EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*'
# How Defender stores these switches and rule actions.
$Values = @{ Disabled = 0; Enabled = 1; AuditMode = 2; Warn = 6 }

function Start-MpScan {
    [CmdletBinding()]
    param([ValidateSet('QuickScan', 'FullScan', 'CustomScan')][string]$ScanType = 'QuickScan', [string]$ScanPath)
    if ($ScanType -ne 'CustomScan') { $ScanPath = Join-Path $env:VELMETIX_STUB_STATE disk }
    elseif (-not $ScanPath) { throw 'A custom scan needs -ScanPath.' }
    if (-not (Test-Path -LiteralPath $ScanPath)) { throw "The path '$ScanPath' doesn't exist." }
    $cancel = StatePath scan.cancel
    Remove-Item -LiteralPath $cancel -ErrorAction Ignore
    $threats = @(ReadState threats)
    $allowed = @((ReadState preferences @{}).ExclusionPath | Where-Object { $_ })
    $scan = [ordered]@{ ScanType = $ScanType; ScanPath = $ScanPath; Start = (Get-Date).ToString('o'); End = $null; Files = 0; Found = 0; Result = 'Cancelled' }
    try {
        foreach ($f in Get-ChildItem -LiteralPath $ScanPath -File -Recurse -Force -ErrorAction SilentlyContinue) {
            if (Test-Path -LiteralPath $cancel) { Remove-Item -LiteralPath $cancel; throw 'The scan was cancelled.' }
            $scan.Files++
            if ($allowed | Where-Object { $f.FullName.StartsWith($_) }) { continue }
            if (-not [IO.File]::ReadAllText($f.FullName, [Text.Encoding]::Latin1).Contains($Eicar)) { continue }
            $scan.Found++
            $res = "file:_$($f.FullName)"
            if ($threats | Where-Object { $_.IsActive -and $_.Resources[0] -eq $res }) { continue }
            $threats += , [ordered]@{ DetectionID = [guid]::NewGuid().ToString(); ThreatID = 2147519003; ThreatName = 'Virus:DOS/EICAR_Test_File'
                SeverityID = 5; Resources = @($res); InitialDetectionTime = (Get-Date).ToString('o'); IsActive = $true; ActionSuccess = $false; Quarantined = $null }
        }
        $scan.Result = 'Completed'
    }
    finally {
        $scan.End = (Get-Date).ToString('o')
        WriteState threats $threats
        WriteState scans (@(ReadState scans) + , $scan)
    }
}

function Update-MpSignature {
    [CmdletBinding()]
    param([string]$UpdateSource)
    $s = ReadState signatures @{ AntivirusSignatureVersion = '1.400.0.0' }
    $v = [version]$s.AntivirusSignatureVersion
    $s.AntivirusSignatureVersion = "$($v.Major).$($v.Minor + 1).0.0"
    $s.AntivirusSignatureLastUpdated = (Get-Date).ToString('o')
    WriteState signatures $s
}

# Active threats' files go into the stand-in's quarantine, where MpCmdRun.exe -Restore finds them.
function Remove-MpThreat {
    [CmdletBinding()]
    param()
    $q = StatePath quarantine
    $null = New-Item -ItemType Directory -Force $q
    $threats = @(ReadState threats)
    foreach ($t in $threats | Where-Object { $_.IsActive }) {
        $file = $t.Resources[0].Substring(6)
        if (Test-Path -LiteralPath $file) { $t.Quarantined = Join-Path $q $t.DetectionID; Move-Item -LiteralPath $file $t.Quarantined }
        $t.IsActive = $false; $t.ActionSuccess = $true
    }
    WriteState threats $threats
}

function Get-MpThreatDetection {
    [CmdletBinding()]
    param()
    @(ReadState threats) | ForEach-Object { [pscustomobject]$_ }
}

function Set-MpPreference {
    [CmdletBinding()]
    param([ValidateSet('Disabled', 'Enabled', 'AuditMode')][string]$EnableNetworkProtection,
        [ValidateSet('Disabled', 'Enabled', 'AuditMode')][string]$EnableControlledFolderAccess,
        [ValidateSet('Disabled', 'Enabled', 'AuditMode')][string]$PUAProtection,
        [string[]]$AttackSurfaceReductionRules_Ids, [string[]]$AttackSurfaceReductionRules_Actions, [string[]]$ExclusionPath,
        [string[]]$ControlledFolderAccessAllowedApplications, [string[]]$ControlledFolderAccessProtectedFolders)
    SavePref $PSBoundParameters $false
}

function Add-MpPreference {
    [CmdletBinding()]
    param([string[]]$AttackSurfaceReductionRules_Ids, [string[]]$AttackSurfaceReductionRules_Actions, [string[]]$ExclusionPath,
        [string[]]$ControlledFolderAccessAllowedApplications, [string[]]$ControlledFolderAccessProtectedFolders)
    SavePref $PSBoundParameters $true
}

# Set replaces a list, Add adds to it; attack surface reduction rules are merged by id, one action each.
function SavePref($given, [bool]$add) {
    $p = ReadState preferences @{}
    if ($ids = $given['AttackSurfaceReductionRules_Ids']) {
        $acts = @($given['AttackSurfaceReductionRules_Actions'])
        if ($acts.Count -ne $ids.Count) { throw 'Give one action for each attack surface reduction rule.' }
        $rules = [ordered]@{}
        if ($add -and $p.AttackSurfaceReductionRules_Ids) { for ($i = 0; $i -lt @($p.AttackSurfaceReductionRules_Ids).Count; $i++) { $rules[$p.AttackSurfaceReductionRules_Ids[$i]] = $p.AttackSurfaceReductionRules_Actions[$i] } }
        for ($i = 0; $i -lt $ids.Count; $i++) { $rules[$ids[$i]] = Value $acts[$i] }
        $p.AttackSurfaceReductionRules_Ids = @($rules.Keys); $p.AttackSurfaceReductionRules_Actions = @($rules.Values)
    }
    foreach ($k in $given.Keys) {
        if ($k -like 'AttackSurface*' -or $k -in [Management.Automation.Cmdlet]::CommonParameters) { continue }
        if ($given[$k] -isnot [array]) { $p[$k] = Value $given[$k]; continue }
        $p[$k] = @(@($(if ($add) { $p[$k] })) + $given[$k] | Where-Object { $_ } | Select-Object -Unique)
    }
    WriteState preferences $p
}

function Value($v) { if ($Values.ContainsKey("$v")) { $Values["$v"] } else { throw "'$v' isn't a valid value." } }

Export-ModuleMember -Function *-*
