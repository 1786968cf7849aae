/*
 * Tests the static RalteZo helpers: division names and parsing, topic rules, two tournament feed
 * parsers, the teams feed, project files, sound effect offsets, working folders, the debug log,
 * random strings and the template manifest. Most tests call the helpers through the static import
 * and check the values they return; the log tests also read the day's log file back.
 */
using System.Text.Json;
using RalteZo;
using static RalteZo.RalteZo;

// DebugLog appends to one file a weekday; tests that read it must not race each other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalteZo.Tests;

public class RalteZoTests
{
    /// <summary>
    /// Uses the class form's lower-case property names and gives the division by its enum name.
    /// </summary>
    private const string TournamentFeed = """
        { "name": "Cup", "divisions": [ { "name": "Cam A", "division": "Camogie_A", "teams": [ { "name": "Belles" } ] } ] }
        """;

    /// <summary>
    /// There is one log file per weekday name under Debug_Folder, taken from local time.
    /// </summary>
    private static string TodaysLog() =>
        File.ReadAllText(Path.Combine(Debug_Folder, "debug_" + DateTime.Now.DayOfWeek + ".txt"));

    [Fact]
    public void DivisionNamesAndTeamIds()
    {
        // Display names follow their own wording, not the enum names.
        Assert.Equal("Junior A Camogie", GetDivisionDisplayName(DivisionIDEnum.Camogie_A));
        Assert.Equal("Mens Football Senior", GetDivisionDisplayName(DivisionIDEnum.Football_Senior));
        // Surrounding and repeated spaces do not stop a display name from parsing.
        Assert.Equal(DivisionIDEnum.LadiesFootball_Intermediate, ParseDivisionDisplayName("  intermediate   Ladies Football "));
        Assert.Equal(DivisionIDEnum.Hurling_B, ParseDivisionID("Hurling_B"));
        // A team ID that begins with a display name maps to that division, while an abbreviated
        // prefix gives null.
        Assert.Equal(DivisionIDEnum.Camogie_Senior, GetDivisionFromTeamID("Senior Camogie-02"));
        Assert.Null(GetDivisionFromTeamID("CamSen-02"));
    }

    [Fact]
    public void EveryDisplayNameParsesBackAndNoneIsRefused()
    {
        // ParseDivisionID also accepts display names, so every division except None must
        // round-trip.
        foreach (var division in Enum.GetValues<DivisionIDEnum>().Where(d => d != DivisionIDEnum.None))
            Assert.Equal(division, ParseDivisionID(GetDivisionDisplayName(division)));
        // None is refused by both parsers, and a bare number is not taken as an enum value.
        Assert.Null(ParseDivisionID("None"));
        Assert.Null(ParseDivisionID("999"));
        Assert.Null(ParseDivisionDisplayName("None"));
    }

    [Fact]
    public void TopicRules()
    {
        // The combined topic covers twelve divisions, and each topic allows the divisions of its
        // own sport.
        Assert.Equal(12, DivisionsForTopic(RestrictToTopicEnum.Camogie_or_LadiesFootball).Count);
        Assert.True(TopicAllowsDivision(RestrictToTopicEnum.Hurling, DivisionIDEnum.Hurling_D));
        Assert.True(TopicAllowsDivision(RestrictToTopicEnum.Camogie, DivisionIDEnum.Camogie_Senior));
        Assert.True(TopicAllowsDivision(RestrictToTopicEnum.Camogie_or_LadiesFootball, DivisionIDEnum.LadiesFootball_Intermediate));
        Assert.Equal(RestrictToTopicEnum.LadiesFootball, SportForDivision(DivisionIDEnum.LadiesFootball_Senior));
        Assert.Null(SportForDivision(DivisionIDEnum.Handball));
    }

    [Fact]
    public void TournamentFeedFillsTheFieldStructs()
    {
        // The struct parser reads PascalCase properties and keys DivisionDict by enum name.
        var feed = """{ "TournamentName": "Cup", "DivisionDict": { "Camogie_A": { "DivisionName": "Cam A", "TeamCount": 2 } } }""";
        var parsed = ParseTournamentStructure(feed);
        Assert.Equal("Cup", parsed!.Value.TournamentName);
        Assert.Equal(2, parsed.Value.DivisionDict[DivisionIDEnum.Camogie_A].TeamCount);
    }

    [Fact]
    public void BadTournamentFeedGivesNullAndALogEntry()
    {
        // Blank input and malformed JSON both give null rather than throwing, and today's log must
        // then hold the failure message.
        Assert.Null(ParseTournamentStructure("  "));
        Assert.Null(ParseTournamentStructure("{ not json"));
        Assert.Contains("Failed to parse TournamentStructure from feed.", TodaysLog());
    }

    [Fact]
    public void TournamentFeedFillsTheClasses()
    {
        // Unlike the struct parser, this one gives null only for blank input and lets
        // JsonException escape.
        var parsed = global::RalteZo.TournamentStructure.Parse(TournamentFeed)!;
        Assert.Equal("Cup", parsed.Name);
        Assert.Equal(DivisionIDEnum.Camogie_A, parsed.Divisions[0].Division);
        Assert.Equal("Belles", parsed.Divisions[0].Teams[0].Name);
        Assert.Null(global::RalteZo.TournamentStructure.Parse(" "));
        Assert.ThrowsAny<JsonException>(() => global::RalteZo.TournamentStructure.Parse("{ not json"));
    }

    [Fact]
    public void TeamsFeedAndLogoLookUp()
    {
        // A division may be given by display name or by lower-case enum name, and both entries
        // here resolve to Camogie_A.
        var feed = BeltalinTeamsFeed.Parse("""
            [ { "Division": "Junior A Camogie", "Teams": [ { "TeamName": "x", "TeamLogoURL": "u0" } ] },
              { "Division": "camogie_a", "Teams": [ { "TeamName": " Belles ", "TeamLogoURL": "u1" },
                                                    { "TeamName": "belles", "TeamLogoURL": "u2" },
                                                    { "TeamName": "Blank", "TeamLogoURL": " " } ] } ]
            """);
        Assert.Equal(DivisionIDEnum.Camogie_A, feed[0].DivisionId);
        // Team names match after trimming and without regard to case, and the first match, u1,
        // wins over u2.
        Assert.Equal("u1", BeltalinTeamsFeed.FindTeamLogoUrl(feed, DivisionIDEnum.Camogie_A, "BELLES"));
        // A blank logo URL counts as none.
        Assert.Null(BeltalinTeamsFeed.FindTeamLogoUrl(feed, DivisionIDEnum.Camogie_A, "Blank"));
        // x sits in the other Camogie_A entry and is not found, so only the later entry for a
        // division is searched.
        Assert.Null(BeltalinTeamsFeed.FindTeamLogoUrl(feed, DivisionIDEnum.Camogie_A, "x"));
        // Broken JSON and null input both give an empty list.
        Assert.Empty(BeltalinTeamsFeed.Parse("[ broken"));
        Assert.Empty(BeltalinTeamsFeed.Parse(null));
    }

    [Fact]
    public async Task ProjectSavesAndLoadsBack()
    {
        // The string enum converter makes enums save as names, which the checks on shake and Riser
        // rely on.
        var options = new JsonSerializerOptions { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var analysis = new AudioAnalysisResult { DurationSeconds = 61.5, TempoBpm = 120, BeatTimesSeconds = [0.5, 1.0] };
        await SaveProjectAsync(analysis, [3.0], [new EffectMarkerData { TimeSeconds = 3, EffectId = effect_type.shake }],
            [new VibeMarkerData { EndSeconds = 9, Category = Video_Category_Enum.Battle }], [], [new SoundFXMarkerData { SoundFX = SoundFXEnum.Riser }],
            [new FilterMarkerData { Filter = FiltersEnum.FlipBook }], path, "song.mp3", options);

        var loaded = await LoadProjectAsync(path, options);
        Assert.Equal([0.5, 1.0], loaded.BeatTimesSeconds);
        Assert.Equal(61.5, LoadProject(path, options).DurationSeconds);
        var root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        // The saved file uses snake_case keys such as audio_file and sound_fx at its root.
        Assert.Equal("song.mp3", root.GetProperty("audio_file").GetString());
        Assert.Equal("shake", root.GetProperty("effects")[0].GetProperty("EffectId").GetString());
        Assert.Equal("Riser", root.GetProperty("sound_fx")[0].GetProperty("SoundFX").GetString());

        // A missing file throws FileNotFoundException, and a file holding JSON null throws
        // InvalidOperationException from either loader.
        await Assert.ThrowsAsync<FileNotFoundException>(() => LoadProjectAsync(path + ".missing", options));
        File.WriteAllText(path, "null");
        await Assert.ThrowsAsync<InvalidOperationException>(() => LoadProjectAsync(path, options));
        Assert.Throws<InvalidOperationException>(() => LoadProject(path, options));
    }

    [Fact]
    public void SoundFXImpactOffsets()
    {
        // Offsets are in seconds: negative for a riser, zero for a boom.
        Assert.Equal(-5.05, GetSoundFXImpactOffsetSeconds(SoundFXEnum.Riser));
        Assert.Equal(0.0, GetSoundFXImpactOffsetSeconds(SoundFXEnum.Boom));
    }

    [Fact]
    public void WorkingFoldersAreCreated()
    {
        // The getters create their folders; Output lies inside the projects folder, whose path
        // begins with the songs folder path.
        string output = GetHypeVideoOutputDir();
        Assert.True(Directory.Exists(output));
        Assert.Equal(Path.Combine(GetProjectsDirectory(), "Output"), output);
        Assert.True(Directory.Exists(GetTempDirectory()));
        Assert.StartsWith(GetSongsDirectory(), GetProjectsDirectory());

        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string file = Path.Combine(root, "a", "b", "clip.mp4");
        // EnsureDir returns the path unchanged and creates its parent folders, but no folder at
        // the path itself.
        Assert.Equal(file, EnsureDir(file));
        Assert.True(Directory.Exists(Path.Combine(root, "a", "b")));
        Assert.False(Directory.Exists(file));
    }

    [Fact]
    public void DebugLogKeepsTheCallersMessageBesideTheException()
    {
        // The returned entry holds both the caller's message and "Error - " with the exception
        // message; both parts also reach the day's .txt log, and an .htm file with the same
        // weekday name exists.
        string entry = DebugLog("Upload failed for clip 7.", new InvalidOperationException("disk full"));
        Assert.Contains("Upload failed for clip 7.", entry);
        Assert.Contains("Error - disk full", entry);
        Assert.Contains("Upload failed for clip 7.", TodaysLog());
        Assert.Contains("Error - disk full", TodaysLog());
        Assert.True(File.Exists(Path.Combine(Debug_Folder, "debug_" + DateTime.Now.DayOfWeek + ".htm")));
    }

    [Fact]
    public void RandomStrings()
    {
        // With true, 2000 characters contain every digit; with false, both lower- and upper-case
        // letters appear.
        GenerateRandomString(2000, true, out string digits);
        Assert.Equal(2000, digits.Length);
        Assert.All("0123456789", d => Assert.Contains(d, digits));
        GenerateRandomString(2000, false, out string mixed);
        Assert.Contains('a', mixed);
        Assert.Contains('Z', mixed);
    }

    [Fact]
    public void HypeTemplateManifestReads()
    {
        // Lower-case JSON names bind to the manifest's properties, and ManifestUrl is BaseUrl
        // followed by manifest.json.
        var manifest = JsonSerializer.Deserialize<HypeTemplateManifest>("""{ "templates": [ { "name": "Gold", "file": "gold.zip" } ] }""")!;
        Assert.Equal("gold.zip", manifest.Templates.Single().File);
        Assert.Equal(HypeTemplateManifest.BaseUrl + "manifest.json", HypeTemplateManifest.ManifestUrl);
    }
}
