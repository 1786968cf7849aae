/*
 * Exits with code 1 when fewer than three paths are given, otherwise 0. With three paths it reads
 * the tournament and teams feeds and writes each division and team, then saves a project file to
 * the third path and reads the same path back.
 */
using System.Text.Json;
using RalteZo;
using static RalteZo.RalteZo;

// Prints a tournament feed's divisions and teams with each team's logo from the teams feed,
// then saves a small project file and loads it back.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: RalteZoExample <tournament.json> <teams.json> <project.json>");
    return 1;
}

// Both feeds are read whole from disk. The `tournament?.` checks below let a null parse result
// print an empty name line and no divisions.
var tournament = RalteZo.TournamentStructure.Parse(File.ReadAllText(args[0]));
var teamsFeed = BeltalinTeamsFeed.Parse(File.ReadAllText(args[1]));

Console.WriteLine(tournament?.Name);
foreach (var division in tournament?.Divisions ?? [])
{
    Console.WriteLine(GetDivisionDisplayName(division.Division));
    // A team whose logo FindTeamLogoUrl cannot find prints "(no logo)" in its place.
    foreach (var team in division.Teams)
        Console.WriteLine($"  {team.Name}: {BeltalinTeamsFeed.FindTeamLogoUrl(teamsFeed, division.Division, team.Name) ?? "(no logo)"}");
}

var options = new JsonSerializerOptions { WriteIndented = true };
var analysis = new AudioAnalysisResult { DurationSeconds = 95.5, TempoBpm = 128, BeatTimesSeconds = [0.47, 0.94, 1.41] };
// The Whoosh marker sits at 12.0 plus the offset from GetSoundFXImpactOffsetSeconds, so it is tied
// to the flash marker at 12.0. The same indented options are used for both the save and the load.
await SaveProjectAsync(analysis, [12.0],
    [new EffectMarkerData { TimeSeconds = 12.0, EffectId = effect_type.flash }],
    [new VibeMarkerData { StartSeconds = 0, EndSeconds = 30, Category = Video_Category_Enum.Hero_Skills }],
    [new EnergyMarkerData { StartSeconds = 30, EndSeconds = 60, Energy = EnergyEnum.High }],
    [new SoundFXMarkerData { TimeSeconds = 12.0 + GetSoundFXImpactOffsetSeconds(SoundFXEnum.Whoosh), SoundFX = SoundFXEnum.Whoosh }],
    [new FilterMarkerData { StartSeconds = 60, EndSeconds = 70, Filter = FiltersEnum.Sepia_Grain }],
    args[2], null, options);

var loaded = await LoadProjectAsync(args[2], options);
// If the load gives back the saved analysis, this prints "95.5 s at 128 BPM, 3 beats".
Console.WriteLine($"Project {args[2]}: {loaded.DurationSeconds} s at {loaded.TempoBpm} BPM, {loaded.BeatTimesSeconds.Count} beats");
return 0;
