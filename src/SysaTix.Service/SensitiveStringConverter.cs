/*
 * Reads strings unchanged but writes any non-empty value as a fixed sentinel, so exports hide
 * secrets. SentinelPreserver later swaps that sentinel back to the live value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysaTix.Service;

public sealed class SensitiveStringConverter : JsonConverter<string?>
{
    public const string Sentinel = "***REDACTED***";

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        return reader.GetString();
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        // Null and empty both become JSON null, so an unset secret stays distinct from a masked
        // one.
        if (string.IsNullOrEmpty(value))
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStringValue(Sentinel);
    }

    public static bool IsSentinel(string? value) => value == Sentinel;
}
