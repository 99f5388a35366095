/*
 * Stores scan records as a JSON array of HistoryEntry in AppPaths.History, serializing fields
 * because IncludeFields is set. Add reads the whole file, appends one entry and rewrites it. A
 * missing or unreadable file loads as empty, so the next Add replaces it.
 */
namespace VelmeTix.Core;

public class HistoryEntry
{
    public DateTime Start;
    public DateTime? End;
    public string Type;
    public int Threats;
}

/// <summary>The scan log in AppPaths.History.</summary>
public static class HistoryStore
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { IncludeFields = true };

    public static List<HistoryEntry> Load()
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(AppPaths.History), Json) ?? new(); }
        catch { return new List<HistoryEntry>(); }
    }

    /// <summary>Records a finished scan.</summary>
    public static void Add(HistoryEntry entry)
    {
        var list = Load();
        list.Add(entry);
        Directory.CreateDirectory(AppPaths.DataDir);
        File.WriteAllText(AppPaths.History, System.Text.Json.JsonSerializer.Serialize(list, Json));
    }
}
