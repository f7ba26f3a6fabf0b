using System.Text.Json;
using System.Text.Json.Serialization;

namespace Until.Services;

/// <summary>
/// Lenient DateTime converter for the settings file.
///
/// Text ending in Z is read as UTC and converted to local wall time;
/// text with another offset keeps its own clock time; offset-less text
/// is kept as wall time verbatim. Values are always written in the
/// plain wall-time form.
/// </summary>
public sealed class WallClockDateTimeConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// FFFFFFF drops trailing zero fractions, so whole seconds write as "2025-01-02T08:00:00" with
    /// no offset and no Z.
    /// </summary>
    private const string Pattern = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF";

    public override DateTime Read(ref Utf8JsonReader reader,
        Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("A date must be a string.");

        // A JSON null reads as empty and is rejected below.
        var raw = (reader.GetString() ?? "").Trim();
        if (raw.Length == 0)
            throw new JsonException("Empty date.");

        // Z suffix -> UTC, converted to local wall time.
        if (raw.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
            && DateTimeOffset.TryParse(raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var z))
        {
            // Z time converted to this machine's zone; for example 12:00Z becomes 13:00 at UTC+1,
            // with Kind cleared.
            return DateTime.SpecifyKind(
                z.LocalDateTime, DateTimeKind.Unspecified);
        }

        // Text with another offset keeps its clock time and drops the offset; offset-less text is
        // taken as local and kept unchanged.
        if (DateTimeOffset.TryParse(raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out var withOffset))
        {
            return DateTime.SpecifyKind(
                withOffset.DateTime, DateTimeKind.Unspecified);
        }

        // Last resort: a plain DateTime parse, kept as wall time.
        if (DateTime.TryParse(raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var wall))
        {
            return DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        }

        throw new JsonException("Unreadable date.");
    }

    public override void Write(Utf8JsonWriter writer,
        DateTime value, JsonSerializerOptions options)
    {
        // Kind and offset are not written, so a UTC value is saved with its UTC clock time as if
        // it were local.
        writer.WriteStringValue(value.ToString(Pattern,
            System.Globalization.CultureInfo.InvariantCulture));
    }
}
