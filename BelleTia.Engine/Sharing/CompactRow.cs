using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelleTia.Engine.Sharing;

/// <summary>
/// A single row kept as its raw JSON text, so it round-trips through
/// serialization byte-for-byte without being re-shaped.
/// </summary>
[JsonConverter(typeof(CompactRowConverter))]
public readonly record struct CompactRow(string Json);

/// <summary>
/// Reads any JSON value into a <see cref="CompactRow"/> as raw text and
/// writes it back out unchanged.
/// </summary>
public sealed class CompactRowConverter : JsonConverter<CompactRow>
{
    public override CompactRow Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // GetRawText copies the value into a string before the document is disposed. The row
        // therefore holds nothing tied to the parse.
        using var document = JsonDocument.ParseValue(ref reader);
        return new CompactRow(document.RootElement.GetRawText());
    }

    public override void Write(Utf8JsonWriter writer, CompactRow value, JsonSerializerOptions options)
    {
        // Input validation stays on, so a malformed Json string throws here instead of producing
        // broken output.
        writer.WriteRawValue(value.Json, skipInputValidation: false);
    }
}
