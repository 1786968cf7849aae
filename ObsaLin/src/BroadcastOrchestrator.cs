using RalteZo;
using ObsaLin.Configuration;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObsaLin.Services
{
    using RalteZo = global::RalteZo.RalteZo;

    public sealed class BroadcastOrchestrator
    {
        // Safety margin for the music window: trim the estimated duration slightly so an
        // occasional long page (slow network, a heavy PDF) can't end up overlapping a video.
        private const double MusicWindowSafetyMarginSeconds = 5.0;

        private readonly ObsaLinConfig _config;
        private readonly WebDisplayController _webDisplay;
        private readonly MediaLibrary _mediaLibrary;
        private readonly MusicPlayer _musicPlayer;
        private readonly RemoteContentService _remoteContent;
        private readonly Random _rng = Random.Shared;

        private bool _firstMediaShown;
        private long _cycleNumber;
        private int _promoIndex;
        private readonly Dictionary<string, DateTime> _hypeLastShownUtc = new(StringComparer.OrdinalIgnoreCase);

        public BroadcastOrchestrator(
            ObsaLinConfig config,
            WebDisplayController webDisplay,
            MediaLibrary mediaLibrary,
            MusicPlayer musicPlayer,
            RemoteContentService remoteContent)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _webDisplay = webDisplay ?? throw new ArgumentNullException(nameof(webDisplay));
            _mediaLibrary = mediaLibrary ?? throw new ArgumentNullException(nameof(mediaLibrary));
            _musicPlayer = musicPlayer ?? throw new ArgumentNullException(nameof(musicPlayer));
            _remoteContent = remoteContent ?? throw new ArgumentNullException(nameof(remoteContent));
        }

        /// <summary>
        /// The endless broadcast cycle, in the stations' own order:
        ///   logo → music → [page, hype video, music] × N pages → promo video → extra pages,
        ///   swept by ONE music pass → rare recent-hit hype-video block → immediately
        ///   back to the logo. There is no separate advertisement step: the promo video *is* the
        ///   station's ad. Every segment waits for <i>actual</i> completion before the next one
        ///   starts (video "ended" event / real page load), so nothing can overlap.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    _cycleNumber++;
                    // Remote content and the media library are refreshed once per cycle, so new
                    // pages or clips appear only from the next logo onward.
                    await _remoteContent.RefreshAsync(cancellationToken);
                    _mediaLibrary.Refresh();

                    // Even cycles allow a hype video between pages, odd ones do not; the
                    // end-of-cycle block runs in every cycle.
                    bool hypeBetweenPages = _cycleNumber % 2 == 0;   // alternate hype-video placement

                    await ShowLogoAsync(cancellationToken);          // logo + a music pass covering it and the first pages
                    await RunTvPagesAsync(hypeBetweenPages, cancellationToken);
                    await PlayPromoVideoAsync(cancellationToken);    // the promo video is the mid-cycle ad
                    await RunTvExtraPagesAsync(cancellationToken);
                    await RunHypeBlockAsync(cancellationToken);      // last in the cycle, right before the logo returns
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cycle stopped at application close – not an error.
            }
            catch (Exception ex)
            {
                // Any other error ends the loop for good; it is logged without a message box and
                // the broadcast stays stopped.
                RalteZo.DebugLog("ObsaLin BroadcastOrchestrator stopped on an unhandled error.", ex);
            }
        }

        private async Task ShowLogoAsync(CancellationToken ct)
        {
            int seconds = Math.Max(1, _config.TvRotation.LogoSeconds);
            // One music pass covers the logo and the whole first run of static pages.
            double windowSeconds = seconds + EstimateStaticPagesSeconds(_remoteContent.TvPageUrls.Count);
            // The music window opens before the logo is shown so the music starts together with
            // the logo.
            await MusicOnAsync(MusicWindowEnd(windowSeconds));

            // The logo page wraps the configured logo source.
            string logoUrl = $"https://app.{_config.Cycling.VirtualHostName}/logo.html?src={Uri.EscapeDataString(_config.TvRotation.LogoUrl)}";
            await ShowWebPageAsync(logoUrl, seconds, ct);
        }

        /// <summary>
        /// Every /LocalContentServer/TV page in turn, with optionally one rare
        /// recent-hit hype video between two consecutive pages, and one music pass spanning
        /// the estimated run (the pages are side by side, none is an ad).
        /// </summary>
        private async Task RunTvPagesAsync(bool hypeBetweenPages, CancellationToken ct)
        {
            IReadOnlyList<string> pages = _remoteContent.TvPageUrls;
            if (pages.Count == 0)
            {
                RalteZo.DebugLog("ObsaLin /TV page cycle skipped: no pages discovered.");
                return;
            }

            for (int i = 0; i < pages.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                await ShowWebPageAsync(pages[i], _config.TvRotation.StaticPageSeconds, ct);

                // No hype video after the last page, since the promo video follows straight away.
                if (hypeBetweenPages && i < pages.Count - 1)
                {
                    IReadOnlyList<HypeVideoItem> between = TryPickHypeVideos(1);   // rare: only if rested
                    if (between is { Count: > 0 })
                    {
                        await PlayHypeVideoAsync(between[0], ct);

                        // Fresh music window for the remaining pages of this run.
                        double windowSeconds = EstimateStaticPagesSeconds(pages.Count - 1 - i);
                        await MusicOnAsync(MusicWindowEnd(windowSeconds));
                    }
                }
            }
        }

        /// <summary>
        /// The station promo video (the project owner has no other
        /// advertisements) played full length, music paused around it.
        /// </summary>
        private async Task PlayPromoVideoAsync(CancellationToken ct)
        {
            IReadOnlyList<string> names = _remoteContent.PromoVideoPaths;
            if (names.Count == 0)
            {
                RalteZo.DebugLog("ObsaLin promo skipped: no cached promo videos.");
                return;
            }

            // Round-robin over the cached set, so several promos alternate rather than one looping.
            string occurrence = names[_promoIndex % names.Count];
            // Stored already reduced modulo the count, so the index stays small; if the cached set
            // shrinks, the modulo on the line above keeps the lookup in range.
            _promoIndex = (_promoIndex + 1) % names.Count;

            string? url = _webDisplay.ToResourceUrl(occurrence);
            if (url is null)
            {
                RalteZo.DebugLog($"ObsaLin promo '{occurrence}' could not be mapped to a resource URL (is PromoCachePath under the Resources folder?).");
                return;
            }

            // Music is paused before the promo so it never plays under the video's own sound.
            await MusicOffAsync();
            await PlayVideoAndWaitAsync(url, volume: 1.0, ct);
        }

        /// <summary>
        /// The remaining (non-index) pages that cycled after the promo video –
        /// one music pass spanning them, same as any other TV-page run.
        /// </summary>
        private async Task RunTvExtraPagesAsync(CancellationToken ct)
        {
            IReadOnlyList<string> extraPages = _remoteContent.TvExtraPageUrls;
            if (extraPages.Count == 0)
                return;

            await MusicOnAsync(MusicWindowEnd(EstimateStaticPagesSeconds(extraPages.Count)));

            foreach (string url in extraPages)
            {
                ct.ThrowIfCancellationRequested();
                await ShowWebPageAsync(url, _config.TvRotation.StaticPageSeconds, ct);
            }
        }

        /// <summary>
        /// A rare block of hype videos from the most recent song-reference period,
        /// music paused around them. Skips (leaving the carried period in place) if
        /// none of the candidates is rested – the rest period (<see cref="TvRotationConfig.HypeNoRepeatMinutes"/>)
        /// makes the block genuinely rare.
        /// </summary>
        private async Task RunHypeBlockAsync(CancellationToken ct)
        {
            // Random.Next excludes its upper bound, so the block size lies between 1 and
            // MaxHypeVideosPerCycle inclusive; a setting of 0 or below still yields exactly 1.
            int blockSize = _rng.Next(1, Math.Max(1, _config.TvRotation.MaxHypeVideosPerCycle) + 1);
            IReadOnlyList<HypeVideoItem> block = TryPickHypeVideos(blockSize);
            // Nothing here resets rest timers, so an empty block just waits until some clip's rest
            // period has run out.
            if (block.Count == 0)
            {
                RalteZo.DebugLog("ObsaLin hype block skipped: no rested hype videos available.");
                return;
            }

            await MusicOffAsync();
            foreach (HypeVideoItem item in block)
            {
                ct.ThrowIfCancellationRequested();
                await PlayHypeVideoAsync(item, ct);
            }
        }

        /// <summary>
        /// Picks up to <paramref name="count"/> hype videos from the current most-recent period,
        /// skipping any shown within <see cref="TvRotationConfig.HypeNoRepeatMinutes"/>. Only
        /// called when a block is actually going to air, so a skipped candidate set never
        /// rolls the most recent period (the config's <c>RecentSongWindow</c> is wall-clock hours).
        /// </summary>
        private IReadOnlyList<HypeVideoItem> TryPickHypeVideos(int count)
        {
            TimeSpan rest = TimeSpan.FromMinutes(Math.Max(0, _config.TvRotation.HypeNoRepeatMinutes));
            DateTime cutoff = DateTime.UtcNow - rest;

            // Asks for three times the wanted count, at least 8, so enough candidates remain after
            // rested clips are filtered out; a block of 4 requests 12.
            IReadOnlyList<HypeVideoItem> all = _mediaLibrary.SelectHypePeriod(
                Math.Max(count * 3, 8), _config.Cycling.RecentSongWindow);

            var result = new List<HypeVideoItem>(count);
            foreach (HypeVideoItem item in all)
            {
                // A clip is skipped only if it aired after the cutoff; with a rest of zero minutes
                // the cutoff is now, so every clip qualifies. Paths compare case-insensitively
                // because of the dictionary's comparer.
                if (_hypeLastShownUtc.TryGetValue(item.FilePath, out DateTime lastShown) && lastShown > cutoff)
                    continue;
                result.Add(item);
                if (result.Count >= count)
                    break;
            }
            return result;
        }

        private async Task PlayHypeVideoAsync(HypeVideoItem item, CancellationToken ct)
        {
            string? url = _webDisplay.ToMediaUrl(item.FilePath);
            if (url is null)
                return;
            await MusicOffAsync();
            await PlayVideoAndWaitAsync(url, volume: 1.0, ct);
            // The rest timer starts only after the video has played, so a clip whose media URL
            // cannot be built is never marked as shown.
            _hypeLastShownUtc[item.FilePath] = DateTime.UtcNow;
            _mediaLibrary.RecordPlayed(item);
        }

        // ---------------------------------------------------------------------
        // Display primitives: pause between media, blank display, wait for actual completion
        // ---------------------------------------------------------------------

        /// <summary>
        /// Shows the blank display for the configured inter-media gap. Called before
        /// each new media item; skipped for the very first one of the run.
        /// </summary>
        private async Task PauseBetweenMediaAsync(CancellationToken ct)
        {
            // The first item of the whole run skips the blank gap; this flag is never reset, so
            // later cycles always pause, including before the logo.
            if (!_firstMediaShown)
            {
                _firstMediaShown = true;
                return;
            }

            double seconds = _config.Cycling.BetweenMediaSeconds;
            if (seconds <= 0)
                return;

            await _webDisplay.ShowBlankAsync();
            await Task.Delay(TimeSpan.FromSeconds(seconds), ct);
        }

        private async Task ShowWebPageAsync(string url, int seconds, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            await PauseBetweenMediaAsync(ct);
            await _webDisplay.NavigateToUrlAsync(url);
            // Pages stay at least one second even when the configured duration is zero or
            // negative.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, seconds)), ct);
        }

        /// <summary>
        /// Plays a video and waits for its actual <c>ended</c> event (wait for the
        /// video to finish, never a fixed sleep), bounded by
        /// <see cref="CyclingConfig.MaxHypeVideoSeconds"/> so a broken file or a swallowed
        /// error event can never stall the whole cycle.
        /// </summary>
        private async Task PlayVideoAndWaitAsync(string mediaUrl, double volume, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            await PauseBetweenMediaAsync(ct);
            await _webDisplay.ShowPlayerAsync();

            // Continuations run asynchronously so an ended or error event raised on the UI thread
            // does not resume the whole cycle inline inside the event handler.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<string> endedHandler = (_, _) => tcs.TrySetResult(true);
            EventHandler<string> errorHandler = (_, _) => tcs.TrySetResult(false);
            _webDisplay.VideoEnded += endedHandler;
            _webDisplay.VideoError += errorHandler;
            try
            {
                await _webDisplay.PlayVideoAsync(mediaUrl, volume);

                // The timeout starts only after PlayVideoAsync returns, so the load time is not
                // counted; at least one second even when the configured limit is zero or negative.
                var timeout = TimeSpan.FromSeconds(Math.Max(1, _config.Cycling.MaxHypeVideoSeconds));
                using var timeoutCts = new CancellationTokenSource(timeout);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
                // Disposing the registration before leaving ensures a timeout that fires later
                // cannot touch this completion source; the handlers are detached in finally so
                // repeated plays never stack subscribers.
                using (linked.Token.Register(() => tcs.TrySetResult(false)))
                {
                    await tcs.Task;
                }

                // The registration above completes the wait with false on cancellation as well as
                // on timeout, so only this check tells a shutdown apart from a timed-out or failed
                // video; without it the cycle would carry on after cancellation.
                ct.ThrowIfCancellationRequested();   // a cancelled wait behaves like "done" above; propagate the cancellation now
            }
            finally
            {
                _webDisplay.VideoEnded -= endedHandler;
                _webDisplay.VideoError -= errorHandler;
            }
        }

        // ---------------------------------------------------------------------
        // Music window (ONE Start/Pause pass spanning each block, sized from
        // statically-known durations only)
        // ---------------------------------------------------------------------

        private async Task MusicOnAsync(DateTime windowEndUtc)
        {
            // Music failures are logged and swallowed so a sound problem never stops the picture
            // cycle.
            try { await _musicPlayer.OpenWindowAsync(windowEndUtc); }
            catch (Exception ex)
            {
                RalteZo.DebugLog("ObsaLin could not start background music.", ex);
            }
        }

        private async Task MusicOffAsync()
        {
            try { await _musicPlayer.CloseWindowAsync(); }
            catch (Exception ex)
            {
                RalteZo.DebugLog("ObsaLin could not pause background music.", ex);
            }
        }

        /// <summary>
        /// Duration estimate for a run of static web pages (a logo, TV pages): the media
        /// library does not measure light pages. Only sizes a music pass.
        /// </summary>
        private double EstimateStaticPagesSeconds(int pageCount)
        {
            if (pageCount <= 0)
                return 0;
            // Each page costs its display time plus the blank gap before it: with 20 s pages and a
            // 2 s gap, 4 pages estimate 88 s.
            double perPage = Math.Max(1, _config.TvRotation.StaticPageSeconds)
                           + Math.Max(0, _config.Cycling.BetweenMediaSeconds);
            return perPage * pageCount;
        }

        private static DateTime MusicWindowEnd(double windowSeconds)
        {
            // The margin is subtracted and clamped at zero, so a 3 s window ends the music
            // immediately rather than in the past; 88 s becomes 83 s.
            double padded = Math.Max(0, windowSeconds - MusicWindowSafetyMarginSeconds);
            return DateTime.UtcNow + TimeSpan.FromSeconds(padded);
        }
    }
}
