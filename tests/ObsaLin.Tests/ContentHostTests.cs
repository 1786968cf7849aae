/*
 * Tests the remote content service against a local FTP server over a temporary folder, and the
 * share connector's rule of one user per server, by checking the lists and cache files they leave
 * behind.
 */
using ObsaLin.Configuration;
using ObsaLin.Services;

namespace ObsaLin.Tests;

public class ContentHostTests
{
	[Fact]
	public async Task RemoteContentListsPagesAndMirrorsPromosRetryingAtOnceAfterAFailure()
	{
		string host = TestMedia.Folder("Promo/new promo.mp4", "Promo/notes.wav");
		// Neither a folder named like a page nor readme.txt may be listed, and Extra/x.HTM shows
		// that the extension check ignores case.
		Directory.CreateDirectory(Path.Combine(host, "TV", "sub.htm"));
		Directory.CreateDirectory(Path.Combine(host, "Extra"));
		foreach (string page in new[] { "TV/b page.htm", "TV/A.html", "TV/readme.txt", "Extra/x.HTM" })
		{
			File.WriteAllText(Path.Combine(host, page), "<p>page</p>");
		}

		string cache = TestMedia.Folder("stale.mp4");
		RemoteContentService content = new (new TvRotationConfig
		{
			TvFtpDirectory = "/TV", TvBaseUrl = "https://pages.example/tv/",
			TvExtraFtpDirectory = "/Extra", TvExtraBaseUrl = "https://pages.example/extra",
			PromoFtpDirectory = "/Promo", PromoCachePath = cache,
		});

		// Without a server, the refresh leaves both lists empty and keeps the old cache file in
		// place.
		await content.RefreshAsync(CancellationToken.None);
		Assert.Empty(content.TvPageUrls);
		Assert.Empty(content.PromoVideoPaths);
		Assert.True(File.Exists(Path.Combine(cache, "stale.mp4")));

		using (new FtpServer(host))
		{
			await content.RefreshAsync(CancellationToken.None);
		}

		// The URLs are sorted, the space is escaped as %20, and exactly one slash follows either
		// base URL.
		Assert.Equal(["https://pages.example/tv/A.html", "https://pages.example/tv/b%20page.htm"], content.TvPageUrls);
		Assert.Equal(["https://pages.example/extra/x.HTM"], content.TvExtraPageUrls);
		Assert.Equal([Path.Combine(cache, "new promo.mp4")], content.PromoVideoPaths);
		Assert.Equal(File.ReadAllBytes(Path.Combine(host, "Promo", "new promo.mp4")), File.ReadAllBytes(content.PromoVideoPaths[0]));
		// The wav is not mirrored and stale.mp4 is removed.
		Assert.Equal(["new promo.mp4"], Directory.GetFiles(cache).Select(Path.GetFileName));
	}

	[Fact]
	public void NetworkShareConnectorHoldsTheShareThroughTheStandIn()
	{
		using (NetworkShareConnector share = new (@"\\files-a\TV\Promo\", "kiosk", "pw", "OFFICE"))
		{
			// While this connection is held, another user on files-a fails; after it is disposed,
			// a new user gets in.
			Assert.True(share.Connect());
			using NetworkShareConnector other = new (@"\\files-a\Music", "someone", "pw", null);
			Assert.False(other.Connect());
		}

		using NetworkShareConnector afterDispose = new (@"\\files-a\TV", "someone", "pw", null);
		Assert.True(afterDispose.Connect());
		Assert.False(new NetworkShareConnector(@"\\files-b\TV", null, null, null).Connect());
		// No credentials give false, while a path without a share name throws.
		Assert.Throws<IOException>(() => new NetworkShareConnector(@"\\files-b", "kiosk", "pw", null).Connect());
	}
}
