using ObsaLin.Configuration;

namespace ObsaLin.Services;

using RalteZo = global::RalteZo.RalteZo;

/// <summary>
/// The hype videos: the .mp4 files under <see cref="CyclingConfig.MediaBaseFolder"/> with their
/// naming fields, the most recent period and the plays during this run.
/// </summary>
public sealed class MediaLibrary
{
	private readonly CyclingConfig _config;
	private readonly Dictionary<string, int> _plays = new (StringComparer.OrdinalIgnoreCase);
	private readonly Lock _lock = new ();
	private IReadOnlyList<(HypeVideoItem Item, DateTime FileTimeUtc)> _videos = [];

	/// <param name="config">Cycling settings holding the media folder.</param>
	public MediaLibrary(CyclingConfig config)
	{
		ArgumentNullException.ThrowIfNull(config);
		this._config = config;
	}

	/// <summary>Rescans the media folder; a missing folder gives no videos.</summary>
	public void Refresh()
	{
		string folder = this._config.MediaBaseFolder;
		if (Directory.Exists(folder) is false)
		{
			RalteZo.DebugLog($"ObsaLin MediaLibrary found no media folder '{folder}'; no hype videos.");
			this._videos = [];
			return;
		}

		this._videos = Directory.EnumerateFiles(folder, "*.mp4", new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive })
			.Select(f => (ParseItem(f), File.GetLastWriteTimeUtc(f)))
			.ToList();
	}

	/// <summary>
	/// Up to <paramref name="count"/> videos of the most recent period: those whose file time lies
	/// within <paramref name="recentWindowHours"/> of the newest video's, least played first and
	/// newest first among equals. Changes nothing, so a skipped block never rolls the period.
	/// </summary>
	public IReadOnlyList<HypeVideoItem> SelectHypePeriod(int count, double recentWindowHours)
	{
		IReadOnlyList<(HypeVideoItem Item, DateTime FileTimeUtc)> videos = this._videos;
		if (videos.Count == 0)
		{
			return [];
		}

		DateTime periodStart = videos.Max(v => v.FileTimeUtc) - TimeSpan.FromHours(Math.Max(0, recentWindowHours));
		lock (this._lock)
		{
			return videos
				.Where(v => v.FileTimeUtc >= periodStart)
				.OrderBy(v => this._plays.GetValueOrDefault(v.Item.FilePath))
				.ThenByDescending(v => v.FileTimeUtc)
				.Take(Math.Max(0, count))
				.Select(v => v.Item)
				.ToList();
		}
	}

	/// <summary>Counts one play of <paramref name="item"/> for this run.</summary>
	public void RecordPlayed(HypeVideoItem item)
	{
		ArgumentNullException.ThrowIfNull(item);
		lock (this._lock)
		{
			this._plays[item.FilePath] = this._plays.GetValueOrDefault(item.FilePath) + 1;
		}
	}

	/// <summary>
	/// Reads the naming fields: "&lt;Topic&gt;__&lt;Song&gt;" or
	/// "Individual_Team__&lt;Division&gt;__&lt;Team&gt;__&lt;Song&gt;"; any other name is
	/// No_restrction with the whole name as its song.
	/// </summary>
	private static HypeVideoItem ParseItem(string filePath)
	{
		string name = Path.GetFileNameWithoutExtension(filePath);
		string[] parts = name.Split("__");
		RalteZo.RestrictToTopicEnum? topic = Enum.GetValues<RalteZo.RestrictToTopicEnum>()
			.Cast<RalteZo.RestrictToTopicEnum?>()
			.FirstOrDefault(t => string.Equals(t.ToString(), parts[0], StringComparison.OrdinalIgnoreCase));

		if (topic is RalteZo.RestrictToTopicEnum.Individual_Team && parts.Length == 4)
		{
			return new HypeVideoItem(filePath, topic.Value, parts[2], RalteZo.ParseDivisionID(parts[1]), NormalizeSong(parts[3]));
		}

		if (topic is not null and not RalteZo.RestrictToTopicEnum.Individual_Team && parts.Length == 2)
		{
			return new HypeVideoItem(filePath, topic.Value, null, null, NormalizeSong(parts[1]));
		}

		return new HypeVideoItem(filePath, RalteZo.RestrictToTopicEnum.No_restrction, null, null, NormalizeSong(name));
	}

	private static string NormalizeSong(string song) => string.Join(' ', song.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}
