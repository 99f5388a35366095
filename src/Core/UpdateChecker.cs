using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelmeTix.Core;

public class UpdateInfo
{
    public Version Version;
    public string Url;
    public string Sha256;
    public string Notes;
    public long Size;
}

/// <summary>Self-updating: the app checks the update feed (with a URL that changes every check), downloads the installer's .exe into
/// its temp folder, verifies it against the feed's sha256 (refuses it on a mismatch), and runs it silently.</summary>
public static class Updater
{
    public const string FeedUrl = "https://downloads.example/app/latest.json";
    private const string TrustedPrefix = "https://downloads.example/app/"; // the only place an update may come from

    public static Version Current
    {
        get
        {
            var v = typeof(Updater).Assembly.GetName().Version ?? new System.Version(0, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    private static HttpClient NewClient(TimeSpan timeout)
    {
        var c = new HttpClient { Timeout = timeout };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"VelmeTix/{Current}");
        return c;
    }

    /// <summary>Fetches latest.json; null when the feed holds no newer version.</summary>
    public static async Task<UpdateInfo?> Check()
    {
        using var http = NewClient(TimeSpan.FromSeconds(20));
        string feed = await http.GetStringAsync(FeedUrl + "?t=" + DateTime.UtcNow.Ticks);
        using var doc = JsonDocument.Parse(feed);
        var root = doc.RootElement;
        if (!Version.TryParse(Str(root, "version"), out var v)) throw new Exception("The update information is unreadable.");
        v = new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        if (v <= Current) return null;
        string? url = Str(root, "url"), sha = Str(root, "sha256");
        if (url == null || !url.StartsWith(TrustedPrefix, StringComparison.OrdinalIgnoreCase)
            || !url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(sha))
            throw new Exception("The update information doesn't look right, so it was ignored.");
        return new UpdateInfo
        {
            Version = v, Url = url, Sha256 = sha.Trim().ToLowerInvariant(),
            Notes = Str(root, "notes") ?? "",
            Size = root.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0,
        };
    }

    /// <summary>Downloads the installer into the app's temp folder, checks its sha256, then runs it silently; the installer
    /// closes the running app itself.</summary>
    public static async Task DownloadAndRun(UpdateInfo info, IProgress<int>? progress)
    {
        Directory.CreateDirectory(AppPaths.TempDir);
        string file = Path.Combine(AppPaths.TempDir, $"VelmeTix-Setup-{info.Version}.exe");

        using (var http = NewClient(TimeSpan.FromMinutes(15)))
        using (var resp = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? info.Size;
            using var src = await resp.Content.ReadAsStreamAsync();
            using var dst = File.Create(file);
            var buf = new byte[81920];
            long done = 0; int last = -1;
            for (int n; (n = await src.ReadAsync(buf.AsMemory())) > 0;)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (total > 0)
                {
                    int pct = (int)(done * 100 / total);
                    if (pct != last) { last = pct; progress?.Report(pct); }
                }
            }
        }
        using (var dst = File.OpenRead(file))
        {
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(dst)).ToLowerInvariant();
            if (actual != info.Sha256)
            {
                dst.Dispose();   // Windows won't delete a file that is still open
                try { File.Delete(file); } catch { }
                throw new Exception("The download didn't match its fingerprint, so it was deleted and not installed.");
            }
        }
        Process.Start(new ProcessStartInfo(file, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS") { UseShellExecute = true });
    }

    private static string? Str(JsonElement o, string n) =>
        o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
