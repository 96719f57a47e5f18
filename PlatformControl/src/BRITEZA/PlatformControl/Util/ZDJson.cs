using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRITEZA.PlatformControl.Util;

/// <summary>
/// The library's JSON vocabulary for its settings blocks: enums by name, property names as
/// declared, read case-insensitively. Shared so copies and comparisons write identical text.
/// </summary>
public static class ZDJson
{
    public static JsonSerializerOptions Options { get; } = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
