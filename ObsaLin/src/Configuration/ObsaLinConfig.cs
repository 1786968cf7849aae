namespace ObsaLin.Configuration;

/// <summary>
/// ObsaLin settings, read from the settings JSON file beside the program (or the file given as
/// the first argument).
/// </summary>
public sealed class ObsaLinConfig
{
	public TvRotationConfig TvRotation { get; set; } = new ();
	public CyclingConfig Cycling { get; set; } = new ();
	public MusicConfig Music { get; set; } = new ();
	public NetworkShareConfig NetworkShare { get; set; } = new ();
}

/// <summary>
/// The network share held for the program's run; with no user name no connection is made.
/// </summary>
public sealed class NetworkShareConfig
{
	public string RemoteSharePath { get; set; } = string.Empty;
	public string? UserName { get; set; }
	public string? Password { get; set; }
	public string? Domain { get; set; }
}

/// <summary>
/// The TV rotation: logo, static pages, hype-video limits and the remote content host.
/// </summary>
public sealed class TvRotationConfig
{
	public int LogoSeconds { get; set; } = 10;
	public string LogoUrl { get; set; } = string.Empty;
	public int StaticPageSeconds { get; set; } = 20;
	public int MaxHypeVideosPerCycle { get; set; } = 3;
	public double HypeNoRepeatMinutes { get; set; }
	public double RemoteRefreshMinutes { get; set; } = 10;
	public string TvFtpDirectory { get; set; } = string.Empty;
	public string TvBaseUrl { get; set; } = string.Empty;
	public string TvExtraFtpDirectory { get; set; } = string.Empty;
	public string TvExtraBaseUrl { get; set; } = string.Empty;
	public string PromoFtpDirectory { get; set; } = string.Empty;
	public string PromoCachePath { get; set; } = string.Empty;
}

/// <summary>
/// The media cycle: virtual host name, hype-video folder and period, and the timing between media.
/// </summary>
public sealed class CyclingConfig
{
	public string VirtualHostName { get; set; } = "obsalin.local";
	/// <summary>Hours: the most recent period holds the videos this close to the newest one.</summary>
	public double RecentSongWindow { get; set; } = 24;
	public double BetweenMediaSeconds { get; set; }
	public double MaxHypeVideoSeconds { get; set; } = 300;
	/// <summary>The folder that the hype videos (<see cref="Services.HypeVideoItem"/>) live under.</summary>
	public string MediaBaseFolder { get; set; } = string.Empty;
}

/// <summary>
/// Background music: the track folder, how a track ends with its break, and the volume.
/// </summary>
public sealed class MusicConfig
{
	public string MusicPath { get; set; } = string.Empty;
	public MusicPlaybackStrategy PlaybackStrategy { get; set; } = MusicPlaybackStrategy.PlayAndFade;
	public double FadeOutSeconds { get; set; } = 3;
	public double Volume { get; set; } = 1;
}

public enum MusicPlaybackStrategy
{
	/// <summary>The track fades out when the break window ends.</summary>
	PlayAndFade,
	/// <summary>The track plays to its end; the next one waits for the next break.</summary>
	PlayToEnd,
}
