/*
 * Runs the game launcher's main window. On load it starts a 30-second status and news refresh
 * timer, a 5-second banner rotation timer and an ember animation driven by
 * CompositionTarget.Rendering, then runs a news/server refresh and a patch cycle side by side. The
 * patch cycle fetches a verified manifest with retries, may hand off to a self-update and shut
 * down, enforces the file whitelist, then syncs game files while reporting progress. Play
 * re-verifies critical files and passes the launch to the watchdog with a callback that obtains a
 * launch ticket. The flags _isPatching, _isLaunching and _hasPatchError, together with
 * _currentManifest and the watchdog's client count, decide the Play button's state, while config
 * and the trace log are kept under LocalApplicationData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using CysaFen.Launcher.Models;
using CysaFen.Launcher.Services;
using System.Windows.Controls;
using System.Security.Cryptography;
using Path = System.IO.Path;

namespace CysaFen.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Number of ellipses StartEmberParticles creates. Every index divisible by 3 becomes a larger,
    /// slower flame wisp, so 68 particles give 23 wisps (indices 0, 3, …, 66) and 45 small embers.
    /// </summary>
    private const int EmberParticleCount = 68;
    /// <summary>
    /// Four frozen radial brushes shared by all particles. Particle i uses brush i % 4, so
    /// neighbouring particles cycle through the palette.
    /// </summary>
    private static readonly Brush[] EmberBrushes = CreateEmberBrushes();
    /// <summary>
    /// Used by SaveConfig so the config file is written as indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions ConfigJsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Item model for ServersListControl. A fresh list of these is built on every status refresh
    /// rather than updating rows in place.
    /// </summary>
    private sealed class ServerRowView
    {
        public string Name { get; init; } = string.Empty;
        public string PlayersLabel { get; init; } = string.Empty;
        public Brush StatusBrush { get; init; } = Brushes.Gray;
    }

    /// <summary>
    /// Item model for the news list. The two visibility properties let the template collapse the
    /// meta and body lines when they are empty.
    /// </summary>
    private sealed class NewsRowView
    {
        public string Title { get; init; } = string.Empty;
        public string Meta { get; init; } = string.Empty;
        public string Body { get; init; } = string.Empty;
        /// <summary>
        /// Whitespace-only text counts as empty here, so a date-less item shows no meta line at
        /// all.
        /// </summary>
        public Visibility MetaVisibility => string.IsNullOrWhiteSpace(Meta) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility BodyVisibility => string.IsNullOrWhiteSpace(Body) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Mutable simulation state for one ember. Positions are canvas pixels, velocities are pixels
    /// per second, and Age and Lifetime are seconds. The three transforms are the children of the
    /// ellipse's TransformGroup and are rewritten on every frame.
    /// </summary>
    private sealed class EmberParticle
    {
        public double X;
        public double Y;
        public double VelocityX;
        public double VelocityY;
        public double SwayAmplitude;
        public double SwayFrequency;
        public double Phase;
        public double FlickerFrequency;
        public double BaseOpacity;
        public double BaseScaleX;
        public double BaseScaleY;
        public double Age;
        public double Lifetime;
        public required Ellipse Visual { get; init; }
        public required TranslateTransform Translate { get; init; }
        public required ScaleTransform Scale { get; init; }
        public required RotateTransform Rotate { get; init; }
    }

    /// <summary>
    /// Becomes true once real news rows have been shown. After that, an empty refresh keeps the
    /// last list instead of showing the fallback text, and ApplyLocalization stops replacing the
    /// list with the loading placeholder.
    /// </summary>
    private bool _hasLoadedNews = false;

    /// <summary>
    /// ResourceUri holds either a pack URI for a built-in image or an absolute path to a cached
    /// file. RenderSlide parses both as absolute URIs.
    /// </summary>
    private sealed class BannerSlide
    {
        public string ResourceUri { get; init; } = string.Empty;
        public string Caption { get; init; } = string.Empty;
    }

    /// <summary>
    /// Built-in slides shown until SyncDynamicSlidesAsync applies a remote list.
    /// </summary>
    private static readonly BannerSlide[] DefaultSlides =
    {
        new BannerSlide { ResourceUri = "pack://application:,,,/Assets/UI/all_vocations.jpg", Caption = "ESCOLHA SUA VOCACAO" },
        new BannerSlide { ResourceUri = "pack://application:,,,/Assets/UI/banner3.png", Caption = "NOVO EVENTO TVT STORM" }
    };

    /// <summary>
    /// Replaced as a whole by SyncDynamicSlidesAsync, never mutated, so the slide timer and
    /// RenderSlide always see a complete list.
    /// </summary>
    private List<BannerSlide> _slides = new(DefaultSlides);
    /// <summary>
    /// Pipe-joined "url::caption" string of the last remote list that produced at least one slide.
    /// It stays empty until the first successful sync.
    /// </summary>
    private string _syncedSlidesSignature = string.Empty;
    /// <summary>
    /// Together with the signature, this limits re-downloading an unchanged slide list to once
    /// every two minutes.
    /// </summary>
    private DateTime _lastSlidesSyncUtc = DateTime.MinValue;

    /// <summary>
    /// A single client is shared by the API service, the patcher, self-update and slide downloads,
    /// and it is disposed in Window_Closing.
    /// </summary>
    private readonly HttpClient _http;
    private readonly LauncherApiService _api;
    private readonly PatcherService _patcher;
    private readonly ProcessWatchdogService _watchdog;
    /// <summary>
    /// Passed through to TrySelfUpdateAsync on every patch cycle.
    /// </summary>
    private readonly bool _launchedAfterUpdate;

    private LauncherConfig _config = new();
    /// <summary>
    /// Null until a manifest fetch succeeds. A later failed cycle does not clear it, so Play keeps
    /// using the last good manifest.
    /// </summary>
    private PatchManifest? _currentManifest;
    /// <summary>
    /// Cancelled and replaced at the start of each patch cycle, and cancelled again when the window
    /// closes.
    /// </summary>
    private CancellationTokenSource? _patchCts;
    private DispatcherTimer? _statusTimer;
    private DispatcherTimer? _slideTimer;
    private int _currentSlideIndex;
    private double _currentProgressPct;
    private bool _isPatching;
    private bool _isLaunching;
    /// <summary>
    /// Set only when a cycle fails before any manifest was ever obtained. It switches the Play
    /// button into a retry button.
    /// </summary>
    private bool _hasPatchError;
    /// <summary>
    /// Set while code assigns IsChecked, so ChkMinimizeOnLaunch_Changed does not treat
    /// initialization as a user change and re-save the config.
    /// </summary>
    private bool _suppressUiConfigEvents;

    private readonly List<EmberParticle> _emberParticles = new();
    private readonly Stopwatch _particleClock = new();
    /// <summary>
    /// Stopwatch time of the previous rendered frame, used to derive the per-frame delta.
    /// </summary>
    private double _lastParticleFrameSeconds;
    /// <summary>
    /// Guards against subscribing the rendering handler twice and lets the frame handler bail out
    /// after a stop.
    /// </summary>
    private bool _particlesActive;

    public MainWindow(bool launchedAfterUpdate)
    {
        InitializeComponent();
        _launchedAfterUpdate = launchedAfterUpdate;
        // This timeout applies to every request made through the shared client. Shorter limits
        // come from the per-call cancellation tokens.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BrameTix/" + SelfUpdateService.CurrentLauncherVersion);
        _api = new LauncherApiService(_http, LogTrace);
        _patcher = new PatcherService(_http);
        _watchdog = new ProcessWatchdogService();
        // The handler uses Dispatcher.Invoke, so the UI update runs on the window's thread
        // whichever thread raises the event.
        _watchdog.ActiveSessionCountChanged += count => Dispatcher.Invoke(() => UpdateWatchdogStatus(count));

        // The config must be loaded before the checkbox, ApplyLocalization and the API calls read
        // the language and settings from it.
        LoadConfig();
        _suppressUiConfigEvents = true;
        ChkMinimizeOnLaunch.IsChecked = _config.MinimizeOnLaunch;
        _suppressUiConfigEvents = false;

        // The log is truncated at each window construction, so it only holds the current session.
        ResetTraceLog();
        LogTrace("MainWindow ctor: after LoadConfig");

        LauncherVersionText.Text = "v" + SelfUpdateService.CurrentLauncherVersion;
        LocalVerValue.Text = ReadLocalInstalledVersion();

        ApplyLocalization();
        RenderSlide(0);
        // The fill width depends on the track's ActualWidth, so it is recomputed from the stored
        // percentage whenever the track resizes.
        ProgressTrackGrid.SizeChanged += (_, _) => UpdateProgressBarVisual(_currentProgressPct);
        Loaded += MainWindow_Loaded;
        LogTrace("MainWindow ctor: done");
    }

    /// <summary>
    /// Any I/O failure is swallowed, so logging problems never stop the window from opening.
    /// </summary>
    private static void ResetTraceLog()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameTix");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "launcher.log"), string.Empty);
        }
        catch { }
    }

    /// <summary>
    /// Each call reopens the file and appends one line stamped with local time to the millisecond.
    /// Failures are ignored so logging can never throw into a caller.
    /// </summary>
    private static void LogTrace(string msg)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameTix");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "launcher.log"), $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Setting Topmost true and then false lifts the window above other windows without leaving it
    /// pinned on top.
    /// </summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// Both timers start before the first refresh is awaited. The refresh and the patch cycle then
    /// run together on the UI thread, interleaving at their awaits.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LogTrace("MainWindow_Loaded enter");
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _statusTimer.Tick += async (_, _) => await RefreshNewsAndServersAsync();
        _statusTimer.Start();

        _slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _slideTimer.Tick += (_, _) =>
        {
            // The modulo wraps back to the first slide after the last one.
            if (_slides.Count > 0)
                RenderSlide((_currentSlideIndex + 1) % _slides.Count);
        };
        _slideTimer.Start();

        StartEmberParticles();
        // The patch cycle also starts its own refresh once a manifest arrives, so news is fetched
        // again with the server's current state.
        await Task.WhenAll(RefreshNewsAndServersAsync(), RunPatchCycleAsync(forceFullVerify: false));
        LogTrace("MainWindow_Loaded exit");
    }

    // ===== Banner slideshow =====
    private void RenderSlide(int index)
    {
        if (_slides.Count == 0)
            return;

        // The double modulo normalizes negative indices. With 3 slides, index -1 gives (-1 % 3) =
        // -1, then +3 = 2, then 2 % 3 = 2, so Prev on the first slide goes to the last.
        _currentSlideIndex = ((index % _slides.Count) + _slides.Count) % _slides.Count;
        var slide = _slides[_currentSlideIndex];

        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit so the cached file is not held open and
            // can be overwritten later. IgnoreImageCache makes a reused path load its new bytes.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(slide.ResourceUri, UriKind.Absolute);
            img.EndInit();
            // Freezing makes the bitmap immutable so WPF can share it without change tracking.
            if (img.CanFreeze)
                img.Freeze();

            // If loading throws, the previous image stays visible, but the caption and dots below
            // still switch to the new slide.
            SlideImage.Source = img;
        }
        catch
        {
        }

        SlideCaptionText.Text = slide.Caption;

        // The dots are rebuilt on every render, and the active one is drawn larger and in a
        // different brush.
        SlideDotsPanel.Children.Clear();
        for (var i = 0; i < _slides.Count; i++)
        {
            // The for-loop variable is shared across iterations, so each click handler captures
            // its own copy. Without it, every dot would jump to index _slides.Count.
            var targetIdx = i;
            var isActive = i == _currentSlideIndex;
            var dot = new Ellipse
            {
                Width = isActive ? 9 : 6,
                Height = isActive ? 9 : 6,
                Margin = new Thickness(4, 0, 0, 0),
                Cursor = Cursors.Hand,
                Fill = isActive ? new SolidColorBrush(Color.FromRgb(0xF5, 0xCE, 0x66)) : new SolidColorBrush(Color.FromRgb(0x73, 0x5F, 0x41))
            };

            dot.MouseLeftButtonUp += (_, _) => RenderSlide(targetIdx);
            SlideDotsPanel.Children.Add(dot);
        }
    }

    private void PrevSlide_Click(object sender, RoutedEventArgs e) => RenderSlide(_currentSlideIndex - 1);

    private void NextSlide_Click(object sender, RoutedEventArgs e) => RenderSlide(_currentSlideIndex + 1);

    // ===== Progress bar =====
    private void UpdateProgressBarVisual(double pct)
    {
        // The clamped value is stored so the SizeChanged handler can redraw the same percentage.
        _currentProgressPct = Math.Clamp(pct, 0.0, 100.0);
        var trackWidth = Math.Max(0.0, ProgressTrackGrid.ActualWidth);
        ProgressFillHost.Width = trackWidth * (_currentProgressPct / 100.0);
        // F0 rounds to a whole percent, so 99.6 shows as "100%".
        ProgressPercentText.Text = $"{_currentProgressPct:F0}%";
    }

    /// <summary>
    /// Reads ClientVersion from the patch state file. It returns "-" when the file is missing,
    /// unreadable, not valid JSON or has a blank version.
    /// </summary>
    private string ReadLocalInstalledVersion()
    {
        try
        {
            var statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameTix", "patch_state.json");
            if (File.Exists(statePath))
            {
                var state = JsonSerializer.Deserialize<LocalPatchState>(File.ReadAllText(statePath));
                if (!string.IsNullOrWhiteSpace(state?.ClientVersion))
                    return state.ClientVersion;
            }
        }
        catch
        {
        }

        return "-";
    }

    /// <summary>
    /// Replaces the default wheel scrolling with 0.45 pixels per delta unit. A standard 120-unit
    /// notch scrolls 54 pixels, and a positive (upward) delta lowers the offset.
    /// </summary>
    private void NewsScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // When there is nothing to scroll, the event is left unhandled so it can bubble to outer
        // elements.
        if (NewsScrollViewer.ScrollableHeight <= 0)
            return;

        var nextOffset = NewsScrollViewer.VerticalOffset - (e.Delta * 0.45);
        nextOffset = Math.Clamp(nextOffset, 0, NewsScrollViewer.ScrollableHeight);
        NewsScrollViewer.ScrollToVerticalOffset(nextOffset);
        e.Handled = true;
    }

    /// <summary>
    /// Both requests share one 12-second token, and so does the fallback news request. A null
    /// status leaves the alert, server list and slides exactly as they were.
    /// </summary>
    private async Task RefreshNewsAndServersAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        var statusTask = _api.GetStatusAsync(cts.Token);
        var recentNewsTask = _api.GetRecentNewsAsync(_config.Language, cts.Token);

        // Both tasks are awaited first, so the .Result reads below never block.
        await Task.WhenAll(statusTask, recentNewsTask);

        var status = statusTask.Result;
        if (status != null)
        {
            if (!string.IsNullOrWhiteSpace(status.ImportantMessage))
            {
                ImportantAlertText.Text = StripHtml(status.ImportantMessage);
                ImportantAlertBorder.Visibility = Visibility.Visible;
            }
            else
            {
                ImportantAlertBorder.Visibility = Visibility.Collapsed;
            }

            var serverRows = new List<ServerRowView>();
            foreach (var server in status.Servers)
            {
                // A server counts as online only if its heartbeat is within 5 minutes of now. A
                // heartbeat 6 minutes old shows as offline.
                var isActuallyOnline = (DateTime.UtcNow - server.Heartbeat.ToUniversalTime()).TotalMinutes <= 5;
                serverRows.Add(new ServerRowView
                {
                    Name = server.Name,
                    PlayersLabel = isActuallyOnline ? $"({LauncherLocalization.Get(_config.Language, "online")})" : $"({LauncherLocalization.Get(_config.Language, "offline")})",
                    StatusBrush = isActuallyOnline
                        ? new SolidColorBrush(Color.FromRgb(0x6A, 0xD4, 0x4B))
                        : new SolidColorBrush(Color.FromRgb(0xDC, 0x4C, 0x4C))
                });
            }

            ServersListControl.ItemsSource = serverRows;

            // Started without awaiting, so slow image downloads do not delay the news update. That
            // method logs its own errors.
            if (status.Slides.Count > 0)
                _ = SyncDynamicSlidesAsync(status.Slides);
        }

        var newsRows = new List<NewsRowView>();
        // Items whose title is blank after stripping HTML are skipped.
        foreach (var n in recentNewsTask.Result)
        {
            var title = StripHtml(n.Title ?? string.Empty);
            if (string.IsNullOrWhiteSpace(title))
                continue;

            var content = StripHtml(n.Content ?? string.Empty);
            var meta = string.Empty;
            // A meta line exists only when a date is present and later than DateTime.MinValue. The
            // date is shown in local time as day/month/year, prefixed by "author •" when an author
            // name is set.
            if (n.Date.HasValue && n.Date.Value > DateTime.MinValue)
            {
                var localDate = n.Date.Value.ToLocalTime();
                var dateStr = localDate.ToString("dd/MM/yyyy");
                meta = string.IsNullOrWhiteSpace(n.AuthorName) ? dateStr : $"{StripHtml(n.AuthorName)} • {dateStr}";
            }

            newsRows.Add(new NewsRowView
            {
                Title = title,
                Meta = meta,
                Body = content
            });
        }

        // Only when no recent item survived does the code ask for the single latest item, which
        // has no meta line.
        if (newsRows.Count == 0)
        {
            var fallback = await _api.GetLatestNewsAsync(_config.Language, cts.Token);
            if (fallback != null && !string.IsNullOrWhiteSpace(fallback.Title))
            {
                newsRows.Add(new NewsRowView
                {
                    Title = StripHtml(fallback.Title),
                    Body = StripHtml(fallback.Content ?? string.Empty)
                });
            }
        }

        // Once news has been shown, an empty result leaves the previous list in place. Before
        // that, a localized fallback entry is shown.
        if (newsRows.Count > 0)
        {
            NewsItemsControl.ItemsSource = newsRows;
            _hasLoadedNews = true;
        }
        else if (!_hasLoadedNews)
        {
            NewsItemsControl.ItemsSource = new[]
            {
                new NewsRowView
                {
                    Title = "CysaFen",
                    Body = LauncherLocalization.Get(_config.Language, "news_fallback")
                }
            };
        }
    }

    /// <summary>
    /// Caches remote slide images on disk and swaps them in. It skips the work when the signature
    /// is unchanged and the last applied sync is under two minutes old. The sync time is recorded
    /// only when at least one slide is available, so failed syncs are retried on the next call.
    /// </summary>
    private async Task SyncDynamicSlidesAsync(List<LauncherSlideItem> remoteSlides)
    {
        var signature = string.Join("|", remoteSlides.Select(s => s.ImageUrl?.Trim() + "::" + s.Caption?.Trim()));
        var signatureChanged = !string.Equals(signature, _syncedSlidesSignature, StringComparison.Ordinal);
        if (!signatureChanged && (DateTime.UtcNow - _lastSlidesSyncUtc) < TimeSpan.FromMinutes(2))
            return;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrameTix", "slides_cache");
            Directory.CreateDirectory(cacheDir);

            var downloaded = new List<BannerSlide>();
            var anyImageUpdated = false;
            foreach (var item in remoteSlides)
            {
                if (string.IsNullOrWhiteSpace(item.ImageUrl))
                    continue;

                var imageUrl = item.ImageUrl.Trim();
                // A relative image path is joined to the site base. TrimStart avoids a double
                // slash.
                if (!imageUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !imageUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    imageUrl = "https://portal.example".TrimEnd('/') + "/" + imageUrl.TrimStart('/');
                }

                if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri))
                    continue;

                // The extension comes from the URL path. A missing extension, or one longer than 6
                // characters including the dot, becomes ".png", so "/a.jpeg" keeps ".jpeg".
                var extension = Path.GetExtension(uri.AbsolutePath);
                if (string.IsNullOrWhiteSpace(extension) || extension.Length > 6)
                    extension = ".png";

                // The cache file name is the lowercase hex SHA-256 of the final URL. The same URL
                // therefore always maps to the same file across runs.
                var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(imageUrl))).ToLowerInvariant();
                var localPath = Path.Combine(cacheDir, hash + extension);

                try
                {
                    // The 20-second token covers the whole loop, so later downloads get whatever
                    // time earlier ones left.
                    using var resp = await _http.GetAsync(uri, cts.Token);
                    if (resp.IsSuccessStatusCode)
                    {
                        var data = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                        if (data.Length > 0)
                        {
                            // The file is rewritten only when the bytes differ. Writing a temp
                            // file and moving it over the target replaces the file in one step, so
                            // a reader never sees a half-written image.
                            var currentData = File.Exists(localPath) ? File.ReadAllBytes(localPath) : null;
                            if (currentData == null || !currentData.SequenceEqual(data))
                            {
                                var tmpPath = localPath + ".tmp";
                                await File.WriteAllBytesAsync(tmpPath, data, cts.Token);
                                File.Move(tmpPath, localPath, true);
                                anyImageUpdated = true;
                            }
                        }
                    }
                }
                catch
                {
                }

                // Slides whose image was never cached are left out. When all of them fail, nothing
                // changes and the sync time stays unrecorded.
                if (File.Exists(localPath))
                {
                    downloaded.Add(new BannerSlide
                    {
                        ResourceUri = localPath,
                        Caption = string.IsNullOrWhiteSpace(item.Caption) ? "CYSAFEN" : item.Caption.Trim().ToUpperInvariant()
                    });
                }
            }

            if (downloaded.Count > 0)
            {
                // An empty stored signature means no remote list has been applied yet, so the
                // first successful sync is always shown.
                var wasEmpty = string.IsNullOrEmpty(_syncedSlidesSignature);
                _syncedSlidesSignature = signature;
                _lastSlidesSyncUtc = DateTime.UtcNow;

                // When the list and all images are unchanged, the current _slides stays as it is.
                // A changed list restarts at slide 0, while changed bytes alone keep the index,
                // which RenderSlide wraps if the list shrank.
                if (wasEmpty || signatureChanged || anyImageUpdated)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _slides = downloaded;
                        RenderSlide(signatureChanged ? 0 : _currentSlideIndex);
                    });
                }
            }
        }
        catch (Exception ex)
        {
            LogTrace("SyncDynamicSlidesAsync error: " + ex.Message);
        }
    }

    /// <summary>
    /// Refuses to start while a cycle is running or any game client is alive. It always clears
    /// _isPatching and re-enables Repair in finally, even after a self-update shutdown.
    /// </summary>
    private async Task RunPatchCycleAsync(bool forceFullVerify)
    {
        if (_isPatching)
            return;

        if (_watchdog.ActiveCount > 0)
        {
            MessageBox.Show(
                LauncherLocalization.Get(_config.Language, "close_game_first"),
                "CysaFen",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        _isPatching = true;
        _hasPatchError = false;
        BtnRepair.IsEnabled = false;
        UpdatePlayButtonState();
        ProgressStatusText.Text = LauncherLocalization.Get(_config.Language, "status_manifest");
        ProgressStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF0, 0xCE, 0x78));
        ProgressDetailText.Text = string.Empty;
        UpdateProgressBarVisual(2);

        // Replaces the cycle's token source. The cycle's network and file steps observe this
        // token, and closing the window cancels it.
        _patchCts?.Cancel();
        _patchCts = new CancellationTokenSource();
        var ct = _patchCts.Token;

        try
        {
            LogTrace($"RunPatchCycleAsync start (url={LauncherConstants.ApiBaseUrl}launcher/manifest)");
            PatchManifest? manifest = null;
            // Up to 6 attempts are made, each with its own 15-second limit linked to the cycle
            // token and a 2-second pause between them. On the sixth attempt, or for any other
            // exception type, the error escapes to the outer catch.
            for (var attempt = 1; attempt <= 6; attempt++)
            {
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    LogTrace($"FetchVerifiedManifestAsync attempt {attempt}");
                    manifest = await _patcher.FetchVerifiedManifestAsync(attemptCts.Token);
                    LogTrace($"FetchVerifiedManifestAsync attempt {attempt} OK: ver={manifest.ClientVersion} files={manifest.Files.Count}");
                    break;
                }
                catch (Exception ex) when (attempt < 6 && !ct.IsCancellationRequested && ex is HttpRequestException or TaskCanceledException)
                {
                    LogTrace($"FetchVerifiedManifestAsync attempt {attempt} retryable error: {ex.GetType().Name}: {ex.Message}");
                    ProgressStatusText.Text = $"{LauncherLocalization.Get(_config.Language, "status_manifest")} ({attempt}/6)";
                    await Task.Delay(2000, ct);
                }
            }
            if (manifest == null)
            {
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(20));
                manifest = await _patcher.FetchVerifiedManifestAsync(attemptCts.Token);
            }
            _currentManifest = manifest;
            LatestVerValue.Text = manifest.ClientVersion;
            // News is refreshed again without awaiting now that a manifest exists.
            _ = RefreshNewsAndServersAsync();

            LogTrace("Before TrySelfUpdateAsync");
            // When this returns true, the app shuts down and the rest of the cycle is skipped. The
            // finally block still runs.
            var selfUpdating = await SelfUpdateService.TrySelfUpdateAsync(_http, manifest, _launchedAfterUpdate, ct);
            LogTrace($"After TrySelfUpdateAsync selfUpdating={selfUpdating}");
            if (selfUpdating)
            {
                ProgressStatusText.Text = LauncherLocalization.Get(_config.Language, "status_self_update", manifest.LauncherVersion);
                BtnPlay.Content = LauncherLocalization.Get(_config.Language, "updating");
                Application.Current.Shutdown();
                return;
            }

            LogTrace("Before EnforceStrictWhitelistAsync");
            ProgressStatusText.Text = LauncherLocalization.Get(_config.Language, "status_cleaning");
            // Runs the whitelist before syncing files. Any security event the patcher raises is
            // reported through the API with this machine's hardware id and the manifest's client
            // version.
            await _patcher.EnforceStrictWhitelistAsync(
                manifest,
                async (evt, details) => await _api.ReportSecurityEventAsync(
                    evt,
                    details,
                    HardwareIdService.GetHardwareId(),
                    manifest.ClientVersion),
                ct);

            LogTrace("Before SyncGameFilesAsync");
            // Progress<T> created on the UI thread posts each report back to it, so the handler
            // can update controls directly.
            var progress = new Progress<PatchProgressReport>(rep =>
            {
                UpdateProgressBarVisual(rep.Percentage);
                ProgressStatusText.Text = rep.StatusText;
                ProgressDetailText.Text = rep.DetailText;
            });

            await _patcher.SyncGameFilesAsync(manifest, forceFullVerify, _config.Language, progress, ct);
            LogTrace("After SyncGameFilesAsync OK");

            // The installed-version label changes only after the sync has succeeded.
            LocalVerValue.Text = manifest.ClientVersion;
            ProgressStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x8F, 0xE3, 0x6A));
        }
        catch (OperationCanceledException)
        {
            LogTrace("RunPatchCycleAsync canceled");
        }
        catch (Exception ex)
        {
            LogTrace($"RunPatchCycleAsync EXCEPTION: {ex}");
            // Retry mode is entered only if no manifest was ever fetched. If an earlier manifest
            // exists, Play stays usable with it.
            _hasPatchError = _currentManifest == null;
            ProgressStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xEB, 0x6E, 0x60));
            ProgressStatusText.Text = ex.Message;
            ProgressDetailText.Text = string.Empty;
        }
        finally
        {
            // UpdateWatchdogStatus also refreshes the Play button, which leaves its "checking"
            // state here.
            _isPatching = false;
            BtnRepair.IsEnabled = true;
            UpdateWatchdogStatus(_watchdog.ActiveCount);
        }
    }

    /// <summary>
    /// Ignored while busy. Without a manifest, the click runs a patch cycle instead, which is how
    /// the retry label works.
    /// </summary>
    private async void BtnPlay_Click(object sender, RoutedEventArgs e)
    {
        if (_isPatching || _isLaunching)
            return;

        if (_currentManifest == null)
        {
            await RunPatchCycleAsync(forceFullVerify: false);
            return;
        }

        LogTrace($"BtnPlay_Click start (ver={_currentManifest.ClientVersion}, activeClients={_watchdog.ActiveCount})");
        _isLaunching = true;
        UpdatePlayButtonState();
        ProgressStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF0, 0xCE, 0x78));
        ProgressStatusText.Text = LauncherLocalization.Get(_config.Language, "status_launching");

        try
        {
            // The first integrity check runs before the watchdog is involved. On failure the event
            // is reported, an alert is shown, and finally resets the launching state.
            var verify = await _patcher.VerifyCriticalFilesLiveAsync(_currentManifest);
            LogTrace($"BtnPlay_Click VerifyCriticalFilesLiveAsync valid={verify.valid} failed={verify.failedFile}");
            if (!verify.valid)
            {
                var failed = verify.failedFile ?? "unknown";
                await _api.ReportSecurityEventAsync(
                    "CriticalFileTamper",
                    "File=" + failed,
                    HardwareIdService.GetHardwareId(),
                    _currentManifest.ClientVersion);
                MessageBox.Show(
                    LauncherLocalization.Get(_config.Language, "security_alert_tamper", failed),
                    "CysaFen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // The watchdog receives two callbacks. The first takes a hardware id, re-runs the file
            // check and, if it passes, requests a launch ticket with the critical-file hashes; on
            // tamper it returns a failure tuple carrying the localized alert. The second forwards
            // security events to the API.
            await _watchdog.LaunchGameAsync(
                _currentManifest,
                _patcher.GameDirectory,
                async (hwid) =>
                {
                    var verify = await _patcher.VerifyCriticalFilesLiveAsync(_currentManifest);
                    if (!verify.valid)
                    {
                        var failed = verify.failedFile ?? "unknown";
                        await _api.ReportSecurityEventAsync(
                            "CriticalFileTamper",
                            "File=" + failed,
                            hwid,
                            _currentManifest.ClientVersion);
                        return (false, string.Empty, LauncherLocalization.Get(_config.Language, "security_alert_tamper", failed));
                    }

                    return await _api.RequestLaunchTicketAsync(
                        _currentManifest.ClientVersion,
                        verify.criticalFileHashesJson,
                        hwid);
                },
                (eventName, details) => _api.ReportSecurityEventAsync(
                    eventName,
                    details,
                    HardwareIdService.GetHardwareId(),
                    _currentManifest.ClientVersion));

            // The window is minimized only after LaunchGameAsync completes without throwing, and
            // only if the user enabled it.
            ProgressStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x8F, 0xE3, 0x6A));
            ProgressStatusText.Text = LauncherLocalization.Get(_config.Language, "status_ready");
            if (_config.MinimizeOnLaunch)
                WindowState = WindowState.Minimized;
        }
        catch (Exception ex)
        {
            LogTrace($"BtnPlay_Click Exception: {ex.GetType().Name}: {ex.Message}");
            // Errors whose message starts with "MAX_CLIENTS:" get a localized limit text with the
            // watchdog's client limit. Other errors show their raw message.
            var friendlyMessage = ex.Message.StartsWith("MAX_CLIENTS:", StringComparison.Ordinal)
                ? LauncherLocalization.Get(_config.Language, "max_clients_reached", ProcessWatchdogService.MaxConcurrentClients)
                : ex.Message;

            MessageBox.Show(
                friendlyMessage,
                "CysaFen",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            _isLaunching = false;
            UpdateWatchdogStatus(_watchdog.ActiveCount);
        }
    }

    /// <summary>
    /// Each user toggle is written to disk at once.
    /// </summary>
    private void ChkMinimizeOnLaunch_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressUiConfigEvents)
            return;

        _config.MinimizeOnLaunch = ChkMinimizeOnLaunch.IsChecked == true;
        SaveConfig();
    }

    private async void BtnRepair_Click(object sender, RoutedEventArgs e)
    {
        await RunPatchCycleAsync(forceFullVerify: true);
    }

    /// <summary>
    /// The directory is created first, so the shell always has a folder to open.
    /// </summary>
    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(_patcher.GameDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = _patcher.GameDirectory,
            UseShellExecute = true
        });
    }

    private void BtnSite_Click(object sender, RoutedEventArgs e) =>
        OpenExternalUrl("https://portal.example");

    private void BtnRegister_Click(object sender, RoutedEventArgs e) =>
        OpenExternalUrl("https://portal.example/account/register");

    private void BtnDiscord_Click(object sender, RoutedEventArgs e) =>
        OpenExternalUrl("https://discord.gg/example");

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// While clients are running, closing asks for confirmation, and any answer but Yes cancels the
    /// close. Otherwise the timers, animation and patch cycle are stopped before the watchdog and
    /// the shared HttpClient are disposed.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        var activeCount = _watchdog.ActiveCount;
        if (activeCount > 0)
        {
            var decision = MessageBox.Show(
                LauncherLocalization.Get(_config.Language, "close_confirm_running", activeCount),
                "CysaFen Watchdog",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (decision != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        _statusTimer?.Stop();
        _slideTimer?.Stop();
        StopEmberParticles();
        _patchCts?.Cancel();
        _watchdog.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// Each glow has a core stop at 0, a translucent middle stop at 0.42 and an edge with alpha 0.
    /// The ellipse therefore fades to nothing at its rim. Brushes are frozen so every particle can
    /// share them.
    /// </summary>
    private static Brush[] CreateEmberBrushes()
    {
        RadialGradientBrush MakeGlow(Color core, Color mid, Color edge)
        {
            var b = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.5, 0.5),
                Center = new Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5
            };
            b.GradientStops.Add(new GradientStop(core, 0.0));
            b.GradientStops.Add(new GradientStop(mid, 0.42));
            b.GradientStops.Add(new GradientStop(edge, 1.0));
            b.Freeze();
            return b;
        }

        return new Brush[]
        {
            MakeGlow(
                Color.FromArgb(0xFF, 0xFF, 0xF6, 0xC3),
                Color.FromArgb(0xD7, 0xFF, 0xA6, 0x30),
                Color.FromArgb(0x00, 0xE8, 0x4A, 0x0F)),
            MakeGlow(
                Color.FromArgb(0xFF, 0xFF, 0xDA, 0x78),
                Color.FromArgb(0xC8, 0xF8, 0x76, 0x1C),
                Color.FromArgb(0x00, 0xBE, 0x26, 0x0A)),
            MakeGlow(
                Color.FromArgb(0xF5, 0xFF, 0xBC, 0x5C),
                Color.FromArgb(0xB9, 0xE8, 0x4E, 0x14),
                Color.FromArgb(0x00, 0x91, 0x16, 0x06)),
            MakeGlow(
                Color.FromArgb(0xF0, 0xFF, 0xE8, 0xA8),
                Color.FromArgb(0xAF, 0xF0, 0x8C, 0x26),
                Color.FromArgb(0x00, 0xB4, 0x37, 0x0C))
        };
    }

    /// <summary>
    /// Before layout the canvas has zero ActualWidth and ActualHeight, so the window's Width and
    /// Height are used instead. The rendering handler is attached only after all particles exist.
    /// </summary>
    private void StartEmberParticles()
    {
        if (_particlesActive || EmberParticleCanvas == null)
            return;

        var width = EmberParticleCanvas.ActualWidth > 0 ? EmberParticleCanvas.ActualWidth : Width;
        var height = EmberParticleCanvas.ActualHeight > 0 ? EmberParticleCanvas.ActualHeight : Height;

        EmberParticleCanvas.Children.Clear();
        _emberParticles.Clear();

        for (var i = 0; i < EmberParticleCount; i++)
        {
            // Wisps get a diameter of 7 to 15 pixels and embers 3.5 to 8.
            var isFlameWisp = i % 3 == 0;
            var d = isFlameWisp ? 7 + (Random.Shared.NextDouble() * 8.0) : 3.5 + (Random.Shared.NextDouble() * 4.5);

            var translate = new TranslateTransform();
            var scale = new ScaleTransform(1, 1);
            var rotate = new RotateTransform(0);

            // Scale and rotation run around the ellipse centre (origin 0.5, 0.5) before the
            // translate. The X and Y offset is therefore neither scaled nor rotated.
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(rotate);
            group.Children.Add(translate);

            var ellipse = new Ellipse
            {
                Width = d,
                Height = d,
                Fill = EmberBrushes[i % EmberBrushes.Length],
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = group,
                IsHitTestVisible = false,
                Opacity = 0.0
            };

            EmberParticleCanvas.Children.Add(ellipse);

            var particle = new EmberParticle
            {
                Visual = ellipse,
                Translate = translate,
                Scale = scale,
                Rotate = rotate
            };

            // Scattering over the whole area with random ages keeps the first frames from showing
            // every particle spawning at once.
            ResetEmberParticle(particle, width, height, scatterInitially: true, isFlameWisp: isFlameWisp);
            _emberParticles.Add(particle);
        }

        _lastParticleFrameSeconds = 0;
        _particleClock.Restart();
        CompositionTarget.Rendering += OnEmberFrameRendering;
        _particlesActive = true;
    }

    /// <summary>
    /// Only detaches the frame handler and stops the clock. The ellipses stay on the canvas, frozen
    /// where they were.
    /// </summary>
    private void StopEmberParticles()
    {
        if (!_particlesActive)
            return;

        CompositionTarget.Rendering -= OnEmberFrameRendering;
        _particleClock.Stop();
        _particlesActive = false;
    }

    /// <summary>
    /// Positions X across at least 200 pixels. On respawn, 72% of particles start near the bottom
    /// edge (height − 8 to height + 26) and the rest in a band from 40% to 98% of the height.
    /// Negative VelocityY means upward: wisps rise at 28–72 px/s, embers at 52–130.
    /// </summary>
    private static void ResetEmberParticle(EmberParticle p, double width, double height, bool scatterInitially, bool isFlameWisp)
    {
        p.X = Random.Shared.NextDouble() * Math.Max(width, 200.0);

        if (scatterInitially)
        {
            p.Y = Random.Shared.NextDouble() * Math.Max(height, 200.0);
        }
        else if (Random.Shared.NextDouble() < 0.72)
        {
            p.Y = height - 8 + (Random.Shared.NextDouble() * 34.0);
        }
        else
        {
            p.Y = height * (0.40 + (Random.Shared.NextDouble() * 0.58));
        }

        p.VelocityY = isFlameWisp
            ? -(28.0 + (Random.Shared.NextDouble() * 44.0))
            : -(52.0 + (Random.Shared.NextDouble() * 78.0));
        p.VelocityX = (Random.Shared.NextDouble() - 0.5) * 20.0;

        p.SwayAmplitude = (isFlameWisp ? 16.0 : 24.0) + (Random.Shared.NextDouble() * 22.0);
        p.SwayFrequency = 1.4 + (Random.Shared.NextDouble() * 2.8);
        p.Phase = Random.Shared.NextDouble() * Math.PI * 2.0;
        p.FlickerFrequency = 5.0 + (Random.Shared.NextDouble() * 9.0);
        p.BaseOpacity = isFlameWisp ? (0.36 + Random.Shared.NextDouble() * 0.34) : (0.52 + Random.Shared.NextDouble() * 0.42);
        p.BaseScaleX = isFlameWisp ? (0.80 + Random.Shared.NextDouble() * 0.35) : (0.75 + Random.Shared.NextDouble() * 0.30);
        p.BaseScaleY = isFlameWisp ? (1.55 + Random.Shared.NextDouble() * 1.15) : (1.35 + Random.Shared.NextDouble() * 1.35);
        // Wisps live 4.2 to 8.0 seconds and embers 2.8 to 6.6.
        p.Lifetime = (isFlameWisp ? 4.2 : 2.8) + (Random.Shared.NextDouble() * 3.8);
        // Initial ages stop at 85% of the lifetime, so scattered particles still have some visible
        // life left.
        p.Age = scatterInitially ? Random.Shared.NextDouble() * (p.Lifetime * 0.85) : 0;
    }

    /// <summary>
    /// Frames are skipped while the window is minimized or hidden, but the clock keeps running.
    /// </summary>
    private void OnEmberFrameRendering(object? sender, EventArgs e)
    {
        if (!_particlesActive || WindowState == WindowState.Minimized || !IsVisible)
            return;

        var totalSeconds = _particleClock.Elapsed.TotalSeconds;
        var dt = totalSeconds - _lastParticleFrameSeconds;
        _lastParticleFrameSeconds = totalSeconds;

        if (dt <= 0)
            return;

        // Capping dt at 0.05 s means that after a pause, such as 3 seconds minimized, particles
        // advance only 0.05 s instead of jumping.
        if (dt > 0.05)
            dt = 0.05;

        var width = EmberParticleCanvas.ActualWidth > 0 ? EmberParticleCanvas.ActualWidth : Width;
        var height = EmberParticleCanvas.ActualHeight > 0 ? EmberParticleCanvas.ActualHeight : Height;

        for (var index = 0; index < _emberParticles.Count; index++)
        {
            var p = _emberParticles[index];
            p.Age += dt;

            // A particle respawns when its life ends or when it has risen more than 30 pixels
            // above the canvas top. Passing index % 3 keeps each slot's wisp or ember role from
            // StartEmberParticles.
            if (p.Age >= p.Lifetime || p.Y < -30)
            {
                ResetEmberParticle(p, width, height, false, isFlameWisp: index % 3 == 0);
            }

            // A cosine of age adds side-to-side drift on top of the constant horizontal velocity.
            var sway = Math.Cos(p.Age * p.SwayFrequency + p.Phase) * p.SwayAmplitude;
            var dx = (p.VelocityX + sway) * dt;

            p.X += dx;
            p.Y += p.VelocityY * dt;

            var lifeRatio = Math.Clamp(p.Age / p.Lifetime, 0.0, 1.0);
            // The fade rises linearly to 1 over the first 14% of life, then decays to 0 at the end
            // with exponent 0.75. At lifeRatio 0.57: (0.57 − 0.14) / 0.86 = 0.5, and 0.5^0.75 ≈
            // 0.59.
            var fadeIn = lifeRatio < 0.14 ? lifeRatio / 0.14 : Math.Pow(1.0 - ((lifeRatio - 0.14) / 0.86), 0.75);
            // Flicker oscillates between 0.44 and 1.0.
            var flicker = 0.72 + (0.28 * Math.Sin(p.Age * p.FlickerFrequency + p.Phase));
            // Particles shrink linearly to 55% of their size by the end of their life.
            var shrink = 1.0 - (0.45 * lifeRatio);

            p.Translate.X = p.X;
            p.Translate.Y = p.Y;
            p.Scale.ScaleX = p.BaseScaleX * shrink;
            // The vertical stretch factor follows the flicker, ranging from 0.982 (at flicker
            // 0.44) to 1.15 (at 1.0).
            p.Scale.ScaleY = p.BaseScaleY * (0.85 + (0.30 * flicker)) * shrink;
            // Tilts each particle toward its sideways motion: atan2 of horizontal speed over
            // upward speed, in degrees, damped to 55%.
            p.Rotate.Angle = Math.Atan2(p.VelocityX + sway, -p.VelocityY) * (180.0 / Math.PI) * 0.55;
            p.Visual.Opacity = Math.Clamp(p.BaseOpacity * fadeIn * flicker, 0.0, 1.0);
        }
    }

    /// <summary>
    /// Only items with a string Tag count. The equality check also absorbs the SelectionChanged
    /// that ApplyLocalization raises when it selects the matching item, so no save or refresh loop
    /// starts.
    /// </summary>
    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
        {
            if (tag != _config.Language)
            {
                _config.Language = tag;
                SaveConfig();
                ApplyLocalization();
                _ = RefreshNewsAndServersAsync();
            }
        }
    }

    /// <summary>
    /// Relabels all static text from the current language. It runs at construction and on each
    /// language change.
    /// </summary>
    private void ApplyLocalization()
    {
        var lang = _config.Language;
        SubtitleText.Text = LauncherLocalization.Get(lang, "subtitle");
        NewsHeaderLabel.Text = LauncherLocalization.Get(lang, "news_header");
        ServersHeaderLabel.Text = LauncherLocalization.Get(lang, "servers_header");
        BtnSite.Content = LauncherLocalization.Get(lang, "site");
        BtnRegister.Content = LauncherLocalization.Get(lang, "register");
        BtnDiscord.Content = LauncherLocalization.Get(lang, "discord");
        BtnOpenFolder.Content = LauncherLocalization.Get(lang, "open_folder");
        BtnRepair.Content = LauncherLocalization.Get(lang, "repair");
        ChkMinimizeOnLaunch.Content = LauncherLocalization.Get(lang, "minimize_on_launch");

        // "Ready" is shown only when a manifest exists and no cycle is running, so progress text
        // and errors are not overwritten.
        if (!_isPatching && _currentManifest != null)
            ProgressStatusText.Text = LauncherLocalization.Get(lang, "status_ready");

        if (!_hasLoadedNews)
        {
            NewsItemsControl.ItemsSource = new[]
            {
                new NewsRowView
                {
                    Title = "CysaFen",
                    Body = LauncherLocalization.Get(lang, "news_loading")
                }
            };
        }

        UpdateWatchdogStatus(_watchdog.ActiveCount);

        // Keeps the combo box in sync with the config. If no item's tag matches, the selection is
        // left unchanged.
        foreach (ComboBoxItem item in LanguageComboBox.Items)
        {
            if (item.Tag is string tag && tag == lang)
            {
                LanguageComboBox.SelectedItem = item;
                break;
            }
        }
    }

    /// <summary>
    /// Sets the watchdog indicator for the given count, then recomputes the Play button with the
    /// same count.
    /// </summary>
    private void UpdateWatchdogStatus(int count)
    {
        if (count > 0)
        {
            WatchdogStatusText.Text = LauncherLocalization.Get(_config.Language, "watchdog_active", count);
            WatchdogDot.Fill = new SolidColorBrush(Color.FromRgb(0x6A, 0xD4, 0x4B));
        }
        else
        {
            WatchdogStatusText.Text = LauncherLocalization.Get(_config.Language, "watchdog_idle");
            WatchdogDot.Fill = new SolidColorBrush(Color.FromRgb(0xE5, 0xB9, 0x4B));
        }

        UpdatePlayButtonState(count);
    }

    /// <summary>
    /// Checks state in priority order: patching, then no manifest (retry when a fetch failed,
    /// otherwise disabled), then launching, then at the client limit, then enabled. Longer labels
    /// get smaller fonts. A null activeCount reads the watchdog directly.
    /// </summary>
    private void UpdatePlayButtonState(int? activeCount = null)
    {
        var liveCount = activeCount ?? _watchdog.ActiveCount;
        var lang = _config.Language;

        if (_isPatching)
        {
            BtnPlay.IsEnabled = false;
            BtnPlay.FontSize = 15.5;
            BtnPlay.Content = LauncherLocalization.Get(lang, "checking");
            return;
        }

        if (_currentManifest == null)
        {
            if (_hasPatchError)
            {
                BtnPlay.IsEnabled = true;
                BtnPlay.FontSize = 13.5;
                BtnPlay.Content = LauncherLocalization.Get(lang, "retry");
            }
            else
            {
                BtnPlay.IsEnabled = false;
                BtnPlay.FontSize = 21;
                BtnPlay.Content = LauncherLocalization.Get(lang, "play");
            }
            return;
        }

        if (_isLaunching)
        {
            BtnPlay.IsEnabled = false;
            BtnPlay.FontSize = liveCount > 0 ? 14.5 : 21;
            BtnPlay.Content = liveCount > 0
                ? LauncherLocalization.Get(lang, "play_another", liveCount, ProcessWatchdogService.MaxConcurrentClients)
                : LauncherLocalization.Get(lang, "play");
            return;
        }

        // At or above the limit Play is disabled. With a limit of 2 and 2 clients running, the
        // button shows the limit label.
        if (liveCount >= ProcessWatchdogService.MaxConcurrentClients)
        {
            BtnPlay.IsEnabled = false;
            BtnPlay.FontSize = 16;
            BtnPlay.Content = LauncherLocalization.Get(lang, "max_clients_btn", liveCount, ProcessWatchdogService.MaxConcurrentClients);
            return;
        }

        BtnPlay.IsEnabled = true;
        if (liveCount > 0)
        {
            BtnPlay.FontSize = 14.5;
            BtnPlay.Content = LauncherLocalization.Get(lang, "play_another", liveCount, ProcessWatchdogService.MaxConcurrentClients);
        }
        else
        {
            BtnPlay.FontSize = 21;
            BtnPlay.Content = LauncherLocalization.Get(lang, "play");
        }
    }

    /// <summary>
    /// A missing file gets defaults (detected language, minimize on launch) that are saved at once.
    /// A read or parse failure writes those same defaults over the file. A JSON null yields a plain
    /// LauncherConfig that is not saved.
    /// </summary>
    private void LoadConfig()
    {
        var configPath = GetConfigPath();
        try
        {
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                _config = JsonSerializer.Deserialize<LauncherConfig>(json) ?? new LauncherConfig();
            }
            else
            {
                _config = new LauncherConfig
                {
                    Language = LauncherLocalization.DetectDefaultLanguage(),
                    MinimizeOnLaunch = true
                };
                SaveConfig();
            }
        }
        catch
        {
            _config = new LauncherConfig
            {
                Language = LauncherLocalization.DetectDefaultLanguage(),
                MinimizeOnLaunch = true
            };
            SaveConfig();
        }
    }

    /// <summary>
    /// Failures are swallowed, so a setting that cannot be written simply does not persist.
    /// </summary>
    private void SaveConfig()
    {
        try
        {
            var path = GetConfigPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(_config, ConfigJsonOptions));
        }
        catch
        {
        }
    }

    private static string GetConfigPath()
    {
        var appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appdata, "BrameTix", "launcher_config.json");
    }

    /// <summary>
    /// Opens the address with the shell's default handler. Failures are ignored.
    /// </summary>
    private static void OpenExternalUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns server HTML into plain text. Literal "\n" and "\r\n" escape sequences and CRLF become
    /// newlines, block tags become newlines, other tags are dropped, 3 or more newlines shrink to
    /// one blank line, and the result is trimmed. "&lt;p&gt;Hi&lt;/p&gt;&lt;p&gt;there&lt;/p&gt;"
    /// becomes "Hi\n\nthere".
    /// </summary>
    private static string StripHtml(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        var normalized = html
            .Replace("\\r\\n", "\n")
            .Replace("\\n", "\n")
            .Replace("\r\n", "\n");

        var noBlocks = Regex.Replace(normalized, @"<\s*(br|p|/p|div|/div|li)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        // Entities are decoded only after the tags are gone, so an escaped "&lt;" stays as text.
        var noTags = WebUtility.HtmlDecode(Regex.Replace(noBlocks, "<[^>]+>", string.Empty));
        var cleaned = Regex.Replace(noTags, @"\n{3,}", "\n\n");
        return cleaned.Trim();
    }
}
