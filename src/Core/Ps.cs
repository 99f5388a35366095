using System.Diagnostics;
using System.Text;

namespace VelmeTix.Core;

/// <summary>Runs a PowerShell script in a hidden window and returns what it printed. A script that fails throws
/// with PowerShell's own error text.</summary>
public static class Ps
{
    /// <summary>A single-quoted PowerShell literal; a quote inside is doubled.</summary>
    public static string Q(string s) => "'" + (s ?? "").Replace("'", "''") + "'";

    public static async Task<string> Run(string script, CancellationToken ct = default)
    {
        // Any error stops the script, and its message comes back on stderr as plain text.
        var full = "$ErrorActionPreference = 'Stop'; $ProgressPreference = 'SilentlyContinue'\r\n" +
                   "[Console]::OutputEncoding = [Text.Encoding]::UTF8\r\n" +
                   "try {\r\n" + script + "\r\n} catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
        var enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(full));
        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + enc)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        using var p = Process.Start(psi) ?? throw new Exception("Couldn't start PowerShell.");
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            throw;
        }
        string err = (await se).Trim();
        if (p.ExitCode != 0)
            throw new Exception(err.Length > 0 ? err : $"PowerShell stopped with code {p.ExitCode}.");
        return await so;
    }
}
