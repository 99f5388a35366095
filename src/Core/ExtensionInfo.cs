/*
 * Collects installed browser extensions and rates how much their permissions expose. Scan walks
 * the per-profile extension folders of three browsers under LocalApplicationData, and the add-on
 * database in each profile folder under ApplicationData. Chromium or Firefox reads each entry into
 * an ExtensionInfo, and Score turns its permission strings into points, a level and reasons. Str
 * and Strs are the shared lenient JSON readers: a missing or mistyped property gives null or
 * nothing instead of throwing. Folders or files that cannot be read are skipped silently, so the
 * result holds only what could be read.
 */
using System.Text.Json;

namespace VelmeTix.Core;

/// <summary>
/// One scanned extension. Browser is the display label, including a profile suffix for non-default
/// profiles. Level is one of ok, mid or bad, set by Score.
/// </summary>
public class ExtensionInfo
{
    public string Browser;
    /// <summary>
    /// The extension's folder name for the LocalApplicationData browsers, or the add-on's id field
    /// otherwise; it also stands in when no name can be found.
    /// </summary>
    public string Id;
    public string Name;
    public string Level;
    /// <summary>
    /// Sum of the distinct Risk points matched, so 0 when nothing listed in Risks is requested.
    /// </summary>
    public int Score;
    /// <summary>
    /// Score replaces this list, ordered from the highest-point risk down and never left empty.
    /// </summary>
    public List<string> Why = new();
}

/// <summary>The Protection page's browser check: lists the extensions in every profile of Chrome, Edge, Brave and Firefox and
/// scores each by what its permissions let it do, riskiest first.</summary>
public static class ExtensionScanner
{
    /// <summary>
    /// Points add to the extension's total; Why is the sentence shown to the user for that
    /// permission.
    /// </summary>
    private record Risk(int Points, string Why);

    /// <summary>
    /// A marker key, not a real permission name: Score maps every broad host pattern to it, so
    /// several such patterns count only once.
    /// </summary>
    private const string AllSites = "<all sites>";
    /// <summary>
    /// Keys match permission strings ignoring case, and any permission not listed scores nothing.
    /// Example: tabs, cookies and an all-URLs host pattern give 1+2+4 = 7, which Score rates bad.
    /// </summary>
    private static readonly Dictionary<string, Risk> Risks = new(StringComparer.OrdinalIgnoreCase)
    {
        [AllSites] = new(4, "Can read and change every website you visit."),
        ["debugger"] = new(4, "Can take over pages through the browser's debugger."),
        ["webRequestBlocking"] = new(3, "Can block or rewrite what websites send you."),
        ["nativeMessaging"] = new(3, "Can talk to programs on your computer."),
        ["proxy"] = new(3, "Can send all your browsing through another server."),
        ["webRequest"] = new(2, "Can watch everything your browser loads."),
        ["cookies"] = new(2, "Can read your cookies, which keep you signed in."),
        ["history"] = new(2, "Can see your browsing history."),
        ["management"] = new(2, "Can turn your other extensions on and off."),
        ["clipboardRead"] = new(2, "Can read what you copy."),
        ["privacy"] = new(2, "Can change your browser's privacy settings."),
        ["contentSettings"] = new(2, "Can change what sites may do, like use your camera."),
        ["tabs"] = new(1, "Can see which websites you have open."),
        ["downloads"] = new(1, "Can download files and see your downloads."),
        ["webNavigation"] = new(1, "Can follow where you go in the browser."),
        ["scripting"] = new(1, "Can run its own code on websites it can reach."),
        ["bookmarks"] = new(1, "Can read and change your bookmarks."),
        ["geolocation"] = new(1, "Can ask for your location."),
    };

    /// <summary>
    /// Manifests may contain comments and trailing commas, which default parsing rejects, so both
    /// are accepted here.
    /// </summary>
    private static readonly JsonDocumentOptions Opts = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    public static List<ExtensionInfo> Scan()
    {
        var list = new List<ExtensionInfo>();
        // An empty path means the special folder is unavailable; this is checked before the disk
        // is touched.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Each tuple gives the two folder levels under LocalApplicationData that hold that
        // browser's User Data directory.
        foreach (var (browser, parts) in new[] {
            ("Chrome", new[] { "Google", "Chrome" }), ("Edge", new[] { "Microsoft", "Edge" }),
            ("Brave", new[] { "BraveSoftware", "Brave-Browser" }) })
        {
            string root = Path.Combine(local, parts[0], parts[1], "User Data");
            if (local == "" || !Directory.Exists(root)) continue;
            // A failure while listing one browser's profiles abandons that browser only; the other
            // browsers are still scanned.
            try
            {
                foreach (string profile in Directory.GetDirectories(root))
                {
                    string p = Path.GetFileName(profile), exts = Path.Combine(profile, "Extensions");
                    // Only Default and numbered Profile folders are treated as profiles. A
                    // non-default profile's folder name goes into the label, e.g. a label ending
                    // in (Profile 2).
                    if ((p != "Default" && !p.StartsWith("Profile ")) || !Directory.Exists(exts)) continue;
                    // Each subfolder of Extensions is one extension id; Chromium returns null when
                    // no manifest can be read, and that entry is dropped.
                    foreach (string dir in Directory.GetDirectories(exts))
                        if (Chromium(dir) is { } e) { e.Browser = p == "Default" ? browser : $"{browser} ({p})"; list.Add(e); }
                }
            }
            catch { }
        }
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string ff = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles");
        if (roaming != "" && Directory.Exists(ff))
            foreach (string profile in Directory.GetDirectories(ff)) Firefox(Path.Combine(profile, "extensions.json"), list);
        // Riskiest first; ties are ordered by name ignoring case.
        return list.OrderByDescending(e => e.Score).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Extensions/<id>/<version>/manifest.json; the newest version counts.
    private static ExtensionInfo? Chromium(string dir)
    {
        // Any unreadable or malformed manifest drops this one extension rather than failing the
        // scan.
        try
        {
            // Version folders look like 1.2.3_0, and only the part before the underscore is
            // parsed. Unparsable names sort as 0.0, so any parsable version wins. Example:
            // 1.10.0_0 beats 1.9.2_0 because Version compares each part as a number.
            string? ver = Directory.GetDirectories(dir).Where(v => File.Exists(Path.Combine(v, "manifest.json")))
                .OrderByDescending(v => Version.TryParse(Path.GetFileName(v).Split('_')[0], out var x) ? x : new Version(0, 0))
                .FirstOrDefault();
            if (ver == null) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(ver, "manifest.json")), Opts);
            var m = doc.RootElement;
            // The folder name is the id, and it stands in as the name when the manifest has none.
            string id = Path.GetFileName(dir), name = Str(m, "name") ?? id;
            // For a name like __MSG_appName__ the slice drops the six-character prefix and
            // two-character suffix, leaving appName to look up in the default locale; if that
            // fails, the id is shown.
            if (name.StartsWith("__MSG_") && name.EndsWith("__")) name = Message(ver, Str(m, "default_locale"), name[6..^2]) ?? id;
            // Declared permissions and host permissions are pooled, since Score treats both as
            // plain strings.
            var perms = Strs(m, "permissions").Concat(Strs(m, "host_permissions"));
            // Content script match patterns count too, so a script that runs on every page earns
            // the all-sites risk even without host permissions.
            if (m.TryGetProperty("content_scripts", out var cs) && cs.ValueKind == JsonValueKind.Array)
                perms = perms.Concat(cs.EnumerateArray().SelectMany(c => Strs(c, "matches")).ToList());
            return Score(new ExtensionInfo { Id = id, Name = name }, perms);
        }
        catch { return null; }
    }

    // A "__MSG_key__" name lives in _locales/<default_locale>/messages.json; keys match whatever their case.
    private static string? Message(string ver, string? locale, string key)
    {
        try
        {
            // A manifest without default_locale falls back to the en folder.
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(ver, "_locales", locale ?? "en", "messages.json")), Opts);
            // The first key matching ignoring case wins; a missing file, a missing key or a
            // non-string message gives null.
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) return Str(p.Value, "message");
        }
        catch { }
        return null;
    }

    // Firefox keeps its add-ons in <profile>/extensions.json; built-in and system ones are the browser's own.
    private static void Firefox(string file, List<ExtensionInfo> list)
    {
        try
        {
            // GetProperty throws when addons is absent, and the catch then ends this profile
            // quietly.
            using var doc = JsonDocument.Parse(File.ReadAllText(file), Opts);
            foreach (var a in doc.RootElement.GetProperty("addons").EnumerateArray())
            {
                string loc = Str(a, "location") ?? "";
                // Keeps only entries whose type is extension and that are not shipped with the
                // browser, judged by install location or by the isSystem or isBuiltin flags.
                if (Str(a, "type") != "extension" || loc is "app-builtin" or "app-system-defaults" or "app-system-addons"
                    || (a.TryGetProperty("isSystem", out var s) && s.ValueKind == JsonValueKind.True)
                    || (a.TryGetProperty("isBuiltin", out var b) && b.ValueKind == JsonValueKind.True)) continue;
                string id = Str(a, "id") ?? "";
                // The display name comes from defaultLocale.name; without it the id is shown.
                string? name = a.TryGetProperty("defaultLocale", out var dl) && dl.ValueKind == JsonValueKind.Object ? Str(dl, "name") : null;
                // Granted API permissions and host origins are pooled, just as for manifests.
                var perms = a.TryGetProperty("userPermissions", out var up) && up.ValueKind == JsonValueKind.Object
                    ? Strs(up, "permissions").Concat(Strs(up, "origins")) : Enumerable.Empty<string>();
                list.Add(Score(new ExtensionInfo { Browser = "Firefox", Id = id, Name = name ?? id }, perms));
            }
        }
        catch { }
    }

    private static ExtensionInfo Score(ExtensionInfo e, IEnumerable<string> perms)
    {
        var hits = perms.Select(p => p == "<all_urls>" || System.Text.RegularExpressions.Regex.IsMatch(p, @"^(\*|https?|wss?)://\*/") ? AllSites : p)
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(p => Risks.GetValueOrDefault(p)).OfType<Risk>()
            .OrderByDescending(r => r.Points).ToList();
        // Example: webRequest, webRequestBlocking and cookies sum to 2+3+2 = 7.
        e.Score = hits.Sum(r => r.Points);
        e.Why = hits.Select(r => r.Why).ToList();
        if (e.Why.Count == 0) e.Why.Add("Asks for nothing sensitive.");
        // Six or more is bad, 3 to 5 is mid, below 3 is ok. E.g. tabs alone (1) is ok, and history
        // plus downloads (3) is mid.
        e.Level = e.Score >= 6 ? "bad" : e.Score >= 3 ? "mid" : "ok";
        return e;
    }

    /// <summary>
    /// Null unless the property exists and holds a string, so callers can chain ?? fallbacks.
    /// </summary>
    private static string? Str(JsonElement o, string n) =>
        o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A non-array value and any non-string items are ignored; the strings are collected into a
    /// list at once.
    /// </summary>
    private static IEnumerable<string> Strs(JsonElement o, string n) =>
        o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : Enumerable.Empty<string>();
}
