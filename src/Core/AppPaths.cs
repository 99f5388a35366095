/*
 * Computes the fixed locations the program uses: a data folder under the machine-wide application
 * data directory, the files inside it, the system hosts file, and two task-scheduler folder names.
 * Call Ensure before writing into the data folder; it creates the folder and, once, seeds the
 * history file.
 */
namespace VelmeTix.Core;

/// <summary>Where VelmeTix keeps its data.</summary>
public static class AppPaths
{
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelmeTix");

    /// <summary>Windows' real hosts file.</summary>
    public static readonly string Hosts = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\drivers\etc\hosts");

    public static string History => Path.Combine(DataDir, "history.json");

    public static string Blocklist => Path.Combine(DataDir, "blocklist.txt");

    public static string MalwareHosts => Path.Combine(DataDir, "malware-hosts.txt");

    public static string BlocklistMeta => Path.Combine(DataDir, "blocklist.meta.json");

    /// <summary>A copy of the hosts file.</summary>
    public static string HostsBackup => Path.Combine(DataDir, "hosts.backup");

    public static string TempDir => Path.Combine(DataDir, "tmp");

    public const string TaskPath = @"\VelmeTix\";
    public const string OldTaskPath = @"\ZAFEM Shield\";

    public static void Ensure()
    {
        Directory.CreateDirectory(DataDir);
        // An existing history file is never overwritten, so the seeding below runs only while none
        // exists.
        if (File.Exists(History)) return;
        var oldDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // Looks for a history.json in another folder under common application data and copies the
        // first one found; copy errors are swallowed, so a failure leaves no history file.
        foreach (var f in new[] { Path.Combine(oldDir, "DALVOVIK Shield", "history.json") })
        {
            try { if (File.Exists(f)) { File.Copy(f, History); break; } } catch { }
        }
    }
}
