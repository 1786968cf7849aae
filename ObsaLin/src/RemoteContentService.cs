using FluentFTP;
using RalteZo;
using ObsaLin.Configuration;

namespace ObsaLin.Services;

using RalteZo = global::RalteZo.RalteZo;

/// <summary>
/// Refreshes TV-rotation content from the network: the server-hosted page listings and the
/// promo videos are mirrored from the FTP server into the local promo cache.
/// </summary>
public sealed class RemoteContentService
{
	private static readonly string[] PageExtensions = [".htm", ".html"];

	private readonly TvRotationConfig _config;
	/// <summary>
	/// Empty until the first successful refresh; each list is replaced whole, never edited in
	/// place.
	/// </summary>
	private IReadOnlyList<string> _tvPageUrls = Array.Empty<string>();
	private IReadOnlyList<string> _tvExtraPageUrls = Array.Empty<string>();
	private IReadOnlyList<string> _promoVideoPaths = Array.Empty<string>();
	/// <summary>
	/// MinValue makes the first call always refresh.
	/// </summary>
	private DateTime _lastRefreshUtc = DateTime.MinValue;

	/// <param name="config">TV rotation configuration containing FTP and cache settings.</param>
	public RemoteContentService(TvRotationConfig config)
	{
		ArgumentNullException.ThrowIfNull(config);
		this._config = config;
	}

	/// <summary>Absolute URLs of the .htm/.html pages served from the <c>TV_Page</c> FTP folder.</summary>
	public IReadOnlyList<string> TvPageUrls => this._tvPageUrls;

	/// <summary>Absolute URLs of the .htm/.html pages served from the <c>TV_Extra_Page</c> FTP folder.</summary>
	public IReadOnlyList<string> TvExtraPageUrls => this._tvExtraPageUrls;

	/// <summary>Absolute local paths of the promo videos currently available in the local cache folder.</summary>
	public IReadOnlyList<string> PromoVideoPaths => this._promoVideoPaths;

	/// <summary>
	/// Re-reads the remote listings and re-syncs the promo cache when the configured refresh
	/// interval has elapsed. Failures are logged and the previously loaded listings are kept.
	/// </summary>
	/// <param name="ct">Cancellation token.</param>
	public async Task RefreshAsync(CancellationToken ct)
	{
		// At least one minute, so 0 or a negative setting means 1.
		double intervalMinutes = Math.Max(1, this._config.RemoteRefreshMinutes);

		// Timed from the last successful refresh; a failure leaves the timestamp unchanged, so the
		// next call retries at once.
		if (DateTime.UtcNow - this._lastRefreshUtc < TimeSpan.FromMinutes(intervalMinutes))
		{
			return;
		}

		try
		{
			AsyncFtpClient ftp = new (
				host: "ftp.content-host.example",
				user: "<FTP_USER>",
				pass: "<FTP_PASSWORD>",
				port: 21);

			await using (ftp)
			{
				// AutoConnect tries the available connection configurations and uses the first
				// one that works.
				await ftp.AutoConnect(ct);

				// Each list is assigned as soon as it is fetched; if a later step throws, lists
				// assigned earlier keep their new values.
				this._tvPageUrls = await ListPagesAsync(ftp, this._config.TvFtpDirectory, this._config.TvBaseUrl, ct);
				this._tvExtraPageUrls = await ListPagesAsync(ftp, this._config.TvExtraFtpDirectory, this._config.TvExtraBaseUrl, ct);
				this._promoVideoPaths = await this.SyncPromoCacheAsync(ftp, ct);
				this._lastRefreshUtc = DateTime.UtcNow;

				RalteZo.DebugLog($"ObsaLin remote content refreshed: {this._tvPageUrls.Count} TV page(s), {this._tvExtraPageUrls.Count} TV_Extra page(s), {this._promoVideoPaths.Count} cached promo video(s).");
			}
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			RalteZo.DebugLog("ObsaLin remote content refresh failed; keeping the previous listings.", ex);
		}
	}

	/// <summary>
	/// Lists the .htm/.html page files in one FTP folder, mapped onto the web base URL.
	/// A missing folder simply yields an empty list.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The file names are URL-escaped and appended to the configured base URL, which is a URL
	/// prefix rather than a file path.
	/// </para>
	/// </remarks>
	private static async Task<IReadOnlyList<string>> ListPagesAsync(AsyncFtpClient ftp, string ftpDirectory, string baseUrl, CancellationToken ct)
	{
		if (await ftp.DirectoryExists(ftpDirectory, ct) is false)
		{
			return Array.Empty<string>();
		}

		IReadOnlyList<FtpListItem> listing = await ftp.GetListing(ftpDirectory, ct);

		// Sorted for a stable order; names are escaped onto the base URL, e.g. "a b.htm" becomes
		// "<base>/a%20b.htm", with no doubled slash.
		return listing
			.Where(i => i.Type is FtpObjectType.File && PageExtensions.Contains(Path.GetExtension(i.Name), StringComparer.OrdinalIgnoreCase))
			.Select(i => i.Name)
			.Order(StringComparer.OrdinalIgnoreCase)
			.Select(n => $"{baseUrl.TrimEnd('/')}/{Uri.EscapeDataString(n)}")
			.ToList();
	}

	/// <summary>
	/// Mirrors the remote .mp4 promos into the local cache folder: new files are downloaded,
	/// and cached files that are no longer present remotely are deleted.
	/// </summary>
	private async Task<IReadOnlyList<string>> SyncPromoCacheAsync(AsyncFtpClient ftp, CancellationToken ct)
	{
		Directory.CreateDirectory(this._config.PromoCachePath);

		if (await ftp.DirectoryExists(this._config.PromoFtpDirectory, ct) is false)
		{
			// A missing remote folder prunes nothing, so the existing cache stays in use.
			return this.CachedPromoFiles();
		}

		IReadOnlyList<FtpListItem> remoteItems = (await ftp.GetListing(this._config.PromoFtpDirectory, ct))
			.Where(i => i.Type is FtpObjectType.File && string.Equals(Path.GetExtension(i.Name), ".mp4", StringComparison.OrdinalIgnoreCase))
			.ToList();

		// Case-insensitive to match Windows file names in the cache.
		HashSet<string> remoteNames = new (remoteItems.Select(i => i.Name), StringComparer.OrdinalIgnoreCase);

		// Prune cached files that are no longer present remotely.
		foreach (string cached in Directory.EnumerateFiles(this._config.PromoCachePath, "*.mp4"))
		{
			// Runs before any download; a file that cannot be deleted stays on disk and remains in
			// the returned list.
			if (remoteNames.Contains(Path.GetFileName(cached)) is false)
			{
				try
				{
					File.Delete(cached);
				}
				catch (Exception ex)
				{
					RalteZo.DebugLog($"ObsaLin could not delete stale promo cache file '{cached}'.", ex);
				}
			}
		}

		// Download files that are missing locally or whose size no longer matches the server.
		string cacheFolder = Path.GetFullPath(this._config.PromoCachePath);

		foreach (FtpListItem item in remoteItems)
		{
			ct.ThrowIfCancellationRequested();

			string localPath = Path.GetFullPath(Path.Combine(cacheFolder, item.Name));
			string relativePath = Path.GetRelativePath(cacheFolder, localPath);
			// A name with ".." or a rooted path would resolve outside the cache folder, so it is
			// skipped.
			if (relativePath == "."
				|| relativePath == ".."
				|| relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
				|| relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
				|| Path.IsPathRooted(relativePath))
			{
				RalteZo.DebugLog($"ObsaLin skipped promo video '{item.Name}' because it does not map into the promo cache folder.");
				continue;
			}
			// Compared by size only; a changed file of the same length is not fetched again.
			bool needsDownload = File.Exists(localPath) is false
				|| new FileInfo(localPath).Length != item.Size;

			if (needsDownload is false)
			{
				continue;
			}

			// Downloading to ".tmp" and moving afterwards means a partial file never appears under
			// the ".mp4" name that CachedPromoFiles lists.
			string tempPath = localPath + ".tmp";

			try
			{
				FtpStatus status = await ftp.DownloadFile(tempPath, item.FullName, FtpLocalExists.Resume, FtpVerify.None, null, ct);

				if (status is FtpStatus.Success)
				{
					// Moved only on Success; any other status leaves the temp file for the finally
					// block to remove.
					File.Move(tempPath, localPath, overwrite: true);
					RalteZo.DebugLog($"ObsaLin cached promo video '{item.Name}'.");
				}
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				throw;
			}
			catch (Exception ex)
			{
				RalteZo.DebugLog($"ObsaLin failed to cache promo video '{item.Name}'.", ex);
			}
			finally
			{
				if (File.Exists(tempPath))
				{
					try
					{
						File.Delete(tempPath);
					}
					catch
					{
						// Ignore temp-file cleanup failures.
					}
				}
			}
		}

		return this.CachedPromoFiles();
	}

	/// <summary>.mp4 paths currently in the local promo cache folder, sorted by file name.</summary>
	private IReadOnlyList<string> CachedPromoFiles()
	{
		// Lists what is on disk, so files cached earlier stay available even when this sync failed
		// to refresh them.
		return Directory.EnumerateFiles(this._config.PromoCachePath, "*.mp4")
			.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}
}
