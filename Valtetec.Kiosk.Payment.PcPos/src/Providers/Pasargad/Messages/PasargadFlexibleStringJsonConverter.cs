/*
 * Lets a nullable string property read a JSON string, number, boolean or null as text, and writes
 * it back only as a JSON string or null, so a number read in is written out quoted.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;

/// <summary>
/// Converts flexible JSON values into nullable strings.
/// </summary>
public sealed class PasargadFlexibleStringJsonConverter : JsonConverter<string?>
{
    /// <inheritdoc />
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Integers are tried first, so 42 becomes "42" while 1.50 falls to decimal as "1.50"; true
        // becomes "True", and objects, arrays or numbers fitting neither type throw.
        return reader.TokenType switch
        {
            JsonTokenType.Null => null,
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number when reader.TryGetInt64(out var longValue)
                => longValue.ToString(CultureInfo.InvariantCulture),
            JsonTokenType.Number when reader.TryGetDecimal(out var decimalValue)
                => decimalValue.ToString(CultureInfo.InvariantCulture),
            JsonTokenType.True => bool.TrueString,
            JsonTokenType.False => bool.FalseString,
            _ => throw new JsonException($"Cannot convert JSON token {reader.TokenType} to string.")
        };
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        // Null is written as JSON null, not as an empty string.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(value);
    }
}
