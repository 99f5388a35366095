/*
 * Tests the offline logic that works on plain input or on files under AppPaths.DataDir: link and
 * message verdicts, the hosts-file block, the cached domain blocklist, scan history, the weekly
 * HTML report, the USB scan log and the stored licence. Each test writes the files it needs, calls
 * the code and usually deletes them again. Verdict levels read "on" for safe and "off" for
 * dangerous throughout.
 */
using System.Reflection;
using System.Text.Json;
using VelmeTix.Core;

// Tests share the files under AppPaths.DataDir, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelmeTix.Tests;

public class CoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the data folders exist before every test
    /// writes into them.
    /// </summary>
    public CoreTests() => AppPaths.Ensure();

    [Fact]
    public void LinkCheckTellsRealSitesFromFakes()
    {
        Assert.Equal("on", LinkChecker.Check("https://www.paypal.com/signin").Level);

        var fake = LinkChecker.Check("paypa1-account-verify.com/login");
        Assert.Equal("off", fake.Level);
        // A lookalike that swaps a letter for a digit is flagged, with a reason that names the
        // brand it imitates.
        Assert.Contains(fake.Reasons, r => r.StartsWith("Pretends to be Paypal"));
        // A brand's own site under a country code, and its cloud-hosting domain, are real too.
        Assert.Equal("on", LinkChecker.Check("https://www.amazon.co.uk/").Level);
        Assert.Equal("on", LinkChecker.Check("https://s3.amazonaws.com/").Level);

        var ip = LinkChecker.Check("http://203.0.113.7/account/verify");
        // A raw IP is not judged safe, but the test leaves its exact level open.
        Assert.NotEqual("on", ip.Level);
        Assert.Contains("Uses a raw IP address instead of a website name.", ip.Reasons);

        // Input that holds no link gets the verdict "Not a link".
        Assert.Equal("Not a link", LinkChecker.Check("call me back please").Verdict);
    }

    [Fact]
    public void ScamMessageCheckWeighsItsSigns()
    {
        var scam = ScamText.Check("Grandma it's me, I'm in jail. Please send the bail money in gift cards today only.");
        Assert.Equal(("Likely scam", "off"), (scam.Verdict, scam.Level));
        Assert.Contains(scam.Reasons, r => r.StartsWith("Asks for gift cards"));

        // A message that carries a lookalike delivery link is judged dangerous.
        Assert.Equal("off", ScamText.Check("Your parcel is waiting, see usps-redeliver.top/x7").Level);
        Assert.Equal("on", ScamText.Check("See you at dinner on Sunday, bring the salad.").Level);
        // Text with an inner space counts as a message, while a bare domain does not, even when
        // padded with spaces.
        Assert.True(ScamText.LooksLikeMessage("two words"));
        Assert.False(ScamText.LooksLikeMessage(" paypal.com "));
    }

    [Fact]
    public void HostsBlockGoesOnAndOffCleanly()
    {
        // Starts from a hosts file with one ordinary line and no malware list.
        File.WriteAllLines(AppPaths.Hosts, new[] { "127.0.0.1 localhost" });
        File.Delete(AppPaths.MalwareHosts);
        // Turning the block on without the downloaded list throws and leaves the block off.
        var ex = Assert.Throws<Exception>(() => HostsBlock.Set(true));
        Assert.Equal("Download the blocklist first with Update blocklist.", ex.Message);
        Assert.False(HostsBlock.IsOn());

        File.WriteAllLines(AppPaths.MalwareHosts, new[] { "bad-one.example", "bad-two.example" });
        HostsBlock.Set(true);
        HostsBlock.Set(true);
        Assert.True(HostsBlock.IsOn());
        var on = File.ReadAllLines(AppPaths.Hosts);
        Assert.Single(on, "0.0.0.0 bad-two.example");
        Assert.Equal("127.0.0.1 localhost", on[0]);

        HostsBlock.Set(false);
        Assert.False(HostsBlock.IsOn());
        // Turning the block off restores the file to exactly its earlier single line.
        Assert.Equal(new[] { "127.0.0.1 localhost" }, File.ReadAllLines(AppPaths.Hosts));
        File.Delete(AppPaths.MalwareHosts);
    }

    [Fact]
    public void BlocklistMatchesStoredDomainsAndTheirSubdomains()
    {
        File.WriteAllLines(AppPaths.Blocklist, new[] { "phish-bank.example", "drop.malware.test" });
        // The list is read once per process; forget what an earlier test loaded.
        typeof(Blocklist).GetField("_set", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

        Assert.True(Blocklist.Contains("phish-bank.example"));
        // A stored domain matches itself and any subdomain regardless of case, but not its parent
        // and not a longer name that merely ends with it.
        Assert.True(Blocklist.Contains("login.PHISH-BANK.example"));
        Assert.False(Blocklist.Contains("malware.test"));
        Assert.False(Blocklist.Contains("not-phish-bank.example"));
        // LinkChecker consults the blocklist, so a subdomain of a listed domain is rated
        // dangerous.
        Assert.Equal("off", LinkChecker.Check("https://secure.phish-bank.example/").Level);
    }

    [Fact]
    public void WeeklyReportHasTheWeeksScansAndDrives()
    {
        // Clearing the history makes the report's counts depend only on the entries added below.
        File.Delete(AppPaths.History);
        // The ten-day-old scan falls outside the week, so SCANS RUN is 1.
        HistoryStore.Add(new HistoryEntry { Start = DateTime.Now.AddDays(-10), End = DateTime.Now.AddDays(-10), Type = "Quick scan" });
        HistoryStore.Add(new HistoryEntry { Start = DateTime.Now.AddHours(-2), End = DateTime.Now.AddHours(-1), Type = "Full scan", Threats = 1 });
        // Lines are tab-separated time, drive, label and found count, with -1 marking a running
        // scan. The later result line for the same drive counts as the same drive, giving 1 drive
        // and 2 threats.
        File.WriteAllLines(Premium.UsbLog, new[]
        {
            $"{DateTime.Now.AddDays(-1):o}\tE:\\\tHOLIDAY\t-1",
            $"{DateTime.Now.AddDays(-1):o}\tE:\\\tHOLIDAY\t2",
        });

        var html = File.ReadAllText(Premium.BuildReport());
        Assert.Contains("<small>SCANS RUN</small><b style=\"color:#67E8F9\">1</b>", html);
        Assert.Contains("<small>USB DRIVES SCANNED</small><b style=\"color:#E9D5FF\">1</b>", html);
        Assert.Contains("E:\\ HOLIDAY", html);
        Assert.Contains("2 threat(s)", html);
        Assert.Contains("Needs attention", html);   // no Defender here, so real-time protection is not on
    }

    [Fact]
    public void UsbScanLogTellsWhatIsRunning()
    {
        // The malformed line is skipped, leaving two scans, and the newest -1 line is the one
        // still running.
        File.WriteAllLines(Premium.UsbLog, new[]
        {
            $"{DateTime.Now.AddHours(-1):o}\tD:\\\tOLD\t0",
            "not a log line",
            $"{DateTime.Now.AddMinutes(-3):o}\tF:\\\tSTICK\t-1",
        });
        var scans = Premium.UsbScans();
        Assert.Equal(2, scans.Count);
        Assert.Equal(0, scans[0].Found);
        Assert.Equal("STICK", Premium.CurrentUsbScan()?.Label);

        File.WriteAllText(Premium.UsbLog, $"{DateTime.Now.AddHours(-13):o}\tF:\\\tSTICK\t-1\n");
        Assert.Null(Premium.CurrentUsbScan());
        File.Delete(Premium.UsbLog);
    }

    [Fact]
    public void ScanHistoryIsKeptAndReadBack()
    {
        // Unreadable history loads as an empty list instead of throwing.
        File.WriteAllText(AppPaths.History, "not json");
        Assert.Empty(HistoryStore.Load());
        var start = new DateTime(2026, 3, 4, 10, 0, 0);
        HistoryStore.Add(new HistoryEntry { Start = start, End = start.AddMinutes(5), Type = "Quick scan", Threats = 2 });
        HistoryStore.Add(new HistoryEntry { Start = start.AddDays(1), Type = "Folder scan" });

        var list = Snapshot.Load().History;
        Assert.Equal(2, list.Count);
        Assert.Equal((start, start.AddMinutes(5), "Quick scan", 2), (list[0].Start, list[0].End, list[0].Type, list[0].Threats));
        // An entry saved without End comes back with End null.
        Assert.Null(list[1].End);
        File.Delete(AppPaths.History);
    }

    [Fact]
    public void OnlyAFreshServerConfirmationMakesPremium()
    {
        var file = Path.Combine(AppPaths.DataDir, "license.json");
        File.Delete(file);
        // Without a licence file, Load yields an empty key and the app is not premium.
        Assert.Equal("", License.Load().Key);
        Assert.False(License.IsPremium());

        // IsKey trims the input and ignores case in the prefix, and a key of the wrong shape
        // fails.
        Assert.True(License.IsKey(" ellenia-AB12-CD34-EF56 "));
        Assert.False(License.IsKey("SHIELD-7H2K-Q9"));

        // Writes a licence file as if a server had confirmed it daysAgo days earlier; a negative
        // value puts the confirmation in the future.
        void Stored(string status, double daysAgo) => File.WriteAllText(file, JsonSerializer.Serialize(
            new { Key = "ELLENIA-AB12-CD34-EF56", PlanName = "Premium", Devices = 3, Status = status, Confirmed = DateTime.Now.AddDays(-daysAgo) }));
        // None of these counts as premium: active but confirmed 30 days ago, revoked, or confirmed
        // in the future.
        Stored("active", 30);
        Assert.False(License.IsPremium());
        Stored("revoked", 0);
        Assert.False(License.IsPremium());
        Stored("active", -3);
        Assert.False(License.IsPremium());
        File.Delete(file);
    }
}
