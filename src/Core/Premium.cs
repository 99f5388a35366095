/*
 * Manages three Windows scheduled tasks (an hourly list refresh, a Defender scan that fires when a
 * USB drive is attached, and a weekly report) and the plain files they leave behind. Set builds a
 * task's XML in TaskXml, writes it to a temporary UTF-16 file and registers it through
 * schtasks.exe, while On and RemoveAll query and delete the same three names under TaskPath. The
 * USB task runs the PowerShell script from UsbScanCommand, which appends tab-separated lines to
 * UsbLog. UsbScans parses that log back for CurrentUsbScan, StopUsbScan and BuildReport, and
 * BuildReport merges it with the snapshot, blocklist metadata and license into one HTML page.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;

namespace VelmeTix.Core;

/// <summary>
/// Premium's monitoring side.  Everything here is a Windows scheduled task or a plain file,
/// so it keeps working whether the app is open or not.
/// </summary>
public static class Premium
{
    /// <summary>
    /// One line of UsbLog: timestamp, drive root, volume label and a count that is either threats
    /// found or one of two sentinels, -1 while the scan runs and -2 once it has been stopped.
    /// </summary>
    public record UsbScan(DateTime Time, string Drive, string Label, int Found)
    {
        public bool Running => Found == -1;
        public bool Stopped => Found == -2;
    }

    /// <summary>Tasks live in their own folder so we never touch anyone else's.</summary>
    public const string TaskPath = @"\VelmeTix Premium\";
    /// <summary>
    /// These three names are the only tasks On, Set and RemoveAll handle, and TaskXml switches on
    /// them, so a new task needs a case there too.
    /// </summary>
    public const string FeedTask = "Live threat feed";
    public const string UsbTask = "USB auto-scan";
    public const string ReportTask = "Weekly report";

    /// <summary>
    /// Written by the scheduled PowerShell script and by StopUsbScan, and read by UsbScans; each
    /// line is ISO time, drive, label and count, separated by tabs.
    /// </summary>
    public static string UsbLog => Path.Combine(AppPaths.DataDir, "usb-scans.log");
    public static string ReportsDir => Path.Combine(AppPaths.DataDir, "reports");
    /// <summary>
    /// Falls back to VelmeTix.exe beside the app when the runtime cannot report the process path;
    /// TaskXml bakes this path into the feed and report tasks.
    /// </summary>
    static string Exe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "VelmeTix.exe");

    /// <summary>
    /// Runs schtasks.exe hidden and returns its exit code, raw stdout and trimmed stderr.
    /// </summary>
    static async Task<(int Code, string Out, string Err)> Schtasks(string args)
    {
        var psi = new ProcessStartInfo("schtasks.exe", args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var p = Process.Start(psi) ?? throw new Exception("Couldn't start schtasks.");
        // Both pipes are drained concurrently before waiting for exit, so a full output buffer
        // cannot stall the child while we wait on it.
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, await so, (await se).Trim());
    }

    /// <summary>
    /// Prefixes the task folder, so queries and deletes only ever address tasks in that folder.
    /// </summary>
    static string Full(string name) => TaskPath + name;

    /// <summary>Which of our tasks exist right now.</summary>
    public static async Task<HashSet<string>> On()
    {
        // Case-insensitive so callers can test membership without matching the constants' exact
        // casing.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in new[] { FeedTask, UsbTask, ReportTask })
        {
            // schtasks /Query exits 0 only when the task exists; a failure to run schtasks is
            // swallowed, so that task simply reports as off.
            try { if ((await Schtasks($"/Query /TN \"{Full(t)}\"")).Code == 0) set.Add(t); }
            catch { }
        }
        return set;
    }

    /// <summary>
    /// Turning a task off deletes it; turning it on (re)creates it from fresh XML, so the start
    /// time and paths are recomputed on every call.
    /// </summary>
    public static async Task Set(string name, bool on)
    {
        if (!on)
        {
            var (code, msg, err) = await Schtasks($"/Delete /TN \"{Full(name)}\" /F");
            // Prefers stderr for the error message and falls back to trimmed stdout when stderr is
            // empty.
            if (code != 0) throw new Exception(string.IsNullOrEmpty(err) ? msg.Trim() : err);
            return;
        }

        var xml = TaskXml(name);
        Directory.CreateDirectory(AppPaths.TempDir);
        // A GUID in the name keeps concurrent calls from sharing one temporary file.
        var file = Path.Combine(AppPaths.TempDir, $"task-{Guid.NewGuid():N}.xml");
        // Task Scheduler wants UTF-16.
        await File.WriteAllTextAsync(file, xml, Encoding.Unicode);
        try
        {
            // /F overwrites an existing task of the same name, so enabling twice just replaces it.
            var (code, msg, err) = await Schtasks($"/Create /TN \"{Full(name)}\" /XML \"{file}\" /F");
            if (code != 0) throw new Exception(string.IsNullOrEmpty(err) ? msg.Trim() : err);
        }
        finally { try { File.Delete(file); } catch { } }
    }

    /// <summary>
    /// Builds the full Task Scheduler XML for one of the three task names; any other name throws
    /// ArgumentException.
    /// </summary>
    static string TaskXml(string name)
    {
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        // Fire two minutes from now so changing a setting feels instant.
        var soon = DateTime.Now.AddMinutes(2).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        // Shared settings for all three tasks: a trigger that arrives while an instance is running
        // is ignored, battery power does not block or stop a run, missed starts run when possible,
        // and a run is capped at three hours.
        XElement Settings(params object[] extra) => new(ns + "Settings",
            new XElement(ns + "MultipleInstancesPolicy", "IgnoreNew"),
            new XElement(ns + "DisallowStartIfOnBatteries", "false"),
            new XElement(ns + "StopIfGoingOnBatteries", "false"),
            new XElement(ns + "StartWhenAvailable", "true"),
            new XElement(ns + "ExecutionTimeLimit", "PT3H"),
            new XElement(ns + "Enabled", "true"),
            extra);

        // Each case below must assign all three elements, since they are combined into one
        // document after the switch.
        XElement triggers, principal, exec;

        switch (name)
        {
            // Starts two minutes out and repeats hourly with no end, running this executable with
            // --refresh-lists under a fixed system account at the highest run level.
            case FeedTask:
                triggers = new XElement(ns + "Triggers",
                    new XElement(ns + "TimeTrigger",
                        new XElement(ns + "Repetition",
                            new XElement(ns + "Interval", "PT1H"),
                            new XElement(ns + "StopAtDurationEnd", "false")),
                        new XElement(ns + "StartBoundary", soon),
                        new XElement(ns + "Enabled", "true")));
                principal = new XElement(ns + "Principal", new XAttribute("id", "Author"),
                    new XElement(ns + "UserId", "S-1-5-18"),
                    new XElement(ns + "RunLevel", "HighestAvailable"));
                exec = new XElement(ns + "Exec", new XElement(ns + "Command", Exe),
                    new XElement(ns + "Arguments", "--refresh-lists"));
                break;

            case UsbTask:
                // Every new USB device logs event 1006 the moment its partitions come up.
                triggers = new XElement(ns + "Triggers",
                    new XElement(ns + "EventTrigger",
                        new XElement(ns + "Enabled", "true"),
                        new XElement(ns + "Subscription",
                            "<QueryList><Query Id=\"0\" Path=\"Microsoft-Windows-Partition/Diagnostic\"><Select Path=\"Microsoft-Windows-Partition/Diagnostic\">*[System[EventID=1006]]</Select></Query></QueryList>")));
                // Runs under the same fixed account as the feed task, so the script does not
                // depend on anyone being logged on.
                principal = new XElement(ns + "Principal", new XAttribute("id", "Author"),
                    new XElement(ns + "UserId", "S-1-5-18"),
                    new XElement(ns + "RunLevel", "HighestAvailable"));
                // The script is passed base64-encoded.
                var enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(UsbScanCommand()));
                // PowerShell's -EncodedCommand expects base64 of UTF-16LE text, which is why the
                // script is encoded with Encoding.Unicode, and it avoids quoting the multi-line
                // script on a command line.
                exec = new XElement(ns + "Exec", new XElement(ns + "Command", "powershell.exe"),
                    new XElement(ns + "Arguments", "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -EncodedCommand " + enc));
                break;

            case ReportTask:
                // 10 am on the coming Sunday.
                var sunday = DateTime.Today.AddDays((7 - (int)DateTime.Today.DayOfWeek) % 7);
                var when = sunday.AddHours(10);
                // If today is Sunday and 10 am has already passed, the start moves to next Sunday
                // so the trigger is not in the past.
                if (when <= DateTime.Now) when = when.AddDays(7);
                triggers = new XElement(ns + "Triggers",
                    new XElement(ns + "CalendarTrigger",
                        new XElement(ns + "StartBoundary", when.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                        new XElement(ns + "Enabled", "true"),
                        new XElement(ns + "ScheduleByWeek",
                            new XElement(ns + "DaysOfWeek", new XElement(ns + "Sunday")),
                            new XElement(ns + "WeeksInterval", "1"))));
                // Unlike the other two tasks, this one runs as the current user with an
                // interactive token, so it needs that user to be logged on.
                principal = new XElement(ns + "Principal", new XAttribute("id", "Author"),
                    new XElement(ns + "UserId", WindowsIdentity.GetCurrent().Name),
                    new XElement(ns + "LogonType", "InteractiveToken"),
                    new XElement(ns + "RunLevel", "HighestAvailable"));
                exec = new XElement(ns + "Exec", new XElement(ns + "Command", Exe),
                    new XElement(ns + "Arguments", "--report"));
                break;

            default: throw new ArgumentException(name);
        }

        var doc = new XDocument(
            new XElement(ns + "Task", new XAttribute("version", "1.2"),
                new XElement(ns + "RegistrationInfo", new XElement(ns + "Description", "VelmeTix Premium: " + name)),
                triggers,
                new XElement(ns + "Principals", principal),
                Settings(),
                new XElement(ns + "Actions", new XAttribute("Context", "Author"), exec)));

        // Root.ToString() leaves out the XML declaration, so it is added by hand; it declares
        // UTF-16 to match the Encoding.Unicode write in Set.
        return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" + doc.Root;
    }

    /// <summary>
    /// The scheduled task that answers a USB being plugged in: wait for Windows to settle, work out
    /// which drive letters are actually there, scan each new one, and put a line in the log.
    /// </summary>
    static string UsbScanCommand()
    {
        // Single quotes are doubled because both paths are spliced into PowerShell single-quoted
        // strings.
        var log = UsbLog.Replace("'", "''");
        // The seen file holds the drive letters that were present on the previous run, so a later
        // run can tell which letters are new.
        var seen = Path.Combine(AppPaths.DataDir, "usb-seen.txt").Replace("'", "''");
        // Script flow: wait six seconds, collect current removable or USB letters, and prefer
        // disks named in partition events from the last 90 seconds. Only if none are found, and
        // the seen file already existed, it scans letters absent last time. It drops targets no
        // longer present and writes a -1 line, runs a Defender custom scan, then writes the
        // detection-count difference clamped at zero. On the very first run, with no events,
        // nothing is scanned.
        return
@"Start-Sleep -Seconds 6
function UsbLetters {
  $l = @()
  $l += Get-Volume | Where-Object { $_.DriveType -eq 'Removable' -and $_.DriveLetter } | ForEach-Object { [string]$_.DriveLetter }
  $l += Get-Disk | Where-Object { $_.BusType -eq 'USB' } | Get-Partition -ErrorAction SilentlyContinue | Where-Object { $_.DriveLetter } | ForEach-Object { [string]$_.DriveLetter }
  return @($l | Where-Object { $_ } | Sort-Object -Unique)
}
$now = UsbLetters
$targets = @()
try {
  $ev = Get-WinEvent -FilterHashtable @{ LogName = 'Microsoft-Windows-Partition/Diagnostic'; Id = 1006; StartTime = (Get-Date).AddSeconds(-90) } -ErrorAction Stop
  foreach ($e in $ev) {
    $x = [xml]$e.ToXml()
    $d = @{}; foreach ($n in $x.Event.EventData.Data) { $d[$n.Name] = $n.'#text' }
    if ($d['Capacity'] -and [int64]$d['Capacity'] -gt 0 -and $d['DiskNumber'] -ne $null) {
      $targets += Get-Partition -DiskNumber ([int]$d['DiskNumber']) -ErrorAction SilentlyContinue | Where-Object { $_.DriveLetter } | ForEach-Object { [string]$_.DriveLetter }
    }
  }
} catch { }
$first = -not (Test-Path '" + seen + @"')
$before = @(); if (-not $first) { $before = @(Get-Content '" + seen + @"') }
Set-Content -Path '" + seen + @"' -Value $now
if ($targets.Count -eq 0 -and -not $first) { $targets = @($now | Where-Object { $before -notcontains $_ }) }
$targets = @($targets | Where-Object { $now -contains $_ } | Sort-Object -Unique)
foreach ($l in $targets) {
  $p = ""$($l):\""
  $label = (Get-Volume -DriveLetter $l -ErrorAction SilentlyContinue).FileSystemLabel
  Add-Content -Path '" + log + @"' -Value ((Get-Date).ToString('o') + ""`t$p`t$label`t-1"")
  $c0 = @(Get-MpThreatDetection -ErrorAction SilentlyContinue).Count
  Start-MpScan -ScanType CustomScan -ScanPath $p
  $found = @(Get-MpThreatDetection -ErrorAction SilentlyContinue).Count - $c0
  if ($found -lt 0) { $found = 0 }
  Add-Content -Path '" + log + @"' -Value ((Get-Date).ToString('o') + ""`t$p`t$label`t$found"")
}
";
    }

    /// <summary>
    /// Best effort: both exceptions and non-zero exit codes are ignored, so missing tasks are not
    /// an error.
    /// </summary>
    public static async Task RemoveAll()
    {
        foreach (var t in new[] { FeedTask, UsbTask, ReportTask })
            try { await Schtasks($"/Delete /TN \"{Full(t)}\" /F"); } catch { }
    }

    /// <summary>Hourly refresh: push the feed, and repeat the hosts block so nothing ages out of it.</summary>
    public static async Task RefreshLists()
    {
        // Once the license is no longer premium, the hourly task deletes all three tasks, itself
        // included, and does nothing else.
        if (!License.IsPremium()) { await RemoveAll(); return; }
        await Blocklist.Download();
        // Re-applying the hosts block only when it is already on keeps the hourly run from
        // switching it on.
        if (HostsBlock.IsOn()) HostsBlock.Set(true);
    }

    // --- USB scans -------------------------------------------------------

    /// <summary>The most recent USB scan, if one is running and has been for a sane amount of time.</summary>
    public static UsbScan? CurrentUsbScan()
    {
        // Only the last log line counts, so a scan that later wrote its result or a -2 line is no
        // longer treated as running.
        var last = UsbScans().LastOrDefault();
        // The 12-hour limit stops a -1 line left by a scan that never reported back from showing
        // as running forever.
        return last is { Running: true } && DateTime.Now - last.Time < TimeSpan.FromHours(12) ? last : null;
    }

    /// <summary>
    /// Stop the scan we're waiting on.  <c>-1</c> is a placeholder the scheduled task writes before it
    /// starts; if it never got as far as reporting back we write the real "stopped" there ourselves, so a
    /// killed scan doesn't need its task to be lucky.
    /// </summary>
    public static async Task StopUsbScan()
    {
        // Read before cancelling, because the -2 line below needs the drive and label of the scan
        // that was running.
        var cur = CurrentUsbScan();
        await Defender.CancelScan();
        // Appending -2 makes that line the last one, so CurrentUsbScan returns null afterwards
        // even if the task never writes its own result.
        if (cur is not null)
            try { File.AppendAllText(UsbLog, $"{DateTime.Now:o}\t{cur.Drive}\t{cur.Label}\t-2{Environment.NewLine}"); } catch { }
    }

    /// <summary>
    /// Parses UsbLog in file order. Lines with fewer than four fields or an unparseable time are
    /// skipped, and an unparseable count becomes 0. A missing or unreadable file yields whatever
    /// was parsed so far, which may be an empty list.
    /// </summary>
    public static List<UsbScan> UsbScans()
    {
        var list = new List<UsbScan>();
        try
        {
            foreach (var line in File.ReadLines(UsbLog))
            {
                var p = line.Split('\t');
                // The script writes round-trip ("o") timestamps, which parse under the invariant
                // culture.
                if (p.Length >= 4 && DateTime.TryParse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                    list.Add(new UsbScan(t, p[1], p[2], int.TryParse(p[3], out var c) ? c : 0));
            }
        }
        catch { }
        return list;
    }

    // --- Weekly report ---------------------------------------------------

    /// <summary>
    /// Build this week's report and save it.  It's a single page with inline styles so it opens
    /// anywhere, including when printed to PDF.
    /// </summary>
    public static string BuildReport()
    {
        var now = DateTime.Now;
        var since = now.AddDays(-7);
        var snapshot = Snapshot.Load();
        var threatsWeek = snapshot.Named.Where(d => d.Time >= since).OrderByDescending(d => d.Time).ToList();
        var scansWeek = snapshot.History.Where(h => h.Start >= since).ToList();
        // Found >= 0 excludes running (-1) and stopped (-2) lines, so each finished drive scan
        // counts once, not once for its placeholder as well.
        var usbWeek = UsbScans().Where(u => u.Time >= since && u.Found >= 0).ToList();
        var meta = Blocklist.ReadMeta();
        var lic = License.Load();
        var activeNow = snapshot.Threats.Count(t => t.IsActive);
        var status = snapshot.Status;
        // A missing status counts as not protected, as does any active threat.
        var clean = activeNow == 0 && status is { RealTime: true };

        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        // Only the label is encoded; the value is inserted as raw HTML so callers can add spans,
        // which means any text from outside the app must pass through E first.
        string Row(string l, string v) => $"<tr><td>{E(l)}</td><td>{v}</td></tr>";

        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">")
          .Append("<title>VelmeTix weekly report</title><style>")
          .Append("body{margin:0;background:#0A0E1A;color:#E6EAF5;font-family:Segoe UI,system-ui,sans-serif}")
          .Append(".w{max-width:760px;margin:0 auto;padding:36px 22px}h1{margin:0;font-size:30px}h2{font-size:15px;letter-spacing:2px;color:#C4B5FD;margin:30px 0 10px;text-transform:uppercase}")
          .Append(".m{color:#A3ADC8}.big{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:12px;margin-top:22px}")
          .Append(".k{background:#111729;border:1px solid #1F2940;border-radius:14px;padding:14px}.k b{display:block;font-size:30px}.k small{color:#A3ADC8;letter-spacing:1px;font-size:11px}")
          .Append("table{width:100%;border-collapse:collapse;background:#111729;border:1px solid #1F2940;border-radius:14px;overflow:hidden}td{padding:10px 14px;border-bottom:1px solid #1A2236;font-size:14px}td:last-child{text-align:right}")
          .Append(".s{display:inline-block;padding:4px 12px;border-radius:999px;font-weight:600;font-size:14px}</style></head><body><div class=\"w\">");

        sb.Append("<h1>Your week with VelmeTix</h1>")
          .Append($"<p class=\"m\">{since:MMMM d} to {now:MMMM d, yyyy} · {E(Environment.MachineName)}</p>")
          .Append(clean ? "<span class=\"s\" style=\"background:#0F3B2E;color:#4ADE80\">You're protected</span>"
                        : "<span class=\"s\" style=\"background:#3B1219;color:#F87171\">Needs attention</span>");

        sb.Append("<div class=\"big\">")
          .Append($"<div class=\"k\" style=\"border-top:3px solid #EC4899\"><small>THREATS FOUND</small><b style=\"color:#F472B6\">{threatsWeek.Count}</b></div>")
          .Append($"<div class=\"k\" style=\"border-top:3px solid #22C55E\"><small>REMOVED</small><b style=\"color:#4ADE80\">{threatsWeek.Count(d => d.Removed)}</b></div>")
          .Append($"<div class=\"k\" style=\"border-top:3px solid #22D3EE\"><small>SCANS RUN</small><b style=\"color:#67E8F9\">{scansWeek.Count}</b></div>")
          .Append($"<div class=\"k\" style=\"border-top:3px solid #A855F7\"><small>USB DRIVES SCANNED</small><b style=\"color:#E9D5FF\">{usbWeek.Count}</b></div>")
          .Append("</div>");

        sb.Append("<h2>Protection</h2><table>")
          .Append(Row("Real-time protection", status is { RealTime: true } ? "On" : "<span style=\"color:#F87171\">Off</span>"))
          .Append(Row("Active threats right now", activeNow == 0 ? "None" : $"<span style=\"color:#F87171\">{activeNow}</span>"))
          .Append(Row("Virus definitions", status?.SigUpdated is { } sigUpdated ? sigUpdated.ToString("MMM d, h:mm tt") : "-"))
          .Append(Row("Dangerous websites known", meta.Domains.ToString("N0") + (meta.Updated is { } upd ? $" <span class=\"m\">(updated {upd:MMM d, h:mm tt})</span>" : "")))
          .Append(Row("Malware sites blocked on this PC", HostsBlock.IsOn() ? meta.Malware.ToString("N0") : "Off"))
          .Append(Row("Plan", E(License.IsPremium(lic) ? lic.PlanName : "Free")))
          .Append("</table>");

        sb.Append("<h2>Threats this week</h2>");
        if (threatsWeek.Count == 0)
        {
            sb.Append("<p class=\"m\">Nothing found this week. Nice and clean.</p>");
        }
        else
        {
            sb.Append("<table>");
            // The threat table is capped at 25 rows, newest first, while the tile above still
            // shows the full count.
            foreach (var d in threatsWeek.Take(25))
                sb.Append($"<tr><td><b>{E(d.Name)}</b><br><span class=\"m\" style=\"font-size:12px\">{E(d.Path)}</span></td>" +
                          $"<td>{E(d.Severity)}<br><span class=\"m\" style=\"font-size:12px\">{d.Time:MMM d, h:mm tt} · {(d.Removed ? "removed" : "needs action")}</span></td></tr>");
            sb.Append("</table>");
        }

        if (usbWeek.Count > 0)
        {
            sb.Append("<h2>USB drives</h2><table>");
            // Shows at most the 15 newest finished USB scans; Trim removes the trailing space when
            // the label is empty.
            foreach (var u in usbWeek.OrderByDescending(x => x.Time).Take(15))
                sb.Append(Row($"{u.Drive} {u.Label}".Trim() + $" · {u.Time:MMM d, h:mm tt}",
                    u.Found == 0 ? "Clean" : $"<span style=\"color:#F87171\">{u.Found} threat(s)</span>"));
            sb.Append("</table>");
        }

        sb.Append("<p class=\"m\" style=\"margin-top:34px;font-size:12px\">Made on your PC by VelmeTix. Nothing in this report was sent anywhere.</p>")
          .Append("</div></body></html>");

        Directory.CreateDirectory(ReportsDir);
        // The file name carries only the date, so one report is kept per day.
        var path = Path.Combine(ReportsDir, $"ELLENIA-report-{now:yyyy-MM-dd}.html");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Opens the file with its default handler through the shell; any failure is ignored.
    /// </summary>
    public static void Open(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }
}
