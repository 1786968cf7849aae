using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.WinForms;
using ObsaLin.Configuration;
using ObsaLin.Services;

namespace ObsaLin;

/// <summary>
/// The start: reads the settings, creates the views and services and runs the broadcast cycle
/// until Ctrl+C or SIGTERM.
/// </summary>
public static class Program
{
	public static async Task Main(string[] args)
	{
		ObsaLinConfig config = LoadSettings(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "obsalin.json"));

		using CancellationTokenSource closing = new ();
		Console.CancelKeyPress += (_, e) =>
		{
			e.Cancel = true;
			closing.Cancel();
		};
		using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c =>
		{
			c.Cancel = true;
			closing.Cancel();
		});

		using WebView2 displayView = new ();
		// The audio view is a hidden panel: only the display is seen.
		using WebView2 audioView = new () { Visible = false };
		await RunAsync(config, displayView, audioView, closing.Token);
	}

	/// <summary>
	/// Reads the settings file; relative folder settings resolve beside the program.
	/// </summary>
	public static ObsaLinConfig LoadSettings(string path)
	{
		JsonSerializerOptions options = new () { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
		ObsaLinConfig config = JsonSerializer.Deserialize<ObsaLinConfig>(File.ReadAllText(path), options)
			?? throw new InvalidDataException($"The settings file '{path}' is empty.");

		config.Music.MusicPath = Path.GetFullPath(config.Music.MusicPath, AppContext.BaseDirectory);
		config.Cycling.MediaBaseFolder = Path.GetFullPath(config.Cycling.MediaBaseFolder, AppContext.BaseDirectory);
		config.TvRotation.PromoCachePath = Path.GetFullPath(config.TvRotation.PromoCachePath, AppContext.BaseDirectory);
		return config;
	}

	/// <summary>
	/// Connects the network share, creates the services over the two views, initialises both
	/// views and runs the broadcast cycle until <paramref name="ct"/> is cancelled.
	/// </summary>
	public static async Task RunAsync(ObsaLinConfig config, WebView2 displayView, WebView2 audioView, CancellationToken ct)
	{
		NetworkShareConfig shareConfig = config.NetworkShare;
		using NetworkShareConnector share = new (shareConfig.RemoteSharePath, shareConfig.UserName, shareConfig.Password, shareConfig.Domain);
		share.Connect();

		MusicLibrary musicLibrary = new (config.Music);
		MediaLibrary mediaLibrary = new (config.Cycling);
		MusicPlayer musicPlayer = new (audioView, musicLibrary, config);
		WebDisplayController webDisplay = new (displayView, config);
		RemoteContentService remoteContent = new (config.TvRotation);
		BroadcastOrchestrator orchestrator = new (config, webDisplay, mediaLibrary, musicPlayer, remoteContent);

		await webDisplay.InitializeAsync();
		await musicPlayer.InitializeAsync();
		await orchestrator.RunAsync(ct);
	}
}
