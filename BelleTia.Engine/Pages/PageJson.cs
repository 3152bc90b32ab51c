using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelleTia.Engine.Pages;

// The two JsonSerializerOptions /api/ traffic goes through (define once, use everywhere).
// Options is the display config: camelCase, enums as words, case-insensitive named floats.
// Query reads numbers from quoted strings.
public static class PageJson {
    // AllowNamedFloatingPointLiterals takes Infinity/NaN values.
    public static readonly JsonSerializerOptions Options = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// Copies Options, then replaces NumberHandling instead of adding to it. Query therefore
    /// accepts "5" for a number but no longer takes the NaN or Infinity literals.
    /// </summary>
    public static readonly JsonSerializerOptions Query = new(Options) {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
}
