/*
 * Turns a JSON array of division rows, each holding its teams, into objects and finds a team's
 * logo URL within one division. Parse returns an empty list for blank, null or malformed JSON, so
 * FindTeamLogoUrl can run on its result without null checks. The lookup matches the division by
 * enum name and then the team by trimmed name, both ignoring case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using static RalteZo.RalteZo;

namespace RalteZo
{
    /// <summary>
    /// Parses the Beltalin teams feed and resolves a team name to its TeamLogoURL.
    /// </summary>
    public sealed class BeltalinTeamsFeed
    {
        /// <summary>
        /// Lets the feed use any casing for property names, contain comments and end lists with
        /// trailing commas.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        public static List<BeltalinDivisionEntry> Parse(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new List<BeltalinDivisionEntry>();
            try
            {
                // A JSON literal null deserializes to null, which is replaced by an empty list.
                return JsonSerializer.Deserialize<List<BeltalinDivisionEntry>>(json, JsonOptions) ?? new List<BeltalinDivisionEntry>();
            }
            catch (JsonException)
            {
                // Malformed JSON is swallowed and reads as a feed with no divisions.
                return new List<BeltalinDivisionEntry>();
            }
        }

        public static string? FindTeamLogoUrl(IEnumerable<BeltalinDivisionEntry> divisions, DivisionIDEnum division, string? teamName)
        {
            if (string.IsNullOrWhiteSpace(teamName))
                return null;

            // The feed's Division strings must spell the enum member name, apart from casing, to
            // match.
            string divisionName = division.ToString();

            var hit = divisions
                .Where(d => string.Equals(d.Division, divisionName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(d => d.Teams)
                .FirstOrDefault(t => string.Equals(t.TeamName?.Trim(), teamName.Trim(), StringComparison.OrdinalIgnoreCase));

            string? abs = hit?.TeamLogoURL;

            // An empty or whitespace URL is reported as null, the same as a team that was not
            // found.
            if (!String.IsNullOrWhiteSpace(abs))
                return abs;
            return null;
        }
    }

    /// <summary>Division row in the teams feed.</summary>
    public sealed class BeltalinDivisionEntry
    {
        /// <summary>
        /// Recomputed from Division on every read, and kept out of JSON by JsonIgnore.
        /// </summary>
        [JsonIgnore]
        public DivisionIDEnum? DivisionId { get { return ParseDivisionID(Division); } }
        public string Division { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public List<BeltalinTeamEntry> Teams { get; set; } = new();
    }

    /// <summary>Team row inside a division.</summary>
    public sealed class BeltalinTeamEntry
    {
        public string TeamName { get; set; } = "";
        public string TeamLogoURL { get; set; } = "";
    }
}
