# Stands in for Windows' ScheduledTasks module: tasks live in $env:VELMETIX_STUB_STATE/windows/tasks.json (schtasks.exe shares it).
. "$PSScriptRoot/../State.ps1"

function Same($t, $path, $name) { $t.TaskPath -eq $path -and $t.TaskName -eq $name }

function New-ScheduledTaskTrigger {
    [CmdletBinding()]
    param([switch]$Once, [switch]$Daily, [switch]$Weekly, [DayOfWeek[]]$DaysOfWeek, [Parameter(Mandatory)][datetime]$At)
    $kind = if ($Once) { 'Once' } elseif ($Daily) { 'Daily' } elseif ($Weekly) { 'Weekly' } else { throw 'Choose -Once, -Daily or -Weekly.' }
    if ($Weekly -and -not $DaysOfWeek) { throw 'A weekly trigger needs -DaysOfWeek.' }
    [pscustomobject]@{ Kind = $kind; At = $At.ToString('s'); DaysOfWeek = @($DaysOfWeek | ForEach-Object { "$_" }) }
}

function New-ScheduledTaskAction {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Execute, [string]$Argument)
    [pscustomobject]@{ Execute = $Execute; Arguments = $Argument }
}

function New-ScheduledTaskSettingsSet {
    [CmdletBinding()]
    param([switch]$StartWhenAvailable, [switch]$WakeToRun, [switch]$AllowStartIfOnBatteries, [switch]$DontStopIfGoingOnBatteries, [timespan]$ExecutionTimeLimit)
    [pscustomobject]@{ StartWhenAvailable = [bool]$StartWhenAvailable; WakeToRun = [bool]$WakeToRun
        DisallowStartIfOnBatteries = -not $AllowStartIfOnBatteries; StopIfGoingOnBatteries = -not $DontStopIfGoingOnBatteries
        ExecutionTimeLimit = if ($ExecutionTimeLimit) { [Xml.XmlConvert]::ToString($ExecutionTimeLimit) } }
}

function New-ScheduledTaskPrincipal {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$UserId, [ValidateSet('None', 'Password', 'S4U', 'Interactive', 'Group', 'ServiceAccount', 'InteractiveOrPassword')][string]$LogonType,
        [ValidateSet('Limited', 'Highest')][string]$RunLevel = 'Limited')
    [pscustomobject]@{ UserId = $UserId; LogonType = $LogonType; RunLevel = $RunLevel }
}

function Register-ScheduledTask {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$TaskName, [string]$TaskPath = '\', [Parameter(Mandatory)]$Action, $Trigger, $Settings, $Principal, [string]$Description, [switch]$Force)
    $all = @(ReadState tasks)
    if (-not $Force -and ($all | Where-Object { Same $_ $TaskPath $TaskName })) { throw 'Cannot create a file when that file already exists.' }
    $task = [pscustomobject]@{ TaskPath = $TaskPath; TaskName = $TaskName; Description = $Description
        Triggers = @($Trigger); Actions = @($Action); Settings = $Settings; Principal = $Principal }
    WriteState tasks @(@($all | Where-Object { -not (Same $_ $TaskPath $TaskName) }) + $task)
    $task
}

function Get-ScheduledTask {
    [CmdletBinding()]
    param([string]$TaskName, [string]$TaskPath)
    $hit = @(ReadState tasks | Where-Object { (-not $TaskPath -or $_.TaskPath -eq $TaskPath) -and (-not $TaskName -or $_.TaskName -eq $TaskName) })
    if (-not $hit) { Write-Error "No MSFT_ScheduledTask objects found with property 'TaskPath' equal to '$TaskPath'."; return }
    $hit | ForEach-Object { [pscustomobject]$_ }
}

function Unregister-ScheduledTask {
    [CmdletBinding(SupportsShouldProcess, ConfirmImpact = 'High')]
    param([Parameter(Mandatory, ValueFromPipelineByPropertyName)][string]$TaskName, [Parameter(ValueFromPipelineByPropertyName)][string]$TaskPath = '\')
    process {
        $all = @(ReadState tasks)
        $keep = @($all | Where-Object { -not (Same $_ $TaskPath $TaskName) })
        if ($keep.Count -eq $all.Count) { Write-Error "No MSFT_ScheduledTask objects found with property 'TaskName' equal to '$TaskName'."; return }
        if ($PSCmdlet.ShouldProcess("$TaskPath$TaskName", 'Unregister')) { WriteState tasks $keep }
    }
}

# When a trigger fires next: a one-off time while it is still ahead; daily and weekly, the next matching day at its time of day.
function NextRun($trigger, [datetime]$now) {
    $at = [datetime]::Parse($trigger.At, [Globalization.CultureInfo]::InvariantCulture)
    if ($trigger.Kind -eq 'Once') { if ($at -gt $now) { $at }; return }
    $next = if ($at -gt $now) { $at } else { $now.Date + $at.TimeOfDay }
    if ($next -le $now) { $next = $next.AddDays(1) }
    while ($trigger.Kind -eq 'Weekly' -and $trigger.DaysOfWeek -notcontains "$($next.DayOfWeek)") { $next = $next.AddDays(1) }
    $next
}

function Get-ScheduledTaskInfo {
    [CmdletBinding()]
    param([Parameter(ValueFromPipeline)]$InputObject, [string]$TaskName, [string]$TaskPath = '\')
    process {
        if ($InputObject) { $TaskName = $InputObject.TaskName; $TaskPath = $InputObject.TaskPath }
        $t = ReadState tasks | Where-Object { Same $_ $TaskPath $TaskName } | Select-Object -First 1
        if (-not $t) { throw 'The system cannot find the file specified.' }
        $now = Get-Date
        [pscustomobject]@{ TaskPath = $TaskPath; TaskName = $TaskName; LastRunTime = $null
            NextRunTime = @($t.Triggers | Where-Object { $_ } | ForEach-Object { NextRun $_ $now }) | Sort-Object | Select-Object -First 1 }
    }
}

Export-ModuleMember -Function *-*
