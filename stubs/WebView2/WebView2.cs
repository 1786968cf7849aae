// Stand-in for Microsoft.Web.WebView2 (the WinForms WebView2 control and its Core API), which runs
// only on Windows with the Edge runtime. It keeps the members ObsaLin calls and hands the work on to
// Debian's Chromium through PuppeteerSharp: one browser process per control, its own user data
// folder, virtual host names served from local folders by request interception, and
// window.chrome.webview.postMessage wired back to WebMessageReceived. A visible control is a real
// window under X with no browser frame (kiosk); a hidden one, or any without DISPLAY, is headless.
// There is no UI thread here, so InvokeRequired is always false.
using System.Collections.Concurrent;
using System.Net;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.WinForms
{
	public class WebView2 : IDisposable
	{
		private IBrowser? _browser;

		public CoreWebView2 CoreWebView2 { get; private set; } = null!;

		public bool InvokeRequired => false;

		public bool Visible { get; set; } = true;

		/// <summary>
		/// This stub runs the delegate at once on the calling thread and returns a completed task.
		/// WinForms BeginInvoke instead posts it to the control's UI thread.
		/// </summary>
		public IAsyncResult BeginInvoke(Action method)
		{
			method();
			return Task.CompletedTask;
		}

		public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
		{
			if (this._browser is not null)
			{
				return;
			}

			List<string> args = ["--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-sync",
				"--disable-background-networking", "--disable-component-update"];
			args.AddRange((environment?.Options?.AdditionalBrowserArguments ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
			bool headless = this.Visible is false || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
			if (headless is false)
			{
				args.AddRange(["--kiosk", "--start-fullscreen"]);
			}

			this._browser = await Puppeteer.LaunchAsync(new LaunchOptions
			{
				ExecutablePath = "/usr/bin/chromium",
				Headless = headless,
				UserDataDir = environment?.UserDataFolder,
				DefaultViewport = null,
				IgnoredDefaultArgs = ["--enable-automation"],
				Args = [.. args],
			});
			IPage page = (await this._browser.PagesAsync()).FirstOrDefault() ?? await this._browser.NewPageAsync();
			this.CoreWebView2 = await CoreWebView2.CreateAsync(page);
		}

		public void Dispose()
		{
			this._browser?.CloseAsync().GetAwaiter().GetResult();
			this._browser?.Dispose();
			this._browser = null;
		}
	}
}

namespace Microsoft.Web.WebView2.Core
{
	public enum CoreWebView2HostResourceAccessKind
	{
		Deny,
		Allow,
		DenyCors,
	}

	public class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
	{
		public string? AdditionalBrowserArguments { get; set; } = additionalBrowserArguments;
	}

	public class CoreWebView2Environment
	{
		public string? UserDataFolder { get; private init; }

		internal CoreWebView2EnvironmentOptions? Options { get; private init; }

		/// <summary>
		/// This stub ignores browserExecutableFolder. The real CreateAsync uses it to find the
		/// runtime to load.
		/// </summary>
		public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
			=> Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder, Options = options });
	}

	public class CoreWebView2Settings
	{
		/// <summary>
		/// In this stub these flags only store a value and change nothing in Chromium. In WebView2,
		/// setting them false turns off the context menu, dev tools and status bar.
		/// </summary>
		public bool AreDefaultContextMenusEnabled { get; set; } = true;
		public bool AreDevToolsEnabled { get; set; } = true;
		public bool IsStatusBarEnabled { get; set; } = true;
	}

	public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
	{
		public bool IsSuccess { get; } = isSuccess;
	}

	public class CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) : EventArgs
	{
		public string WebMessageAsJson { get; } = webMessageAsJson;
	}

	public class CoreWebView2
	{
		private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
		{
			[".html"] = "text/html", [".htm"] = "text/html", [".js"] = "text/javascript", [".css"] = "text/css",
			[".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".svg"] = "image/svg+xml",
			[".mp4"] = "video/mp4", [".webm"] = "video/webm", [".mp3"] = "audio/mpeg", [".m4a"] = "audio/mp4", [".aac"] = "audio/aac",
			[".wav"] = "audio/wav", [".ogg"] = "audio/ogg", [".oga"] = "audio/ogg", [".opus"] = "audio/ogg", [".flac"] = "audio/flac",
		};

		private readonly IPage _page;
		private readonly ConcurrentDictionary<string, string> _hostFolders = new(StringComparer.OrdinalIgnoreCase);

		private CoreWebView2(IPage page)
		{
			this._page = page;
		}

		public CoreWebView2Settings Settings { get; } = new();

		public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

		public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

		internal static async Task<CoreWebView2> CreateAsync(IPage page)
		{
			CoreWebView2 core = new(page);
			await page.ExposeFunctionAsync("__webView2PostMessage", (string json) =>
			{
				core.WebMessageReceived?.Invoke(core, new CoreWebView2WebMessageReceivedEventArgs(json));
				return true;
			});
			await page.EvaluateExpressionOnNewDocumentAsync(
				"window.chrome = window.chrome || {}; window.chrome.webview = { postMessage: m => window.__webView2PostMessage(JSON.stringify(m)) };");
			await page.SetRequestInterceptionAsync(true);
			page.Request += core.Page_Request;
			return core;
		}

		/// <summary>
		/// This stub ignores accessKind and serves the folder to every page, even for Deny.
		/// WebView2 uses accessKind to decide which pages may load from the folder.
		/// </summary>
		public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
		{
			this._hostFolders[hostName] = Path.GetFullPath(folderPath);
		}

		public void Navigate(string uri) => _ = this.NavigateAsync(uri);

		public async Task<string> ExecuteScriptAsync(string javaScript)
		{
			System.Text.Json.JsonElement? result = await this._page.EvaluateExpressionAsync<System.Text.Json.JsonElement?>(javaScript);
			return result?.GetRawText() ?? "null";
		}

		private async Task NavigateAsync(string uri)
		{
			bool isSuccess;
			try
			{
				IResponse? response = await this._page.GoToAsync(uri, WaitUntilNavigation.Load);
				isSuccess = response is null || response.Ok;
			}
			catch (Exception)
			{
				isSuccess = false;
			}

			this.NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
		}

		// Serves https://<mapped host>/<path> from the mapped folder; every other request goes on.
		private async void Page_Request(object? sender, RequestEventArgs e)
		{
			try
			{
				Uri uri = new(e.Request.Url);
				if (this._hostFolders.TryGetValue(uri.Host, out string? folder) is false)
				{
					await e.Request.ContinueAsync();
					return;
				}

				string path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
				bool found = path.StartsWith(folder, StringComparison.Ordinal) && File.Exists(path);
				await e.Request.RespondAsync(new ResponseData
				{
					Status = found ? HttpStatusCode.OK : HttpStatusCode.NotFound,
					ContentType = ContentTypes.GetValueOrDefault(Path.GetExtension(path), "application/octet-stream"),
					BodyData = found ? await File.ReadAllBytesAsync(path) : [],
				});
			}
			catch (Exception)
			{
				// The page closed or the request was already handled.
			}
		}
	}
}
