using ObsaLin.Configuration;

namespace ObsaLin.Services;

/// <summary>
/// The background-music tracks: the audio files under the configured music folder, in the formats
/// the audio page plays, handed out in shuffled passes.
/// </summary>
public sealed class MusicLibrary
{
	private static readonly string[] AudioExtensions = [".mp3", ".m4a", ".aac", ".wav", ".ogg", ".oga", ".opus", ".flac", ".webm"];

	private readonly MusicConfig _config;
	private readonly IReadOnlyList<string> _tracks;
	private readonly Queue<string> _pass = new ();
	private readonly Lock _lock = new ();

	/// <param name="config">Music settings; a missing folder gives an empty library.</param>
	public MusicLibrary(MusicConfig config)
	{
		ArgumentNullException.ThrowIfNull(config);
		this._config = config;
		this._tracks = Directory.Exists(config.MusicPath)
			? Directory.EnumerateFiles(config.MusicPath, "*", SearchOption.AllDirectories)
				.Where(f => AudioExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
				.ToList()
			: Array.Empty<string>();
	}

	public int Count => this._tracks.Count;

	/// <summary>The configured volume, clamped to 0–1.</summary>
	public double Volume => Math.Clamp(this._config.Volume, 0, 1);

	/// <summary>
	/// The next track: every track once in a shuffled pass before any repeats; null when there are
	/// none.
	/// </summary>
	public string? GetNextTrack()
	{
		lock (this._lock)
		{
			if (this._pass.Count == 0)
			{
				string[] shuffled = [.. this._tracks];
				Random.Shared.Shuffle(shuffled);
				foreach (string track in shuffled)
				{
					this._pass.Enqueue(track);
				}
			}

			return this._pass.TryDequeue(out string? next) ? next : null;
		}
	}
}
