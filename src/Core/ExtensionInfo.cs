using System.Text.Json;

namespace VelmeTix.Core;

public class ExtensionInfo
{
    public string Browser;
    public string Id;
    public string Name;
    public string Level;
    public int Score;
    public List<string> Why = new();
}
