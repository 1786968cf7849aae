using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

// The Chromium views share fixed profile folders: no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObsaLin.Tests;

/// <summary>Temporary folders of the shipped test clips, and polling of a view's page.</summary>
internal static class TestMedia
{
	public static string Folder(params string[] files)
	{
		string folder = Directory.CreateTempSubdirectory("obsalin-").FullName;
		foreach (string file in files)
		{
			string target = Path.Combine(folder, file);
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", Path.GetExtension(file) == ".mp4" ? "clip.mp4" : "tone.wav"), target);
		}

		return folder;
	}

	/// <summary>Evaluates a script in the view's page until it gives <paramref name="expected"/>.</summary>
	public static async Task<string> WaitForAsync(WebView2 view, string script, Func<string, bool> expected, int seconds = 20)
	{
		DateTime end = DateTime.UtcNow.AddSeconds(seconds);
		string last = "";
		while (DateTime.UtcNow < end)
		{
			try
			{
				last = JsonSerializer.Deserialize<string>(await view.CoreWebView2.ExecuteScriptAsync($"String({script})")) ?? "";
				if (expected(last))
				{
					return last;
				}
			}
			catch (Exception)
			{
				// The page is navigating.
			}

			await Task.Delay(100);
		}

		Assert.Fail($"'{script}' still gives '{last}'.");
		return last;
	}
}

/// <summary>The content host: Debian's pyftpdlib on 127.0.0.1:21 over a folder, with the code's user.</summary>
internal sealed class FtpServer : IDisposable
{
	private readonly Process _process;

	public FtpServer(string folder)
	{
		this._process = Process.Start("/usr/bin/python3", ["-m", "pyftpdlib", "-i", "127.0.0.1", "-p", "21", "-u", "<FTP_USER>", "-P", "<FTP_PASSWORD>", "-d", folder, "-w"]);
		for (int i = 0; i < 100; i++)
		{
			try
			{
				using TcpClient probe = new ("127.0.0.1", 21);
				return;
			}
			catch (SocketException)
			{
				Thread.Sleep(100);
			}
		}

		throw new TimeoutException("The FTP server did not start.");
	}

	public void Dispose()
	{
		this._process.Kill();
		this._process.WaitForExit();
	}
}

