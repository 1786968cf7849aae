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
	public static async Task WaitForAsync(WebView2 view, string script, Func<string, bool> expected, int seconds = 20)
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
					return;
				}
			}
			catch (Exception)
			{
				// The page is navigating.
			}

			await Task.Delay(100);
		}

		Assert.Fail($"'{script}' still gives '{last}'.");
	}
}
