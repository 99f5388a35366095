/*
 * Lists, creates and removes scheduled Defender scan jobs by building PowerShell scripts and
 * running them through Ps.Run, with every inserted value quoted by Ps.Q. List reads jobs from both
 * the current and the older task folder. It turns the JSON that PowerShell prints into PlannedScan
 * objects and keeps each job's folder so Delete can target it later. Add composes a scan command
 * and a trigger and registers a SYSTEM task in the current folder, while DeleteAll clears both
 * folders.
 */
using System.Text.Json;

namespace VelmeTix.Core;

/// <summary>
/// One scheduled job as reported by List; Path (the task folder) and Name together are what Delete
/// needs to unregister it.
/// </summary>
public class PlannedScan
{
    public string Path;
    public string Name;
    public string Description;
    /// <summary>
    /// Null when the task reports no next run time or the text could not be parsed.
    /// </summary>
    public DateTime? Next;
}

/// <summary>Scheduled Defender scans as Task Scheduler jobs in \VelmeTix\ (older ones live in \ZAFEM Shield\): listing them,
/// adding one with a once, daily or weekly trigger (signature update first, optional threat removal, wakes the PC to run) and removing them.</summary>
public static class Scheduler
{
    public static async Task<List<PlannedScan>> List()
    {
        // Each NextRunTime is sent as a round-trip 'o' string so it parses back in C# the same way
        // whatever the machine's culture.
        string psJson = await Ps.Run(
            /* jobs can live in either task folder; each one comes back with its folder so it can be deleted from the right one */
            "$t = @(Get-ScheduledTask -TaskPath " + Ps.Q(AppPaths.TaskPath) + " -ErrorAction SilentlyContinue) + " +
            "@(Get-ScheduledTask -TaskPath " + Ps.Q(AppPaths.OldTaskPath) + " -ErrorAction SilentlyContinue)\r\n" +
            "$out = @(foreach ($x in $t) { $n = (Get-ScheduledTaskInfo -InputObject $x).NextRunTime; " +
            "[pscustomobject]@{ Path = $x.TaskPath; Name = $x.TaskName; Description = $x.Description; " +
            "Next = $(if ($n) { $n.ToString('o') } else { $null }) } })\r\n" +
            "ConvertTo-Json -InputObject $out -Compress -Depth 3");
        var list = new List<PlannedScan>();
        psJson = psJson.Trim();
        // Output with no JSON text at all would make JsonDocument.Parse throw, so it yields an
        // empty list instead.
        if (psJson.Length == 0) return list;
        using var doc = JsonDocument.Parse(psJson);
        // The root may be an array or a single object; a lone object is treated as a one-item
        // list.
        var items = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : new List<JsonElement> { doc.RootElement };
        foreach (var e in items)
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            DateTime? next = null;
            if (e.TryGetProperty("Next", out var n) && n.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(n.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d))
                next = d;
            list.Add(new PlannedScan
            {
                Path = Str(e, "Path"), Name = Str(e, "Name"),
                Description = Str(e, "Description") ?? "Scheduled scan", Next = next,
            });
        }
        return list;
    }

    /// <summary>A weekly scan runs on the day of the week of its first run.</summary>
    public static Task Add(DateTime when, bool full, string repeat, bool autoRemove, string description)
    {
        string type = full ? "FullScan" : "QuickScan";
        // Signature update errors are silenced, so a failed update still lets the scan start.
        string scan = "Update-MpSignature -ErrorAction SilentlyContinue; Start-MpScan -ScanType " + type;
        if (autoRemove) scan += "; Remove-MpThreat -ErrorAction SilentlyContinue";
        // Any repeat value other than "once" or "weekly", including null or an unknown word, gives
        // a daily trigger.
        string trigger = repeat switch
        {
            "once" => "New-ScheduledTaskTrigger -Once -At $dt",
            "weekly" => "New-ScheduledTaskTrigger -Weekly -DaysOfWeek $dt.DayOfWeek -At $dt",
            _ => "New-ScheduledTaskTrigger -Daily -At $dt",
        };
        // when is formatted and parsed back with the same exact invariant pattern, so the local
        // wall-clock time reaches PowerShell unchanged. The task name carries the registration
        // time to the second, and -Force replaces a task registered under the same name in that
        // same second.
        return Ps.Run(
            "$dt = [datetime]::ParseExact(" + Ps.Q(when.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)) +
            ", 'yyyy-MM-ddTHH:mm:ss', [Globalization.CultureInfo]::InvariantCulture)\r\n" +
            $"$trigger = {trigger}\r\n" +
            "$action = New-ScheduledTaskAction -Execute 'powershell.exe' -Argument " +
            Ps.Q("-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -Command \"" + scan + "\"") + "\r\n" +
            "$settings = New-ScheduledTaskSettingsSet -StartWhenAvailable -WakeToRun -AllowStartIfOnBatteries " +
            "-DontStopIfGoingOnBatteries -ExecutionTimeLimit (New-TimeSpan -Hours 6)\r\n" +
            "$principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest\r\n" +
            "Register-ScheduledTask -TaskName ('Scan ' + (Get-Date -Format 'yyyyMMdd-HHmmss')) " +
            "-TaskPath " + Ps.Q(AppPaths.TaskPath) + " -Action $action -Trigger $trigger -Settings $settings " +
            "-Principal $principal -Description " + Ps.Q(description) + " -Force | Out-Null");
    }

    /// <summary>
    /// path must be the folder List returned for this job, since a job may sit in either folder.
    /// </summary>
    public static Task Delete(string path, string name) =>
        Ps.Run("Unregister-ScheduledTask -TaskName " + Ps.Q(name) + " -TaskPath " + Ps.Q(path) + " -Confirm:$false");

    /// <summary>Removes every ELLENIA job: both task folders.</summary>
    public static Task DeleteAll() => Ps.Run(
        "foreach ($p in @(" + Ps.Q(AppPaths.TaskPath) + ", " + Ps.Q(AppPaths.OldTaskPath) + ")) { " +
        "Get-ScheduledTask -TaskPath $p -ErrorAction SilentlyContinue | Unregister-ScheduledTask -Confirm:$false }");

    /// <summary>
    /// Returns null when the property is missing or isn't a JSON string, such as a null
    /// Description.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
