using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelmeTix.Core;

public class IdBreach
{
    public string Name = "";
    /// <summary>yyyy-mm-dd</summary>
    public string Date = "";
    public long Accounts;
    public List<string> Leaked = new();
    public List<string> Advice = new();
}

public class IdResult
{
    public bool Ok;
    public string? Error;
    public string? Message;
    public string Token = "";
    /// <summary>"high", "medium", "low"; anything else is all clear.</summary>
    public string Risk = "";
    public int Count;
    public int Passwords;
    public List<IdBreach> Breaches = new();
}

/// <summary>Identity watch: breach lookup by email through the vendor's identity API (an emailed code proves the address and
/// earns a token kept on this PC), and the password-leak check, which sends only the first five hex digits of the password's SHA-1.</summary>
public static class Identity
{
    private const string Api = "https://vendor.example/api/identity.php";
    private const string RangeApi = "https://api.pwnedpasswords.com/range/";
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

    private static string FilePath => Path.Combine(AppPaths.DataDir, "identity.json");

    private record Saved(string Email, string Token);

    private static HttpClient Http()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("VelmeTix-Windows");
        return c;
    }

    /// <summary>Whether the identity service answers.</summary>
    public static async Task<bool> Enabled()
    {
        try
        {
            using var http = Http();
            using var doc = JsonDocument.Parse(await http.GetStringAsync(Api + "?action=status"));
            return doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }

    /// <summary>The saved email and token, "" when none.</summary>
    public static (string Email, string Token) Load()
    {
        try
        {
            var s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath));
            return (s?.Email ?? "", s?.Token ?? "");
        }
        catch { return ("", ""); }
    }

    public static void Save(string email, string token)
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new Saved(email, token)));
    }

    /// <summary>Forgets the saved email and token on this PC.</summary>
    public static void Forget()
    {
        try { File.Delete(FilePath); } catch { }
    }

    public static Task<IdResult> SendCode(string email) => Ask(new { action = "send", email = Clean(email) });

    /// <summary>Checks the emailed code; the result carries the breaches and a token for later checks.</summary>
    public static Task<IdResult> Verify(string email, string code) =>
        Ask(new { action = "verify", email = Clean(email), code = (code ?? "").Trim() });

    public static Task<IdResult> Check(string email, string token) =>
        Ask(new { action = "check", email = Clean(email), token = token ?? "" });

    private static string Clean(string email) => (email ?? "").Trim().ToLowerInvariant();

    private static async Task<IdResult> Ask(object request)
    {
        try
        {
            using var http = Http();
            var resp = await http.PostAsJsonAsync(Api, request);
            var r = JsonSerializer.Deserialize<IdResult>(await resp.Content.ReadAsStringAsync(), Json) ?? new IdResult();
            if (!r.Ok) r.Error ??= "That didn't work. Try again.";
            return r;
        }
        catch
        {
            return new IdResult { Error = "Couldn't reach vendor.example. Check your internet." };
        }
    }

    /// <summary>How often the password was seen in leaks, null when it can't tell. Only the first five hex digits of its
    /// SHA-1 leave this PC; the answer lists every leaked hash suffix in that range, and the match is made here.</summary>
    public static async Task<long?> PasswordLeaks(string password)
    {
        string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password ?? "")));
        try
        {
            using var http = Http();
            string body = await http.GetStringAsync(RangeApi + hash[..5]);
            foreach (string line in body.Split('\n'))
            {
                var p = line.Trim().Split(':');
                if (p.Length == 2 && p[0].Equals(hash[5..], StringComparison.OrdinalIgnoreCase))
                    return long.TryParse(p[1], out long n) ? n : null;
            }
            return 0;
        }
        catch { return null; }
    }
}
