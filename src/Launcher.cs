/*
 * Hosts the launcher's main window: the constructor picks test or per-user storage paths, loads
 * saved preferences, applies the window mode and wires key, timer, close and load handlers.
 * Preferences round-trip through a small JSON file that LoadPrefs reads and SavePrefs rewrites
 * whenever a setting such as F11 full screen changes. ResolveThemeAudio finds the theme music and
 * InitMusic opens it once. UpdateMusicPlayback then works out play or pause from the enabled,
 * mute-in-game, game-running and volume fields. Page changes go through SetScreen and AnimateRoot,
 * and RefreshCurrentView redraws whichever page the state flags select.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;

namespace ZalleZa
{
    public partial class Launcher : View
    {
        /// <summary>
        /// Set once in the constructor; qa is true whenever a test directory is passed, and it
        /// switches off window-mode changes, animation, music, remote art and the splash.
        /// </summary>
        readonly Platform api;
        readonly string settings;
        readonly string prefsPath;
        readonly bool qa;
        /// <summary>
        /// Page and activity flags that RefreshCurrentView and the polling tick read to decide what
        /// to redraw or refresh.
        /// </summary>
        bool checking = false, fetching = false, loggingIn = false, connected = false, showingList = false;
        bool onHome = false, onSettings = false;
        bool sessionVerified = false;
        Server activeDetail = null;
        GtaSession activeGtaSession = null;
        int tab = 0;
        Vodka vodka = null;
        /// <summary>
        /// Starts empty rather than null, so lookups such as the one in RefreshCurrentView work
        /// before any server list has arrived.
        /// </summary>
        Server[] servers = new Server[0];
        /// <summary>
        /// Keyed case-insensitively, so two URLs that differ only in letter case share one
        /// downloaded image.
        /// </summary>
        readonly Dictionary<string, BitmapImage> remoteArtCache = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These defaults stand unless LoadPrefs finds valid saved values; console model only ever
        /// holds "series-x" or "series-s".
        /// </summary>
        string consoleModel = "series-s";
        bool fullscreen = true;
        bool musicEnabled = true;
        bool muteInGame = true;
        bool gameRunning = false;
        bool musicReady = false;
        double musicVolume = 0.35;
        readonly MediaPlayer music = new MediaPlayer();
        TextBox path, gamePath, search;
        TextBlock hint, state, count, homeCount, volLabel, musicStateLabel, installStepTxt;
        Border installBarWrap, installBarFill;
        Button next, auth;
        StackPanel rows, featuredRows, homeTopHost;
        /// <summary>
        /// Ticks every 4 seconds once started; the handler itself checks whether a refresh is
        /// wanted.
        /// </summary>
        DispatcherTimer polling = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        DispatcherTimer musicFadeTimer;
        /// <summary>
        /// Built synchronously so the fields are never null; the Loaded handler may later replace
        /// them with asynchronously fetched versions.
        /// </summary>
        BitmapImage cover = Art("city", 1640);
        BitmapImage orbit = Art("rift", 380);
        BitmapImage skiff = Art("skiff", 380);
        int setupStep = 1;
        string setupBuild = "vodka";
        DispatcherTimer setupAuthTimer;
        bool setupAuthBusy = false;

        /// <summary>
        /// With a test directory, preferences and settings live there and the constructor returns
        /// before the Loaded handler is attached, so no artwork fetch or splash runs.
        /// </summary>
        public Launcher(string testDir = null, int port = 3000)
        {
            qa = testDir != null;
            api = new Platform(port, !qa);
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalleZa");
            settings = qa ? Path.Combine(testDir, "qa-settings") : Path.Combine(data, "launcher-v1");
            prefsPath = qa ? Path.Combine(testDir, "qa-prefs.json") : Path.Combine(data, "launcher-prefs.json");
            // Forces US formatting, so text such as the volume percentage renders the same on
            // every system locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            Title = "ZalleZa  /  Multiplayer. Redefined.";
            // The first size is clamped to the work area; ApplyWindowMode may replace it straight
            // after.
            Width = Math.Min(1280, SystemParameters.WorkArea.Width); Height = Math.Min(780, SystemParameters.WorkArea.Height);
            MinWidth = 900; MinHeight = 600;
            Background = B(Night);
            LoadPrefs();
            if (!qa) { ApplyWindowMode(); }
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.F11 && !qa)
                {
                    // The new mode is saved before it is applied, so it persists even if redrawing
                    // the view fails.
                    fullscreen = !fullscreen;
                    SavePrefs();
                    ApplyWindowMode(true);
                    RefreshCurrentView();
                }
            };
            polling.Tick += async (s, e) =>
            {
                // Refreshes only while the list view is showing, vodka is set and no login is in
                // progress; the await is wrapped so a failed Sync never escapes the async timer
                // handler.
                if (showingList && vodka != null && !loggingIn)
                {
                    string[] id = Id();
                    if (!string.IsNullOrEmpty(id[0])) { try { await Sync(); } catch { } }
                }
            };
            // Shutdown order stops timers first so no tick fires during teardown, then the
            // embedded session, the music and finally the local api.
            Closed += (s, e) => { polling.Stop(); StopSetupAuthTimer(); if (activeGtaSession != null) { activeGtaSession.StopEmbedded(); activeGtaSession = null; } if (musicFadeTimer != null) { musicFadeTimer.Stop(); } StopMusic(); api.StopLocal(); };
            if (qa) { return; }
            Loaded += async (s, e) =>
            {
                // Skips the splash once vodka is set, so a later Loaded event does not restart it.
                if (vodka != null) { return; }
                // The three fetches share one try, so if the cover fails, orbit and skiff also
                // keep their synchronously built versions.
                try { cover = await BigArtAsync("city", 1640); orbit = await ArtAsync("rift", 380); skiff = await ArtAsync("skiff", 380); } catch { }
                await ShowSplashAsync();
                Boot();
            };
        }

        void LoadPrefs()
        {
            try
            {
                // A missing file leaves every default in place.
                if (!File.Exists(prefsPath)) { return; }
                JavaScriptSerializer jse = new JavaScriptSerializer();
                Dictionary<string, object> obj = jse.Deserialize<Dictionary<string, object>>(File.ReadAllText(prefsPath, Encoding.UTF8));
                if (obj == null) { return; }
                // Each key applies only when present with the right type, so a string "true" or a
                // JSON null is ignored. Keys are read in order, and an exception ends reading, so
                // later keys keep their defaults.
                if (obj.ContainsKey("fullscreen") && obj["fullscreen"] is bool) { fullscreen = (bool)obj["fullscreen"]; }
                if (obj.ContainsKey("musicEnabled") && obj["musicEnabled"] is bool) { musicEnabled = (bool)obj["musicEnabled"]; }
                if (obj.ContainsKey("muteInGame") && obj["muteInGame"] is bool) { muteInGame = (bool)obj["muteInGame"]; }
                // Clamped to 0..1, so a stored 1.4 becomes 1 and -0.2 becomes 0.
                if (obj.ContainsKey("musicVolume")) { musicVolume = Math.Max(0, Math.Min(1, Convert.ToDouble(obj["musicVolume"]))); }
                if (obj.ContainsKey("consoleModel") && obj["consoleModel"] is string)
                {
                    string model = (string)obj["consoleModel"];
                    if (model == "series-x" || model == "series-s") { consoleModel = model; }
                }
            }
            catch { }
        }

        void SavePrefs()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(prefsPath));
                JavaScriptSerializer jse = new JavaScriptSerializer();
                // All five settings are written together each time, replacing the whole file.
                string json = jse.Serialize(new Dictionary<string, object> {
                    {"fullscreen", fullscreen}, {"musicEnabled", musicEnabled}, {"muteInGame", muteInGame},
                    {"musicVolume", Math.Round(musicVolume, 3)}, {"consoleModel", consoleModel}
                });
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(prefsPath, json, new UTF8Encoding(false));
            }
            catch { }
        }

        void ApplyWindowMode(bool animate = false)
        {
            if (qa) { return; }
            if (fullscreen)
            {
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                // Passing through Normal before Maximized makes the maximize take effect again
                // with the borderless style, even if the window was already maximized.
                WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                // The windowed size keeps a 60-pixel margin; on a 1366×728 work area this gives
                // 1280×668.
                Width = Math.Min(1280, SystemParameters.WorkArea.Width - 60);
                Height = Math.Min(780, SystemParameters.WorkArea.Height - 60);
            }
            if (animate) { AnimateRoot(Content as FrameworkElement, true); }
        }

        void AnimateRoot(FrameworkElement el, bool zoomTransition = false)
        {
            if (qa || el == null) { return; }
            // A zoom transition starts at 95.5% scale with no slide and lasts 320 ms; a normal one
            // starts at 98.8%, 12 pixels lower, and lasts 260 ms.
            ScaleTransform scale = new ScaleTransform(zoomTransition ? 0.955 : 0.988, zoomTransition ? 0.955 : 0.988);
            TranslateTransform translate = new TranslateTransform(0, zoomTransition ? 0 : 12);
            TransformGroup group = new TransformGroup();
            group.Children.Add(scale); group.Children.Add(translate);
            el.RenderTransformOrigin = new Point(0.5, 0.5);
            el.RenderTransform = group;
            // Opacity is set to 0 before the animations start, so the new content never shows a
            // full-opacity frame first.
            el.Opacity = 0;
            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            Duration dur = TimeSpan.FromMilliseconds(zoomTransition ? 320 : 260);
            el.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, dur) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(zoomTransition ? 0.955 : 0.988, 1, dur) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(zoomTransition ? 0.955 : 0.988, 1, dur) { EasingFunction = ease });
            if (!zoomTransition) { translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(12, 0, dur) { EasingFunction = ease }); }
        }

        void SetScreen(FrameworkElement view, bool animate = true)
        {
            Content = view;
            if (animate) { AnimateRoot(view); }
        }

        string ResolveThemeAudio()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Loose files are tried in this order, and any file of 4096 bytes or less is
                // passed over.
                string[] roots = new[]
                {
                    Path.Combine(baseDir, "apps", "website", "assets", "launcher-theme.m4a"),
                    Path.Combine(baseDir, "launcher-theme.m4a")
                };
                foreach (string root in roots)
                {
                    if (File.Exists(root) && new FileInfo(root).Length > 4096) { return root; }
                }
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                // MediaPlayer opens media by URI, so the embedded copy is written to local app
                // data and that file's path is returned.
                using (System.IO.Stream asset = asm.GetManifestResourceStream("launcher-theme.m4a"))
                {
                    if (asset != null && asset.Length > 4096)
                    {
                        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalleZa");
                        Directory.CreateDirectory(dir);
                        string dest = Path.Combine(dir, "launcher-theme-v2.m4a");
                        // The file is rewritten only when it is missing or its length differs from
                        // the resource.
                        if (!File.Exists(dest) || new FileInfo(dest).Length != asset.Length)
                        {
                            using (FileStream fs = File.Create(dest)) { asset.CopyTo(fs); }
                        }
                        return dest;
                    }
                }
            }
            catch { }
            return null;
        }

        void InitMusic(bool fadeIn = false)
        {
            // Runs at most once while music is ready, so the MediaEnded handler is not attached
            // twice.
            if (qa || musicReady) { return; }
            string src = ResolveThemeAudio();
            if (string.IsNullOrEmpty(src)) { return; }
            try
            {
                // Loops the track by rewinding on end, and replays only if music is enabled and
                // not held by the mute-in-game rule.
                music.MediaEnded += delegate { music.Position = TimeSpan.Zero; if (musicEnabled && (!muteInGame || !gameRunning)) { music.Play(); } };
                music.Open(new Uri(src, UriKind.Absolute));
                music.Volume = fadeIn ? 0 : musicVolume;
                musicReady = true;
                UpdateMusicPlayback();
                if (fadeIn && musicEnabled && musicVolume > 0.001)
                {
                    double current = 0;
                    // UpdateMusicPlayback has just set full volume, so the volume is reset to 0
                    // here before the fade starts.
                    music.Volume = 0;
                    musicFadeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                    musicFadeTimer.Tick += delegate
                    {
                        // Raises the volume by 1/22 of the target every 30 ms, reaching it in
                        // about 22 ticks (about 0.66 s); at 0.35 each step is about 0.016.
                        current = Math.Min(musicVolume, current + musicVolume / 22.0);
                        try { music.Volume = current; } catch { }
                        // Also stops early if music is disabled mid-fade; the final
                        // UpdateMusicPlayback sets the exact volume and play state.
                        if (current >= musicVolume - 0.001 || !musicEnabled)
                        {
                            musicFadeTimer.Stop();
                            UpdateMusicPlayback();
                        }
                    };
                    musicFadeTimer.Start();
                }
            }
            catch { musicReady = false; }
        }

        void UpdateMusicPlayback()
        {
            if (!musicReady) { return; }
            try
            {
                music.Volume = musicVolume;
                // Plays only when music is enabled, not muted by a running game, and the volume is
                // above 0.001; otherwise it pauses, keeping the position.
                bool shouldPlay = musicEnabled && !(muteInGame && gameRunning) && musicVolume > 0.001;
                if (shouldPlay) { music.Play(); } else { music.Pause(); }
                if (musicStateLabel != null)
                {
                    // Label precedence: disabled shows "Muted", then the in-game pause, otherwise
                    // the rounded percent, so 0.35 reads "Playing · 35%".
                    musicStateLabel.Text = !musicEnabled ? "Muted" : (muteInGame && gameRunning) ? "Paused (GTA VI running)" : "Playing · " + Math.Round(musicVolume * 100) + "%";
                    musicStateLabel.Foreground = B(shouldPlay ? Green : Muted);
                }
            }
            catch { }
        }

        void StopMusic()
        {
            if (!musicReady) { return; }
            try { music.Stop(); music.Close(); } catch { }
        }

        void RefreshCurrentView()
        {
            // Priority is detail, then settings, home and list; the detail page is redrawn from
            // the latest server with the same id, falling back to the stored one.
            if (activeDetail != null && vodka != null)
            {
                Server s = servers.FirstOrDefault(x => x.id == activeDetail.id) ?? activeDetail; ServerDetailPage(s, false);
            }
            else if (onSettings && vodka != null) { SettingsPage(); }
            else if (onHome && vodka != null) { HomePage(); }
            else if (showingList && vodka != null) { ListPage(); }
        }

        ImageBrush ServerArtBrush(string url, BitmapImage fallback)
        {
            BitmapImage src = fallback;
            // Only absolute http or https URLs are loaded, and never in test mode; anything else
            // uses the fallback image.
            if (!qa && !string.IsNullOrWhiteSpace(url) && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    BitmapImage cached;
                    if (remoteArtCache.TryGetValue(url, out cached)) { src = cached; }
                    else
                    {
                        BitmapImage bi = new BitmapImage();
                        bi.BeginInit();
                        bi.UriSource = new Uri(url, UriKind.Absolute);
                        // OnLoad keeps the decoded pixels in memory, so the cached BitmapImage
                        // does not depend on the download stream.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                        bi.EndInit();
                        remoteArtCache[url] = bi;
                        src = bi;
                    }
                }
                catch { src = fallback; }
            }
            ImageBrush b = new ImageBrush(src);
            // UniformToFill with centred alignment fills the area and crops the overflow equally
            // on both sides.
            b.Stretch = Stretch.UniformToFill; b.AlignmentX = AlignmentX.Center; b.AlignmentY = AlignmentY.Center;
            return b;
        }
    }
}
