/*
 * These tests run the app's music player, display controller and whole broadcast run against real
 * Chromium through the WebView2 controls. Media folders come from TestMedia.Folder.
 * TestMedia.WaitForAsync repeatedly evaluates a script in a view until its text result meets the
 * given condition.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using ObsaLin.Configuration;
using ObsaLin.Services;

namespace ObsaLin.Tests;

public class ChromiumTests
{
	// The page's path, or on the player page the video's address (empty when blank).
	private const string DisplayState = "location.pathname.endsWith('/player.html') ? (document.querySelector('video') ? document.querySelector('video').currentSrc : '') : location.pathname";

	[Fact]
	public async Task MusicPlayerPlaysTracksOneAfterAnotherAndPausesOnClose()
	{
		// Only the music section is set; the other sections keep their defaults.
		ObsaLinConfig config = new () { Music = new MusicConfig { MusicPath = TestMedia.Folder("one.wav", "two.wav") } };
		using WebView2 audioView = new ();
		MusicPlayer player = new (audioView, new MusicLibrary(config.Music), config);
		await player.InitializeAsync();

		// The test passes only if the audio page starts playing and then moves on to a different
		// .wav within the 30-second window.
		await player.OpenWindowAsync(DateTime.UtcNow.AddSeconds(30));
		await TestMedia.WaitForAsync(audioView, "document.getElementById('music').paused", s => s == "false");
		// ExecuteScriptAsync returns JSON, so the quoted string is deserialized before it is
		// compared.
		string first = JsonSerializer.Deserialize<string>(await audioView.CoreWebView2.ExecuteScriptAsync("document.getElementById('music').currentSrc"))!;
		await TestMedia.WaitForAsync(audioView, "document.getElementById('music').currentSrc", s => s.EndsWith(".wav") && s != first);

		await player.CloseWindowAsync();
		// Closing the window must pause the audio element within 3 seconds.
		await TestMedia.WaitForAsync(audioView, "document.getElementById('music').paused", s => s == "true", seconds: 3);
	}

	[Fact]
	public async Task WebDisplayControllerReportsTheEndAndErrorsOfVideos()
	{
		// The host name obsalin.test gives app.obsalin.test, media.obsalin.test and
		// resources.obsalin.test.
		ObsaLinConfig config = new () { Cycling = new CyclingConfig { VirtualHostName = "obsalin.test", MediaBaseFolder = TestMedia.Folder("clips/a b.mp4") } };
		using WebView2 displayView = new ();
		WebDisplayController display = new (displayView, config);
		await display.InitializeAsync();
		TaskCompletionSource<string> ended = new (TaskCreationOptions.RunContinuationsAsynchronously), failed = new (TaskCreationOptions.RunContinuationsAsynchronously);
		display.VideoEnded += (_, url) => ended.TrySetResult(url);
		display.VideoError += (_, url) => failed.TrySetResult(url);

		string url = display.ToMediaUrl(Path.Combine(config.Cycling.MediaBaseFolder, "clips", "a b.mp4"))!;
		// Each path segment is escaped on its own, so "a b" becomes "a%20b" and the slash stays.
		Assert.Equal("https://media.obsalin.test/clips/a%20b.mp4", url);
		await display.PlayVideoAsync(url, 1.0);
		Assert.Equal(url, await ended.Task.WaitAsync(TimeSpan.FromSeconds(15)));

		// gone.mp4 lies inside the media folder, so it still gets a URL. The file does not exist,
		// so the request fails and VideoError reports that same URL.
		string missing = display.ToMediaUrl(Path.Combine(config.Cycling.MediaBaseFolder, "gone.mp4"))!;
		await display.PlayVideoAsync(missing, 1.0);
		Assert.Equal(missing, await failed.Task.WaitAsync(TimeSpan.FromSeconds(15)));

		// "clips/../.." resolves outside the media folder, giving a relative path that starts with
		// "..", so the result is null.
		Assert.Null(display.ToMediaUrl(Path.Combine(config.Cycling.MediaBaseFolder, "..", "other.mp4")));
		Assert.Null(display.ToResourceUrl("/etc/hosts"));
		Assert.Equal("https://resources.obsalin.test/Promo/p.mp4", display.ToResourceUrl(Path.Combine(AppContext.BaseDirectory, "Resources", "Promo", "p.mp4")));
	}

	[Fact]
	public async Task BroadcastCycleRunsLogoPagesPromoExtraPagesAndHypeVideosUntilCancelled()
	{
		string host = TestMedia.Folder("Promo/promo.mp4");
		foreach (string page in new[] { "TV_Page/a.htm", "TV_Page/b.htm", "TV_Extra_Page/x.htm" })
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(host, page))!);
			File.WriteAllText(Path.Combine(host, page), "<p>page</p>");
		}

		// PlaybackStrategy is written as a string; this works because LoadSettings adds
		// JsonStringEnumConverter. The relative PromoCachePath resolves beside the program, under
		// its Resources folder.
		string settings = Path.Combine(TestMedia.Folder(), "obsalin.json");
		File.WriteAllText(settings, JsonSerializer.Serialize(new
		{
			TvRotation = new
			{
				LogoSeconds = 6, LogoUrl = "https://resources.obsalin.test/logo.png", StaticPageSeconds = 1, MaxHypeVideosPerCycle = 1,
				TvFtpDirectory = "/TV_Page", TvBaseUrl = new Uri(Path.Combine(host, "TV_Page")).AbsoluteUri,
				TvExtraFtpDirectory = "/TV_Extra_Page", TvExtraBaseUrl = new Uri(Path.Combine(host, "TV_Extra_Page")).AbsoluteUri,
				PromoFtpDirectory = "/Promo", PromoCachePath = "Resources/Promo",
			},
			Cycling = new { VirtualHostName = "obsalin.test", BetweenMediaSeconds = 0, MaxHypeVideoSeconds = 20, MediaBaseFolder = TestMedia.Folder("Hurling__Song.mp4") },
			Music = new { MusicPath = TestMedia.Folder("one.wav", "two.wav"), PlaybackStrategy = "PlayAndFade", FadeOutSeconds = 1, Volume = 0.5 },
			NetworkShare = new { RemoteSharePath = @"\\media-host\Hype", UserName = "kiosk", Password = "pw" },
		}));
		ObsaLinConfig config = Program.LoadSettings(settings);
		using FtpServer ftp = new (host);
		using WebView2 displayView = new ();
		using WebView2 audioView = new ();
		using CancellationTokenSource closing = new ();

		// The run is not awaited here; it goes on until closing is cancelled below.
		Task run = Program.RunAsync(config, displayView, audioView, closing.Token);
		await TestMedia.WaitForAsync(displayView, DisplayState, s => s.EndsWith("/logo.html"), seconds: 40);
		await TestMedia.WaitForAsync(audioView, "document.getElementById('music').paused", s => s == "false");

		// Each page or video shown, by the last segment of its address, in order.
		List<string> shown = ["logo.html"];
		// The expected order includes Hurling__Song.mp4 twice in the second cycle.
		string[] twoCycles = ["logo.html", "a.htm", "b.htm", "promo.mp4", "x.htm", "Hurling__Song.mp4",
			"logo.html", "a.htm", "Hurling__Song.mp4", "b.htm", "promo.mp4", "x.htm", "Hurling__Song.mp4"];
		while (shown.Count < twoCycles.Length)
		{
			// An empty blank-player state and a repeat of the last item are skipped, so two
			// identical items in a row would be recorded once.
			string state = await TestMedia.WaitForAsync(displayView, DisplayState, s => s.Length > 0 && s.Split('/')[^1] != shown[^1], seconds: 30);
			shown.Add(state.Split('/')[^1]);
		}

		Assert.Equal(twoCycles, shown);
		// While the run holds its share connection, connecting to another share on the same host
		// fails. After the run ends, the same connection succeeds.
		Assert.False(new NetworkShareConnector(@"\\media-host\Other", "someone", "pw", null).Connect());
		closing.Cancel();
		await run.WaitAsync(TimeSpan.FromSeconds(15));
		using NetworkShareConnector afterClose = new (@"\\media-host\Other", "someone", "pw", null);
		Assert.True(afterClose.Connect());
	}
}
