using System.Text.Json.Nodes;

namespace HydroStudio;

/// <summary>Short names for elements in undo labels and pick lists.</summary>
internal static class UndoDescriber
{
    /// <summary>"id (kind)" for a network element; the name stands in for a missing id, and
    /// "#n" (1-based) for both.</summary>
    public static string NetworkElementLabel(JsonObject element, int index)
    {
        string? Str(string key) => element[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
        string label = Str("id") ?? Str("name") ?? $"#{index + 1}";
        return Str("kind") is { } kind ? $"{label} ({kind})" : label;
    }
}
