/*
 * One shared set of System.Text.Json options: indented output, property names matched regardless
 * of case, and enums written as names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelteRo.Services;

/// <summary>The house JSON options.</summary>
public static class WireJson
{
    /// <summary>
    /// Enums travel as their names, so reordering enum members leaves existing JSON readable.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
