using System.Text.Json;

namespace Galveno;

/// <summary>Small helpers for reading optional strings from dynamic progress and report JSON.</summary>
internal static class JsonElementExtensions
{
    public static string? GetStringOrNull(this JsonElement item, string name)
    {
        // Returns null for non-object items, a missing property, or any non-string value such as
        // JSON null or a number.
        if (item.ValueKind != JsonValueKind.Object ||
            !item.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.String) return null;
        return property.GetString();
    }
}
