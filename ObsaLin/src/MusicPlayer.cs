using System.Globalization;
using System.Text.Json;
using RalteZo;
using ObsaLin.Configuration;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObsaLin.Services;

using RalteZo = global::RalteZo.RalteZo;

/// <summary>
/// Plays the filtered music tracks in an HTML5 audio element hosted in a second WebView2
/// ("audio.html"). Playback is gated on a break window: music starts when a break opens, and
/// the configured <see cref="MusicPlaybackStrategy"/> decides whether the page fades the
/// track out when the break ends.
/// </summary>
/// <remarks>
/// The page is served from a virtual host mapped over the app's "Web" folder. Track paths
/// from <see cref="MusicLibrary"/> are mapped under a second virtual host over the configured
/// music folder, so user-configurable paths stay readable.
/// </remarks>
public sealed class MusicPlayer
{
	private readonly WebView2 _audioView;
	private readonly MusicLibrary _library;
	private readonly ObsaLinConfig _config;
	private readonly string _appHost;
	private readonly string _musicHost;

	private bool _ready;
	private int _consecutiveErrors;

	// UI-thread-only state. _windowEndUtc is MaxValue while no break window is open;
	// _playing is true while a track is playing.
	private bool _playing;
	/// <summary>
	/// MaxValue marks "no break window open"; PlayNextAsync sends a deadline of 0 in that case.
	/// </summary>
	private DateTime _windowEndUtc = DateTime.MaxValue;

	private const int MaxConsecutiveErrors = 5;
	private const double MaximumFadeOutSeconds = 5.0;

	/// <param name="audioView">An existing, not-yet-initialized WebView2 the player loads the audio page into.</param>
	/// <param name="library">The filtered music track list; may be empty.</param>
	/// <param name="config">ObsaLin configuration (app virtual host name, music folder, playback strategy).</param>
	public MusicPlayer(WebView2 audioView, MusicLibrary library, ObsaLinConfig config)
	{
		ArgumentNullException.ThrowIfNull(audioView);
		ArgumentNullException.ThrowIfNull(library);
		ArgumentNullException.ThrowIfNull(config);

		this._audioView = audioView;
		this._library = library;
		this._config = config;
		// Both hosts come from one configured name, so a name "x" gives "app.x" for the page and
		// "music.x" for the tracks.
		this._appHost = $"app.{config.Cycling.VirtualHostName}";
		this._musicHost = $"music.{config.Cycling.VirtualHostName}";
	}

	/// <summary>
	/// Creates the WebView2 environment, maps the two virtual hosts, and loads the audio page.
	/// Resolves once navigation completes; if the page fails to load, music is skipped for the
	/// whole session.
	/// </summary>
	/// <remarks>
	/// Must run on the WebView2 control's creation thread.
	/// </remarks>
	public async Task InitializeAsync()
	{
		// A dedicated user data folder keeps this view's browser profile apart from other WebView2
		// instances.
		string userDataFolder = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"ObsaLin",
			"WebView2",
			"Audio");
		Directory.CreateDirectory(userDataFolder);

		// Without this flag the browser may block audio started from script, because the hidden
		// panel never gets a user gesture.
		CoreWebView2EnvironmentOptions options = new (
			additionalBrowserArguments: "--autoplay-policy=no-user-gesture-required");
		CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
			userDataFolder: userDataFolder,
			options: options);

		// The profile folder and the autoplay flag only apply because this custom environment is
		// passed on the first initialization.
		await this._audioView.EnsureCoreWebView2Async(environment);
		CoreWebView2 core = this._audioView.CoreWebView2;

		// No default context menu, no DevTools, no status bar.
		core.Settings.AreDefaultContextMenusEnabled = false;
		core.Settings.AreDevToolsEnabled = false;
		core.Settings.IsStatusBarEnabled = false;

		// App host: the "Web" folder.
		string appFolder = Path.Combine(AppContext.BaseDirectory, "Web");

		try
		{
			// A mapping failure is logged, not thrown, so navigation still runs; the page load
			// then fails and music is off for the session.
			core.SetVirtualHostNameToFolderMapping(
				hostName: this._appHost,
				folderPath: appFolder,
				accessKind: CoreWebView2HostResourceAccessKind.Allow);
		}
		catch (Exception ex)
		{
			RalteZo.DebugLog("ObsaLin MusicPlayer failed to map app virtual host.", ex);
		}

		// Music host: the configured music folder, so absolute track paths can be rewritten as
		// fixed-host URLs no matter where the user keeps their music.
		try
		{
			// GetFullPath resolves a relative MusicPath the same way here and in ToMusicUrl, so
			// mapped URLs line up with the mapped folder.
			string musicFolder = Path.GetFullPath(this._config.Music.MusicPath);
			Directory.CreateDirectory(musicFolder);
			core.SetVirtualHostNameToFolderMapping(
				hostName: this._musicHost,
				folderPath: musicFolder,
				accessKind: CoreWebView2HostResourceAccessKind.Allow);
		}
		catch (Exception ex)
		{
			RalteZo.DebugLog($"ObsaLin MusicPlayer failed to map music virtual host to '{this._config.Music.MusicPath}'.", ex);
		}

		// Subscribed before navigating so the page's "musicReady" message cannot arrive unheard.
		core.WebMessageReceived += this.Core_WebMessageReceived;

		// Attach the navigation-completed handler before navigating so it cannot fire first; it
		// is one-shot so it never competes with the message handler above.
		TaskCompletionSource<bool> navigationCompleted = new (TaskCreationOptions.RunContinuationsAsynchronously);
		void OnNavigationCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e)
		{
			core.NavigationCompleted -= OnNavigationCompleted;
			navigationCompleted.TrySetResult(e.IsSuccess);
		}

		core.NavigationCompleted += OnNavigationCompleted;
		core.Navigate($"https://{this._appHost}/audio.html");

		// On failure _ready never becomes true, so every later script call is dropped.
		if (await navigationCompleted.Task is false)
		{
			RalteZo.DebugLog($"ObsaLin MusicPlayer failed to load the audio page at 'https://{this._appHost}/audio.html'; background music will not play.");
		}
	}

	/// <summary>
	/// Begins background music for a break window that opens now and stays open until
	/// <paramref name="windowEndUtc"/>. If a track is already playing it keeps playing
	/// untouched.
	/// </summary>
	/// <remarks>
	/// Toggles audio state, so it runs on the UI thread.
	/// </remarks>
	/// <param name="windowEndUtc">The break instance's scheduled end, in UTC.</param>
	public Task OpenWindowAsync(DateTime windowEndUtc) => this.InvokeOnUiAsync(async () =>
	{
		// Updated even while playing, but the running track keeps the deadline it was started
		// with; only the next track gets the new end.
		this._windowEndUtc = windowEndUtc;

		if (this._playing)
		{
			return;
		}

		if (this._library.Count == 0)
		{
			RalteZo.DebugLog($"ObsaLin MusicPlayer has no tracks to play; check the music folder '{this._config.Music.MusicPath}'.");
			return;
		}

		// When not ready, PlayNextAsync still consumes a track from the library while the script
		// is dropped, which is why the first track may be lost.
		if (this._ready is false)
		{
			RalteZo.DebugLog("ObsaLin MusicPlayer audio surface is not ready yet; the first track may be skipped.");
		}

		await this.PlayNextAsync();
	});

	/// <summary>
	/// The break window has closed: clears the window end and pauses the current track if one
	/// is playing.
	/// </summary>
	public Task CloseWindowAsync() => this.InvokeOnUiAsync(async () =>
	{
		// Reset before the _playing check so any track started after the close, such as an error
		// retry, is sent deadline 0.
		this._windowEndUtc = DateTime.MaxValue;

		if (this._playing is false)
		{
			return;
		}

		await this.InvokeAsync("window.zendavexPauseMusic && window.zendavexPauseMusic();");
		// Cleared even when the pause script was dropped because the page was not ready.
		this._playing = false;
	});

	private async Task PlayNextAsync()
	{
		string? track = this._library.GetNextTrack();
		if (track is null)
		{
			return;
		}

		string url = this.ToMusicUrl(track);
		if (url.Length == 0)
		{
			// The track could not be mapped to a music URL.
			return;
		}

		CultureInfo culture = CultureInfo.InvariantCulture;

		string volume = this._library.Volume.ToString(culture);
		// Unix milliseconds for the page, e.g. a window end 90 s after the epoch gives 90000;
		// fractional milliseconds are truncated.
		long deadline = this._windowEndUtc == DateTime.MaxValue
			? 0
			: (long)(this._windowEndUtc - DateTime.UnixEpoch).TotalMilliseconds;
		bool fadeOutOnEnd = this._config.Music.PlaybackStrategy == MusicPlaybackStrategy.PlayAndFade;
		// Keeps the fade within 0 to 5 seconds, e.g. 8 becomes 5 and -2 becomes 0.
		double fadeOutSeconds = Math.Clamp(this._config.Music.FadeOutSeconds, 0, MaximumFadeOutSeconds);

		// Invariant culture keeps a '.' decimal point; "0,5" would split into two JavaScript
		// arguments.
		string fadeOutOnEndJs = fadeOutOnEnd ? "true" : "false",
			fadeOutSecondsJs = fadeOutSeconds.ToString(culture);
		// JSON serialization turns the URL into a quoted, escaped JS string literal; the && guard
		// makes the call a no-op if the page lacks the function.
		await this.InvokeAsync($"window.zendavexPlayMusic && window.zendavexPlayMusic({JsonSerializer.Serialize(url)}, {volume}, {deadline.ToString(culture)}, {fadeOutOnEndJs}, {fadeOutSecondsJs});");
	}

	/// <summary>
	/// Converts an absolute track path into a fixed-host music-mapping URL. Returns empty if
	/// <paramref name="filePath"/> is not inside the configured music folder.
	/// </summary>
	private string ToMusicUrl(string filePath)
	{
		try
		{
			string musicFolder = Path.GetFullPath(this._config.Music.MusicPath);
			string fullPath = Path.GetFullPath(filePath);
			// Windows paths compare case-insensitively, so the folder prefix test ignores case.
			if (fullPath.StartsWith(musicFolder, StringComparison.OrdinalIgnoreCase) is false)
			{
				RalteZo.DebugLog($"ObsaLin MusicPlayer track '{filePath}' is outside the music folder '{musicFolder}'.");
				return string.Empty;
			}

			string relative = Path.GetRelativePath(musicFolder, fullPath);
			// Each segment is escaped on its own so '/' stays a separator, e.g. "A B\c#.mp3"
			// becomes "A%20B/c%23.mp3".
			string escaped = string.Join('/', relative.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
			return $"https://{this._musicHost}/{escaped}";
		}
		catch (Exception ex)
		{
			RalteZo.DebugLog($"ObsaLin MusicPlayer could not map track '{filePath}'.", ex);
			return string.Empty;
		}
	}

	private async Task InvokeAsync(string script)
	{
		// Scripts sent before "musicReady" are dropped, not queued.
		if (this._ready is false)
		{
			return;
		}

		// ExecuteScriptAsync must run on the control's creation thread, so the call is marshaled
		// even from the message handler.
		await this.InvokeOnUiAsync(async () =>
		{
			try
			{
				await this._audioView.CoreWebView2.ExecuteScriptAsync(script);
			}
			catch (Exception ex)
			{
				RalteZo.DebugLog("ObsaLin MusicPlayer script failed.", ex);
			}
		});
	}

	private Task InvokeOnUiAsync(Func<Task> action)
	{
		if (this._audioView.InvokeRequired is false)
		{
			// Already on the UI thread: runs inline, and a synchronous throw propagates to the
			// caller.
			return action();
		}

		TaskCompletionSource<Task> completion = new (TaskCreationOptions.RunContinuationsAsynchronously);
		this._audioView.BeginInvoke(() =>
		{
			try
			{
				// The action's own task is stored and unwrapped below, so the returned task
				// finishes when the async work does; a synchronous throw faults it instead.
				completion.TrySetResult(action());
			}
			catch (Exception ex)
			{
				completion.TrySetException(ex);
			}
		});

		return completion.Task.Unwrap();
	}

	/// <summary>
	/// async void: any exception that escaped would be raised on the UI context, so everything is
	/// caught below.
	/// </summary>
	private async void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
	{
		try
		{
			using JsonDocument message = JsonDocument.Parse(e.WebMessageAsJson);
			if (message.RootElement.TryGetProperty("type", out JsonElement type) is false)
			{
				return;
			}

			// A non-string "type" makes GetString throw, which the catch logs; unknown kinds fall
			// through the switch and are ignored.
			string kind = type.GetString() ?? string.Empty;

			switch (kind)
			{
				case "musicReady":
					// The only place _ready is set; it never goes back to false.
					this._ready = true;
					break;
				case "musicPlaying":
					this._playing = true;
					this._consecutiveErrors = 0;
					break;
				case "musicEnded":
					this._playing = false;
					this._consecutiveErrors = 0;
					// Chains the next track, which gets the current window end, or 0 if the window
					// has closed.
					await this.PlayNextAsync();
					break;
				// Not retried here; playback resumes only with the next OpenWindowAsync.
				case "musicDeferred":
					this._playing = false;
					break;
				case "musicFadedOut":
					// The break ended and the track wound down; nothing to do until the next break.
					this._playing = false;
					break;
				case "musicError":
					this._playing = false;
					await this.HandleMusicErrorAsync(message.RootElement);
					break;
			}
		}
		catch (Exception ex)
		{
			RalteZo.DebugLog("ObsaLin MusicPlayer failed to handle message.", ex);
		}
	}

	/// <summary>
	/// Skips a track the element could not play, pausing briefly between attempts. Errors are
	/// logged for the first <see cref="MaxConsecutiveErrors"/> consecutive failures only; the
	/// retry loop itself never gives up while the library still yields tracks.
	/// </summary>
	private async Task HandleMusicErrorAsync(JsonElement message)
	{
		// Reset only by "musicPlaying" or "musicEnded", so logging resumes after any successful
		// track.
		this._consecutiveErrors++;
		if (this._consecutiveErrors <= MaxConsecutiveErrors)
		{
			string src = message.TryGetProperty("src", out JsonElement srcProp)
				? srcProp.GetString() ?? string.Empty
				: string.Empty;
			// A missing or non-integer code is logged as 0.
			int code = message.TryGetProperty("code", out JsonElement codeProp) && codeProp.TryGetInt32(out int value)
				? value
				: 0;
			string detail = message.TryGetProperty("message", out JsonElement textProp)
				? textProp.GetString() ?? string.Empty
				: string.Empty;
			RalteZo.DebugLog($"ObsaLin MusicPlayer could not play track (code {code}) '{src}'. {detail}".TrimEnd());
		}

		// The one-second pause keeps a folder of unplayable files from cycling without a break.
		await Task.Delay(TimeSpan.FromSeconds(1));
		await this.PlayNextAsync();
	}
}
