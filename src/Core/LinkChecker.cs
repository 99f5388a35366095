/*
 * Rates a single web address by adding points for warning signs and turning the total into a
 * verdict. Check normalises the input to an absolute URI and consults the downloaded blocklist
 * when one exists. It then scores the host for raw IPs, punycode, embedded credentials, plain
 * http, risky endings, shorteners, deep or long names, brand look-alikes and pressure words. A
 * blocklist hit or 4 points gives Dangerous with level off, 2 or 3 gives Suspicious with mid, and
 * less gives the all-clear with on.
 */
using System.Text.RegularExpressions;

namespace VelmeTix.Core;

/// <summary>
/// The result shape shared with the message checker, whose Level also takes on, mid or off.
/// </summary>
public class LinkResult
{
    public string Verdict;
    public string Host;
    public string Level;
    public List<string> Reasons = new();
}

public static class LinkChecker
{
    // brand -> the domains it legitimately uses, also under a country code (amazon.co.uk). Any lookalike
    // host that names a brand but isn't on this list is almost certainly a phishing page.
    private static readonly Dictionary<string, string[]> Brands = new()
    {
        ["paypal"] = new[] { "paypal.com" },
        ["apple"] = new[] { "apple.com", "icloud.com" },
        ["microsoft"] = new[] { "microsoft.com", "live.com", "office.com", "microsoftonline.com", "outlook.com" },
        ["amazon"] = new[] { "amazon.com", "amazonaws.com" },
        ["netflix"] = new[] { "netflix.com" },
        ["google"] = new[] { "google.com", "gmail.com", "youtube.com", "googleapis.com" },
        ["facebook"] = new[] { "facebook.com", "fb.com" },
        ["instagram"] = new[] { "instagram.com" },
        ["whatsapp"] = new[] { "whatsapp.com" },
        ["chase"] = new[] { "chase.com" },
        ["wellsfargo"] = new[] { "wellsfargo.com" },
        ["bankofamerica"] = new[] { "bankofamerica.com", "bofa.com" },
        ["coinbase"] = new[] { "coinbase.com" },
        ["binance"] = new[] { "binance.com" },
        ["usps"] = new[] { "usps.com" },
        ["fedex"] = new[] { "fedex.com" },
        ["dhl"] = new[] { "dhl.com" },
        ["irs"] = new[] { "irs.gov" },
        ["zelle"] = new[] { "zellepay.com" },
        ["cashapp"] = new[] { "cash.app" },
        ["venmo"] = new[] { "venmo.com" },
    };

    /// <summary>
    /// Compared with the whole host, so only the shortener's bare domain matches, not a subdomain
    /// of it.
    /// </summary>
    private static readonly string[] Shorteners =
        { "bit.ly", "tinyurl.com", "t.co", "goo.gl", "is.gd", "cutt.ly", "rb.gy", "ow.ly", "shorturl.at", "tiny.cc", "buff.ly" };

    /// <summary>
    /// Checked against the last label only; a hit here also stops the country-code rewrite in the
    /// brand check.
    /// </summary>
    private static readonly string[] BadTlds =
        { "zip", "mov", "top", "xyz", "click", "cfd", "sbs", "cyou", "rest", "gq", "tk", "ml", "cf", "ga", "icu", "buzz", "monster", "quest", "lol", "support", "bond" };

    /// <summary>
    /// Matched as substrings of the whole lower-cased URL, path and query included.
    /// </summary>
    private static readonly string[] Pressure =
        { "login", "signin", "verify", "secure", "account", "update", "wallet", "unlock", "suspend", "confirm", "billing", "refund" };

    private static readonly Regex SchemeRx = new(@"^[a-z][a-z0-9+.-]*://", RegexOptions.IgnoreCase);
    private static readonly Regex Ipv4Rx = new(@"^\d{1,3}(\.\d{1,3}){3}$");

    public static LinkResult Check(string raw)
    {
        raw = (raw ?? "").Trim();
        if (!SchemeRx.IsMatch(raw)) raw = "https://" + raw;
        // Unparsable input returns early with a mid result and no score.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return new LinkResult { Verdict = "Not a link", Host = "", Level = "mid",
                Reasons = { "That does not look like a web address." } };

        // IdnHost yields the punycode form, so international look-alike letters surface as xn--
        // labels. Dropping a trailing root dot keeps the last label a real ending.
        string host = uri.IdnHost.ToLowerInvariant().TrimEnd('.');
        var r = new LinkResult { Host = host };
        int score = 0;
        bool bad = false;

        // Reading Loaded may load the file. A blocklist hit alone makes the link Dangerous
        // whatever the score.
        if (Blocklist.Loaded)
        {
            bad = Blocklist.Contains(host);
            if (bad) r.Reasons.Add("It is on the phishing and malware blocklist.");
        }
        else r.Reasons.Add("Blocklist not downloaded yet, so this is a pattern check only.");

        // IPv4 is caught by the dotted-quad pattern and IPv6 by Uri's own host type.
        if (Ipv4Rx.IsMatch(host) || uri.HostNameType == UriHostNameType.IPv6)
        { score += 2; r.Reasons.Add("Uses a raw IP address instead of a website name."); }

        if (host.Contains("xn--"))
        { score += 3; r.Reasons.Add("Uses look-alike international letters to fake a name."); }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        { score += 3; r.Reasons.Add("Hides the real address behind an @ sign."); }

        if (uri.Scheme == "http") { score += 1; r.Reasons.Add("Not encrypted (http, not https)."); }

        var parts = host.Split('.');
        string tld = parts[^1];
        if (BadTlds.Contains(tld)) { score += 1; r.Reasons.Add("." + tld + " addresses are popular with scammers."); }
        if (Shorteners.Contains(host)) { score += 2; r.Reasons.Add("Shortened link that hides where it really goes."); }

        // More than four labels, e.g. a.b.c.d.com with five.
        if (parts.Length > 4) { score += 1; r.Reasons.Add("Has an unusual number of subdomains."); }
        if (host.Length > 40) { score += 1; r.Reasons.Add("Very long, messy website name."); }

        // Only a look-alike (extra letters on a real brand name) counts, not the real site.
        var sub = System.Text.RegularExpressions.Regex.Split(host, "[.-]")
            .Select(t => t.Replace("0", "o").Replace("1", "l").Replace("3", "e").Replace("5", "s").Replace("rn", "m")).ToList();
        // The brand's site under a country code reads as its .com one, unless that code is a scam favourite.
        string home = BadTlds.Contains(tld) ? host : Regex.Replace(host, @"(\.(co|com|net|org|gov))?\.[a-z]{2}$", ".com");
        // sub splits the host on dots and hyphens and reverses common swaps (0 to o, 1 to l, 3 to
        // e, 5 to s, rn to m). home rewrites a two-letter ending, optionally after co, com, net,
        // org or gov, to .com, so shop.example.co.uk reads as shop.example.com.
        foreach (var (brand, legit) in Brands)
        {
            // A token counts when it equals the brand, or starts with it and is at most 8
            // characters longer; a 6-letter brand matches tokens up to 14 letters.
            bool looksLike = sub.Any(t => t == brand || (t.StartsWith(brand) && t.Length <= brand.Length + 8));
            if (!looksLike) continue;
            // A legitimate domain, or any subdomain of one, passes.
            bool isReal = legit.Any(o => home == o || home.EndsWith("." + o));
            // Only the first brand the host resembles is judged. A genuine site ends the loop with
            // no points; otherwise 4 points are added, enough on their own for Dangerous.
            if (isReal) break;
            score += 4; r.Reasons.Add("Pretends to be " + System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(brand) + ", but it is not their real website.");
            break;
        }

        // Pressure words are not proof on their own, so they only count when
        // several show up together.
        string lower = uri.AbsoluteUri.ToLowerInvariant();
        var hits = Pressure.Where(w => lower.Contains(w)).ToList();
        // Example: a URL containing both login and verify adds 1 point, and the first two hits in
        // Pressure order are quoted.
        if (hits.Count >= 2)
        { score += 1; r.Reasons.Add($"Uses pressure words like '{hits[0]}' and '{hits[1]}'."); }

        // Example: a shortened link over plain http scores 2+1 = 3, Suspicious; plain http with an
        // @ sign scores 1+3 = 4, Dangerous.
        if (bad || score >= 4) { r.Verdict = "Dangerous"; r.Level = "off"; }
        else if (score >= 2) { r.Verdict = "Suspicious"; r.Level = "mid"; }
        else
        {
            r.Verdict = "Looks safe";
            r.Level = "on";
            // Only the all-clear verdict gets this extra reason; the others keep just the signs
            // found.
            r.Reasons.Add("No warning signs found. Still only enter passwords on sites you typed in yourself.");
        }
        return r;
    }
}
