/*
 * Connects this PC to a VPN server node by driving the WireGuard command-line tools and a JSON
 * HTTP API. Connect checks the premium license and installs the engine through InstallWireGuard
 * when needed. It then gets a device keypair from Keys, posts the public key to the API, writes
 * the returned settings into a config file and installs that file as a tunnel service. Disconnect
 * removes the service and tells the API. The config, the private key and the last chosen server
 * live in a vpn folder under the app data folder, and LockFolder resets that folder's permissions
 * before any key is read or written.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelmeTix.Core;

/// <summary>
/// One entry of the API's servers list, mapped from the lowercase JSON property names.
/// </summary>
public class VpnServer
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("location")]
    public string Location { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("online")]
    public bool Online { get; set; }
}

/// <summary>ELLENIA VPN, a Windows client for the nodes. WireGuard is the engine: this installs the official engine if it isn't
/// already on the machine, pulls a config from the ELLENIA VPN API, and runs it as a WireGuard tunnel service.</summary>
public static class VpnClient
{
    private const string Api = "https://vendor.example/api/vpn.php";
    /// <summary>
    /// Must match ConfPath's file name, because the service that /installtunnelservice creates is
    /// named after the config file and IsConnected looks it up by this name.
    /// </summary>
    private const string Tunnel = "ELLENIA";
    private static readonly string WgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");

    private static string Dir => Path.Combine(AppPaths.DataDir, "vpn");
    private static string ConfPath => Path.Combine(Dir, "ELLENIA.conf");
    private static string KeyPath => Path.Combine(Dir, "private.key");
    private static string StatePath => Path.Combine(Dir, "state.json");
    private static string WireGuardExe => Path.Combine(WgDir, "wireguard.exe");
    private static string WgExe => Path.Combine(WgDir, "wg.exe");

    /// <summary>
    /// Both executables are needed: wireguard.exe manages the tunnel service and wg.exe makes keys.
    /// </summary>
    public static bool Installed => File.Exists(WireGuardExe) && File.Exists(WgExe);

    public record SavedState(string Server, string ServerName);

    /// <summary>
    /// Returns an empty state when the file is missing, unreadable or holds JSON null, so callers
    /// never get null.
    /// </summary>
    public static SavedState Saved()
    {
        try { return JsonSerializer.Deserialize<SavedState>(File.ReadAllText(StatePath)) ?? new("", ""); }
        catch { return new("", ""); }
    }

    private static HttpClient Http(int seconds = 20)
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(seconds) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("VelmeTix-Windows");
        return c;
    }

    /// <summary>
    /// Null reports any failure (network, bad JSON, no servers property), while an empty list means
    /// the API answered with no servers.
    /// </summary>
    public static async Task<List<VpnServer>?> Servers()
    {
        try
        {
            using var http = Http(12);
            using var doc = JsonDocument.Parse(await http.GetStringAsync(Api + "?action=servers"));
            return JsonSerializer.Deserialize<List<VpnServer>>(doc.RootElement.GetProperty("servers")) ?? new();
        }
        catch { return null; }
    }

    /// <summary>Whether the ELLENIA tunnel service is running.</summary>
    public static bool IsConnected()
    {
        try
        {
            // A missing service throws here and counts as not connected.
            using var sc = new ServiceController("WireGuardTunnel$" + Tunnel);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch { return false; }
    }

    /// <summary>
    /// Any stdin text is written and the stream closed before output is read, so a tool such as wg
    /// pubkey sees end of input. Standard output and standard error are joined and trimmed into one
    /// string.
    /// </summary>
    private static async Task<(int Code, string Output)> Run(string exe, string args, string? stdin = null)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = stdin != null,
        };
        using var p = Process.Start(psi)!;
        if (stdin != null)
        {
            await p.StandardInput.WriteAsync(stdin);
            p.StandardInput.Close();
        }
        string output = await p.StandardOutput.ReadToEndAsync();
        string err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, (output + err).Trim());
    }

    /// <summary>Installs the official WireGuard engine silently if it isn't on the machine (latest release, as listed in the engine's own
    /// directory). The download must verify as signed by WireGuard LLC before it's run.</summary>
    public static async Task<string?> InstallWireGuard(IProgress<string>? progress)
    {
        if (Installed) return null;
        progress?.Report("Downloading the WireGuard engine...");
        // Every architecture other than Arm64 gets the amd64 installer.
        string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "amd64";
        // Fallback file name kept when the release listing can't be fetched or holds no match.
        string name = "wireguard-" + arch + "-0.5.3.msi";
        try
        {
            using var http = Http(120);
            try
            {
                string listing = await http.GetStringAsync("https://download.wireguard.com/windows-client/");
                // Versions are compared as Version, so 0.5.10 ranks above 0.5.9; a version that
                // doesn't parse ranks as 0.0.
                var best = Regex.Matches(listing, @"wireguard-" + arch + @"-(\d+(?:\.\d+)+)\.msi")
                    .Select(m => (m.Value, Ver: Version.TryParse(m.Groups[1].Value, out var v) ? v : new Version(0, 0)))
                    .OrderByDescending(x => x.Ver).FirstOrDefault();
                // With no match, FirstOrDefault gives a default tuple whose Value is null, so the
                // fallback name stays.
                if (best.Value != null) name = best.Value;
            }
            catch { /* keep the known-good version */ }
            string msi = Path.Combine(Path.GetTempPath(), name);
            var bytes = await http.GetByteArrayAsync("https://download.wireguard.com/windows-client/" + name);
            await File.WriteAllBytesAsync(msi, bytes);

            progress?.Report("Checking the download's signature...");
            // The script prints "Status|Subject". Installation goes on only for a Valid status
            // with the expected signer in the subject; otherwise the file is deleted and the
            // reason is returned.
            string sig = await Ps.Run(
                "$s = Get-AuthenticodeSignature -FilePath " + Ps.Q(msi) + "; \"$($s.Status)|$($s.SignerCertificate.Subject)\"");
            if (!sig.StartsWith("Valid|") || !sig.Contains("WireGuard LLC"))
            {
                try { File.Delete(msi); } catch { }
                return "The WireGuard download didn't have a valid WireGuard LLC signature, so it wasn't installed.";
            }

            progress?.Report("Installing the WireGuard engine...");
            // /qn installs with no UI. Success is judged afterwards by Installed, not by the exit
            // code, which only appears in the error message.
            int code = (await Run("msiexec.exe", "/i \"" + msi + "\" /qn DO_NOT_LAUNCH=1")).Code;
            try { File.Delete(msi); } catch { }
            if (!Installed) return $"WireGuard didn't install (code {code}). Try again, or install it from wireguard.com.";
            return null;
        }
        catch (Exception e)
        {
            // Failures come back as text rather than exceptions, which fits Connect's contract of
            // null or a reason.
            return "Couldn't download WireGuard: " + e.Message;
        }
    }

    /// <summary>Locks the VPN working folder down: Administrators and SYSTEM only.</summary>
    private static async Task LockFolder()
    {
        Directory.CreateDirectory(Dir);
        // /inheritance:r drops inherited entries and /grant:r replaces existing grants for the two
        // accounts; (OI)(CI) passes the same rights to files and subfolders.
        await Run("icacls.exe", "\"" + Dir + "\" /inheritance:r /grant:r *S-1-5-32-544:(OI)(CI)F /grant:r *S-1-5-18:(OI)(CI)F");
    }

    /// <summary>This device's keypair, generated on first connect; the private half never leaves this PC.</summary>
    private static async Task<(string Priv, string Pub)> Keys()
    {
        // The folder is locked before the key file is read or created, so the private key is never
        // written into a folder with looser rights.
        await LockFolder();
        string? priv = null;
        try { priv = File.ReadAllText(KeyPath).Trim(); } catch { }
        // A missing or empty key file makes wg genkey create a new key, which is saved. The public
        // key is not stored; it is derived again on each call by piping the private key to wg
        // pubkey.
        if (string.IsNullOrEmpty(priv))
        {
            priv = (await Run(WgExe, "genkey")).Output.Trim();
            File.WriteAllText(KeyPath, priv);
        }
        string pub = (await Run(WgExe, "pubkey", priv + "\n")).Output.Trim();
        return (priv, pub);
    }

    /// <summary>Connects to a server node: installs WireGuard if needed, registers this device's public key, writes the config and installs
    /// it as a tunnel service. Returns null on success, or the reason why not.</summary>
    public static async Task<string?> Connect(string serverId, string serverName, IProgress<string>? progress)
    {
        var lic = License.Load();
        if (!License.IsPremium(lic)) return "The VPN comes with ELLENIA Premium.";
        if (await InstallWireGuard(progress) is { } werr) return werr;
        progress?.Report("Connecting...");
        var (priv, pub) = await Keys();
        // A WireGuard public key is 32 bytes in base64, which is 44 characters; any other length
        // means wg printed something other than a key.
        if (pub.Length != 44) return "Couldn't make this PC's VPN key. Try again.";

        JsonElement o;
        try
        {
            using var http = Http(20);
            var resp = await http.PostAsJsonAsync(Api, new
            {
                action = "connect", key = lic.Key, server = serverId,
                pubkey = pub, device = "Windows " + Environment.MachineName,
            });
            // Clone gives an element that no longer depends on the parsed document.
            o = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.Clone();
        }
        catch
        {
            return "Couldn't reach vendor.example. Check your internet.";
        }
        // A missing ok, or ok false, returns the server's error text when one is given, or a
        // generic message.
        if (!o.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            return o.TryGetProperty("error", out var e) ? e.GetString() : "Couldn't connect.";

        // Each setting is copied raw from the response through Value, so a numeric keepalive of 25
        // is written as 25.
        string conf =
            "[Interface]\r\n" +
            $"PrivateKey = {priv}\r\nAddress = {Value("address", o)}\r\nDNS = {Value("dns", o)}\r\n\r\n" +
            "[Peer]\r\n" +
            $"PublicKey = {Value("server_pubkey", o)}\r\nEndpoint = {Value("endpoint", o)}\r\n" +
            $"AllowedIPs = {Value("allowed_ips", o)}\r\nPersistentKeepalive = {Value("keepalive", o)}\r\n";

        await File.WriteAllTextAsync(ConfPath, conf);
        // The chosen server is saved before the tunnel is started, so Saved reports it even if the
        // start fails.
        File.WriteAllText(StatePath, JsonSerializer.Serialize(new SavedState(serverId, serverName)));

        // switching nodes while connected: the old tunnel goes first
        if (IsConnected() || ServiceExists())
        {
            // The old service is removed first and given a short pause before the new one is
            // installed under the same name.
            await Run(WireGuardExe, "/uninstalltunnelservice " + Tunnel);
            await Task.Delay(1500);
        }
        var (code, output) = await Run(WireGuardExe, "/installtunnelservice \"" + ConfPath + "\"");
        // Polls up to 20 times at 500 ms, about 10 seconds, for the service to reach Running.
        for (int i = 0; i < 20 && !IsConnected(); i++) await Task.Delay(500);
        return IsConnected() ? null : $"The VPN didn't start (code {code}). {output}".Trim();
    }

    private static bool ServiceExists()
    {
        try
        {
            using var sc = new ServiceController("WireGuardTunnel$" + Tunnel);
            // Reading Status throws when no service has that name, so a successful read shows the
            // service exists in any state.
            _ = sc.Status;
            return true;
        }
        catch { return false; }
    }

    public static async Task Disconnect()
    {
        // Removing the service comes first and doesn't depend on the API call below succeeding.
        if (Installed) await Run(WireGuardExe, "/uninstalltunnelservice " + Tunnel);
        try
        {
            var lic = License.Load();
            // The public key identifies this device to the API; calling Keys here creates a new
            // keypair if none is stored.
            string pub = (await Keys()).Pub;
            using var http = Http(10);
            await http.PostAsJsonAsync(Api, new { action = "disconnect", key = lic.Key, pubkey = pub });
        }
        catch { } // the tunnel's gone either way
    }

    /// <summary>
    /// GetProperty throws when the key is missing; ToString gives unquoted text for strings and the
    /// raw text for numbers.
    /// </summary>
    private static string Value(string k, JsonElement o) => o.GetProperty(k).ToString();
}
