using RalteZo;

namespace ObsaLin.Services
{
    using RalteZo = global::RalteZo.RalteZo;

    /// <summary>
    /// One reportable video: where the file lives (under <c>MediaBaseFolder</c>) plus its
    /// parsed naming fields.
    /// </summary>
    /// <param name="FilePath">Absolute path to the video file.</param>
    /// <param name="Topic">The topic restriction, from the file naming convention.</param>
    /// <param name="IndividualTeam">Team name for Individual_Team clips, otherwise null.</param>
    /// <param name="Division">League division for Individual_Team clips, otherwise null.</param>
    /// <param name="SourceSong">Normalized source song name, for reporting/debugging only.</param>
    public sealed record HypeVideoItem(
        string FilePath,
        RalteZo.RestrictToTopicEnum Topic,
        string? IndividualTeam,
        RalteZo.DivisionIDEnum? Division,
        string? SourceSong);
}
