/*
 * Tests how the media library reads topic, division, team and song from file names split by double
 * underscores and picks recent clips by play count, and how the music library deals tracks and
 * clamps volume.
 */
using ObsaLin.Configuration;
using ObsaLin.Services;
using static RalteZo.RalteZo;

namespace ObsaLin.Tests;

public class LibraryTests
{
	[Fact]
	public void MediaLibraryReadsTheNamingFields()
	{
		// Spaces in the song are trimmed and collapsed, and files in subfolders and upper-case
		// extensions count, but notes.wav does not.
		string folder = TestMedia.Folder("Hurling__ Thunder   struck .mp4", "Individual_Team__Senior Camogie__Belles__My Song.mp4",
			"sub/Individual_Team__Song.MP4", "Venue__a__b.mp4", "notes.wav");
		MediaLibrary library = new (new CyclingConfig { MediaBaseFolder = folder });
		library.Refresh();
		// The first argument caps the count and the second is an age window in hours on the last
		// write time: 24 leaves out the 30-hour-old file and 48 takes it in.
		Dictionary<string, HypeVideoItem> items = library.SelectHypePeriod(10, 24).ToDictionary(i => Path.GetFileName(i.FilePath));

		Assert.Equal(4, items.Count);
		Assert.Equal(new HypeVideoItem(Path.Combine(folder, "Hurling__ Thunder   struck .mp4"), RestrictToTopicEnum.Hurling, null, null, "Thunder struck"),
			items["Hurling__ Thunder   struck .mp4"]);
		HypeVideoItem team = items["Individual_Team__Senior Camogie__Belles__My Song.mp4"];
		Assert.Equal((RestrictToTopicEnum.Individual_Team, "Belles", DivisionIDEnum.Camogie_Senior, "My Song"), (team.Topic, team.IndividualTeam, team.Division, team.SourceSong));
		// A name with too few fields for a team, or with an unknown first field, gives no topic
		// restriction, and the two-field name keeps its whole stem as the song.
		Assert.Equal((RestrictToTopicEnum.No_restrction, "Individual_Team__Song"), (items["Individual_Team__Song.MP4"].Topic, items["Individual_Team__Song.MP4"].SourceSong));
		Assert.Equal(RestrictToTopicEnum.No_restrction, items["Venue__a__b.mp4"].Topic);
	}

	[Fact]
	public void MediaLibraryGivesTheRecentPeriodLeastPlayedFirst()
	{
		string folder = TestMedia.Folder("new.mp4", "mid.mp4", "old.mp4");
		DateTime newest = DateTime.UtcNow;
		File.SetLastWriteTimeUtc(Path.Combine(folder, "mid.mp4"), newest.AddHours(-2));
		File.SetLastWriteTimeUtc(Path.Combine(folder, "old.mp4"), newest.AddHours(-30));
		File.SetLastWriteTimeUtc(Path.Combine(folder, "new.mp4"), newest);
		MediaLibrary library = new (new CyclingConfig { MediaBaseFolder = folder });
		library.Refresh();

		// With equal play counts the newer clip comes first; once new.mp4 has been played, mid.mp4
		// leads.
		Assert.Equal(["new.mp4", "mid.mp4"], library.SelectHypePeriod(5, 24).Select(i => Path.GetFileName(i.FilePath)));
		library.RecordPlayed(library.SelectHypePeriod(1, 24)[0]);
		Assert.Equal(["mid.mp4", "new.mp4"], library.SelectHypePeriod(5, 24).Select(i => Path.GetFileName(i.FilePath)));
		Assert.Equal("mid.mp4", Path.GetFileName(library.SelectHypePeriod(1, 24).Single().FilePath));
		Assert.Equal(3, library.SelectHypePeriod(5, 48).Count);

		Directory.Delete(folder, recursive: true);
		// A vanished folder empties the library instead of throwing.
		library.Refresh();
		Assert.Empty(library.SelectHypePeriod(5, 24));
	}

	[Fact]
	public void MusicLibraryGivesEveryTrackOnceBeforeRepeating()
	{
		// Only the extension decides, since every non-mp4 copy holds the same wav data; cover.txt
		// is skipped and sub/c.ogg is found.
		string folder = TestMedia.Folder("a.wav", "b.mp3", "sub/c.ogg", "d.flac", "cover.txt");
		MusicLibrary library = new (new MusicConfig { MusicPath = folder, Volume = 1.7 });

		Assert.Equal(4, library.Count);
		// Each of the four tracks comes once in the first four draws, and a fifth draw still gives
		// one; the volume of 1.7 is clamped to 1.
		Assert.Equal(4, Enumerable.Range(0, 4).Select(_ => library.GetNextTrack()).Distinct().Count());
		Assert.NotNull(library.GetNextTrack());
		Assert.Equal(1, library.Volume);
	}

	[Fact]
	public void MusicLibraryOfAMissingFolderIsEmpty()
	{
		MusicLibrary library = new (new MusicConfig { MusicPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) });
		// A missing folder gives no tracks and a null next track rather than an exception.
		Assert.Equal(0, library.Count);
		Assert.Null(library.GetNextTrack());
	}
}
