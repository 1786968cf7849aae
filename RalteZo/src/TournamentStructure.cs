/*
 * Reads a tournament description from JSON: a name plus divisions, each with a division enum value
 * and its named teams. Blank input yields null. Unlike the feed parser, malformed JSON is not
 * caught here, so a JsonException reaches the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using static RalteZo.RalteZo;

namespace RalteZo
{
    /// <summary>
    /// Describes the division and team composition of a tournament.
    /// </summary>
    public sealed class TournamentStructure
    {
        /// <summary>
        /// JsonStringEnumConverter lets "division" be written as the enum member name, and it also
        /// accepts numeric values by default.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() },
        };

        public static TournamentStructure? Parse(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            // Returns null when the JSON is the literal null.
            return JsonSerializer.Deserialize<TournamentStructure>(json, JsonOptions);
        }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("divisions")]
        public List<TournamentDivision> Divisions { get; set; } = new();
    }

    /// <summary>A single division within a tournament.</summary>
    public sealed class TournamentDivision
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// A division object without a "division" property keeps None.
        /// </summary>
        [JsonPropertyName("division")]
        public DivisionIDEnum Division { get; set; } = DivisionIDEnum.None;

        [JsonPropertyName("teams")]
        public List<TournamentTeam> Teams { get; set; } = new();
    }

    /// <summary>A single team within a division.</summary>
    public sealed class TournamentTeam
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }
}
