using System.Text.Json;
using System.Text.Json.Nodes;

namespace LauncherAvalonia.Capabilities;

/// <summary>
/// One action that takes JSON arguments and answers text: a toolbox tool (one "input" string by
/// default) or a function the AI may call (its InputSchema is a JSON Schema).
/// </summary>
public abstract class Capability
{
    public abstract string Id { get; }
    public abstract string Title { get; }
    public abstract string Description { get; }
    public abstract string Category { get; }
    public abstract string[] Keywords { get; }

    public virtual JsonObject InputSchema => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject { ["input"] = new JsonObject { ["type"] = "string" } },
        ["required"] = new JsonArray("input"),
    };

    public abstract Task<CapabilityResult> ExecuteAsync(JsonElement args);

    /// <summary>The named string argument; "" when args is no object or the value is missing, null or not a string.</summary>
    protected static string GetStr(JsonElement args, string name)
        => args.ValueKind == JsonValueKind.Object
           && args.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}

public sealed class CapabilityResult
{
    public bool IsError { get; private init; }
    public string Content { get; private init; } = "";

    public static CapabilityResult Text(string content) => new() { Content = content ?? "" };
    public static CapabilityResult Error(string message) => new() { IsError = true, Content = message ?? "" };
}
