using System.Globalization;
using System.Text.Json;
using ObsaLin.Configuration;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObsaLin.Services;

using RalteZo = global::RalteZo.RalteZo;

/// <summary>
/// Drives the display WebView2: web pages, the blank gap and the video player page
/// ("player.html"), whose ended and error messages come back as <see cref="VideoEnded"/> and
/// <see cref="VideoError"/>.
/// </summary>
/// <remarks>
/// Like <see cref="MusicPlayer"/>, the pages are served from virtual hosts: "app." over the app's
/// "Web" folder, "media." over the hype-video folder and "resources." over the "Resources" folder
/// beside the program.
/// </remarks>
public sealed class WebDisplayController
{
	private readonly WebView2 _displayView;
	private readonly string _appHost;
	private readonly string _mediaHost;
	private readonly string _resourcesHost;
	private readonly string _mediaFolder;
	private readonly string _resourcesFolder;

	private bool _playerShown;

	/// <param name="displayView">An existing, not-yet-initialized WebView2 for the display.</param>
	/// <param name="config">ObsaLin configuration (virtual host name, media folder).</param>
	public WebDisplayController(WebView2 displayView, ObsaLinConfig config)
	{
		ArgumentNullException.ThrowIfNull(displayView);
		ArgumentNullException.ThrowIfNull(config);

		this._displayView = displayView;
		this._appHost = $"app.{config.Cycling.VirtualHostName}";
		this._mediaHost = $"media.{config.Cycling.VirtualHostName}";
		this._resourcesHost = $"resources.{config.Cycling.VirtualHostName}";
		this._mediaFolder = Path.GetFullPath(config.Cycling.MediaBaseFolder);
		this._resourcesFolder = Path.Combine(AppContext.BaseDirectory, "Resources");
	}

	/// <summary>Raised with the video's URL when it has played to its end.</summary>
	public event EventHandler<string>? VideoEnded;

	/// <summary>Raised with the video's URL when it cannot be played.</summary>
	public event EventHandler<string>? VideoError;

	private string PlayerPageUrl => $"https://{this._appHost}/player.html";

	/// <summary>
	/// Creates the WebView2 environment, maps the three virtual hosts and loads the player page.
	/// </summary>
	public async Task InitializeAsync()
	{
		string userDataFolder = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"ObsaLin",
			"WebView2",
			"Display");
		Directory.CreateDirectory(userDataFolder);

		CoreWebView2EnvironmentOptions options = new (
			additionalBrowserArguments: "--autoplay-policy=no-user-gesture-required");
		CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
			userDataFolder: userDataFolder,
			options: options);

		await this._displayView.EnsureCoreWebView2Async(environment);
		CoreWebView2 core = this._displayView.CoreWebView2;

		core.Settings.AreDefaultContextMenusEnabled = false;
		core.Settings.AreDevToolsEnabled = false;
		core.Settings.IsStatusBarEnabled = false;

		foreach ((string host, string folder) in new[]
		{
			(this._appHost, Path.Combine(AppContext.BaseDirectory, "Web")),
			(this._mediaHost, this._mediaFolder),
			(this._resourcesHost, this._resourcesFolder),
		})
		{
			try
			{
				core.SetVirtualHostNameToFolderMapping(host, folder, CoreWebView2HostResourceAccessKind.Allow);
			}
			catch (Exception ex)
			{
				RalteZo.DebugLog($"ObsaLin WebDisplayController failed to map '{host}' to '{folder}'.", ex);
			}
		}

		core.WebMessageReceived += this.Core_WebMessageReceived;
		await this.ShowPlayerAsync();
	}

	/// <summary>Shows a web page; completes once the page has loaded (or failed to).</summary>
	public async Task NavigateToUrlAsync(string url)
	{
		this._playerShown = false;
		CoreWebView2 core = this._displayView.CoreWebView2;

		TaskCompletionSource<bool> navigationCompleted = new (TaskCreationOptions.RunContinuationsAsynchronously);
		void OnNavigationCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e)
		{
			core.NavigationCompleted -= OnNavigationCompleted;
			navigationCompleted.TrySetResult(e.IsSuccess);
		}

		core.NavigationCompleted += OnNavigationCompleted;
		core.Navigate(url);

		if (await navigationCompleted.Task is false)
		{
			RalteZo.DebugLog($"ObsaLin WebDisplayController failed to load '{url}'.");
		}
	}

	/// <summary>Blanks the display: the player page with no video.</summary>
	public async Task ShowBlankAsync()
	{
		await this.ShowPlayerAsync();
		await this.InvokeAsync("window.zendavexStopVideo && window.zendavexStopVideo();");
	}

	/// <summary>Shows the player page, loading it when another page is shown.</summary>
	public async Task ShowPlayerAsync()
	{
		if (this._playerShown)
		{
			return;
		}

		await this.NavigateToUrlAsync(this.PlayerPageUrl);
		this._playerShown = true;
	}

	/// <summary>Starts a video on the player page; its end or error is raised as an event.</summary>
	public Task PlayVideoAsync(string url, double volume)
		=> this.InvokeAsync($"window.zendavexPlayVideo({JsonSerializer.Serialize(url)}, {Math.Clamp(volume, 0, 1).ToString(CultureInfo.InvariantCulture)});");

	/// <summary>The media-host URL of a file under the media folder, or null outside it.</summary>
	public string? ToMediaUrl(string path) => ToHostUrl(this._mediaHost, this._mediaFolder, path);

	/// <summary>The resources-host URL of a file under the Resources folder, or null outside it.</summary>
	public string? ToResourceUrl(string path) => ToHostUrl(this._resourcesHost, this._resourcesFolder, path);

	private static string? ToHostUrl(string host, string folder, string path)
	{
		string relative = Path.GetRelativePath(folder, Path.GetFullPath(path));
		if (relative == "." || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
		{
			return null;
		}

		// Each segment is escaped on its own so '/' stays a separator.
		return $"https://{host}/{string.Join('/', relative.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString))}";
	}

	private async Task InvokeAsync(string script)
	{
		try
		{
			await this._displayView.CoreWebView2.ExecuteScriptAsync(script);
		}
		catch (Exception ex)
		{
			RalteZo.DebugLog("ObsaLin WebDisplayController script failed.", ex);
		}
	}

	private void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
	{
		try
		{
			using JsonDocument message = JsonDocument.Parse(e.WebMessageAsJson);
			string src = message.RootElement.TryGetProperty("src", out JsonElement srcProp) ? srcProp.GetString() ?? string.Empty : string.Empty;
			switch (message.RootElement.TryGetProperty("type", out JsonElement type) ? type.GetString() : null)
			{
				case "videoEnded":
					this.VideoEnded?.Invoke(this, src);
					break;
				case "videoError":
					this.VideoError?.Invoke(this, src);
					break;
			}
		}
		catch (Exception ex)
		{
			RalteZo.DebugLog("ObsaLin WebDisplayController failed to handle message.", ex);
		}
	}
}
