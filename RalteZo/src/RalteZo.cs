/*
 * Holds shared settings, enumerations and data structures for a tournament video program, plus
 * static helpers. Division names move between three forms: enum identifiers, display names built
 * by GetDivisionDisplayName, and team IDs whose prefix is parsed back through ParseDivisionID and
 * ParseDivisionDisplayName. Topic helpers map sports to their divisions. Project files are written
 * by SaveProjectAsync as the analysis JSON plus marker sections, and read back by LoadProject or
 * LoadProjectAsync with the caller's options. Folder helpers and EnsureDir create directories
 * under a fixed root on demand, while DebugLog appends caller and exception stack details to
 * per-weekday text and HTML files and swallows its own failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RalteZo {

    /// <summary>
    /// Class containing static globals and enumerations used in the Zendavex_Video application
    /// </summary>
    public class RalteZo
    {
        #region static readonly variables

        /// <summary>
        /// Options for reading the tournament feed. IncludeFields is required because
        /// TournamentStructure and the structs it nests expose public fields, which
        /// System.Text.Json otherwise ignores. Enums are written as their names, and comments and
        /// trailing commas in the feed are tolerated. This is a shared static instance, and once it
        /// has been used for serialisation its settings can no longer be changed.
        /// </summary>
        public static readonly JsonSerializerOptions TournamentJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        };
        /// <summary>
        /// Fixed folder where DebugLog writes its weekday log files; EnsureDir creates it on the
        /// first write.
        /// </summary>
        public static readonly string Debug_Folder = @"C:\ZendavexVideo\debug";
        public const string HypeVideoSongSeparator = "____";       // separates song-list entries

        #endregion static readonly variables


        #region Static Methods
        /// <summary>
        /// Gets the human-readable display name for a division, e.g. "Camogie_A" -> "Junior A Camogie",
        /// "Football_Senior" -> "Mens Football Senior".
        /// </summary>
        public static string GetDivisionDisplayName(DivisionIDEnum division)
        {
            // Exhibition_Matches and None have fixed text, and every other member, including
            // Handball, goes through FormatDivisionName. ParseDivisionDisplayName compares input
            // against this output, so changing a format here changes which display names parse.
            return division switch
            {
                DivisionIDEnum.Exhibition_Matches => "Exhibition Matches",
                DivisionIDEnum.None => "None",
                _ => FormatDivisionName(division.ToString())
            };

            // Enum names look like "Camogie_A" / "LadiesFootball_Intermediate":
            // everything after the last underscore is the suffix (a letter A-D, or Senior /
            // Intermediate) and everything before it is the sport name.
            static string FormatDivisionName(string enumName)
            {
                // With no underscore the identifier comes back unchanged, so Handball displays as
                // "Handball".
                var lastUnderscore = enumName.LastIndexOf('_');
                if (lastUnderscore < 0)
                    return enumName;

                var sport = enumName[..lastUnderscore];
                var suffix = enumName[(lastUnderscore + 1)..];
                if (sport == "LadiesFootball")
                    sport = "Ladies Football";

                // A one-letter suffix is a grade and gets "Junior ": Camogie_A gives "Junior A
                // Camogie", while LadiesFootball_Intermediate gives "Intermediate Ladies
                // Football".
                var junior = suffix.Length == 1 ? "Junior " : "";
                // Football keeps the sport first, so Football_A gives "Mens Football Junior A" and
                // Football_Senior gives "Mens Football Senior".
                if (sport == "Football")
                    return "Mens Football " + junior + suffix;

                return junior + suffix + " " + sport;
            }
        }

        /// <summary>
        /// Parses the tournament feed JSON into a <see cref="TournamentStructure"/>, or null when the
        /// payload is empty or fails to deserialise.
        /// </summary>
        public static TournamentStructure? ParseTournamentStructure(string? json)
        {
            // Null, empty or whitespace-only input returns null without calling the serializer.
            if (string.IsNullOrWhiteSpace(json))
                return null;

            // Every exception from deserialising is logged through DebugLog and turned into null,
            // so callers must check for null rather than catch.
            try
            {
                return JsonSerializer.Deserialize<TournamentStructure>(json, TournamentJsonOptions);
            }
            catch (Exception MyEx)
            {
                DebugLog("Failed to parse TournamentStructure from feed.", MyEx);
                return null;
            }
        }

        /// <summary>
        /// Offset in seconds to apply to the bang moment so the visual impact effect fires on the
        /// sound effect's audible impact rather than at the start of the sample. Negative values fire
        /// earlier (for FXs with a leading ramp/whoosh), positive fire later (for FXs that peak after the start).
        /// </summary>
        public static double GetSoundFXImpactOffsetSeconds(SoundFXEnum soundFX) => soundFX switch
        {
            SoundFXEnum.Whoosh => -1.06,   // ~1.06s ramp-up before the impact
            SoundFXEnum.Hit => 0.0,
            SoundFXEnum.Suck_Back => -3.00,   // ~3.00s reverse-suction ramp before the impact
            SoundFXEnum.Boom => 0.0,
            SoundFXEnum.SwingHit => -0.09,  // ~0.09s swing-up before the impact
            SoundFXEnum.Riser => -5.05,   // ~5.05s riser build-up before the impact
            _ => 0.0
        };

        /// <summary>
        /// Parses a team's divisionID string into a <see cref="DivisionIDEnum"/>. Accepts the enum
        /// identifier "Camogie_A" or the display name "Junior A Camogie".
        /// </summary>
        public static DivisionIDEnum? ParseDivisionID(string? divisionId)
        {
            // Null, empty or whitespace returns null.
            if (string.IsNullOrWhiteSpace(divisionId))
                return null;

            // The identifier is tried first, ignoring case and surrounding spaces. Enum.TryParse
            // also accepts numeric text, so "2" would give Camogie_C, while IsDefined rejects
            // numbers with no member such as "500". None is refused even when given by name or as
            // "999".
            if (Enum.TryParse(divisionId.Trim(), ignoreCase: true, out DivisionIDEnum fromEnumName)
                && Enum.IsDefined(fromEnumName)
                && fromEnumName != DivisionIDEnum.None)
                return fromEnumName;

            // Anything not accepted as an identifier, e.g. "Junior A Camogie", is tried as a
            // display name. The untrimmed text is passed because that parser collapses whitespace
            // itself.
            return ParseDivisionDisplayName(divisionId);
        }

        /// <summary>
        /// Parses a division display name, as built by <see cref="GetDivisionDisplayName"/>, into a
        /// <see cref="DivisionIDEnum"/>, e.g. "Senior Camogie" -> Camogie_Senior. Extra whitespace and
        /// capitalisation are ignored. Returns null when the text is not a division name.
        /// </summary>
        public static DivisionIDEnum? ParseDivisionDisplayName(string? displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return null;

            // Splitting on a null separator splits on any whitespace, and rejoining with single
            // spaces turns "  senior   camogie " into "senior camogie".
            static string Normalise(string text) => string.Join(' ', text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

            var title = Normalise(displayName);
            // Linear scan in which each member's display name is rebuilt and compared ignoring
            // case, so "senior camogie" matches "Senior Camogie" and returns Camogie_Senior. None
            // is skipped so the text "None" never parses, but "Exhibition Matches" and "Handball"
            // do match.
            foreach (var division in Enum.GetValues<DivisionIDEnum>())
            {
                if (division != DivisionIDEnum.None
                    && string.Equals(GetDivisionDisplayName(division), title, StringComparison.OrdinalIgnoreCase))
                    return division;
            }

            return null;
        }

        /// <summary>
        /// Gets the division a team belongs to from its team ID (the division portion of a
        /// "DIV-NN" id such as "CamSen-02"). Returns null when it can't be determined.
        /// </summary>
        public static DivisionIDEnum? GetDivisionFromTeamID(string? teamId)
        {
            if (string.IsNullOrWhiteSpace(teamId))
                return null;

            var trimmed = teamId.Trim();
            var hyphen = trimmed.IndexOf('-');
            // Only the text before the first hyphen is used, and with no hyphen the whole ID is
            // used. That prefix must be an enum identifier or a display name: "Hurling_B-07" gives
            // Hurling_B, while a prefix that is neither gives null.
            var divisionPart = hyphen >= 0 ? trimmed[..hyphen] : trimmed;

            return ParseDivisionID(divisionPart);
        }

        /// <summary>
        /// Gets the divisions belonging to a topic. For <see cref="RestrictToTopicEnum.Camogie_or_LadiesFootball"/>
        /// this is the union of the Camogie and LadiesFootball divisions (unique, Camogie first).
        /// </summary>
        public static IReadOnlyList<DivisionIDEnum> DivisionsForTopic(RestrictToTopicEnum topic) => topic switch
        {
            RestrictToTopicEnum.Camogie => new[] { DivisionIDEnum.Camogie_A, DivisionIDEnum.Camogie_B, DivisionIDEnum.Camogie_C, DivisionIDEnum.Camogie_D, DivisionIDEnum.Camogie_Senior, DivisionIDEnum.Camogie_Intermediate },
            RestrictToTopicEnum.Hurling => new[] { DivisionIDEnum.Hurling_A, DivisionIDEnum.Hurling_B, DivisionIDEnum.Hurling_C, DivisionIDEnum.Hurling_D, DivisionIDEnum.Hurling_Senior, DivisionIDEnum.Hurling_Intermediate },
            RestrictToTopicEnum.Football => new[] { DivisionIDEnum.Football_A, DivisionIDEnum.Football_B, DivisionIDEnum.Football_C, DivisionIDEnum.Football_D, DivisionIDEnum.Football_Senior, DivisionIDEnum.Football_Intermediate },
            RestrictToTopicEnum.LadiesFootball => new[] { DivisionIDEnum.LadiesFootball_A, DivisionIDEnum.LadiesFootball_B, DivisionIDEnum.LadiesFootball_C, DivisionIDEnum.LadiesFootball_D, DivisionIDEnum.LadiesFootball_Senior, DivisionIDEnum.LadiesFootball_Intermediate },
            RestrictToTopicEnum.Camogie_or_LadiesFootball => new[] { DivisionIDEnum.Camogie_A, DivisionIDEnum.Camogie_B, DivisionIDEnum.Camogie_C, DivisionIDEnum.Camogie_D, DivisionIDEnum.Camogie_Senior, DivisionIDEnum.Camogie_Intermediate, DivisionIDEnum.LadiesFootball_A, DivisionIDEnum.LadiesFootball_B, DivisionIDEnum.LadiesFootball_C, DivisionIDEnum.LadiesFootball_D, DivisionIDEnum.LadiesFootball_Senior, DivisionIDEnum.LadiesFootball_Intermediate },
            _ => Array.Empty<DivisionIDEnum>()
        };

        /// <summary>
        /// Whether a division is permitted by a topic restriction.
        /// </summary>
        public static bool TopicAllowsDivision(RestrictToTopicEnum topic, DivisionIDEnum division)
            => DivisionsForTopic(topic).Contains(division);

        /// <summary>
        /// The sport (topic) a division belongs to, or null when it belongs to no sport
        /// (e.g. None / Exhibition_Matches).
        /// </summary>
        public static RestrictToTopicEnum? SportForDivision(DivisionIDEnum division)
        {
            // Exhibition_Matches, Handball and None fall to null. These groups mirror the arrays
            // in DivisionsForTopic, so a division added to one must be added to the other for this
            // method and TopicAllowsDivision to agree. DivisionsForTopic builds a new array per
            // call. It returns an empty array for Venue, Individual_Team and No_restrction, so
            // TopicAllowsDivision is false for every division under those topics.
            return division switch
            {
                DivisionIDEnum.Camogie_A or DivisionIDEnum.Camogie_B or DivisionIDEnum.Camogie_C or DivisionIDEnum.Camogie_D or DivisionIDEnum.Camogie_Senior or DivisionIDEnum.Camogie_Intermediate
                    => RestrictToTopicEnum.Camogie,
                DivisionIDEnum.Hurling_A or DivisionIDEnum.Hurling_B or DivisionIDEnum.Hurling_C or DivisionIDEnum.Hurling_D or DivisionIDEnum.Hurling_Senior or DivisionIDEnum.Hurling_Intermediate
                    => RestrictToTopicEnum.Hurling,
                DivisionIDEnum.LadiesFootball_A or DivisionIDEnum.LadiesFootball_B or DivisionIDEnum.LadiesFootball_C or DivisionIDEnum.LadiesFootball_D or DivisionIDEnum.LadiesFootball_Senior or DivisionIDEnum.LadiesFootball_Intermediate
                    => RestrictToTopicEnum.LadiesFootball,
                DivisionIDEnum.Football_A or DivisionIDEnum.Football_B or DivisionIDEnum.Football_C or DivisionIDEnum.Football_D or DivisionIDEnum.Football_Senior or DivisionIDEnum.Football_Intermediate
                    => RestrictToTopicEnum.Football,
                _ => null
            };
        }

        /// <summary>
        /// Writes a project file holding the analysis result's JSON members plus the audio path and
        /// six marker sections, all at top level. Every argument except audioFilePath and the token
        /// is checked before anything is written, so a bad argument leaves an existing file at
        /// targetPath untouched.
        /// </summary>
        public static async Task SaveProjectAsync(AudioAnalysisResult analysisResult, IEnumerable<double> bangMoments, IEnumerable<EffectMarkerData> effects, IEnumerable<VibeMarkerData> vibes, IEnumerable<EnergyMarkerData> energyLevels, IEnumerable<SoundFXMarkerData> soundFX, IEnumerable<FilterMarkerData> filters, string targetPath, string? audioFilePath, JsonSerializerOptions jsonOptions, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(analysisResult);
            ArgumentNullException.ThrowIfNull(bangMoments);
            ArgumentNullException.ThrowIfNull(effects);
            ArgumentNullException.ThrowIfNull(vibes);
            ArgumentNullException.ThrowIfNull(energyLevels);
            ArgumentNullException.ThrowIfNull(soundFX);
            ArgumentNullException.ThrowIfNull(filters);
            ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
            ArgumentNullException.ThrowIfNull(jsonOptions);

            // Round-trip the analysis through the options so it uses the same JSON shape,
            // then add the extra sections.
            var analysisJson = JsonSerializer.Serialize(analysisResult, jsonOptions);
            // Deserialising without options gives JsonElement values, which serialise back
            // unchanged. The analysis therefore keeps the property names and formats that
            // jsonOptions produced. The keys added below sit beside them and replace any analysis
            // member with the same name.
            var projectData = JsonSerializer.Deserialize<Dictionary<string, object?>>(analysisJson) ?? [];

            // A null or blank audio path skips the key, leaving whatever the analysis JSON held
            // under "audio_file", if anything.
            if (!string.IsNullOrWhiteSpace(audioFilePath))
                projectData["audio_file"] = audioFilePath;

            // ToList enumerates each input sequence once, here, so lazy sources are evaluated
            // before the file is opened.
            projectData["bang_moments"] = bangMoments.ToList();
            // Markers are rebuilt with only the listed members, so any other member of the input
            // objects is saved at the type's default. A new member on a marker type must be added
            // to its initializer here to reach the file.
            projectData["effects"] = effects.Select(m => new EffectMarkerData
            {
                TimeSeconds = m.TimeSeconds,
                EffectId = m.EffectId
            }).ToList();
            projectData["vibes"] = vibes.Select(v => new VibeMarkerData
            {
                StartSeconds = v.StartSeconds,
                EndSeconds = v.EndSeconds,
                Category = v.Category
            }).ToList();
            projectData["energy_levels"] = energyLevels.Select(m => new EnergyMarkerData
            {
                StartSeconds = m.StartSeconds,
                EndSeconds = m.EndSeconds,
                Energy = m.Energy
            }).ToList();
            projectData["sound_fx"] = soundFX.Select(m => new SoundFXMarkerData
            {
                TimeSeconds = m.TimeSeconds,
                SoundFX = m.SoundFX
            }).ToList();
            projectData["filters"] = filters.Select(m => new FilterMarkerData
            {
                StartSeconds = m.StartSeconds,
                EndSeconds = m.EndSeconds,
                Filter = m.Filter
            }).ToList();

            // The whole document is serialised in memory before the file is created, so a
            // serialisation failure neither creates nor truncates the target.
            var json = JsonSerializer.Serialize(projectData, jsonOptions);

            // File.Create overwrites an existing file. Disposal runs writer then stream, and the
            // explicit FlushAsync lets the token cover the final write.
            await using var jsonStream = File.Create(targetPath);
            await using var writer = new StreamWriter(jsonStream);
            await writer.WriteAsync(json.AsMemory(), cancellationToken);
            await writer.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Reads the whole file as an AudioAnalysisResult with the caller's options, which need to
        /// match those given to SaveProjectAsync so names and formats line up.
        /// </summary>
        public static async Task<AudioAnalysisResult> LoadProjectAsync(string sourcePath, JsonSerializerOptions jsonOptions, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
            ArgumentNullException.ThrowIfNull(jsonOptions);

            // This check up front makes a missing file raise a FileNotFoundException that names
            // the path, though the file can still vanish before OpenRead.
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException($"Project file not found: '{sourcePath}'.", sourcePath);

            await using var jsonStream = File.OpenRead(sourcePath);
            var analysisModel = await JsonSerializer.DeserializeAsync<AudioAnalysisResult>(jsonStream, jsonOptions, cancellationToken);

            // A JSON literal null yields null and becomes an InvalidOperationException. Malformed
            // JSON or an empty file instead throws JsonException from the serializer.
            return analysisModel
                ?? throw new InvalidOperationException($"The project file '{sourcePath}' was empty or invalid JSON.");
        }

        /// <summary>
        /// Synchronous twin of LoadProjectAsync with the same checks and exceptions, so the two
        /// must be kept in step.
        /// </summary>
        public static AudioAnalysisResult LoadProject(string sourcePath, JsonSerializerOptions jsonOptions)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
            ArgumentNullException.ThrowIfNull(jsonOptions);

            if (!File.Exists(sourcePath))
                throw new FileNotFoundException($"Project file not found: '{sourcePath}'.", sourcePath);

            using var jsonStream = File.OpenRead(sourcePath);
            var analysisModel = JsonSerializer.Deserialize<AudioAnalysisResult>(jsonStream, jsonOptions);

            return analysisModel
                ?? throw new InvalidOperationException($"The project file '{sourcePath}' was empty or invalid JSON.");
        }

        /// <summary>
        /// The root path is fixed. CreateDirectory does nothing when the folder already exists, so
        /// repeated calls are harmless.
        /// </summary>
        public static string GetSongsDirectory()
        {
            var dir = Path.Combine("C:\\ZendavexVideo", "Songs");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Each call goes through GetSongsDirectory, so the whole chain of root, Songs and Projects
        /// exists on return. GetTempDirectory works the same way for Songs\temp.
        /// </summary>
        public static string GetProjectsDirectory()
        {
            var dir = Path.Combine(GetSongsDirectory(), "Projects");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetTempDirectory()
        {
            var dir = Path.Combine(GetSongsDirectory(), "temp");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// EnsureDir already creates Output because the name has no dot, so on return the Output
        /// folder under Projects exists.
        /// </summary>
        public static string GetHypeVideoOutputDir()
        {
            var _dir = EnsureDir(Path.Combine(GetProjectsDirectory(), "Output"));
            Directory.CreateDirectory(_dir);
            return _dir;
        }

        /// <summary>
        /// create debug error log
        /// </summary>
        /// <param name="msg">certain debug information</param>
        /// <param name="MyEx">exception error</param>
        /// <param name="IncludeThreadInfo">Include multi Task / Thread info</param>
        public static string DebugLog(string msg = "", Exception? MyEx = null, bool IncludeThreadInfo = false)
        {
            try
            {
                // Null arguments are replaced so the checks below only compare against empty
                // values. The placeholder exception has an empty message, which makes the
                // exception section below be skipped.
                if (msg == null)
                    msg = "";

                if (MyEx == null)
                    MyEx = new Exception("");

                if (msg != "")
                {
                    // Frame 1 of both objects is the caller of DebugLog, so the header names the
                    // calling file, method and line. File name and line come back only when debug
                    // symbols are available; otherwise the name is empty and the line is 0.
                    var MyStackFrame = new StackFrame(1, true);
                    var MyStackTrace = new StackTrace(true);

                    if (IncludeThreadInfo)
                        msg = " ThreadID (" + Thread.CurrentThread.ManagedThreadId.ToString() + "." + Thread.CurrentThread.Name + "): " + msg;

                    msg = "Message = " + msg + Environment.NewLine;
                    msg = msg + ">>> " + MyStackTrace.GetFrame(1)?.GetFileName() + "." + MyStackFrame.GetMethod()?.Name + " > LINE:" + Convert.ToString(MyStackFrame.GetFileLineNumber());
                }

                // This section runs only for an exception with a non-empty message, so an
                // exception whose message is empty adds nothing here.
                if (MyEx.Message != "")
                {
                    // Trace of where the exception travelled: frame 0 is where it was thrown and
                    // the last frame is the outermost method it passed through. A never-thrown
                    // exception has no frames, and the null-conditional calls then leave those
                    // parts blank instead of failing.
                    var MyStackTraceError = new StackTrace(MyEx, true);

                    //Include multi Task / Thread info
                    if (IncludeThreadInfo)
                        msg = " ThreadID (" + Thread.CurrentThread.ManagedThreadId.ToString() + "." + Thread.CurrentThread.Name + "): " + msg;

                    msg = msg + "Error - " + MyEx.Message + Environment.NewLine;

                    // Frames are listed from outermost to the throw site, each with file, method
                    // name, line and full method signature.
                    for (int i = MyStackTraceError.FrameCount - 1; i >= 0; i--)
                    {
                        msg = msg + "**> " + MyStackTraceError.GetFrame(i)?.GetFileName();
                        msg = msg + "." + MyStackTraceError.GetFrame(i)?.GetMethod()?.Name;
                        msg = msg + " > LINE " + MyStackTraceError.GetFrame(i)?.GetFileLineNumber().ToString() + " > ";
                        msg = msg + MyStackTraceError.GetFrame(i)?.GetMethod() + Environment.NewLine;
                    }

                    // Summary line giving the outermost frame's file, method and line, then the
                    // throwing method, then up to two frames next to the outermost one when the
                    // trace is deep enough.
                    msg = msg + ">>> " + MyStackTraceError.GetFrame(MyStackTraceError.FrameCount - 1)?.GetFileName();
                    msg = msg + "." + MyStackTraceError.GetFrame(MyStackTraceError.FrameCount - 1)?.GetMethod()?.Name;
                    msg = msg + " > LINE " + MyStackTraceError.GetFrame(MyStackTraceError.FrameCount - 1)?.GetFileLineNumber().ToString() + " > ";

                    msg += MyStackTraceError.GetFrame(0)?.GetMethod();

                    if (MyStackTraceError.FrameCount > 2)
                        msg = msg + " {" + MyStackTraceError.GetFrame(MyStackTraceError.FrameCount - 2)?.GetMethod() + "}";

                    if (MyStackTraceError.FrameCount > 3)
                        msg = msg + " | {" + MyStackTraceError.GetFrame(MyStackTraceError.FrameCount - 3)?.GetMethod() + "}";
                }

                string FileName;
                string FileName2;

                // The process name heads every entry.
                msg = "[" + Process.GetCurrentProcess().ProcessName + "]" + Environment.NewLine + msg;


                // Entries containing this text are not written to disk but are still returned
                // formatted.
                if (!msg.Contains("Thread was being aborted"))
                {
                    // Each weekday name gets one pair of files, e.g. debug_Monday.txt and
                    // debug_Monday.htm, and EnsureDir creates the debug folder if needed.
                    var dayofweek = DateTime.Now.DayOfWeek.ToString();
                    FileName = EnsureDir(Path.Combine(Debug_Folder, "debug_" + dayofweek + ".txt"));
                    FileName2 = EnsureDir(Path.Combine(Debug_Folder, "debug_" + dayofweek + ".htm"));


                    // A file last written on an earlier date is deleted before appending. Each
                    // file therefore holds only one day's entries, and the seven names rotate in
                    // place: the first entry on the next Monday starts a fresh debug_Monday file.
                    if (File.Exists(FileName))
                    {
                        if (File.GetLastWriteTime(FileName).Date.ToString() != DateTime.Now.Date.ToString())
                            if (File.Exists(FileName))
                                File.Delete(FileName);
                    }

                    if (File.Exists(FileName2))
                    {
                        if (File.GetLastWriteTime(FileName2).Date.ToString() != DateTime.Now.Date.ToString())
                            if (File.Exists(FileName2))
                                File.Delete(FileName2);
                    }

                    // The timestamp is month/day/year followed by 12-hour time with milliseconds
                    // and AM/PM.
                    File.AppendAllText(FileName, Environment.NewLine + DateTime.Now.ToString("M/d/yyyy hh:mm:ss:fff tt") +
                        " - " + msg + Environment.NewLine + Environment.NewLine);

                    // The HTML copy only swaps line breaks for <br /> tags, and the rest of the
                    // text is written as it is.
                    var msgForHTM = msg.Replace(Environment.NewLine, "<br />" + Environment.NewLine);
                    File.AppendAllText(FileName2, "<br />" + DateTime.Now.ToString("M/d/yyyy hh:mm:ss:fff tt") +
                                       " - " + msgForHTM + "<br /><br />");
                }

                // The returned text is the timestamped entry, even when nothing was written to
                // disk.
                return DateTime.Now.ToString("M/d/yyyy hh:mm:ss:fff tt") + " - " + msg;
            }
            catch (Exception)
            {

            }
            // Any exception while formatting or writing is swallowed and an empty string is
            // returned, so logging never throws into the caller.
            return "";
        }

        public static void GenerateRandomString(
        int length,
        bool NumbersOnly,
        out string rndString
        )
        {
            // There are 62 symbols: the lower-case letters, all 26 upper-case letters and the ten
            // digits. NumbersOnly narrows this to the digits alone.
            string letters = "abcdefghijklmnopqrstuvwxyzASDFGHJKLQWERTYUIOPZXCVBNM0123456789";
            if (NumbersOnly)
            {
                letters = "0123456789";
            }

            string nm = "";

            // Each position draws an index from the cryptographic generator with an exclusive
            // upper bound, so every symbol is equally likely. A length of zero or less yields an
            // empty string.
            for (int i = 1; i <= length; i++)
            {
                nm += letters.Substring(RandomNumberGenerator.GetInt32(0, letters.Length), 1);
            }
            rndString = nm;
        }

        /// <summary>
        /// Ensures the folder structure in the file path provided then returns the same path unmodified
        /// </summary>
        public static string EnsureDir(string filepath)
        {
            List<string> folderlist = [];
            var TestPath = filepath;

            //Pull off the path information
            while (!(Directory.Exists(TestPath) || File.Exists(TestPath)))
            {
                // Walks upward from the full path, recording each missing component leaf first,
                // until an existing directory or file is reached. For C:\Root\logs\day.txt with
                // only C:\Root present, the list becomes day.txt then logs.
                folderlist.Add(new DirectoryInfo(TestPath).Name);
                TestPath = Directory.GetParent(TestPath)?.FullName ?? string.Empty;
            }

            //Put them trailling folders back on
            while (folderlist.Count > 0)
            {
                // Rebuilds from the existing ancestor downward using the last recorded name. A
                // component containing a dot is treated as a file name and not created, so in the
                // example only C:\Root\logs is made.
                if (!folderlist.ElementAt(folderlist.Count - 1).Contains("."))
                {
                    TestPath = Path.Combine(TestPath, folderlist.ElementAt(folderlist.Count - 1));
                    Directory.CreateDirectory(TestPath);
                }

                folderlist.RemoveAt(folderlist.Count - 1);
            }
            // The caller's path string is returned exactly as given.
            return filepath;
        }


        #endregion Static Methods

        #region Struct, enum definitions and constructor
        /// <summary>
        /// Members before None take implicit values 0 to 25 in declaration order, so inserting one
        /// mid-list changes the numbers of all those after it. Handball has no underscore, no sport
        /// and no topic.
        /// </summary>
        public enum DivisionIDEnum
        {
            Camogie_A, Camogie_B, Camogie_C, Camogie_D,
            Hurling_A, Hurling_B, Hurling_C, Hurling_D,
            LadiesFootball_A, LadiesFootball_B, LadiesFootball_C, LadiesFootball_D,
            Football_A, Football_B, Football_C, Football_D,
            Exhibition_Matches, Camogie_Senior, Camogie_Intermediate, Hurling_Senior, Hurling_Intermediate, LadiesFootball_Senior, LadiesFootball_Intermediate, Football_Senior, Football_Intermediate, Handball,
            None = 999
        }

        /// <summary>
        /// Zendavex division structure
        /// </summary>
        public struct DivisionStructure
        {
            /// <summary>
            /// Mutable struct: assignment copies the fields, but the copy shares the same
            /// dictionaries and lists. Changes to their contents therefore show through both
            /// copies, while reassigning a field affects only one.
            /// </summary>
            public DivisionIDEnum Division_ID;
            public Dictionary<int, TeamStructure> TeamList;
            public List<TeamStructure> TeamsRankedList;
            public Dictionary<string, MatchStructure> MatchList;
            public Dictionary<int, TeamDefinition> StaticTeamIdentities;

            public string DivisionName;
            public int DivisionSportType;
            public string Division_Color;
            public string Division_ForeColor;

            // Number of teams in the division
            public byte TeamCount;
        }
        public enum EnergyEnum
        {
            High,       //This moment deserves some fanfare
            Low,        // Keep it casual
        }

        /// <summary>
        /// Each rate member's value equals its frame rate, so a cast to int yields the rate, and
        /// FPS_Unknown is -1.
        /// </summary>
        public enum FPS_enum
        {
            FPS_Unknown = -1, FPS_30 = 30, FPS_60 = 60, FPS_120 = 120, FPS_180 = 180, FPS_240 = 240
        }
        public enum FiltersEnum
        {
            Black_and_White,
            ColorSplash_Red,
            ColorSplash_Green,
            ColorSplash_Blue,
            Film_Grain,
            Sepia_Grain,
            Black_Screen,
            FlipBook,
        }
        public struct HypeVideoCharacteristics
        {
            public RestrictToTopicEnum VideoTopicRestriction;
            public string IndividualTeamID;
            public string IndividualDivisionID;
            public string SourceSong;

            public List<string> TeamNames; // Temporary list to organize team names homing in on the selected team
            public List<string> DivisionNames; // Temporary list to organize division names homing in on the selected division
        }
        /// <summary>
        /// Serializable matters only to runtime serializers that honour it; System.Text.Json
        /// ignores the attribute and relies on IncludeFields.
        /// </summary>
        [Serializable]
        public struct MatchStructure
        {
            public string Match_ID;

            public DivisionIDEnum Parent_Division_ID;
            public byte Team1_ID;
            public byte Team2_ID;
            public bool Team1_Forfeit;
            public bool Team2_Forfeit;
            public DateTime Match_Time;
            public int Field_Number;


            public TeamDefinition Team_Officials;
            public ScoreStructure Team1_Score;
            public ScoreStructure Team2_Score;

            public int Opponent_Points;

            public bool Recorded;
            public byte Winning_Team_ID;
            public byte Losing_Team_ID;

            public bool IsChampionship;
            public bool IsChampMatchNumber2;

            public string MatchName;
            public string MatchName_Simple_No_Officials;

            public string Color;
            public string Fore_Color;

            public string Referee;
        }

        /// <summary>
        /// No_restrction is -1 and the rest count from 0. Only the four sports and
        /// Camogie_or_LadiesFootball map to divisions in DivisionsForTopic, and only the four
        /// sports come back from SportForDivision.
        /// </summary>
        public enum RestrictToTopicEnum
        {
            No_restrction = -1,
            Camogie,
            Hurling,
            LadiesFootball,
            Football,
            Venue,
            Camogie_or_LadiesFootball,
            Individual_Team,
        }
        [Serializable]
        public struct ScoreStructure
        {
            public int Goals;
            public int Points;
            public int TotalScore;
        }
        public enum ShutterAngle
        {
            Angle_180, Angle_90, Angle_45, Angle_22_5
        }

        public enum Shutter_Speed_enum : uint
        {
            /// <summary>
            /// The underlying type is uint, so the unchecked cast makes Tv_Unknown uint.MaxValue,
            /// 4294967295, rather than -1.
            /// </summary>
            Tv_Unknown = unchecked((uint)(-1)), Tv_Bulb = 12, Tv_30s = 16, Tv_25s = 19, Tv_20s = 20, Tv_20s_Third = 21,
            Tv_15s = 24, Tv_13s = 27, Tv_10s = 28, Tv_10s_Third = 29,
            Tv_8s = 32, Tv_6s_Third = 35, Tv_6s = 36, Tv_5s = 37, Tv_4s = 40, Tv_3_2s = 43, Tv_3s = 44, Tv_2_5s = 45, Tv_2s = 48,
            Tv_1_6s = 51, Tv_1_5s = 52, Tv_1_3s = 53, Tv_1s = 56,
            Tv_0_8s = 59, Tv_0_7s = 60, Tv_0_6s = 61, Tv_0_5s = 64, Tv_0_4s = 67, Tv_0_3s = 68, Tv_0_3s_Third = 69,
            Tv_1_4 = 72, Tv_1_5 = 75, Tv_1_6 = 76, Tv_1_6_Third = 77, Tv_1_8 = 80, Tv_1_10_Third = 83, Tv_1_10 = 84,
            Tv_1_13 = 85, Tv_1_15 = 88, Tv_1_20_Third = 91, Tv_1_20 = 92, Tv_1_25 = 93, Tv_1_30 = 96,
            Tv_1_40 = 99,  Tv_1_45 = 100, Tv_1_50 = 101, Tv_1_60 = 104, Tv_1_80 = 107, Tv_1_90 = 108, Tv_1_100 = 109,
            Tv_1_125 = 112, Tv_1_160 = 115, Tv_1_180 = 116, Tv_1_200 = 117, Tv_1_250 = 120,
            Tv_1_320 = 123, Tv_1_350 = 124, Tv_1_400 = 125, Tv_1_500 = 128, Tv_1_640 = 131,
            Tv_1_750 = 132, Tv_1_800 = 133, Tv_1_1000 = 136, Tv_1_1250 = 139, Tv_1_1500 = 140, Tv_1_1600 = 141,
            Tv_1_2000 = 144, Tv_1_2500 = 147, Tv_1_3000 = 148,  Tv_1_3200 = 149, Tv_1_4000 = 152,
            Tv_1_5000 = 155,  Tv_1_6000 = 156, Tv_1_6400 = 157,
            Tv_1_8000 = 160, Tv_1_10000 = 163,
            Tv_1_12800 = 165,
            Tv_1_16000 = 168,
        }
        /// <summary>
        /// Each member's impact offset comes from GetSoundFXImpactOffsetSeconds, and a new member
        /// falls into its discard arm and gets 0.0. For example, a Riser added to a bang at 20.0 s
        /// gives 20.0 - 5.05 = 14.95 s.
        /// </summary>
        public enum SoundFXEnum
        {
            Hit,
            Boom,
            Whoosh,
            Suck_Back,
            Riser,
            SwingHit,
        }

        [Serializable]
        public struct TeamDefinition
        {
            public byte TeamID;
            public string TeamName;
            public DivisionIDEnum DivisionID;
        }

        [Serializable]
        public struct TeamStructure
        {
            public byte TeamID;
            public string TeamName;
            /// <summary>
            /// Both lists are shared by reference when a TeamStructure is copied, so adding a match
            /// through one copy shows in the other.
            /// </summary>
            public List<MatchStructure> MatchList;
            public List<MatchStructure> OfficiatingMatchesList;

            // Aggregated stats
            public int LeaguePoints;
            public float AverageLeaguePointsperMatch;
            public float AverageScore;
            public float AveragePoints;
            public float AverageGoals;
            public float AverageOpponentsPoints;
            public float AverageOpponentsGoals;
            public float AverageOpponentsScore;

            // Cumulative stats
            public int TotalScoreDifferential;
            public int TotalMatchesPlayed;
            public int TotalMatchesCreditedWithLeagueResult;
            public int TotalScore;
            public int TotalGoals;
            public int TotalPoints;
            public int TotalOpponentsGoals;
            public int TotalOpponentsPoints;
            public int TotalOpponentsScore;

            // Calculated statistics
            public float AverageScoreDifferential;
            public int Wins;
            public int Losses;
            public int Draws;
            public string Record_String;
            public byte Rank;
            public byte Before_Rank;
            public string Streak;
            public bool isDivisionChampion;

            public string PrimaryTeamColor;
            public string SecondaryTeamColor;
            public string TeamLogoFilename; // the full filename of the team logo file
        }

        [Serializable]
        public struct TournamentStructure
        {
            /// <summary>
            /// SortedDictionary enumerates divisions in enum-value order. Camogie_A through
            /// Football_D come first, then Exhibition_Matches, then the Senior and Intermediate
            /// members and Handball, with None last.
            /// </summary>
            public SortedDictionary<DivisionIDEnum, DivisionStructure> DivisionDict;
            public string TournamentName;
            public byte HighestDivisionTeamCount;
            public Dictionary<string, MatchStructure> Extra_Tournament_Matches_List;

            // All matches in the tournament
            public Dictionary<string, MatchStructure> All_Matches_In_Tournament_Dict;
        }
        public enum VenueEnum
        {
            IndyInvitataional,
            LasVegas,
            PubLeague,
            BELTALIN_Nationals,
        }
        /// <summary>
        /// Plain mutable struct carrying one clip's edit settings, so assigning it copies every
        /// field and edits to a copy never reach the original.
        /// </summary>
        public struct VideoInstructions
        {
            public string UniqueID;

            public bool Is_Variant;
            public string Variant_Parent_ID;
            public string OriginalVideoFilename;
            public string FinalVideoFilename;

            public double Base_Speed_Adjustment;

            public TimeSpan Trim_Start;
            public TimeSpan Trim_Duration;
            public TimeSpan Trim_End;

            public bool Speed_Ramp_Up_Needed;
            public bool Speed_Ramp_Down_Needed;
            public double Speed_Ramp_Start_Seconds;
            public double Speed_Ramp_End_Seconds;

            public TimeSpan Speed_Ramp_Start_TimeSpan;
            public TimeSpan Speed_Ramp_End_TimeSpan;

            public double Speed_Ramp_Segment_Relative_Speed_Adjustment;
            public byte Highlighted_Team_ID;
            public byte Highlighted_Team_2_ID;
            public DivisionIDEnum League_Division_ID;
            public string League_Division_Name;
            public string Match_ID;
            public DateTime Match_Time;
            public string Match_Title;
            public string Highlighted_Team_Name;
            public string Highlighted_Team2_Name;
            public string Match_Division_Color_Hex;

            public Video_Category_Enum Video_Category;

            public bool Already_Processed_And_Uploaded;
            public double Final_Video_Duration_Seconds;

            // Team ID and Team Names
            public byte Team1_ID;
            public byte Team2_ID;
            public string Team1_Name;
            public string Team2_Name;

            public int Capture_Resolution_Height;
            public bool isBangMomentPresent;

            public double Bang_Moment_Seconds_of_Original_Capture;

            public bool Is_Cropped;
            public int Crop_X_Start, Crop_Y_Start, Crop_Width, Crop_Height;

            //Effect zooming rectangle....
            public int Original_Video_Resolution_Height;

            public int Original_Video_Resolution_Width;
            public bool IsVideoResolutionKnown;
            public double Start_Zooming_In_Seconds, Finish_Zooming_In_Seconds, Start_Zooming_Out_Seconds, Finish_Zooming_Out_Seconds;
            public bool Is_Zooming_In_Effect, Is_Zooming_Out_Effect;

            public EnergyEnum Energy_Level;

            public FPS_enum Original_Recording_FPS;

            //Render Times ( Times are speed_adjusted relative to FEffectivePlaybackFramesPerSecond)
            public double speed_adjusted_Bang_Moment_Seconds;

            public double speed_adjusted_Speed_Ramp_Start_Seconds, speed_adjusted_Speed_Ramp_End_Seconds;
            public double EffectivePlaybackFPS;

            //Camera Settings
            public ShutterAngle ShutterAngle;

            //Camera Settings
            public Shutter_Speed_enum Shutter_Speed;

            public double image_ExposureCompensation;

            public double image_WhiteBalanceKelvin;
            public double image_TintMireds;
            public double image_Contrast;
            public double image_Saturation;
            public double image_Sharpness;
            public double image_ColorTone;
            public bool Has_FlipBook_Effect;
            public double FlipBook_Duration_Seconds;
        }
        public enum Video_Category_Enum
        {
            /// <summary>
            /// General_Mixed is -1 and the remaining categories count from 0 in declaration order.
            /// </summary>
            General_Mixed = -1,
            Hero_Skills,
            Running,
            Battle,
            Player_Focus,
            Lets_GO,
            Venue,
        }
        public enum effect_type
        {
            flash,
            shake,
            fade_in,
            fade_out,
            Force_new_clip,
            Fade_out_Fade_In,
            Blitz_clips,
            FlipBook,
        }
        #endregion Struct, enum definitions and constructor
    }
}
