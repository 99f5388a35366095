namespace VelmeTix.Core;

public class HistoryEntry
{
    public DateTime Start;
    public DateTime? End;
    public string Type;
    public int Threats;
}
