/*
 * Gives the user a verdict on a phone number, a pasted message or a link, and maintains the domain
 * lists and the hosts-file block. ScamDesk.Check sorts the input: a number goes to a remote
 * lookup, text containing a space goes to ScamText, and anything else goes straight to
 * LinkChecker. ScamText scores regex rules and runs each link it finds through LinkChecker.
 * Blocklist.Download fetches phishing and malware domain lists and writes three files;
 * Blocklist.Contains reads the combined file lazily. HostsBlock.Set copies the malware file into a
 * marked section of the system hosts file, so Download must have run before blocking can be
 * switched on.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelmeTix.Core;

/// <summary>
/// Scores free text against fixed scam phrasings and adds the worst rating among the links it
/// contains.
/// </summary>
public static class ScamText
{
    /// <summary>
    /// Every rule pattern ignores case and is compiled once, since all of them run on each message.
    /// </summary>
    private static Regex R(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private record Rule(Regex Rx, int Points, string Reason);

    /// <summary>
    /// A matching rule adds its points once however often it matches. E.g. a message urgently
    /// asking for gift cards scores 3+1 = 4, which alone is Likely scam.
    /// </summary>
    private static readonly Rule[] Rules = new[]
    {
        new Rule(R(@"gift ?cards?"), 3, "Asks for gift cards. No real company or agency is paid that way."),
        new Rule(R(@"\b(cash ?app|zelle|venmo|bitcoin|crypto|wire transfer|western union|moneygram)\b"), 2, "Brings up a money app or wire transfer."),
        new Rule(R(@"(account|card).{0,40}(suspend|lock|block|disabl|restrict|unusual|compromis)"), 2, "Says your account or card is in trouble."),
        new Rule(R(@"unusual (sign.?in|activity|login)"), 2, "Warns about an \"unusual sign-in\" to rush you."),
        new Rule(R(@"(verify|confirm|update|validate) (your )?(account|identity|payment|information|details|card)"), 2, "Asks you to verify your account or payment details."),
        new Rule(R(@"(package|parcel|delivery|shipment).{0,60}(hold|failed|unable|address|reschedul|pending|fee)"), 2, "Looks like a fake delivery notice."),
        new Rule(R(@"\b(irs|social security|ssn|warrant|arrest|tax refund|stimulus)\b"), 2, "Pretends to be the government or police."),
        new Rule(R(@"(unpaid|outstanding).{0,30}(toll|balance|fine|invoice)"), 2, "Claims you owe a toll or fine. Check on the official site instead."),
        new Rule(R(@"\b(you('ve| have)? won|winner|prize|lottery|claim your|congratulations)\b"), 2, "Says you won something you never entered."),
        new Rule(R(@"(new (phone )?number|lost my phone|this is my new)"), 1, "Says it's someone you know on a \"new number\"."),
        new Rule(R(@"(send|share|tell|give) me (the |that )?(code|verification|otp|pin)"), 3, "Asks you to share a verification code. Never share these."),
        new Rule(R(@"(within 24 hours|immediately|final notice|act now|urgent|today only|expires? (today|soon)|last chance)"), 1, "Creates urgency so you act before you think."),
        new Rule(R(@"\b(job offer|work from home|earn \$?\d+ (a|per) (day|week))"), 2, "Too-good-to-be-true job or money offer."),
        new Rule(R(@"(remote access|anydesk|teamviewer|ultraviewer|tech support).{0,60}(install|download|call|virus|infected)"), 3, "Fake tech support trying to get into your computer."),
        new Rule(R(@"(your (computer|pc) (is|has been) (infected|hacked|locked))"), 3, "Scares you with a fake virus warning."),
    };

    /// <summary>
    /// Matches either an explicit http or https URL up to whitespace, an angle bracket or a quote,
    /// or a bare dotted name whose last label has two or more letters, with an optional path.
    /// </summary>
    private static readonly Regex LinkRx = new(@"(https?://[^\s<>""']+|\b(?:[a-z0-9-]+\.)+[a-z]{2,}(?:/[^\s<>""']*)?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Any inner space marks the input as a message and a single token as a link; surrounding
    /// spaces are trimmed first, so they do not count.
    /// </summary>
    public static bool LooksLikeMessage(string s) => (s ?? "").Trim().Contains(' ');

    public static LinkResult Check(string text)
    {
        var r = new LinkResult();
        int score = 0;
        foreach (var rule in Rules)
            if (rule.Rx.IsMatch(text)) { score += rule.Points; r.Reasons.Add(rule.Reason); }

        int worstLink = 0;
        foreach (Match m in LinkRx.Matches(text))
        {
            // Trailing punctuation is stripped, so a link ending a sentence, like example.com., is
            // checked as example.com.
            string u = m.Value.TrimEnd('.', ',', ')', '!', '?');
            if (!u.Contains('/') && !u.StartsWith("http", StringComparison.OrdinalIgnoreCase) && u.Count(c => c == '.') < 1) continue;
            var lr = LinkChecker.Check(u);
            int lvl = lr.Level == "off" ? 2 : lr.Level == "mid" ? 1 : 0;
            // Only a flagged link's reasons are shown, each prefixed with its host and capped at
            // two, skipping the all-clear line.
            if (lvl > 0) r.Reasons.AddRange(lr.Reasons.Where(x => !x.StartsWith("No warning")).Take(2).Select(x => "Link " + lr.Host + ": " + x));
            worstLink = Math.Max(worstLink, lvl);
        }
        // Only the worst link counts: a dangerous one adds 4 and a suspicious one 2, however many
        // links appear.
        score += worstLink == 2 ? 4 : worstLink == 1 ? 2 : 0;

        // A dangerous link decides the verdict whatever the text scored.
        if (worstLink == 2)
        {
            r.Verdict = "Dangerous link";
            r.Level = "off";
        }
        else if (score >= 4)
        {
            r.Verdict = "Likely scam";
            r.Level = "off";
        }
        else if (score >= 2)
        {
            r.Verdict = "Suspicious";
            r.Level = "mid";
        }
        else
        {
            r.Verdict = "Looks safe";
            r.Level = "on";
            r.Reasons.Add("No scam signs found in this message.");
        }
        // Drops repeated lines, e.g. the same reasons from a link that appears twice.
        r.Reasons = r.Reasons.Distinct().ToList();
        // Blank because a message may hold several links or none.
        r.Host = "";
        return r;
    }
}

/// <summary>
/// What ScamDesk.Check hands back; Number is filled only for the number kind.
/// </summary>
public class ScamVerdict
{
    /// <summary>"number", "link" or "message".</summary>
    public string Kind = "";
    public string Title = "";
    /// <summary>0 safe, 1 careful, 2 scam.</summary>
    public int Level;
    public string Number = "";
    public List<string> Reasons = new();
}

/// <summary>The Scam page's checker and the Report page's form: a phone number is looked up in the AldeRen.us scam-number
/// database (where reports go too), a message goes to ScamText and a link to LinkChecker.</summary>
public static class ScamDesk
{
    private const string Api = "https://vendor.example/api/scam.php";
    private static readonly Regex NumberRx = new(@"^(?!\d{1,3}(\.\d{1,3}){3}$)\+?[\d\s().-]*\d[\d\s().-]*$"); // not a bare IP

    /// <summary>Digits only, with a leading + for an international number (+ or 00); null when it isn't a full phone number.</summary>
    private static string? Normalise(string s)
    {
        s = (s ?? "").Trim();
        if (!NumberRx.IsMatch(s)) return null;
        string digits = new(s.Where(char.IsDigit).ToArray());
        bool intl = s.StartsWith('+') || digits.StartsWith("00");
        if (digits.StartsWith("00")) digits = digits[2..];
        // Seven to fifteen digits are accepted. Example: (555) 123-4567 becomes 5551234567 with no
        // plus, while 0049 30 1234567 drops the 00 and becomes +49301234567.
        return digits.Length is >= 7 and <= 15 ? (intl ? "+" : "") + digits : null;
    }

    public static async Task<ScamVerdict> Check(string text)
    {
        text = (text ?? "").Trim();
        // Number-shaped input never reaches the text or link checkers, even when Normalise then
        // rejects it.
        if (NumberRx.IsMatch(text))
        {
            string? n = Normalise(text);
            // When Normalise fails, the raw digits are still shown so the user sees what was read.
            var v = new ScamVerdict { Kind = "number", Number = n ?? new string(text.Where(char.IsDigit).ToArray()) };
            if (n == null)
            {
                v.Level = 1; v.Title = "Not a full phone number";
                v.Reasons.Add("Type the whole number, with its area code, to look it up.");
                return v;
            }
            var o = await Post(new { action = "lookup", number = v.Number });
            // Post gives null on any failure, and a reply counts only when ok is JSON true.
            if (o is not { } r || !r.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                v.Level = 1; v.Title = "Couldn't check this number";
                v.Reasons.Add("The scam-number database couldn't be reached, so this number wasn't checked.");
                v.Reasons.Add("Until then, don't give codes, passwords or payment to a caller you don't know.");
                return v;
            }
            // A missing or non-number reports field counts as zero.
            int count = r.TryGetProperty("reports", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
            // Report kinds with numeric counts, most frequent first; a missing kinds object gives
            // an empty list.
            var kinds = r.TryGetProperty("kinds", out var k) && k.ValueKind == JsonValueKind.Object
                ? k.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Number)
                    .Select(p => (Kind: p.Name, N: p.Value.GetInt32())).OrderByDescending(p => p.N).ToList()
                : new();
            // Three or more reports give level 2, one or two give level 1, and none gives 0.
            v.Level = count >= 3 ? 2 : count > 0 ? 1 : 0;
            v.Title = v.Level == 2 ? "Reported scam number" : v.Level == 1 ? "Reported before" : "No reports for this number";
            if (count == 0) v.Reasons.Add("Nobody has reported this number. Still, never share codes or pay a caller you don't know.");
            else
            {
                v.Reasons.Add($"People reported it {count} time{(count == 1 ? "" : "s")}.");
                if (kinds.Count > 0) v.Reasons.Add("Reported as: " + string.Join(", ", kinds.Select(p => $"{p.Kind} ({p.N})")) + ".");
                v.Reasons.Add("Don't call back, and never give codes, passwords or payment to this caller.");
            }
            return v;
        }
        bool message = ScamText.LooksLikeMessage(text);
        var lr = message ? ScamText.Check(text) : LinkChecker.Check(text);
        // Level maps off to 2, mid to 1 and anything else to 0, so an unparsable link (mid) shows
        // as careful.
        return new ScamVerdict
        {
            Kind = message ? "message" : "link", Title = lr.Verdict,
            Level = lr.Level == "off" ? 2 : lr.Level == "mid" ? 1 : 0, Reasons = lr.Reasons,
        };
    }

    /// <summary>Adds a number to the scam-number database: null when the report was taken, else the reason.</summary>
    public static async Task<string?> Report(string number, string kind, string note)
    {
        // Uses the same normalisation as lookups, so the stored number matches what Check later
        // sends.
        string? n = Normalise(number);
        if (n == null) return "That doesn't look like a full phone number. Type it with its area code.";
        // A null kind becomes Other and a null note an empty string.
        var o = await Post(new { action = "report", number = n, kind = kind ?? "Other", note = (note ?? "").Trim() });
        if (o is not { } r) return "Couldn't reach the scam database. Check your internet.";
        if (r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True) return null;
        // Without ok set to true, the server's error text is passed on when it sent one.
        return r.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : "The report wasn't accepted.";
    }

    /// <summary>
    /// Any network or parse failure gives null. The body is parsed whatever the status code, and
    /// Clone makes the element independent of its JsonDocument.
    /// </summary>
    private static async Task<JsonElement?> Post(object request)
    {
        try
        {
            // A fresh client per call, with a 15-second limit.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("VelmeTix-Windows");
            var resp = await http.PostAsJsonAsync(Api, request);
            return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone();
        }
        catch { return null; }
    }
}

/// <summary>
/// Keeps the downloaded domain lists on disk and answers host lookups from an in-memory set read
/// from the combined file.
/// </summary>
public static class Blocklist
{
    public record Meta(int Domains, int Malware, DateTime? Updated);

    /// <summary>
    /// Missing or unreadable metadata gives zeros and no date, and any absent or non-number field
    /// reads as 0.
    /// </summary>
    public static Meta ReadMeta()
    {
        try
        {
            using var d = JsonDocument.Parse(File.ReadAllText(AppPaths.BlocklistMeta));
            var e = d.RootElement;
            int Num(string n) => e.TryGetProperty(n, out var g) && g.ValueKind == JsonValueKind.Number ? g.GetInt32() : 0;
            DateTime? t = null;
            // Reads back the round-trip o format written by Download.
            if (e.TryGetProperty("Updated", out var u) && u.ValueKind == JsonValueKind.String
                && DateTime.TryParse(u.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None, out var p)) t = p;
            return new Meta(Num("Domains"), Num("Malware"), t);
        }
        catch { return new Meta(0, 0, null); }
    }

    // Every feed is tried in order until one of its sources works.
    private static readonly string[] PhishingFeeds =
    {
        "https://malware-filter.gitlab.io/malware-filter/phishing-filter-hosts.txt",
        "https://curbengh.github.io/malware-filter/phishing-filter-hosts.txt",
        "https://phishing-filter.pages.dev/phishing-filter-hosts.txt",     // Cloudflare Pages mirror
    };
    /// <summary>
    /// Same fallback order as the phishing feeds; only this list's domains ever reach the hosts
    /// file.
    /// </summary>
    private static readonly string[] MalwareFeeds =
    {
        "https://malware-filter.gitlab.io/malware-filter/urlhaus-filter-hosts.txt",
        "https://curbengh.github.io/malware-filter/urlhaus-filter-hosts.txt",
        "https://urlhaus-filter.pages.dev/urlhaus-filter-hosts.txt",
    };

    // We report what we couldn't reach instead of failing silently.
    public static string LastNote { get; private set; } = "";

    /// <summary>A list is accepted only if it parses to real domains. If every source
    /// fails we keep the old blocklist and say so, rather than overwrite it with nothing.</summary>
    public static async Task Download()
    {
        // A long limit because each list can be large.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("VelmeTix/4.0");

        var phish = await FirstThatWorks(http, PhishingFeeds);
        var mal = await FirstThatWorks(http, MalwareFeeds);
        // Only when both lists fail does the download throw, leaving every file untouched; the
        // message shows the malware list's last error.
        if (phish.body == null && mal.body == null)
            throw new Exception("No threat list could be reached. Check your internet connection. (" + mal.error + ")");

        // Keep malware apart from phishing: only malware domains go into the hosts file.
        var malware = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Domains yields nothing for a null body, so a failed list leaves this set empty.
        foreach (var d in Domains(mal.body)) malware.Add(d);

        // all starts as a copy of malware, so the combined file always contains the malware
        // domains.
        var all = new HashSet<string>(malware, StringComparer.OrdinalIgnoreCase);
        foreach (var d in Domains(phish.body)) all.Add(d);

        // Say which list could not be reached.
        LastNote = phish.body == null ? " The phishing list was unreachable; it will retry next time."
                 : mal.body == null ? " The malware list was unreachable; it will retry next time." : "";

        // If the malware list failed, keep the malware domains we already have
        // rather than erase them.
        if (malware.Count == 0 && File.Exists(AppPaths.MalwareHosts))
            foreach (var line in File.ReadLines(AppPaths.MalwareHosts)) { malware.Add(line); all.Add(line); }
        // Likewise, if the phishing list failed, keep the domains already on the blocklist.
        if (phish.body == null && File.Exists(AppPaths.Blocklist))
            foreach (var line in File.ReadLines(AppPaths.Blocklist)) all.Add(line);

        // Writes the malware file, the combined file, then metadata holding both counts and the
        // local time that ReadMeta parses back.
        Directory.CreateDirectory(AppPaths.DataDir);
        await File.WriteAllLinesAsync(AppPaths.MalwareHosts, malware);
        await File.WriteAllLinesAsync(AppPaths.Blocklist, all);
        await File.WriteAllTextAsync(AppPaths.BlocklistMeta,
            JsonSerializer.Serialize(new { Domains = all.Count, Malware = malware.Count, Updated = DateTime.Now.ToString("o") }));
        // Clearing the cached set makes the next Loaded or Contains reread the new file.
        _set = null;
    }

    private static readonly Regex DomainRx = new(@"^[a-z0-9.-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex IpRx = new(@"^\d{1,3}(\.\d{1,3}){3}$", RegexOptions.Compiled);

    // A hosts-format line can carry anything, so a bare hostname is all we accept.
    private static IEnumerable<string> Domains(string? text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        foreach (string raw in text.Split('\n'))
        {
            string l = raw.Trim();
            if (l.Length == 0 || l.StartsWith('#') || l.StartsWith('!')) continue;
            string[] p = l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            string d = p[^1].TrimEnd('.').ToLowerInvariant();
            // Skips localhost, single-label names, anything with characters other than letters,
            // digits, dots and hyphens, and dotted-quad IPs.
            if (d == "localhost" || !d.Contains('.') || !DomainRx.IsMatch(d) || IpRx.IsMatch(d)) continue;
            yield return d;
        }
    }

    /// <summary>The last error is kept: when every source fails the user
    /// sees what went wrong.</summary>
    private static async Task<(string? body, string? error)> FirstThatWorks(HttpClient http, string[] urls)
    {
        string? lastError = null;
        foreach (var url in urls)
        {
            try
            {
                using var resp = await http.GetAsync(url);
                // A non-success status records its code and host, then the next source is tried.
                if (!resp.IsSuccessStatusCode) { lastError = $"{(int)resp.StatusCode} from {new Uri(url).Host}"; continue; }
                string text = await resp.Content.ReadAsStringAsync();
                // A body counts only if it yields at least 10 domains; Take stops parsing after
                // the tenth.
                if (Domains(text).Take(10).Count() >= 10) return (text, null);
                lastError = "empty list from " + new Uri(url).Host;
            }
            catch (Exception e) { lastError = e.Message; }
        }
        return (null, lastError);
    }

    /// <summary>
    /// Null until the combined file exists and has been read; Download resets it to null.
    /// </summary>
    private static HashSet<string>? _set;
    public static bool Loaded { get { Ensure(); return _set != null; } }

    public static bool Contains(string host)
    {
        Ensure();
        if (_set == null) return false;
        var parts = host.Split('.');
        // Tries the host and each parent zone but never the last label alone: a.b.example.com
        // tries a.b.example.com, b.example.com and example.com.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            string zone = string.Join('.', parts[i..]);
            if (_set.Contains(zone)) return true;
        }
        return false;
    }

    private static void Ensure()
    {
        // Loads once. While the file is missing, _set stays null, so a later call picks the file
        // up once it exists.
        if (_set != null || !File.Exists(AppPaths.Blocklist)) return;
        _set = new HashSet<string>(File.ReadLines(AppPaths.Blocklist), StringComparer.OrdinalIgnoreCase);
    }
}

public static class HostsBlock
{
    // A marker we fully control, so our block can be removed cleanly.
    private const string StartMark = "# VELMETIX START";
    private const string EndMark = "# VELMETIX END";

    /// <summary>
    /// Only the start marker is checked; an unreadable hosts file reads as off.
    /// </summary>
    public static bool IsOn()
    {
        try { return File.ReadAllText(AppPaths.Hosts).Contains(StartMark); }
        catch { return false; }
    }

    public static void Set(bool on)
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        // The backup is taken only the first time, so it holds the hosts file as it was before any
        // block was written here.
        if (!File.Exists(AppPaths.HostsBackup) && File.Exists(AppPaths.Hosts))
            File.Copy(AppPaths.Hosts, AppPaths.HostsBackup);

        var lines = new List<string>();
        bool inside = false;
        string[] current = File.Exists(AppPaths.Hosts) ? File.ReadAllLines(AppPaths.Hosts) : Array.Empty<string>();
        // Every marked section is stripped first, so turning on replaces the block and turning off
        // removes it. Marker lines must match exactly, and all other lines are kept as they were.
        foreach (var l in current)
        {
            if (l == StartMark) { inside = true; continue; }
            if (l == EndMark) { inside = false; continue; }
            if (!inside) lines.Add(l);
        }

        if (on)
        {
            // Throws before anything is written, so the hosts file stays as it was.
            if (!File.Exists(AppPaths.MalwareHosts))
                throw new Exception("Download the blocklist first with Update blocklist.");
            lines.Add(StartMark);
            foreach (var d in File.ReadAllLines(AppPaths.MalwareHosts))
                if (d.Length > 0) lines.Add("0.0.0.0 " + d);
            lines.Add(EndMark);
        }

        File.WriteAllLines(AppPaths.Hosts, lines);
        try
        {
            // Flushing the DNS cache stops names that are now blocked from resolving from cached
            // answers. This waits up to 5 seconds, and failures are ignored because the file is
            // already written.
            var psi = new System.Diagnostics.ProcessStartInfo("ipconfig", "/flushdns")
            { CreateNoWindow = true, UseShellExecute = false };
            using var proc = System.Diagnostics.Process.Start(psi);
            proc?.WaitForExit(5000);
        }
        catch { }
    }
}
