/*
 * Shared serializer settings: property names are written in lower snake case and matched
 * regardless of case when read back.
 */
using System.Text.Json;

namespace Breeze.Core;

/// <summary>
/// Snake-case JSON options, matched case-insensitively when reading; the tokens file is written with them.
/// </summary>
public static class Json
{
    public static JsonSerializerOptions Options { get; } = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };
}
