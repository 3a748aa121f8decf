/*
 * Represents a single offset or an inclusive offset range, read from JSON either as a number or as
 * a string such as 0x10-0x20, and written back in the same two forms.
 */
using System.Text.Json.Serialization;

namespace Rentador.Rando.Data
{
    [JsonConverter(typeof(OffsetSpecConverter))]
    public readonly record struct OffsetSpec(int Start, int End)
    {
        /// <summary>
        /// A single offset is stored with End equal to Start, so only a real range reports true.
        /// </summary>
        public bool IsRange => End != Start;

        public bool Contains(int offset) => offset >= Start && offset <= End;

        public override string ToString()
            => IsRange ? $"0x{Start:X}-0x{End:X}" : $"0x{Start:X}";

        public static OffsetSpec Parse(string text)
        {
            // The search starts at index 1 so that a leading minus sign is not taken as the range
            // separator.
            var dash = text.IndexOf('-', 1);

            if (dash > 0)
                return new OffsetSpec(ParseNumber(text[..dash]), ParseNumber(text[(dash + 1)..]));

            var start = ParseNumber(text);
            return new OffsetSpec(start, start);
        }

        /// <summary>
        /// Accepts decimal or a hex number with a 0x prefix in either case, using the invariant
        /// culture; spaces are trimmed first, so "0x1A - 0x20" parses as 26 to 32.
        /// </summary>
        private static int ParseNumber(string s)
        {
            s = s.Trim();
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(s.AsSpan(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture)
                : int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    internal sealed class OffsetSpecConverter : JsonConverter<OffsetSpec>
    {
        public override OffsetSpec Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
            => reader.TokenType switch
            {
                System.Text.Json.JsonTokenType.String => OffsetSpec.Parse(reader.GetString()!),
                System.Text.Json.JsonTokenType.Number => new OffsetSpec(reader.GetInt32(), reader.GetInt32()),
                _ => throw new System.Text.Json.JsonException($"Expected an offset, got {reader.TokenType}."),
            };

        public override void Write(System.Text.Json.Utf8JsonWriter writer, OffsetSpec value, System.Text.Json.JsonSerializerOptions options)
        {
            // Writing a range as a string and a single offset as a number lets Read load either
            // form back.
            if (value.IsRange) writer.WriteStringValue(value.ToString());
            else writer.WriteNumberValue(value.Start);
        }
    }
}
