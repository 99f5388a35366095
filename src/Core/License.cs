using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace VelmeTix.Core;

/// <summary>The Premium licence: a key the vendor's licence API has confirmed. Only the server's answer makes a key
/// Premium; what it last said is kept in a file so the app and its tasks work offline for a while.</summary>
public class License
{
    public string Key = "";
    public string PlanName = "";
    public int Devices;
    public string Status = "";
    /// <summary>When the server last confirmed the key as active.</summary>
    public DateTime? Confirmed;

    private const string Api = "https://vendor.example/api/license.php";
    /// <summary>How long a confirmation lasts without another check.</summary>
    private static readonly TimeSpan Grace = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    private static string FilePath => Path.Combine(AppPaths.DataDir, "license.json");

    public static License Load()
    {
        try { return JsonSerializer.Deserialize<License>(File.ReadAllText(FilePath), Json) ?? new License(); }
        catch { return new License(); }
    }

    public static bool IsPremium(License? lic = null)
    {
        lic ??= Load();
        return lic.Key != "" && lic.Status == "active" && lic.Confirmed is { } c && DateTime.Now - c < Grace && c <= DateTime.Now;
    }

    /// <summary>A Premium key (ELLENIA-XXXX-...), as opposed to an invite code (SHIELD-...).</summary>
    public static bool IsKey(string s) => (s ?? "").Trim().StartsWith("ELLENIA-", StringComparison.OrdinalIgnoreCase);

    public static Task<(License State, string Message, bool Ok)> Activate(string key) =>
        Ask(new { action = "activate", key = key.Trim(), device = Environment.MachineName });

    public static Task<(License State, string Message, bool Ok)> Redeem(string code, string email) =>
        Ask(new { action = "redeem", code = code.Trim(), email = email.Trim(), device = Environment.MachineName });

    /// <summary>Asks the server about the stored key again; without an answer nothing changes.</summary>
    public static async Task<License> Refresh()
    {
        var lic = Load();
        if (lic.Key == "") return lic;
        return (await Ask(new { action = "check", key = lic.Key, device = Environment.MachineName })).State;
    }

    /// <summary>Forgets the key on this PC.</summary>
    public static void Remove()
    {
        try { File.Delete(FilePath); } catch { }
    }

    private static async Task<(License State, string Message, bool Ok)> Ask(object request)
    {
        JsonElement o;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("VelmeTix-Windows");
            var resp = await http.PostAsJsonAsync(Api, request);
            o = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone();
        }
        catch
        {
            return (Load(), "Couldn't reach vendor.example. Check your internet.", false);
        }
        string Str(string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        bool ok = o.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
        string error = Str("error") is { Length: > 0 } e ? e : "That key wasn't accepted.";
        var lic = Load();
        // The server names the key it answers for. A refused key is stored only when it is the one
        // already kept, so that a cancelled, suspended, expired or revoked key keeps its status.
        if (!ok && (lic.Key == "" || Str("key") != lic.Key || Str("status") == "")) return (lic, error, false);
        lic.Key = Str("key");
        lic.Status = Str("status");
        if (ok)
        {
            lic.PlanName = Str("plan");
            lic.Devices = o.TryGetProperty("devices", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 1;
            if (lic.Status == "active") lic.Confirmed = DateTime.Now;
        }
        Directory.CreateDirectory(AppPaths.DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(lic, Json));
        ok = IsPremium(lic);
        return (lic, ok ? $"{lic.PlanName} is on. Thank you!" : error, ok);
    }
}
