using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using ObsaLin.Configuration;
using ObsaLin.Services;

namespace ObsaLin.Tests;

public class ChromiumTests
{
	private const string DisplayState = "location.pathname + ' ' + (document.getElementById('player') ? document.getElementById('player').currentSrc : '')";

	[Fact]
	public async Task MusicPlayerPlaysTracksOneAfterAnotherAndPausesOnClose()
	{
		ObsaLinConfig config = new () { Music = new MusicConfig { MusicPath = TestMedia.Folder("one.wav", "two.wav") } };
		using WebView2 audioView = new ();
		MusicPlayer player = new (audioView, new MusicLibrary(config.Music), config);
		await player.InitializeAsync();

		await player.OpenWindowAsync(DateTime.UtcNow.AddSeconds(30));
		await TestMedia.WaitForAsync(audioView, "document.getElementById('music').paused", s => s == "false");
		string first = JsonSerializer.Deserialize<string>(await audioView.CoreWebView2.ExecuteScriptAsync("document.getElementById('music').currentSrc"))!;
		await TestMedia.WaitForAsync(audioView, "document.getElementById('music').currentSrc", s => s.EndsWith(".wav") && s != first);

		await player.CloseWindowAsync();
		await TestMedia.WaitForAsync(audioView, "document.getElementById('music').paused", s => s == "true", seconds: 3);
	}

	[Fact]
	public async Task WebDisplayControllerReportsTheEndAndErrorsOfVideos()
	{
		ObsaLinConfig config = new () { Cycling = new CyclingConfig { VirtualHostName = "obsalin.test", MediaBaseFolder = TestMedia.Folder("clips/a b.mp4") } };
		using WebView2 displayView = new ();
		WebDisplayController display = new (displayView, config);
		await display.InitializeAsync();
		TaskCompletionSource<string> ended = new (TaskCreationOptions.RunContinuationsAsynchronously), failed = new (TaskCreationOptions.RunContinuationsAsynchronously);
		display.VideoEnded += (_, url) => ended.TrySetResult(url);
		display.VideoError += (_, url) => failed.TrySetResult(url);

		string url = display.ToMediaUrl(Path.Combine(config.Cycling.MediaBaseFolder, "clips", "a b.mp4"))!;
		Assert.Equal("https://media.obsalin.test/clips/a%20b.mp4", url);
		await display.PlayVideoAsync(url, 1.0);
		Assert.Equal(url, await ended.Task.WaitAsync(TimeSpan.FromSeconds(15)));

		string missing = display.ToMediaUrl(Path.Combine(config.Cycling.MediaBaseFolder, "gone.mp4"))!;
		await display.PlayVideoAsync(missing, 1.0);
		Assert.Equal(missing, await failed.Task.WaitAsync(TimeSpan.FromSeconds(15)));

		Assert.Null(display.ToMediaUrl(Path.Combine(config.Cycling.MediaBaseFolder, "..", "other.mp4")));
		Assert.Null(display.ToResourceUrl("/etc/hosts"));
		Assert.Equal("https://resources.obsalin.test/Promo/p.mp4", display.ToResourceUrl(Path.Combine(AppContext.BaseDirectory, "Resources", "Promo", "p.mp4")));
	}

	[Fact]
	public async Task BroadcastCycleShowsTheLogoWithMusicThenPlaysTheHypeBlock()
	{
		string settings = Path.Combine(TestMedia.Folder(), "obsalin.json");
		File.WriteAllText(settings, JsonSerializer.Serialize(new
		{
			TvRotation = new { LogoSeconds = 8, LogoUrl = "https://resources.obsalin.test/logo.png", StaticPageSeconds = 1, MaxHypeVideosPerCycle = 1, PromoCachePath = "Resources/Promo" },
			Cycling = new { VirtualHostName = "obsalin.test", BetweenMediaSeconds = 0, MaxHypeVideoSeconds = 20, MediaBaseFolder = TestMedia.Folder("Hurling__Song.mp4") },
			Music = new { MusicPath = TestMedia.Folder("one.wav", "two.wav"), PlaybackStrategy = "PlayAndFade", FadeOutSeconds = 1, Volume = 0.5 },
		}));
		ObsaLinConfig config = Program.LoadSettings(settings);
		using WebView2 displayView = new ();
		using WebView2 audioView = new ();
		using CancellationTokenSource closing = new ();

		Task run = Program.RunAsync(config, displayView, audioView, closing.Token);
		await TestMedia.WaitForAsync(displayView, DisplayState, s => s.StartsWith("/logo.html"), seconds: 40);
		await TestMedia.WaitForAsync(audioView, "document.getElementById('music').paused", s => s == "false");
		await TestMedia.WaitForAsync(displayView, DisplayState, s => s == "/player.html https://media.obsalin.test/Hurling__Song.mp4");
		await TestMedia.WaitForAsync(audioView, "document.getElementById('music').paused", s => s == "true", seconds: 1);

		closing.Cancel();
		await run.WaitAsync(TimeSpan.FromSeconds(15));
	}
}
