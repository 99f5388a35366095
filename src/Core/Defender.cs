/*
 * Reads Defender's state from its WMI namespace into plain data classes, and issues commands by
 * running PowerShell cmdlets through Ps or by starting MpCmdRun.exe. Snapshot.Load gathers one
 * view: status first, and only if that succeeds, preferences, threats and detections, plus the
 * scan history from disk. The WMI read methods catch errors and return null or an empty list.
 * GetDetections keeps a static threat-name cache that persists across calls.
 */
using System.Diagnostics;
using System.Management;
using System.Text.Json;

namespace VelmeTix.Core;

/// <summary>Reads Microsoft Defender's state and drives its own cmdlets. Everything via
/// WMI/PowerShell, no SDK: Defender is a WMI namespace plus cmdlets.</summary>
public class DefStatus
{
    public string Mode;
    public string ProductVersion, SigVersion;
    public DateTime? SigUpdated, QuickEnd, FullEnd;
    public int SigAge;
    public bool RealTime, Behavior, Ioav, Nis, Antispyware, Tamper;
    /// <summary>
    /// Takes the later of the two scan end times, skipping nulls; the result is null when both are
    /// null.
    /// </summary>
    public DateTime? LastScan => new DateTime?[] { QuickEnd, FullEnd }.Where(x => x != null).OrderBy(x => x).LastOrDefault();
}

public class DefPref
{
    public int NetProt, Cfa, Pua;
    public string[] AsrIds = Array.Empty<string>();
    public int[] AsrActs = Array.Empty<int>();
    public string[] CfaFolders = Array.Empty<string>();
}

public class Threat { public long Id; public string Name; public int Severity; public bool IsActive; }

public class Detection
{
    public long ThreatId;
    public string Name, Severity, Path;
    public DateTime? Time;
    public bool Removed;
}

public class Snapshot
{
    public DefStatus Status;
    public DefPref Pref;
    public List<Threat> Threats = new();
    public List<Detection> Named = new();
    public List<HistoryEntry> History = new();

    /// <summary>
    /// A null Status means the status query failed or found nothing; Pref then stays null and the
    /// lists stay empty, but the history is still loaded.
    /// </summary>
    public static Snapshot Load()
    {
        var s = new Snapshot { Status = Defender.GetStatus() };
        if (s.Status != null)
        {
            s.Pref = Defender.GetPref();
            s.Threats = Defender.GetThreats();
            s.Named = Defender.GetDetections(s.Threats);
        }
        s.History = HistoryStore.Load();
        return s;
    }
}

public static class Defender
{
    const string Ns = @"root\Microsoft\Windows\Defender";
    /// <summary>
    /// ID 3 has no entry, so it and any other unmapped ID show as "Unknown" where this table is
    /// used.
    /// </summary>
    public static readonly Dictionary<int, string> SeverityNames = new() { [0] = "Unknown", [1] = "Low", [2] = "Moderate", [4] = "High", [5] = "Severe" };

    /// <summary>
    /// ToList reads every result before the searcher is disposed at return.
    /// </summary>
    static List<ManagementBaseObject> Query(string wql)
    {
        using var s = new ManagementObjectSearcher(Ns, wql);
        return s.Get().Cast<ManagementBaseObject>().ToList();
    }

    /// <summary>
    /// Reading a property the object lacks throws, so this turns both a missing and a null property
    /// into null for the typed helpers.
    /// </summary>
    static object P(ManagementBaseObject o, string name) { try { return o[name]; } catch { return null; } }
    /// <summary>
    /// False unless the value is a boxed true; Int and Long give 0 for null, and a non-numeric
    /// value throws from Convert into the caller's catch.
    /// </summary>
    static bool Bool(ManagementBaseObject o, string n) => P(o, n) is bool b && b;
    static int Int(ManagementBaseObject o, string n) => P(o, n) is null ? 0 : Convert.ToInt32(P(o, n));
    static long Long(ManagementBaseObject o, string n) => P(o, n) is null ? 0 : Convert.ToInt64(P(o, n));
    static string Str(ManagementBaseObject o, string n) => P(o, n)?.ToString();
    /// <summary>
    /// Strs accepts only a string array; Ints converts any array element by element, and both give
    /// an empty array otherwise.
    /// </summary>
    static string[] Strs(ManagementBaseObject o, string n) => (P(o, n) as string[]) ?? Array.Empty<string>();
    static int[] Ints(ManagementBaseObject o, string n) => (P(o, n) as Array)?.Cast<object>().Select(x => Convert.ToInt32(x)).ToArray() ?? Array.Empty<int>();

    static DateTime? Date(ManagementBaseObject o, string n)
    {
        var raw = P(o, n) as string;
        if (raw == null || raw == "") return null;
        try
        {
            var dt = System.Management.ManagementDateTimeConverter.ToDateTime(raw);
            // Empty, unparsable, or pre-1990 timestamps all come back as null, so callers treat
            // them as "no date".
            return dt.Year >= 1990 ? dt : null;
        }
        catch { return null; }
    }

    // --- reads (WMI) ---

    public static DefStatus GetStatus()
    {
        try
        {
            // Only the first instance returned is used.
            var o = Query("SELECT * FROM MSFT_MpComputerStatus").FirstOrDefault();
            if (o == null) return null;
            return new DefStatus
            {
                Mode = Str(o, "AMRunningMode"),
                ProductVersion = Str(o, "AMProductVersion"),
                SigVersion = Str(o, "AntivirusSignatureVersion"),
                SigUpdated = Date(o, "AntivirusSignatureLastUpdated"),
                SigAge = Int(o, "AntivirusSignatureAge"),
                QuickEnd = Date(o, "QuickScanEndTime"),
                FullEnd = Date(o, "FullScanEndTime"),
                RealTime = Bool(o, "RealTimeProtectionEnabled"),
                Behavior = Bool(o, "BehaviorMonitorEnabled"),
                Ioav = Bool(o, "IoavProtectionEnabled"),
                Nis = Bool(o, "NISEnabled"),
                Antispyware = Bool(o, "AntispywareEnabled"),
                Tamper = Bool(o, "IsTamperProtected"),
            };
        }
        catch { return null; }
    }

    public static DefPref GetPref()
    {
        try
        {
            var o = Query("SELECT * FROM MSFT_MpPreference").FirstOrDefault();
            if (o == null) return null;
            return new DefPref
            {
                NetProt = Int(o, "EnableNetworkProtection"),
                Cfa = Int(o, "EnableControlledFolderAccess"),
                Pua = Int(o, "PUAProtection"),
                AsrIds = Strs(o, "AttackSurfaceReductionRules_Ids"),
                AsrActs = Ints(o, "AttackSurfaceReductionRules_Actions"),
                CfaFolders = Strs(o, "ControlledFolderAccessProtectedFolders"),
            };
        }
        catch { return null; }
    }

    public static List<Threat> GetThreats()
    {
        try
        {
            // Any WMI failure yields an empty list, which looks the same as having no threats.
            return Query("SELECT * FROM MSFT_MpThreat").Select(o => new Threat
            {
                Id = Long(o, "ThreatID"),
                Name = Str(o, "ThreatName"),
                Severity = Int(o, "SeverityID"),
                IsActive = Bool(o, "IsActive"),
            }).ToList();
        }
        catch { return new List<Threat>(); }
    }

    static List<ManagementBaseObject> RawDetections()
    {
        try { return Query("SELECT * FROM MSFT_MpThreatDetection"); }
        catch { return new List<ManagementBaseObject>(); }
    }

    /// <summary>
    /// Maps threat ID to name and severity; never cleared, so placeholder "Unknown threat" entries
    /// from a failed lookup are reused rather than retried.
    /// </summary>
    static readonly Dictionary<long, (string name, int sev)> Catalog = new();

    public static List<Detection> GetDetections(List<Threat> threats)
    {
        // Seeding from the threat list first means the per-ID catalog query below runs only for
        // IDs not already known.
        foreach (var t in threats) Catalog[t.Id] = (t.Name, t.Severity);
        var outList = new List<Detection>();
        foreach (var d in RawDetections())
        {
            long tid = Long(d, "ThreatID");
            if (!Catalog.ContainsKey(tid))
            {
                try
                {
                    var cat = Query($"SELECT ThreatName, SeverityID FROM MSFT_MpThreatCatalog WHERE ThreatID = {tid}").FirstOrDefault();
                    Catalog[tid] = cat != null ? (Str(cat, "ThreatName"), Int(cat, "SeverityID")) : ($"Unknown threat (ID {tid})", 0);
                }
                catch { Catalog[tid] = ($"Unknown threat (ID {tid})", 0); }
            }
            var (name, sev) = Catalog[tid];
            // Uses the first non-empty resource string as the path.
            var res = Strs(d, "Resources").FirstOrDefault(r => !string.IsNullOrEmpty(r));
            if (res != null)
            {
                int at = res.IndexOf(":_", StringComparison.Ordinal);
                // Strips a short prefix ending in ":_": for "file:_C:\a.exe", at is 4 and the path
                // becomes "C:\a.exe"; the marker must sit at index 1 to 11.
                if (at > 0 && at < 12) res = res.Substring(at + 2);
            }
            outList.Add(new Detection
            {
                ThreatId = tid, Name = name, Severity = SeverityNames.TryGetValue(sev, out var sn) ? sn : "Unknown",
                Time = Date(d, "InitialDetectionTime"), Removed = Bool(d, "ActionSuccess"), Path = res,
            });
        }
        return outList;
    }

    /// <summary>How many threats this computer's own Defender has detected since the given time.</summary>
    public static int CountDetectionsSince(DateTime since) =>
        RawDetections().Count(d => { var t = Date(d, "InitialDetectionTime"); return t != null && t.Value >= since; });

    // --- commands (Defender's own cmdlets) ---

    public static Task Scan(string type, string path = null, CancellationToken ct = default) =>
        Ps.Run(path == null ? "Start-MpScan -ScanType " + type : "Start-MpScan -ScanType " + type + " -ScanPath " + Ps.Q(path), ct);

    /// <summary>Stop the scan in progress.</summary>
    public static async Task CancelScan()
    {
        var exe = FindMpCmdRun() ?? throw new Exception("Couldn't find Defender's command-line tool.");
        using var p = Process.Start(new ProcessStartInfo(exe, "-Scan -Cancel") { CreateNoWindow = true, UseShellExecute = false });
        // Process.Start can return null; the method then returns without waiting.
        if (p == null) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Waits at most 20 seconds; a timeout is swallowed and the tool is left running.
        try { await p.WaitForExitAsync(timeout.Token); } catch (OperationCanceledException) { }
    }

    public static async Task<string> RestoreAndAllow(Detection d)
    {
        var exe = FindMpCmdRun() ?? throw new Exception("Couldn't find Defender's command-line tool.");
        string path = d.Path ?? "";
        int at = path.IndexOf(":_", StringComparison.Ordinal);
        // Same prefix strip as in GetDetections, but the marker may sit up to index 19.
        if (at > 0 && at < 20) path = path.Substring(at + 2);
        int arrow = path.IndexOf("->", StringComparison.Ordinal);
        // Drops everything from "->" on, so "C:\a.zip->inner.exe" becomes "C:\a.zip".
        if (arrow > 0) path = path.Substring(0, arrow);
        // An empty path or one of three characters or fewer, such as "C:\", is neither excluded
        // nor passed to the tool; a longer one is excluded before the restore runs.
        if (path.Length > 3) await Ps.Run("Add-MpPreference -ExclusionPath " + Ps.Q(path));
        int code = path.Length > 3 ? await MpCmd($"-Restore -Name \"{d.Name}\" -FilePath \"{path}\"") : await MpCmd($"-Restore -Name \"{d.Name}\"");
        // If the restore by name and path fails, it retries by name alone.
        if (code != 0 && path.Length > 3) code = await MpCmd($"-Restore -Name \"{d.Name}\"");
        if (code != 0) throw new Exception("Windows couldn't find it in quarantine. It may have been deleted for good, or already restored.");
        // Returns the cleaned path, which may be empty when the detection had none.
        return path;

        async Task<int> MpCmd(string args)
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false })
                ?? throw new Exception("Couldn't start Defender's tool.");
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            // The two-minute timeout is not caught here, so it surfaces from RestoreAndAllow as
            // OperationCanceledException.
            await p.WaitForExitAsync(timeout.Token);
            return p.ExitCode;
        }
    }

    static string FindMpCmdRun()
    {
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows Defender\Platform");
            if (Directory.Exists(root))
            {
                // Each platform subfolder name is split at '-' and its first part parsed as a
                // Version, so "1.10.0-0" outranks "1.2.3-0"; names that don't parse rank as 0.0
                // and the highest version wins.
                var hit = Directory.GetDirectories(root).Select(d => Path.Combine(d, "MpCmdRun.exe")).Where(File.Exists)
                    .OrderByDescending(f => Version.TryParse(Path.GetFileName(Path.GetDirectoryName(f))?.Split('-')[0], out var v) ? v : new Version(0, 0))
                    .FirstOrDefault();
                if (hit != null) return hit;
            }
        }
        catch { }
        // Used when the platform folder has no tool or the search throws.
        string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Windows Defender\MpCmdRun.exe");
        return File.Exists(fallback) ? fallback : null;
    }

    // --- settings ---

    public static Task UpdateSignatures() => Ps.Run("Update-MpSignature");

    public static Task RemoveThreats() => Ps.Run("Remove-MpThreat");

    /// <summary>
    /// name is inserted as the parameter name as-is.
    /// </summary>
    public static Task SetPref(string name, bool on) => Ps.Run("Set-MpPreference -" + name + " " + (on ? "Enabled" : "Disabled"));

    public static Task AllowApp(string exe) => Ps.Run("Add-MpPreference -ControlledFolderAccessAllowedApplications " + Ps.Q(exe));

    public static Task ProtectFolder(string folder) => Ps.Run("Add-MpPreference -ControlledFolderAccessProtectedFolders " + Ps.Q(folder));

    public static Task SetAsr(IEnumerable<string> ids, bool on)
    {
        var list = ids.ToList();
        // Builds two parallel arrays with one action per ID, so both always have the same length;
        // for two IDs with on, the actions are @('Enabled','Enabled').
        var arrIds = "@(" + string.Join(",", list.Select(Ps.Q)) + ")";
        var arrActs = "@(" + string.Join(",", list.Select(_ => on ? "'Enabled'" : "'Disabled'")) + ")";
        return Ps.Run("Add-MpPreference -AttackSurfaceReductionRules_Ids " + arrIds + " -AttackSurfaceReductionRules_Actions " + arrActs);
    }

    /// <summary>Read-only: DEP, bottom-up ASLR, high-entropy ASLR, CFG, SEHOP.</summary>
    public static async Task<string[]> GetMitigations()
    {
        // The five settings come back in a fixed order: DEP, bottom-up ASLR, high-entropy ASLR,
        // CFG, SEHOP; each is cast to a string, and @() keeps the JSON an array.
        string json = await Ps.Run(
            "$m = Get-ProcessMitigation -System\r\n" +
            "ConvertTo-Json -Compress -InputObject @([string]$m.DEP.Enable, [string]$m.ASLR.BottomUp, [string]$m.ASLR.HighEntropy, [string]$m.CFG.Enable, [string]$m.SEHOP.Enable)");
        // Output is trimmed before parsing; a JSON null gives an empty array.
        return JsonSerializer.Deserialize<string[]>(json.Trim()) ?? Array.Empty<string>();
    }

    public static Task HardenMitigations() => Ps.Run("Set-ProcessMitigation -System -Enable DEP, SEHOP, CFG, BottomUp, HighEntropy");
}
