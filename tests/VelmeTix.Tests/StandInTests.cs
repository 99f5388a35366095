/*
 * Runs the jobs that drive Windows through PowerShell and call the vendor's servers, then reads
 * back what the stubs recorded: JSON state under windows/, and one line per HTTP request in
 * requests.log. The tests cover scheduled scans, Defender scans, threat removal and restore,
 * definition updates, preferences and attack surface rules, exploit mitigations, premium tasks,
 * cleanup, licence activation, the updater, blocklist downloads, VPN servers and stopping a USB
 * scan. Several tests remove the licence first so that the premium paths are refused, then check
 * that nothing was downloaded or kept.
 */
using System.Net;
using System.Text.Json;
using VelmeTix.Core;

namespace VelmeTix.Tests;

/// <summary>The jobs that go through Windows and the vendor's servers, run against the stand-ins: only under stubs/run.sh.</summary>
public class StandInTests
{
    /// <summary>
    /// Throws with a hint when the variable is missing, so a run outside the script fails at once
    /// instead of reading wrong paths.
    /// </summary>
    static string State(string name) => Path.Combine(Environment.GetEnvironmentVariable("VELMETIX_STUB_STATE")
        ?? throw new Exception("Run the tests through stubs/run.sh."), name);

    /// <summary>What the Windows stand-ins recorded, from their state files.</summary>
    static JsonElement Recorded(string name) => JsonDocument.Parse(File.ReadAllText(State($"windows/{name}.json"))).RootElement;

    /// <summary>
    /// A missing log counts as no requests, so a before-count of 0 works on a fresh state.
    /// </summary>
    static string[] Requests() => File.Exists(State("requests.log")) ? File.ReadAllLines(State("requests.log")) : Array.Empty<string>();

    // In two parts, so that this file itself is not the test file.
    static readonly string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    /// <summary>
    /// Writes the test file into dir for a scan to detect and returns its full path.
    /// </summary>
    static string TestFileIn(string dir)
    {
        var file = Path.Combine(dir, "eicar.com");
        File.WriteAllText(file, Eicar);
        return file;
    }

    [Fact]
    public async Task ScheduledScanIsAddedListedAndDeleted()
    {
        // The repeating cases start at 3 a.m. some days in the past, so the scheduler has to roll
        // them forward.
        var at3 = DateTime.Today.AddHours(3);
        foreach (var (repeat, when) in new[] { ("once", DateTime.Now.AddDays(2)), ("daily", at3.AddDays(-3)), ("weekly", at3.AddDays(-10)) })
        {
            // Each description is unique to its case, so List can single out this plan.
            await Scheduler.Add(when, repeat == "weekly", repeat, true, "Test " + repeat);
            var plan = Assert.Single(await Scheduler.List(), p => p.Description == "Test " + repeat);
            Assert.Equal(@"\VelmeTix\", plan.Path);
            var next = Assert.NotNull(plan.Next);
            // A one-off keeps its exact time. A daily or weekly plan started days ago must next
            // run within one period from now at the same time of day, and a weekly plan also on
            // the same weekday.
            if (repeat == "once") Assert.Equal(when.ToString("s"), next.ToString("s"));
            else Assert.True(next > DateTime.Now && next < DateTime.Now.AddDays(repeat == "daily" ? 1 : 7) && next.TimeOfDay == when.TimeOfDay);
            if (repeat == "weekly") Assert.Equal(when.DayOfWeek, next.DayOfWeek);
            // Each plan is deleted inside the loop, so the final check finds none of them left.
            await Scheduler.Delete(plan.Path, plan.Name);
        }
        Assert.DoesNotContain(await Scheduler.List(), p => p.Description.StartsWith("Test "));
    }

    [Fact]
    public async Task ScansRunEachTypeAndACustomFolderFindsTheTestFile()
    {
        var dir = Directory.CreateTempSubdirectory("velmetix-scan").FullName;
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "nothing to see");
        var bad = TestFileIn(dir);
        await Defender.Scan("QuickScan");
        await Defender.Scan("FullScan");
        await Defender.Scan("CustomScan", dir);
        // The last three recorded scans are this test's three calls, in order.
        var scans = Recorded("scans").EnumerateArray().TakeLast(3).ToList();
        Assert.Equal(new[] { "QuickScan", "FullScan", "CustomScan" }, scans.Select(s => s.GetProperty("ScanType").GetString()));
        // The quick and full scans report the stub's disk folder as their path, and the custom
        // scan reports the folder it was given.
        Assert.Equal(new[] { State("disk"), State("disk"), dir }, scans.Select(s => s.GetProperty("ScanPath").GetString()));
        // The recorded resource is the file path prefixed with file:_, and the threat is active
        // with SeverityID 5.
        Assert.Contains(Recorded("threats").EnumerateArray(), t => t.GetProperty("Resources")[0].GetString() == "file:_" + bad
            && t.GetProperty("IsActive").GetBoolean() && t.GetProperty("SeverityID").GetInt32() == 5);
        // A custom scan of a folder that doesn't exist throws with a message saying so.
        var ex = await Assert.ThrowsAsync<Exception>(() => Defender.Scan("CustomScan", Path.Combine(dir, "gone")));
        Assert.Contains("doesn't exist", ex.Message);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task ThreatIsRemovedThenRestoredAndAllowed()
    {
        var dir = Directory.CreateTempSubdirectory("velmetix-threat").FullName;
        var bad = TestFileIn(dir);
        await Defender.Scan("CustomScan", dir);
        // Removal deletes the file and marks its recorded threat inactive.
        await Defender.RemoveThreats();
        Assert.False(File.Exists(bad));
        var t = Recorded("threats").EnumerateArray().Last(x => x.GetProperty("Resources")[0].GetString() == "file:_" + bad);
        Assert.False(t.GetProperty("IsActive").GetBoolean());

        // A Detection built from the recorded name and resource is enough for RestoreAndAllow,
        // which returns the plain path without the file:_ prefix.
        var d = new Detection { Name = t.GetProperty("ThreatName").GetString(), Path = "file:_" + bad };
        Assert.Equal(bad, await Defender.RestoreAndAllow(d));
        Assert.True(File.Exists(bad));
        // Restoring also adds the path to the exclusion list.
        Assert.Contains(bad, Recorded("preferences").GetProperty("ExclusionPath").EnumerateArray().Select(e => e.GetString()));
        // A second restore fails with a message about quarantine, since the item is no longer
        // there.
        var ex = await Assert.ThrowsAsync<Exception>(() => Defender.RestoreAndAllow(d));
        Assert.Contains("quarantine", ex.Message);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task DefinitionsUpdate()
    {
        // Returns null when no signatures file exists yet, so the first update still counts as a
        // change.
        string? Version() => File.Exists(State("windows/signatures.json")) ? Recorded("signatures").GetProperty("AntivirusSignatureVersion").GetString() : null;
        var before = Version();
        await Defender.UpdateSignatures();
        Assert.NotEqual(before, Version());
        // The recorded update time must fall within the last minute.
        Assert.True(DateTime.Parse(Recorded("signatures").GetProperty("AntivirusSignatureLastUpdated").GetString()!) > DateTime.Now.AddMinutes(-1));
    }

    [Fact]
    public async Task SwitchAndAttackSurfaceRulesAreStoredAsDefenderDoes()
    {
        string[] rules = { "56a863a9-875e-4185-98a7-b882c64b5ce5", "d4f940ab-401b-4efc-aadc-ad5f3c50688a" };
        await Defender.SetPref("EnableNetworkProtection", true);
        await Defender.SetAsr(rules, true);
        // rules[..1] holds only the first rule: both are switched on, then the first is switched
        // off.
        await Defender.SetAsr(rules[..1], false);
        var pref = Recorded("preferences");
        Assert.Equal(1, pref.GetProperty("EnableNetworkProtection").GetInt32());
        var ids = pref.GetProperty("AttackSurfaceReductionRules_Ids").EnumerateArray().Select(e => e.GetString()).ToList();
        var acts = pref.GetProperty("AttackSurfaceReductionRules_Actions").EnumerateArray().Select(e => e.GetInt32()).ToList();
        // Ids and actions are parallel arrays, so each rule's action sits at its id's index: 0 for
        // the switched-off rule and 1 for the other.
        Assert.Equal(ids.Count, acts.Count);
        Assert.Equal(new[] { 0, 1 }, rules.Select(r => acts[ids.IndexOf(r)]));
    }

    [Fact]
    public async Task AllowedAppAndProtectedFolderAreAdded()
    {
        // Quotes in a name must reach PowerShell whole.
        await Defender.AllowApp(@"C:\Tools\Sam's Editor.exe");
        await Defender.ProtectFolder(@"D:\Sam's Photos");
        var pref = Recorded("preferences");
        // Both lists must hold the path with its apostrophe intact.
        Assert.Contains(@"C:\Tools\Sam's Editor.exe", pref.GetProperty("ControlledFolderAccessAllowedApplications").EnumerateArray().Select(e => e.GetString()));
        Assert.Contains(@"D:\Sam's Photos", pref.GetProperty("ControlledFolderAccessProtectedFolders").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task MitigationsAreHardened()
    {
        await Defender.HardenMitigations();
        var m = await Defender.GetMitigations();
        // GetMitigations reads back five settings, and hardening sets every one of them to ON.
        Assert.Equal(5, m.Length);
        Assert.All(m, v => Assert.Equal("ON", v));
    }

    [Fact]
    public async Task PremiumTaskIsSetSeenAndRemoved()
    {
        await Premium.Set(Premium.FeedTask, true);
        Assert.Contains(Premium.FeedTask, await Premium.On());
        // The feed task is registered under Premium.TaskPath, and its action XML passes
        // --refresh-lists.
        var task = Assert.Single(Recorded("tasks").EnumerateArray(), t => t.GetProperty("TaskName").GetString() == Premium.FeedTask);
        Assert.Equal(Premium.TaskPath, task.GetProperty("TaskPath").GetString());
        Assert.Contains("--refresh-lists", task.GetProperty("Xml").GetString());
        // RemoveAll clears every premium task, so On() comes back empty.
        await Premium.RemoveAll();
        Assert.Empty(await Premium.On());
    }

    [Fact]
    public async Task CleanupTakesTheHostsBlockAndBothTaskSetsAway()
    {
        AppPaths.Ensure();
        // Sets up one of each thing cleanup must undo: a hosts block, a scheduled scan, a task in
        // the old folder and a premium task.
        File.WriteAllLines(AppPaths.MalwareHosts, new[] { "dl.trojan-host.example" });
        File.WriteAllText(AppPaths.Hosts, "127.0.0.1 localhost\n");
        HostsBlock.Set(true);
        await Scheduler.Add(DateTime.Now.AddDays(1), false, "once", false, "Cleanup test");
        // A scan from before the rename, in the old task folder.
        await Ps.Run("Register-ScheduledTask -TaskName 'Old scan' -TaskPath " + Ps.Q(AppPaths.OldTaskPath) +
            " -Action (New-ScheduledTaskAction -Execute 'powershell.exe') -Trigger (New-ScheduledTaskTrigger -Daily -At (Get-Date)) | Out-Null");
        // List also covers the old task folder, which lets the test confirm below that Cleanup
        // removes that task too.
        Assert.Contains(await Scheduler.List(), p => p.Path == AppPaths.OldTaskPath && p.Name == "Old scan");
        await Premium.Set(Premium.FeedTask, true);

        // Run is synchronous; afterwards all four must be gone and the hosts file back to its
        // original line.
        Cleanup.Run();
        Assert.False(HostsBlock.IsOn());
        Assert.Equal("127.0.0.1 localhost", File.ReadAllText(AppPaths.Hosts).Trim());
        Assert.Empty(await Scheduler.List());
        Assert.Empty(await Premium.On());
        File.Delete(AppPaths.Hosts);
    }

    [Fact]
    public async Task RefreshWithoutLicenceRemovesPremiumTasksAndDownloadsNothing()
    {
        // With no licence, RefreshLists removes the premium tasks and sends no request.
        License.Remove();
        await Premium.Set(Premium.FeedTask, true);
        int before = Requests().Length;
        await Premium.RefreshLists();
        Assert.Empty(await Premium.On());
        Assert.Equal(before, Requests().Length);
    }

    [Fact]
    public async Task ActivationAndInviteAreRefusedAndTheAppStaysFree()
    {
        License.Remove();
        var key = await License.Activate("ELLENIA-7Q2M-K8DX-31PV");
        var invite = await License.Redeem("SHIELD-4F9A", "someone@example.com");
        Assert.False(key.Ok);
        Assert.False(invite.Ok);
        // Neither message carries the "Couldn't reach" text, so both refusals came from the server
        // and not from a failed connection.
        Assert.DoesNotContain("Couldn't reach", key.Message + invite.Message);
        Assert.False(License.IsPremium());

        // The quiet re-check asks about a stored key that was confirmed long ago: refused, it stays stored but Free.
        File.WriteAllText(Path.Combine(AppPaths.DataDir, "license.json"), JsonSerializer.Serialize(
            new { Key = "ELLENIA-7Q2M-K8DX-31PV", Status = "active", Confirmed = DateTime.Now.AddDays(-20) }));
        int before = Requests().Length;
        // Refresh keeps the stored key but stays Free, and it sends exactly one licence POST.
        var lic = await License.Refresh();
        Assert.Equal("ELLENIA-7Q2M-K8DX-31PV", lic.Key);
        Assert.False(License.IsPremium(lic));
        Assert.Equal("POST vendor.example /api/license.php", Assert.Single(Requests().Skip(before)));
        License.Remove();
    }

    [Fact]
    public async Task UpdateIsFoundAndAMismatchedDownloadRefused()
    {
        var info = await Updater.Check();
        Assert.NotNull(info);
        Assert.True(info!.Version > Updater.Current);
        // Replaces the expected SHA-256 with one that differs from the download's, so the
        // fingerprint check has to reject the file.
        info.Sha256 = new string('0', 64);
        var ex = await Assert.ThrowsAsync<Exception>(() => Updater.DownloadAndRun(info, null));
        Assert.Contains("fingerprint", ex.Message);
        // The installer was fetched, yet the rejected file leaves no VelmeTix-Setup executable in
        // the temp folder.
        Assert.Contains(Requests(), l => l == "GET downloads.example " + new Uri(info.Url).AbsolutePath);
        Assert.Empty(Directory.GetFiles(AppPaths.TempDir, "VelmeTix-Setup-*.exe"));
    }

    [Fact]
    public async Task BlocklistDownloadWritesBothListsAndTheMeta()
    {
        await Blocklist.Download();
        var all = File.ReadAllLines(AppPaths.Blocklist);
        var malware = File.ReadAllLines(AppPaths.MalwareHosts);
        var meta = Blocklist.ReadMeta();
        // The meta counts match the line counts of the two written files, and every malware domain
        // is also in the full list.
        Assert.Equal((all.Length, malware.Length), (meta.Domains, meta.Malware));
        Assert.True(malware.Length >= 10 && all.Length > malware.Length);
        Assert.Subset(all.ToHashSet(), malware.ToHashSet());
        Assert.True(meta.Updated > DateTime.Now.AddMinutes(-1));
        // LastNote is empty when every feed answered.
        Assert.Equal("", Blocklist.LastNote);

        // With the phishing feeds unreachable, the phishing domains already listed stay.
        var proxy = HttpClient.DefaultProxy;
        // Routes the phishing feeds to a dead port for one download, and the finally restores the
        // default proxy for later tests.
        HttpClient.DefaultProxy = new FeedsDown(proxy, "phishing");
        try { await Blocklist.Download(); } finally { HttpClient.DefaultProxy = proxy; }
        Assert.Subset(File.ReadAllLines(AppPaths.Blocklist).ToHashSet(), all.ToHashSet());
        // The unreachable feed leaves every earlier domain in place and sets a note that starts
        // with a space.
        Assert.StartsWith(" The phishing list was unreachable", Blocklist.LastNote);
    }

    /// <summary>Sends the feeds whose path holds a word to a port nothing listens on, the rest through the stand-in proxy.</summary>
    sealed class FeedsDown(IWebProxy through, string word) : IWebProxy
    {
        public ICredentials Credentials { get; set; }
        /// <summary>
        /// Any path containing the word is sent to port 1 on loopback, where the connection fails;
        /// all other requests use the wrapped proxy.
        /// </summary>
        public Uri GetProxy(Uri uri) => uri.AbsolutePath.Contains(word) ? new Uri("http://127.0.0.1:1") : through.GetProxy(uri);
        /// <summary>
        /// Never bypassing means every request goes through GetProxy.
        /// </summary>
        public bool IsBypassed(Uri uri) => false;
    }

    [Fact]
    public async Task VpnListsLocationsAndRefusesToConnectWithoutPremium()
    {
        License.Remove();
        // Locations are listed without a licence, and each one has an id and a location.
        var servers = await VpnClient.Servers();
        Assert.NotNull(servers);
        Assert.NotEmpty(servers!);
        Assert.All(servers!, s => Assert.False(string.IsNullOrEmpty(s.Id) || string.IsNullOrEmpty(s.Location)));
        // Connect returns a non-null value here, which the test takes as the refusal without
        // premium.
        Assert.NotNull(await VpnClient.Connect(servers![0].Id, servers[0].Name, null));
    }

    [Fact]
    public async Task StoppingAUsbScanWritesTheStoppedLine()
    {
        AppPaths.Ensure();
        // A -1 line stamped now marks a running scan on E:.
        File.WriteAllText(Premium.UsbLog, $"{DateTime.Now:o}\tE:\\\tKINGSTON\t-1{Environment.NewLine}");
        Assert.NotNull(Premium.CurrentUsbScan());
        // Stopping appends a stopped line with the same drive and label, and leaves a scan.cancel
        // file in the stub's windows state.
        await Premium.StopUsbScan();
        var last = Premium.UsbScans().Last();
        Assert.True(last.Stopped);
        Assert.Equal(("E:\\", "KINGSTON"), (last.Drive, last.Label));
        Assert.Null(Premium.CurrentUsbScan());
        Assert.True(File.Exists(State("windows/scan.cancel")));
        File.Delete(Premium.UsbLog);
    }

    [Fact]
    public async Task PowerShellErrorsAndCancellationReachTheCaller()
    {
        // A PowerShell throw surfaces as an Exception whose message is the thrown text.
        var ex = await Assert.ThrowsAsync<Exception>(() => Ps.Run("throw 'Nope, not today.'"));
        Assert.Equal("Nope, not today.", ex.Message);
        // A token that is already cancelled makes Run throw an OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Ps.Run("Start-Sleep 30", new CancellationToken(true)));
    }
}
