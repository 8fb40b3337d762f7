/*
 * Runs one multiplayer game session in a WPF window. It checks the session URL, opens a web
 * socket, sends a join ticket and then handles the welcome, pong, state, event, admin_cmd and
 * error messages the server sends. After the welcome it launches the game through vodka, and a 250
 * ms timer polls the boot-state, log or storage files the game writes. Those polls push a progress
 * bar that only moves forward and drop the loading cover once the player is in the world. Server
 * state reaches the game two ways: raw JSON lines over a loopback TCP bridge, and a generated Lua
 * script file that is throttled and deduplicated. In embedded mode a background thread keeps the
 * game window concealed and muted while the cover is up, and Cleanup tears everything down once,
 * guarded by the closed flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.WebSockets;

namespace ZalleZa {
    public sealed class GtaSession : View {
        /// <summary>
        /// One entry of the server's players array. JavaScriptSerializer fills these public fields
        /// by matching names, so a key that is absent leaves the default: null strings, zero
        /// coordinates and bridge false.
        /// </summary>
        public class SyncPlayer {
            public string id, name, model, vehicle;
            public double x, y, z, h;
            public int slot, bucket;
            public bool bridge;
        }
        public class ResourceInfo {
            public string name, version, description;
        }
        /// <summary>
        /// One deserialized server message of any type. Only the fields that belong to its type are
        /// filled, so type decides which fields Connect and SyncRemotePlayersToVise read. The @ on
        /// event escapes the C# keyword so the JSON key event binds to it.
        /// </summary>
        public class SyncState {
            public string type, id, server, game, error;
            public int tick, totalPlayers, seq;
            public double x, y, z;
            public SyncPlayer[] players;
            public ResourceInfo[] resources;
            public Dictionary<string, object> payload;
            public string @event;
            public string action;
            public string message;
            public string weather;
            public int hour;
            public string job;
            public int amount;
            public bool value;
            public long time;
        }

        readonly Grant grant;
        readonly string serverName;
        readonly Vodka vodka;
        readonly string consoleModel;
        readonly string playerName;
        /// <summary>
        /// One socket per instance. A ClientWebSocket can be connected only once, so after this
        /// session drops, a new GtaSession is needed to join again.
        /// </summary>
        readonly ClientWebSocket socket = new ClientWebSocket();
        /// <summary>
        /// Cancelled only in Cleanup. It ends the receive loop, the bridge accept and read loops,
        /// pending sends and the loading-video download.
        /// </summary>
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly Uri sessionUri;
        Action onEmbeddedDisconnect;
        /// <summary>
        /// Fraction of the load bar, from 0 to 1. SetProgress only ever raises it, and it starts at
        /// 0.08 so the bar shows some fill before any stage reports.
        /// </summary>
        double progressPct = 0.08;
        bool embeddedMode;
        readonly DispatcherTimer pingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Drives PollViseStorage. StartGame starts it and Cleanup stops it.
        /// </summary>
        readonly DispatcherTimer storagePollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

        readonly TextBlock syncStatus = Txt("Connecting to SixSync…", 15, Accent, true);
        readonly TextBlock gameStatus = Txt("Waiting for SixSync handshake…", 14, Muted);
        readonly TextBlock coreStatus = Txt("SixCore freeroam: assigning random ped & map spawn…", 13, White);
        readonly TextBlock bridgeStatus = Txt("Starting local mod bridge…", 13, Muted);
        readonly TextBlock pingText = Txt("— ms", 14, Muted, true);
        readonly TextBlock loadPhase = Txt("Connecting to SixSync server…", 14, White, true);
        readonly TextBlock loadDetail = Txt("Initializing encrypted session and freeroam profile…", 12, Muted);
        readonly TextBlock logText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 11.5, Foreground = B("#B8B7CC"), TextWrapping = TextWrapping.Wrap };
        readonly Border loadBarFill = new Border { Height = 6, Width = 24, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Background = new LinearGradientBrush(Color.FromRgb(124, 58, 237), Color.FromRgb(97, 244, 253), 0) };
        readonly StackPanel playerRows = Stack();
        readonly TextBox cmdBox = Field("");
        readonly Button launchBtn;
        readonly Queue<string> logLines = new Queue<string>();
        MediaElement loadingVideo;
        bool videoMuted;
        bool videoPausedForGame;
        /// <summary>
        /// Read by the window-host thread without a lock, hence volatile. It is true from
        /// StartEmbedded until ReleaseLoadingCover or Cleanup clears it.
        /// </summary>
        volatile bool loadingCoverActive;
        /// <summary>
        /// One-shot request from the UI side asking the window-host loop to reveal the game again.
        /// The loop clears it once it has acted.
        /// </summary>
        volatile bool revealRequested;
        string loadingMediaUrl;
        /// <summary>
        /// Last measured width of the progress track. The value 960 is used until the track reports
        /// a width above 80 pixels.
        /// </summary>
        double loadTrackWidth = 960;
        /// <summary>
        /// MaxValue means no launch has happened yet. PollViseStorage compares file write times
        /// against this so that files left from before the launch are ignored.
        /// </summary>
        DateTime gameStartUtc = DateTime.MaxValue;
        /// <summary>
        /// Storage seq read just before launch, or -1 if none could be read. A poll that sees
        /// exactly this value treats it as leftover data.
        /// </summary>
        int initialViseSeq = -1;
        IntPtr launcherHwnd = IntPtr.Zero;
        Thread windowHostThread;
        TcpListener bridgeListener;
        StreamWriter bridgeWriter;
        /// <summary>
        /// Guards bridgeWriter. The accept loop swaps it on a pool thread while ForwardToBridge
        /// writes to it from the receive loop.
        /// </summary>
        readonly object bridgeLock = new object();
        /// <summary>
        /// Lets one send at a time onto the socket: the accept loop forwards lines from a pool
        /// thread while the UI thread sends pings, commands and sync messages.
        /// </summary>
        readonly SemaphoreSlim sendGate = new SemaphoreSlim(1, 1);
        int bridgePort;

        public Action<bool> OnGameRunningChanged;
        public Action<bool> OnLoadingCoverChanged;
        Process gameProcess;
        bool launched, closed;
        string me;
        /// <summary>
        /// Default ped model and spawn until the server sends its own. HandleEvent overwrites
        /// these, and they also stand in for missing or non-finite coordinates.
        /// </summary>
        string pedModel = "a_m_m_aa_bigshot_beachpop_mixed_high_00";
        double spawnX = -2309.5, spawnY = -718, spawnZ = 10.25, spawnH;
        /// <summary>
        /// Highest storage seq already forwarded to the server. StartGame resets it to 0 so the new
        /// run's counter is accepted.
        /// </summary>
        int lastViseSeq;
        int lastPingMs;
        /// <summary>
        /// Throttle time and last written script, used by SyncRemotePlayersToVise to skip writes
        /// that come too soon or are identical.
        /// </summary>
        long lastBridgeWriteMs;
        string lastBridgePayload;
        readonly string vimpEndpoint;
        /// <summary>
        /// Latest admin command received. Each new one replaces it and nothing here clears it, so
        /// every later bridge script carries it.
        /// </summary>
        SyncState pendingAdminCmd;
        internal SyncState lastState;
        /// <summary>
        /// Boot tracking for the external-server path. StartGame resets these per launch so a
        /// relaunch reports its progress from scratch.
        /// </summary>
        string lastFastbootStage = "";
        DateTime fastbootInWorldUtc = DateTime.MaxValue;
        bool vimpConnectedSeen, vimpSpawnedSeen, fastbootInWorldSeen;
        Button showGameBtn;

        /// <summary>
        /// Throws before building any UI unless all four checks pass: the scheme is ws or wss, the
        /// host equals expectedHost exactly, the path is /world or starts with /ws/, and
        /// pass.version is 1. For example, a wss URL on the expected host with path /ws/lobby is
        /// accepted, while an http scheme or any other host is rejected. The standalone layout is
        /// built only when embedded is false, because embedded callers get their screen from
        /// BuildEmbeddedScreen.
        /// </summary>
        public GtaSession(Grant pass, string name, Vodka runner, string console, string player, string expectedHost = "127.0.0.1", bool embedded = false, string vimpServer = null) {
            grant = pass; serverName = name; vodka = runner; consoleModel = console; playerName = player; embeddedMode = embedded; vimpEndpoint = vimpServer;
            var uri = new Uri(pass.url);
            var validSocket = (uri.Scheme == "ws" || uri.Scheme == "wss") && uri.Host == expectedHost && (uri.AbsolutePath == "/world" || uri.AbsolutePath.StartsWith("/ws/"));
            if (!validSocket || pass.version != 1) throw new InvalidOperationException("Unsupported session endpoint.");
            sessionUri = uri;
            Title = "ZalleZa   /   " + name + "   (GTA VI · SixSync)"; Width = 720; Height = 630; MinWidth = 580; MinHeight = 500;
            // Stays disabled until the welcome arrives. StartGame, its failure path and the exit
            // handler toggle it after that, and the embedded relaunch button mirrors its state.
            launchBtn = Btn("Launch Grand Theft Auto VI", () => StartGame(true), true); launchBtn.IsEnabled = false;

            if (!embedded) {
                var header = Row(Logo(1), Gap(Txt(name + "   ·   GTA VI", 16, White, true), 18, 0, 0, 0));
                var headerBar = Ends(header, Btn("Disconnect", () => Close(), false));
                var card = Box(Stack(
                    Ends(syncStatus, pingText),
                    Gap(gameStatus, 0, 8, 0, 0),
                    Gap(coreStatus, 0, 6, 0, 0),
                    Gap(bridgeStatus, 0, 6, 0, 0),
                    Gap(Row(
                        launchBtn,
                        Gap(Btn("Random Ped", async () => { await RunCommand("/randomskin"); }, false), 10, 0, 0, 0),
                        Gap(Btn("Respawn", async () => { await RunCommand("/respawn"); }, false), 8, 0, 0, 0),
                        Gap(Txt("Profile: " + (consoleModel == "series-x" ? "Series X" : "Series S"), 13, Muted), 12, 0, 0, 0)
                    ), 0, 14, 0, 0)
                ), PanelBg, 18, 10, Line);

                cmdBox.ToolTip = "SixCore command (e.g. /job police, /randomskin, /respawn)";
                // Enter submits the same way the Run command button does. SubmitCommand clears the
                // box before sending.
                cmdBox.KeyDown += async (s, e) => { if (e.Key == System.Windows.Input.Key.Return) await SubmitCommand(); };
                var utility = Ends(cmdBox, Gap(Btn("Run command", async () => await SubmitCommand(), false), 10, 0, 0, 0));
                var notice = Txt("Story mode is disabled in SixCore (random non-protagonist ped + direct map spawn). ZalleZa writes zalleza_client.ini and connects over ZALLEZA_BRIDGE_PORT.", 12, Muted);

                var page = new DockPanel { Margin = M(24, 0, 0, 0) };
                DockPanel.SetDock(headerBar, Dock.Top); page.Children.Add(Gap(headerBar, 0, 0, 0, 16));
                DockPanel.SetDock(card, Dock.Top); page.Children.Add(Gap(card, 0, 0, 0, 14));
                DockPanel.SetDock(notice, Dock.Bottom); page.Children.Add(Gap(notice, 0, 10, 0, 0));
                DockPanel.SetDock(utility, Dock.Bottom); page.Children.Add(Gap(utility, 0, 12, 0, 0));
                var playersTitle = Txt("Connected players (SixSync)", 16, White, true);
                DockPanel.SetDock(playersTitle, Dock.Top); page.Children.Add(Gap(playersTitle, 0, 0, 0, 8));
                page.Children.Add(new ScrollViewer { Content = playerRows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                Content = new Border { Background = B(Night), Child = page };
            }

            // A ping every 2 s keeps lastPingMs current, and each pong forces a bridge script
            // write that carries the new value.
            pingTimer.Tick += async (s, e) => await SendPing();
            storagePollTimer.Tick += async (s, e) => await PollViseStorage();
            // Closing the window goes through Cleanup. Cleanup returns at once when closed is
            // already set, so Disconnect and StopEmbedded can call it as well.
            Closed += (s, e) => Cleanup();
            // Standalone windows connect as soon as they load. Embedded sessions wait for
            // StartEmbedded to call Connect instead.
            Loaded += async (s, e) => { if (!embeddedMode) await Connect(sessionUri); };
        }

        /// <summary>
        /// Builds the embedded screen and switches the session into embedded mode; hostHwnd is
        /// later passed to every window-host call as the launcher window. Grid children draw in the
        /// order they are added, so the darkening layer, video, bottom gradient, brand card, header
        /// pills and bottom panel stack from back to front. The shared status TextBlocks and
        /// playerRows get a parent here, so this needs an instance built with embedded true, where
        /// the constructor gave them none.
        /// </summary>
        public FrameworkElement BuildEmbeddedScreen(ImageBrush bannerBrush, ImageBrush iconBrush, Action onDisconnect, string customLoadingMediaUrl = null, IntPtr hostHwnd = default(IntPtr)) {
            embeddedMode = true;
            onEmbeddedDisconnect = onDisconnect;
            loadingMediaUrl = customLoadingMediaUrl;
            launcherHwnd = hostHwnd;

            var root = new Grid { Background = bannerBrush };
            // Soft backdrop darkening.
            root.Children.Add(new Border {
                Background = new LinearGradientBrush {
                    StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                    GradientStops = {
                        new GradientStop(Color.FromArgb(145, 7, 7, 14), 0.0),
                        new GradientStop(Color.FromArgb(120, 10, 9, 20), 0.55),
                        new GradientStop(Color.FromArgb(238, 7, 7, 14), 1.0)
                    }
                }
            });

            // With Manual loaded behavior, playback starts only when StartLoadingVideoAsync calls
            // Play. Opacity starts at 0, and the MediaOpened handler fades it in over 450 ms, or
            // sets it to 1 if the animation throws.
            loadingVideo = new MediaElement {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Close,
                Stretch = Stretch.UniformToFill,
                Volume = 0.65,
                IsMuted = false,
                Opacity = 0
            };
            loadingVideo.MediaOpened += (s, e) => {
                try { loadingVideo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450))); } catch { loadingVideo.Opacity = 1; }
            };
            // Loops the clip by rewinding when it ends, unless the session has closed or the cover
            // was released; this way a video paused for the game stays paused.
            loadingVideo.MediaEnded += (s, e) => {
                if (closed || videoPausedForGame) return;
                try { loadingVideo.Position = TimeSpan.Zero; loadingVideo.Play(); } catch { }
            };
            root.Children.Add(loadingVideo);

            // Cinematic bottom letterbox for the HUD (video stays fully visible above).
            root.Children.Add(new Border {
                IsHitTestVisible = false,
                Background = new LinearGradientBrush {
                    StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                    GradientStops = {
                        new GradientStop(Color.FromArgb(65, 6, 6, 12), 0.0),
                        new GradientStop(Color.FromArgb(0, 6, 6, 12), 0.30),
                        new GradientStop(Color.FromArgb(30, 6, 6, 12), 0.62),
                        new GradientStop(Color.FromArgb(232, 6, 6, 12), 1.0)
                    }
                }
            });

            var brand = Row(
                new Border { Width=36,Height=36,CornerRadius=new CornerRadius(10), Background=iconBrush, BorderBrush=B("#66FFFFFF"), BorderThickness=new Thickness(1) },
                Gap(Stack(Txt(serverName,15,White,true), Row(syncStatus, Gap(pingText,12,0,0,0))), 12,0,0,0)
            );
            var brandWrap = Box(brand, "#9910101C", 10, 18, "#44FFFFFF");
            brandWrap.HorizontalAlignment = HorizontalAlignment.Left; brandWrap.VerticalAlignment = VerticalAlignment.Top; brandWrap.Margin = M(28, 24, 0, 0);
            root.Children.Add(brandWrap);

            // Declared before it is assigned so the click lambda can refer to its own button and
            // update the label.
            Button muteVidBtn = null;
            muteVidBtn = Btn("🔊 Loading Audio", () => {
                videoMuted = !videoMuted;
                if (loadingVideo != null) loadingVideo.IsMuted = videoMuted;
                if (muteVidBtn != null) muteVidBtn.Content = videoMuted ? "🔇 Audio Muted" : "🔊 Loading Audio";
            }, false);
            // Hidden at first; PollViseStorage shows it after 25 s of game runtime while the cover
            // is still up, so the user can drop the cover by hand.
            showGameBtn = Btn("Show Game", () => { ReleaseLoadingCover(true); }, false);
            showGameBtn.Visibility = Visibility.Collapsed;
            var headerPills = Row(
                TagPill("ZalleZa FastBoot · Direct World", "#9918152C", Accent),
                Gap(muteVidBtn, 8, 0, 0, 0),
                Gap(showGameBtn, 8, 0, 0, 0)
            );
            headerPills.HorizontalAlignment = HorizontalAlignment.Right; headerPills.VerticalAlignment = VerticalAlignment.Top; headerPills.Margin = M(0, 26, 28, 0);
            root.Children.Add(headerPills);

            var track = new Border { Height=6, CornerRadius=new CornerRadius(3), Background=B("#33FFFFFF"), Child=loadBarFill, HorizontalAlignment=HorizontalAlignment.Stretch };
            // Ignores widths of 80 or less, such as those seen during early layout. Otherwise it
            // sets the fill directly; for example, a 1200-pixel track at progress 0.5 gives a
            // 600-pixel fill, never less than 24.
            track.SizeChanged += (s, e) => { if (e.NewSize.Width > 80) { loadTrackWidth = e.NewSize.Width; loadBarFill.Width = Math.Max(24, loadTrackWidth * progressPct); } };

            var logScroll = new ScrollViewer { Content=logText, Height=100, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
            var logDrawer = Box(logScroll, "#CC0A0A14", 10, 12, "#33FFFFFF");
            logDrawer.Visibility = Visibility.Collapsed;

            Button logToggle = null;
            logToggle = Btn("Log", () => {
                bool visible = logDrawer.Visibility == Visibility.Visible;
                logDrawer.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
                if (logToggle != null) logToggle.Content = visible ? "Log" : "Hide Log";
            }, false);

            var playersScroll = new ScrollViewer { Content=playerRows, MaxHeight=96, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
            var playersInner = Stack(Txt("Connected Players (SixSync)", 12, Accent, true), Gap(playersScroll, 0, 6, 0, 0));
            var playersDrawer = Box(playersInner, "#B80F101C", 12, 12, "#33FFFFFF");
            playersDrawer.Visibility = Visibility.Collapsed;

            Button playersToggle = null;
            playersToggle = Btn("Players", () => {
                bool visible = playersDrawer.Visibility == Visibility.Visible;
                playersDrawer.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
                if (playersToggle != null) playersToggle.Content = visible ? "Players" : "Hide Players";
            }, false);

            var disconnectBtn = Btn("Disconnect", () => {
                StopEmbedded();
                if (onEmbeddedDisconnect != null) onEmbeddedDisconnect();
            }, false);
            disconnectBtn.Background = B("#44F43F5E");
            disconnectBtn.BorderBrush = B("#99F43F5E");

            var relaunchBtn = Btn("Relaunch GTA VI", () => StartGame(true), true);
            relaunchBtn.IsEnabled = false;
            // The relaunch button follows launchBtn's enabled state, so StartGame and the exit
            // handler control both buttons through launchBtn alone.
            launchBtn.IsEnabledChanged += (s, e) => { relaunchBtn.IsEnabled = launchBtn.IsEnabled; };

            var panel = Box(Stack(
                Ends(Stack(loadPhase, Gap(loadDetail,0,3,0,0)), Row(relaunchBtn, Gap(playersToggle,8,0,0,0), Gap(logToggle,8,0,0,0), Gap(disconnectBtn,8,0,0,0))),
                Gap(track,0,12,0,8),
                Ends(coreStatus, bridgeStatus),
                Gap(playersDrawer, 0, 8, 0, 0),
                Gap(logDrawer, 0, 8, 0, 0)
            ), "#BF10101D", 18, 20, "#3DFFFFFF");
            panel.Margin = M(28,0,28,24); panel.VerticalAlignment=VerticalAlignment.Bottom; panel.HorizontalAlignment=HorizontalAlignment.Stretch;
            root.Children.Add(panel);
            return root;
        }

        /// <summary>
        /// Returns without doing anything when there is no URL, the screen was never built, or the
        /// session has closed. Otherwise it caches the clip on disk under LocalApplicationData,
        /// downloads it only when needed, and starts playback on the dispatcher. Any exception,
        /// including cancellation from Cleanup, is swallowed, so a failed download only means no
        /// video.
        /// </summary>
        async Task StartLoadingVideoAsync() {
            if (string.IsNullOrWhiteSpace(loadingMediaUrl) || loadingVideo == null || closed) return;
            try {
                string cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalleZa", "loading-cache");
                Directory.CreateDirectory(cacheDir);
                string hash;
                using (var sha = SHA256.Create()) {
                    // The cache key is the first 16 hex characters of the SHA-256 of the URL text,
                    // in lowercase. The same URL always maps to the same file name.
                    hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(loadingMediaUrl))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
                }
                string localFile = Path.Combine(cacheDir, hash + ".mp4");
                // Downloads again when no cached file exists or the cached file is under 32768
                // bytes, treating such a small file as incomplete.
                if (!File.Exists(localFile) || new FileInfo(localFile).Length < 32768) {
                    // Streams into a .part file and renames it only after the copy has finished. A
                    // cancelled or failed download therefore never takes the place of the cached
                    // file; a stale .part file is simply overwritten on the next try.
                    string tempFile = localFile + ".part";
                    // UseProxy false skips any system proxy, and there is a 45 s overall timeout.
                    // ResponseHeadersRead lets the copy start before the whole body has arrived.
                    using (var handler = new HttpClientHandler() { UseProxy = false, AllowAutoRedirect = true })
                    using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) })
                    using (var response = await http.GetAsync(loadingMediaUrl, HttpCompletionOption.ResponseHeadersRead, cancel.Token)) {
                        // A non-success status leaves the cache untouched. Playback then happens
                        // only if an earlier, large enough file is still there.
                        if (response.IsSuccessStatusCode) {
                            using (var source = await response.Content.ReadAsStreamAsync())
                            using (var target = File.Create(tempFile)) await source.CopyToAsync(target, 65536, cancel.Token);
                            if (File.Exists(localFile)) File.Delete(localFile);
                            File.Move(tempFile, localFile);
                        }
                    }
                }
                // Plays only files larger than 32768 bytes. The dispatcher callback checks closed
                // and videoPausedForGame again, because the cover may have been released during
                // the download.
                if (!closed && File.Exists(localFile) && new FileInfo(localFile).Length > 32768) {
                    Dispatcher.BeginInvoke(new Action(() => {
                        if (closed || videoPausedForGame || loadingVideo == null) return;
                        try {
                            loadingVideo.Source = new Uri(localFile, UriKind.Absolute);
                            loadingVideo.IsMuted = videoMuted;
                            loadingVideo.Play();
                        } catch { }
                    }));
                }
            } catch { }
        }

        /// <summary>
        /// Pauses and mutes the video once. Setting videoPausedForGame also stops the end-of-clip
        /// loop and any late start of playback. It then clears the cover flag and notifies the
        /// host. With focusGame true it always sets revealRequested, even if the cover was already
        /// down, which is how the Show Game button brings the game forward again. With false it
        /// only drops the cover, as on process exit.
        /// </summary>
        void ReleaseLoadingCover(bool focusGame) {
            if (!videoPausedForGame && loadingVideo != null) {
                videoPausedForGame = true;
                Dispatcher.BeginInvoke(new Action(() => {
                    try { loadingVideo.Pause(); loadingVideo.IsMuted = true; } catch { }
                }));
            }
            if (loadingCoverActive) {
                loadingCoverActive = false;
                if (focusGame) revealRequested = true;
                if (OnLoadingCoverChanged != null) OnLoadingCoverChanged(false);
            } else if (focusGame) {
                revealRequested = true;
            }
        }

        /// <summary>
        /// Background thread so it never keeps the app alive on exit. The STA apartment is set
        /// before Start because it cannot change afterwards. Failing to start leaves the game
        /// window unmanaged but does not stop the launch.
        /// </summary>
        void StartWindowHostThread(int pid) {
            try {
                windowHostThread = new Thread(() => RunWindowHostLoop(pid)) { IsBackground=true, Name="ZalleZa-WindowHost" };
                windowHostThread.SetApartmentState(ApartmentState.STA);
                windowHostThread.Start();
            } catch { }
        }

        /// <summary>
        /// Runs on the host thread until the session closes or the game process is gone. It
        /// conceals and mutes the game while the cover is up, then reveals it inside the launcher
        /// and keeps its taskbar entry hidden. Exceptions only slow the loop to a 100 ms pause
        /// instead of ending it.
        /// </summary>
        void RunWindowHostLoop(int pid) {
            bool revealed = false;
            int loops = 0;
            IntPtr capturedPrimary = IntPtr.Zero;
            while (!closed) {
                try {
                    // Stops when there is no process or it has exited; gameProcess is read here
                    // without synchronization from the UI thread's assignment.
                    if (gameProcess == null || gameProcess.HasExited) break;
                    var wins = GameWindowHost.FindGameWindows(pid);
                    // Remembers the last window seen so a reveal can still target it if
                    // enumeration briefly finds none.
                    if (wins.Count > 0) capturedPrimary = wins[0];
                    // While the cover is up, concealment is applied again to every window each 10
                    // ms, and the game is muted on every eighth pass. Windows the game creates or
                    // shows again during boot are therefore caught quickly.
                    if (loadingCoverActive) {
                        foreach (var w in wins) GameWindowHost.ConcealDuringLoading(w, launcherHwnd);
                        if (loops % 8 == 0) GameWindowHost.SetProcessAudioMuted(pid, true);
                        Thread.Sleep(10);
                        loops++;
                        continue;
                    }
                    // Reveals once when the cover first drops, and again each time
                    // ReleaseLoadingCover sets revealRequested. Between reveals it applies
                    // KeepTaskbarHidden again every 450 ms.
                    if (!revealed || revealRequested) {
                        revealed = true;
                        revealRequested = false;
                        GameWindowHost.SetProcessAudioMuted(pid, false);
                        if (wins.Count > 0) {
                            foreach (var w in wins) GameWindowHost.RevealEmbeddedInLauncher(w, launcherHwnd, pid);
                        } else if (capturedPrimary != IntPtr.Zero) {
                            GameWindowHost.RevealEmbeddedInLauncher(capturedPrimary, launcherHwnd, pid);
                        }
                    } else {
                        foreach (var w in wins) GameWindowHost.KeepTaskbarHidden(w, launcherHwnd);
                    }
                    Thread.Sleep(450);
                    loops++;
                } catch { Thread.Sleep(100); }
            }
            // Unmutes when the loop ends, in case it ended while the cover still had the game
            // muted.
            try { GameWindowHost.SetProcessAudioMuted(pid, false); } catch { }
        }

        /// <summary>
        /// Raises the cover before any launch so the window-host thread conceals the game from its
        /// first window. With an external server endpoint the game starts right away; otherwise
        /// StartGame waits for the welcome inside Connect.
        /// </summary>
        public void StartEmbedded() {
            if (OnGameRunningChanged != null) OnGameRunningChanged(true);
            loadingCoverActive = true;
            if (OnLoadingCoverChanged != null) OnLoadingCoverChanged(true);
            SetProgress(0.18, "Connecting to " + serverName + "…", "Starting direct save-free world boot…");
            _ = StartLoadingVideoAsync();
            if (!string.IsNullOrWhiteSpace(vimpEndpoint) && !launched) StartGame(true);
            // Not awaited, because the receive loop runs for the whole session and reports its own
            // failures in syncStatus.
            Connect(sessionUri);
        }

        public void StopEmbedded() { Cleanup(); }

        /// <summary>
        /// Caps pct at 1 and never lets progress go backwards. For example, with progressPct at
        /// 0.48, a call with 0.42 keeps 0.48 but still replaces the phase and detail texts, and a
        /// null or empty text keeps the old one. The fill is animated to max(24, track width ×
        /// progress), such as 960 × 0.48 = 460.8 pixels. The UI work is queued to the dispatcher
        /// when called from another thread.
        /// </summary>
        void SetProgress(double pct, string phase, string detail = null) {
            progressPct = Math.Max(progressPct, Math.Min(1.0, pct));
            Action apply = () => {
                if (!string.IsNullOrEmpty(phase)) loadPhase.Text = phase;
                if (!string.IsNullOrEmpty(detail)) loadDetail.Text = detail;
                double w = Math.Max(24, loadTrackWidth * progressPct);
                loadBarFill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(w, TimeSpan.FromMilliseconds(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            };
            if (Dispatcher.CheckAccess()) apply(); else Dispatcher.BeginInvoke(apply);
        }

        /// <summary>
        /// Called on the process's output-reading threads, so the queue, the text and the progress
        /// changes all run inside a dispatcher callback. Blank lines are dropped before anything is
        /// queued.
        /// </summary>
        void AppendVodkaLog(string line) {
            if (string.IsNullOrWhiteSpace(line)) return;
            string clean = line.Trim();
            Dispatcher.BeginInvoke(new Action(() => {
                logLines.Enqueue(clean);
                while (logLines.Count > 45) logLines.Dequeue();
                logText.Text = string.Join("\n", logLines.ToArray());
                // Keywords are checked in this order, case-insensitively, and only the first match
                // acts; a line naming both audio and shader counts as audio. Because SetProgress
                // never lowers progress, an audio line (0.42) that arrives after the adapter line
                // (0.48) changes the text but not the bar.
                if (clean.IndexOf("hardware adapter", StringComparison.OrdinalIgnoreCase) >= 0) {
                    SetProgress(0.48, "Initializing GPU & DirectX 12 shaders…", "Preparing Grand Theft Auto VI renderer…");
                } else if (clean.IndexOf("mouselook", StringComparison.OrdinalIgnoreCase) >= 0 || clean.IndexOf("vehicle controls", StringComparison.OrdinalIgnoreCase) >= 0) {
                    SetProgress(0.54, "Initializing input & ZalleZa FastBoot hooks…", "Direct-to-world boot active — zero intro or story menus.");
                } else if (clean.IndexOf("audio", StringComparison.OrdinalIgnoreCase) >= 0) {
                    SetProgress(0.42, "Initializing spatial audio & runtime…", "Preparing multiplayer session…");
                } else if (clean.IndexOf("ray-tracing", StringComparison.OrdinalIgnoreCase) >= 0 || clean.IndexOf("shader", StringComparison.OrdinalIgnoreCase) >= 0) {
                    SetProgress(0.58, "Compiling graphics pipelines…", "Streaming Vice City shaders in background…");
                } else if (clean.IndexOf("pipelines", StringComparison.OrdinalIgnoreCase) >= 0) {
                    SetProgress(0.62, "Booting directly into Vice City…", "Skipping legal, calibration, account picker & story mode.");
                }
            }));
        }

        /// <summary>
        /// Timer callback with two exclusive paths. When vimpEndpoint is set, it reads a boot-state
        /// file and a log to drive progress and release the cover. Otherwise it reads the JSON
        /// storage file and sends the local position to the server. Both paths run the runtime
        /// checks for the Show Game button and the forced release first, and any exception ends the
        /// current poll quietly.
        /// </summary>
        async Task PollViseStorage() {
            if (vodka == null || closed) return;
            try {
                if (gameStartUtc != DateTime.MaxValue) {
                    double runtimeSec = (DateTime.UtcNow - gameStartUtc).TotalSeconds;
                    // After 25 s with the cover still up the Show Game button appears, and after
                    // 180 s the cover is released automatically. Both checks wait until a launch
                    // has set gameStartUtc.
                    if (loadingCoverActive && showGameBtn != null && showGameBtn.Visibility != Visibility.Visible && runtimeSec > 25.0) {
                        showGameBtn.Visibility = Visibility.Visible;
                    }
                    if (loadingCoverActive && runtimeSec > 180.0) {
                        ReleaseLoadingCover(true);
                    }
                }

                if (!string.IsNullOrWhiteSpace(vimpEndpoint)) {
                    try {
                        string bootPath = vodka.BootStatePath();
                        // Files last written more than 3 s before the launch time are ignored as
                        // left from an earlier run. Before any launch gameStartUtc is MaxValue, so
                        // no file passes.
                        if (!string.IsNullOrEmpty(bootPath) && File.Exists(bootPath) && File.GetLastWriteTimeUtc(bootPath) >= gameStartUtc.AddSeconds(-3.0)) {
                            string stage = null;
                            // FileShare.ReadWrite allows reading while the game still has the file
                            // open for writing.
                            using (var bfs = new FileStream(bootPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var bread = new StreamReader(bfs, Encoding.UTF8)) {
                                string bl;
                                while ((bl = bread.ReadLine()) != null) {
                                    // Only the first line starting with stage= counts. Its value
                                    // after the six-character prefix is trimmed.
                                    if (bl.StartsWith("stage=", StringComparison.OrdinalIgnoreCase)) {
                                        stage = bl.Substring(6).Trim(); break;
                                    }
                                }
                            }
                            // Each distinct stage acts once, compared without regard to case. A
                            // stage name not listed is recorded but changes nothing.
                            if (!string.IsNullOrEmpty(stage) && !string.Equals(stage, lastFastbootStage, StringComparison.OrdinalIgnoreCase)) {
                                lastFastbootStage = stage;
                                switch (stage.ToLowerInvariant()) {
                                    case "attached": SetProgress(0.55, "ZalleZa FastBoot attached…", "Scanning GTA VI engine for instant world boot."); break;
                                    case "hooks_installed": SetProgress(0.66, "Bypassing intro, calibration & story mode…", "Direct save-free boot active — zero prompts."); break;
                                    case "stream_world": SetProgress(0.76, "Streaming Vice City…", "Loading city map & collision directly from cloud."); break;
                                    case "ensure_player": SetProgress(0.84, "Spawning your character in Vice City…", "Placing ped at Vice City Airport Terminal E1."); break;
                                    case "dismiss_loading": SetProgress(0.90, "Skipping native loading screen…", "Unlocking live 3D open-world renderer."); break;
                                    case "fade_in": SetProgress(0.94, "Entering Vice City…", "Fading into live world & connecting multiplayer."); break;
                                    // The first in_world records its time, which starts the 2.5 s
                                    // fallback further down.
                                    case "in_world":
                                        if (!fastbootInWorldSeen) {
                                            fastbootInWorldSeen = true;
                                            fastbootInWorldUtc = DateTime.UtcNow;
                                            SetProgress(0.97, "World ready — syncing with " + serverName + "…", "Finalizing multiplayer HUD & server spawn…");
                                        }
                                        break;
                                }
                            }
                        }
                    } catch { }

                    // The whole log is read again on every poll and searched, so markers found
                    // earlier stay found; the Seen flags make sure each reaction happens only
                    // once.
                    string logPath = vodka.VimpLogPath(playerName);
                    if (!string.IsNullOrEmpty(logPath) && File.Exists(logPath) && File.GetLastWriteTimeUtc(logPath) >= gameStartUtc.AddSeconds(-3.0)) {
                        string content = "";
                        using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var reader = new StreamReader(fs, Encoding.UTF8)) {
                            content = reader.ReadToEnd();
                        }
                        if (!vimpConnectedSeen) {
                            if (content.IndexOf("freeroam: server", StringComparison.OrdinalIgnoreCase) >= 0 || content.IndexOf("welcome: we are player", StringComparison.OrdinalIgnoreCase) >= 0) {
                                vimpConnectedSeen = true;
                                bridgeStatus.Text = "ZalleZa Multiplayer connected (" + vimpEndpoint + ")";
                                bridgeStatus.Foreground = B(Green);
                                SetProgress(0.92, "Connected to " + serverName + "…", "Spawning directly into Vice City…");
                            }
                        }
                        if (!vimpSpawnedSeen) {
                            // Either the reached-spawn marker or the could-not-move marker counts
                            // as spawned and drops the cover.
                            if (content.IndexOf("freeroam: at the spawn point", StringComparison.OrdinalIgnoreCase) >= 0 || content.IndexOf("freeroam: could not move to the spawn point", StringComparison.OrdinalIgnoreCase) >= 0) {
                                vimpSpawnedSeen = true;
                                ReleaseLoadingCover(true);
                                bridgeStatus.Text = "ZalleZa Multiplayer live (" + vimpEndpoint + ")";
                                bridgeStatus.Foreground = B(Green);
                                SetProgress(1.0, "●  Live in Vice City (ZalleZa)", "T Chat · N Voice · F3 Players · F2 Settings · F8 Console · /respawn");
                            }
                        }
                    }

                    // Fallback release when the boot file reported in_world and the log showed a
                    // connection, but no spawn marker has appeared. For example, with in_world
                    // recorded at 10.0 s and polls every 0.25 s, the cover drops on the first poll
                    // at or after 12.5 s.
                    if (loadingCoverActive && fastbootInWorldSeen && vimpConnectedSeen && (DateTime.UtcNow - fastbootInWorldUtc).TotalSeconds >= 2.5) {
                        vimpSpawnedSeen = true;
                        ReleaseLoadingCover(true);
                        bridgeStatus.Text = "ZalleZa Multiplayer live (" + vimpEndpoint + ")";
                        bridgeStatus.Foreground = B(Green);
                        SetProgress(1.0, "●  Live in Vice City (ZalleZa)", "T Chat · N Voice · F3 Players · F2 Settings · F8 Console · /respawn");
                    }
                    // Returns here so the storage-file path never runs for an external server.
                    return;
                }

                // The storage path needs an open socket because it ends by sending a sync message.
                // A file not written strictly after the launch time is skipped.
                if (socket.State != WebSocketState.Open) return;
                string path = vodka.ViseStoragePath();
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
                if (gameStartUtc != DateTime.MaxValue && File.GetLastWriteTimeUtc(path) <= gameStartUtc) return;

                string text = File.ReadAllText(path, Encoding.UTF8);
                var root = json.Deserialize<Dictionary<string, object>>(text);
                if (root == null || !root.ContainsKey("local_pos")) return;
                var localPos = root["local_pos"] as Dictionary<string, object>;
                if (localPos == null || !localPos.ContainsKey("seq")) return;
                int seq = Convert.ToInt32(localPos["seq"]);
                // Accepts only a seq greater than the last one forwarded and different from the
                // pre-launch snapshot. With a leftover seq of 40 and lastViseSeq reset to 0,
                // reading 40 is dropped, while a fresh 1 or 41 passes and becomes the new bar for
                // later polls.
                if (seq <= lastViseSeq || seq == initialViseSeq) return;
                lastViseSeq = seq;

                // A missing ready key counts as ready, so older storage files without the flag
                // still release the cover.
                bool ready = !localPos.ContainsKey("ready") || Convert.ToBoolean(localPos["ready"]);
                if (ready) {
                    ReleaseLoadingCover(true);
                    bridgeStatus.Text = "VISE live sync active (seq #" + seq + ")";
                    bridgeStatus.Foreground = B(Green);
                    SetProgress(1.0, "●  In-Game Live 3D Sync Active (GTA VI)", "Press F5 for Quick HUD · F6 for Jobs · F7 for Owner Admin Menu");
                } else {
                    SetProgress(0.95, "Entering Vice City freeroam…", "Bypassing story mode & spawning your citizen ped…");
                }

                // Missing fields fall back to the spawn point, to heading and velocity of 0, and
                // to the current ped model. The message always sets bridge to true, and
                // RenderPlayers labels players with that flag as live sync.
                await Send(new {
                    type = "sync", seq = seq,
                    x = localPos.ContainsKey("x") ? Convert.ToDouble(localPos["x"]) : spawnX,
                    y = localPos.ContainsKey("y") ? Convert.ToDouble(localPos["y"]) : spawnY,
                    z = localPos.ContainsKey("z") ? Convert.ToDouble(localPos["z"]) : spawnZ,
                    h = localPos.ContainsKey("h") ? Convert.ToDouble(localPos["h"]) : 0.0,
                    vx = localPos.ContainsKey("vx") ? Convert.ToDouble(localPos["vx"]) : 0.0,
                    vy = localPos.ContainsKey("vy") ? Convert.ToDouble(localPos["vy"]) : 0.0,
                    vz = localPos.ContainsKey("vz") ? Convert.ToDouble(localPos["vz"]) : 0.0,
                    model = localPos.ContainsKey("model") ? Convert.ToString(localPos["model"]) : pedModel,
                    bridge = true
                });
            } catch { /* storage may be mid-write or VISE not installed */ }
        }

        /// <summary>
        /// Ignores empty or whitespace input. The box is cleared before the await so a second Enter
        /// cannot resend the same text.
        /// </summary>
        async Task SubmitCommand() {
            string command = (cmdBox.Text ?? "").Trim();
            if (String.IsNullOrEmpty(command)) return;
            cmdBox.Text = "";
            await RunCommand(command);
        }

        /// <summary>
        /// Wraps the text in an event under one fixed name. It is dropped without notice when the
        /// socket is not open, and send failures are swallowed.
        /// </summary>
        async Task RunCommand(string command) {
            if (socket.State != WebSocketState.Open) return;
            try { await Send(new { type = "event", @event = "SixCore:Server:Command", payload = new { command = command } }); } catch { }
        }

        /// <summary>
        /// Connects headless: no bridge, no UI updates and no game launch. Failures that are not
        /// caused by cancellation are rethrown wrapped so the caller sees them, and StopProbe tears
        /// the probe down through Cleanup.
        /// </summary>
        internal Task Probe(Grant pass) { return Connect(new Uri(pass.url), true); }
        internal void StopProbe() { Cleanup(); }

        /// <summary>
        /// Port 0 lets the OS choose a free loopback port, with a backlog of 4. If this fails,
        /// bridgePort stays 0, and that 0 is what StartGame writes into the client config and
        /// passes to the launch.
        /// </summary>
        void StartBridge() {
            try {
                bridgeListener = new TcpListener(IPAddress.Loopback, 0);
                bridgeListener.Start(4);
                bridgePort = ((IPEndPoint)bridgeListener.LocalEndpoint).Port;
                bridgeStatus.Text = "Local SixSync mod bridge: 127.0.0.1:" + bridgePort + " (waiting for VISE / ASI plugin)";
                Task.Run(() => AcceptBridgeLoop());
            } catch {
                bridgePort = 0; bridgeStatus.Text = "Local mod bridge unavailable.";
            }
        }

        /// <summary>
        /// Serves one client at a time: it accepts a client, forwards its lines until it
        /// disconnects, then accepts the next while others wait in the backlog. Cleanup cancels
        /// before stopping the listener, so the accept that then throws is caught and the while
        /// condition ends the loop.
        /// </summary>
        async Task AcceptBridgeLoop() {
            while (!cancel.IsCancellationRequested && bridgeListener != null) {
                TcpClient client = null;
                try {
                    client = await bridgeListener.AcceptTcpClientAsync();
                    // Invoke blocks this loop until the UI thread has shown the connected status.
                    Dispatcher.Invoke((Action)(() => {
                        bridgeStatus.Text = "In-game mod connected on 127.0.0.1:" + bridgePort;
                        bridgeStatus.Foreground = B(Green);
                    }));
                    using (client)
                    using (var stream = client.GetStream())
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true }) {
                        // Publishes this client's writer so that ForwardToBridge can push server
                        // messages to it.
                        lock (bridgeLock) bridgeWriter = writer;
                        string msg;
                        while (!cancel.IsCancellationRequested && (msg = await reader.ReadLineAsync()) != null) {
                            // Lines go to the server unchanged as text frames. Empty lines, lines
                            // over 2048 characters, and any line read while the socket is not open
                            // are dropped, not buffered.
                            if (msg.Length <= 0 || msg.Length > 2048 || socket.State != WebSocketState.Open) continue;
                            var data = Encoding.UTF8.GetBytes(msg);
                            await sendGate.WaitAsync(cancel.Token);
                            try { await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cancel.Token); } finally { sendGate.Release(); }
                        }
                    }
                } catch { }
                finally {
                    // Clears the writer first so no later forward writes to a disposed stream. The
                    // status goes back to waiting unless the session is shutting down.
                    lock (bridgeLock) bridgeWriter = null;
                    if (!cancel.IsCancellationRequested) Dispatcher.BeginInvoke((Action)(() => {
                        bridgeStatus.Text = "Local SixSync mod bridge: 127.0.0.1:" + bridgePort + " (waiting for VISE / ASI plugin)";
                        bridgeStatus.Foreground = B(Muted);
                    }));
                }
            }
        }

        /// <summary>
        /// A write failure drops the writer, so later calls return at once until the next client
        /// connects.
        /// </summary>
        void ForwardToBridge(string rawJson) {
            lock (bridgeLock) {
                if (bridgeWriter == null) return;
                try { bridgeWriter.WriteLine(rawJson); } catch { bridgeWriter = null; }
            }
        }

        /// <summary>
        /// Serializes with the shared JavaScriptSerializer and sends one complete text frame once
        /// no other send is in flight. Callers see failures through the returned task.
        /// </summary>
        async Task Send(object msg) {
            var data = Encoding.UTF8.GetBytes(json.Serialize(msg));
            await sendGate.WaitAsync(cancel.Token);
            try { await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cancel.Token); } finally { sendGate.Release(); }
        }

        /// <summary>
        /// Sends the current Unix time in milliseconds; Connect computes the round trip from the
        /// time field of the pong.
        /// </summary>
        async Task SendPing() {
            if (socket.State != WebSocketState.Open) return;
            try { await Send(new { type = "ping", time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }); }
            catch { pingTimer.Stop(); }
        }

        /// <summary>
        /// Does nothing but show a notice when vodka is missing or cannot join, and does nothing at
        /// all while an earlier game process is still running. On success it records the launch
        /// time, starts the process, and wires up output logging and exit handling.
        /// </summary>
        void StartGame(bool manualClick) {
            if (vodka == null || !vodka.CanJoin) {
                gameStatus.Text = "GTA VI or Vodka files are missing. Check Settings.";
                gameStatus.Foreground = B(Gold);
                SetProgress(progressPct, "Missing GTA VI or Vodka files", "Open Settings to verify game_scarlett_master.exe and vodka-launcher.exe.");
                return;
            }
            if (gameProcess != null && !gameProcess.HasExited) return;
            try {
                SetProgress(0.35, "Launching Grand Theft Auto VI…", "Direct save-free boot — skipping intro, legal, calibration & story mode.");
                // Resets per-run tracking so the polls judge files, stages and seqs against this
                // launch only.
                gameStartUtc = DateTime.UtcNow;
                lastViseSeq = 0;
                initialViseSeq = -1;
                fastbootInWorldSeen = false;
                lastFastbootStage = "";
                fastbootInWorldUtc = DateTime.MaxValue;
                if (showGameBtn != null) showGameBtn.Visibility = Visibility.Collapsed;
                try {
                    // Snapshot of the storage seq from before launch. A read or parse failure
                    // leaves initialViseSeq at -1, so no seq is excluded.
                    string storagePath = vodka.ViseStoragePath();
                    if (!string.IsNullOrEmpty(storagePath) && File.Exists(storagePath)) {
                        string text = File.ReadAllText(storagePath, Encoding.UTF8);
                        var root = json.Deserialize<Dictionary<string, object>>(text);
                        var localPos = root != null && root.ContainsKey("local_pos") ? root["local_pos"] as Dictionary<string, object> : null;
                        if (localPos != null && localPos.ContainsKey("seq")) initialViseSeq = Convert.ToInt32(localPos["seq"]);
                    }
                } catch { }

                vimpConnectedSeen = false;
                vimpSpawnedSeen = false;
                // The config is written before launch so the game reads the current model, spawn
                // and ping; bridgePort is 0 if the bridge could not start.
                vodka.WriteClientSessionConfig(serverName, playerName, bridgePort, pedModel, spawnX, spawnY, spawnZ, spawnH, lastPingMs);
                gameProcess = vodka.LaunchGame(consoleModel, serverName, playerName, bridgePort, vimpEndpoint);
                launched = true;
                launchBtn.IsEnabled = false;
                // The window-host thread runs only in embedded mode, where a cover is shown over
                // the game.
                if (embeddedMode && gameProcess != null) {
                    StartWindowHostThread(gameProcess.Id);
                }
                gameStatus.Text = !string.IsNullOrWhiteSpace(vimpEndpoint) ? ("Grand Theft Auto VI running via ZalleZa Engine (" + vimpEndpoint + " · PID " + gameProcess.Id + ")") : ("Grand Theft Auto VI running via ZalleZa Runtime (PID " + gameProcess.Id + ")");
                gameStatus.Foreground = B(Green);
                storagePollTimer.Start();
                if (OnGameRunningChanged != null) OnGameRunningChanged(true);
                try {
                    // Both standard output and standard error feed AppendVodkaLog. If the process
                    // was not started with redirected streams, BeginOutputReadLine throws, and the
                    // catch skips the log feed.
                    gameProcess.OutputDataReceived += (s, e) => { if (e.Data != null) AppendVodkaLog(e.Data); };
                    gameProcess.ErrorDataReceived += (s, e) => { if (e.Data != null) AppendVodkaLog(e.Data); };
                    gameProcess.BeginOutputReadLine();
                    gameProcess.BeginErrorReadLine();
                } catch { }
                gameProcess.EnableRaisingEvents = true;
                // Queued to the UI thread. It drops the cover without refocusing, restores the
                // vodka backup and reports that the game stopped. Unless the session has closed,
                // it also enables relaunch.
                gameProcess.Exited += (s, e) => Dispatcher.BeginInvoke(new Action(() => {
                    ReleaseLoadingCover(false);
                    if (vodka != null) vodka.RestoreViseBackup();
                    if (OnGameRunningChanged != null) OnGameRunningChanged(false);
                    if (closed) return;
                    gameStatus.Text = "GTA VI exited. You can relaunch or disconnect.";
                    gameStatus.Foreground = B(Gold);
                    loadPhase.Text = "GTA VI exited";
                    loadDetail.Text = "Click Relaunch GTA VI to jump back in, or Disconnect to return.";
                    launchBtn.IsEnabled = true;
                }));
            }
            catch (Exception ex) {
                // Any launch exception is shown in both status lines and launch is enabled again
                // so the user can retry.
                gameStatus.Text = "Failed to launch GTA VI: " + ex.Message;
                gameStatus.Foreground = B(Gold);
                loadPhase.Text = "Launch failed";
                loadDetail.Text = ex.Message;
                launchBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Starts the local bridge unless headless, connects, sends the join ticket, then reads
        /// whole messages and dispatches them by type until cancellation, a non-text frame or an
        /// error message. The ping timer is stopped in every exit path.
        /// </summary>
        async Task Connect(Uri uri, bool headless = false) {
            try {
                if (!headless) StartBridge();
                socket.Options.Proxy = null; // bypass any system proxy
                // The connect has its own 6 s timeout, separate from cancel; a timeout surfaces as
                // an exception handled below.
                using (var cts = new CancellationTokenSource(6000)) await socket.ConnectAsync(uri, cts.Token);
                await Send(new { type = "join", ticket = grant.ticket, version = 1 });
                // Messages are assembled in a fixed 32768-byte buffer across frames. One that
                // fills the buffer before its final frame throws, which ends the session as a lost
                // connection.
                var buffer = new byte[32768];
                while (!cancel.IsCancellationRequested) {
                    int count = 0;
                    while (true) {
                        if (count >= buffer.Length) throw new InvalidOperationException("Snapshot too large");
                        var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), cancel.Token);
                        // A close or binary frame ends the loop quietly, and the finally block
                        // still stops the timer.
                        if (part.MessageType != WebSocketMessageType.Text) return;
                        count += part.Count;
                        if (part.EndOfMessage) break;
                    }
                    var raw = Encoding.UTF8.GetString(buffer, 0, count);
                    var message = json.Deserialize<SyncState>(raw);
                    if (message.type == "welcome") {
                        // Our own id, later used to mark the local row and to leave ourselves out
                        // of the bridge script.
                        me = message.id;
                        if (!headless) {
                            syncStatus.Text = "●  Connected to SixSync (" + (message.server ?? serverName) + ")";
                            syncStatus.Foreground = B(Green);
                            SetProgress(0.35, "Connected to " + (message.server ?? serverName), "Loading SixCore freeroam profile & launching GTA VI…");
                            launchBtn.IsEnabled = true;
                            pingTimer.Start(); await SendPing();
                            // The first welcome launches the game; later welcomes only re-enable
                            // the button and restart pings.
                            if (!launched) StartGame(true);
                        }
                    } else if (message.type == "pong") {
                        // For example, a ping sent at 1000 ms and answered at 1042 ms gives 42;
                        // the result is clamped to between 1 and 999 ms.
                        long rtt = Math.Max(1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - message.time);
                        lastPingMs = (int)Math.Min(999, rtt);
                        if (!headless) {
                            pingText.Text = lastPingMs + " ms";
                            // force skips only the 140 ms throttle. An identical script is still
                            // not rewritten, so this mainly refreshes the ping value in the
                            // script.
                            SyncRemotePlayersToVise(lastState ?? new SyncState { players = new SyncPlayer[0], totalPlayers = 1 }, true);
                        }
                    } else if (message.type == "state") {
                        // Kept even in headless mode, and also used as the base for writes forced
                        // by pongs and admin commands.
                        lastState = message;
                        if (!headless) {
                            RenderPlayers(message);
                            // The raw JSON goes to the bridge client unchanged, not re-serialized.
                            ForwardToBridge(raw);
                            SyncRemotePlayersToVise(message);
                        }
                    } else if (message.type == "event") {
                        if (!headless) {
                            HandleEvent(message.@event, message.payload);
                            ForwardToBridge(raw);
                        }
                    } else if (message.type == "admin_cmd") {
                        // Stored before the headless check, so a headless probe keeps the command
                        // too.
                        pendingAdminCmd = message;
                        if (!headless) {
                            if (!String.IsNullOrEmpty(message.message)) coreStatus.Text = "SixAdmin · " + message.action + ": " + message.message;
                            ForwardToBridge(raw);
                            SyncRemotePlayersToVise(lastState ?? new SyncState { players = new SyncPlayer[0], totalPlayers = 1 }, true);
                        }
                    } else if (message.type == "error") {
                        // An error message ends the loop without throwing, so the status shows the
                        // server's reason, not Connection lost.
                        if (!headless) { syncStatus.Text = "Disconnected: " + message.error; syncStatus.Foreground = B(Gold); }
                        break;
                    }
                }
            }
            catch (Exception error) {
                // Headless probes rethrow unless cancelled. The normal mode only shows the loss,
                // and does so only if the session has not closed.
                if (headless && !cancel.IsCancellationRequested) throw new InvalidOperationException("GTA VI native probe", error);
                if (!closed) { syncStatus.Text = "Connection lost"; syncStatus.Foreground = B(Gold); }
            }
            finally { pingTimer.Stop(); }
        }

        /// <summary>
        /// Ignores a null payload and any event name not listed. Missing fields inside a known
        /// event fall back to defaults instead of failing.
        /// </summary>
        void HandleEvent(string ev, Dictionary<string, object> payload) {
            if (payload == null) return;
            if (ev == "SixCore:Client:OnPlayerLoaded") {
                // Builds one summary line. A missing job shows Civilian, missing money shows 0 for
                // cash and bank, and a missing spawn label uses a fixed default.
                string citizenId = payload.ContainsKey("citizenId") ? Convert.ToString(payload["citizenId"]) : "";
                if (payload.ContainsKey("model")) pedModel = Convert.ToString(payload["model"]);
                var job = payload.ContainsKey("job") ? payload["job"] as Dictionary<string, object> : null;
                var money = payload.ContainsKey("money") ? payload["money"] as Dictionary<string, object> : null;
                var spawn = payload.ContainsKey("spawn") ? payload["spawn"] as Dictionary<string, object> : null;
                string jobLabel = job != null && job.ContainsKey("label") ? Convert.ToString(job["label"]) : "Civilian";
                string cash = money != null && money.ContainsKey("cash") ? Convert.ToString(money["cash"]) : "0";
                string bank = money != null && money.ContainsKey("bank") ? Convert.ToString(money["bank"]) : "0";
                string where = spawn != null && spawn.ContainsKey("label") ? Convert.ToString(spawn["label"]) : "Vice City";
                if (spawn != null) {
                    if (spawn.ContainsKey("x")) spawnX = Convert.ToDouble(spawn["x"]);
                    if (spawn.ContainsKey("y")) spawnY = Convert.ToDouble(spawn["y"]);
                    if (spawn.ContainsKey("z")) spawnZ = Convert.ToDouble(spawn["z"]);
                    if (spawn.ContainsKey("h")) spawnH = Convert.ToDouble(spawn["h"]);
                }
                coreStatus.Text = "SixCore · " + citizenId + " · " + pedModel + " · " + where + " (Story OFF) · " + jobLabel + " · $" + cash + " / $" + bank;
            } else if (ev == "SixCore:Client:Spawn") {
                if (payload.ContainsKey("model")) pedModel = Convert.ToString(payload["model"]);
                if (payload.ContainsKey("x")) spawnX = Convert.ToDouble(payload["x"]);
                if (payload.ContainsKey("y")) spawnY = Convert.ToDouble(payload["y"]);
                if (payload.ContainsKey("z")) spawnZ = Convert.ToDouble(payload["z"]);
                if (payload.ContainsKey("h")) spawnH = Convert.ToDouble(payload["h"]);
                // The config is rewritten with ping 0 so the new spawn and model reach the game
                // file right away.
                if (vodka != null) vodka.WriteClientSessionConfig(serverName, playerName, bridgePort, pedModel, spawnX, spawnY, spawnZ, spawnH, 0);
            } else if (ev == "SixCore:Client:OnModelChange") {
                if (payload.ContainsKey("model")) {
                    pedModel = Convert.ToString(payload["model"]);
                    if (vodka != null) vodka.WriteClientSessionConfig(serverName, playerName, bridgePort, pedModel, spawnX, spawnY, spawnZ, spawnH, 0);
                }
            } else if (ev == "SixCore:Client:Notify") {
                if (payload.ContainsKey("text")) coreStatus.Text = "SixCore · " + Convert.ToString(payload["text"]);
            }
        }

        /// <summary>
        /// Rebuilds all rows on every state message. The local player, matched by the id from
        /// welcome, is highlighted and tagged. A null or empty list shows a placeholder.
        /// </summary>
        void RenderPlayers(SyncState state) {
            playerRows.Children.Clear();
            var players = state.players ?? new SyncPlayer[0];
            foreach (var p in players) {
                string mode = p.bridge ? "Live 3D sync" : "Launcher session";
                string where = string.Format("({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);
                var row = Ends(Txt(p.name + (p.id == me ? "  (You)" : ""), 15, p.id == me ? Cyan : White, true), Txt(mode + "   ·   " + where, 13, Muted));
                playerRows.Children.Add(Gap(Box(row, PanelBg, 10, 8, Line), 0, 0, 0, 8));
            }
            if (players.Length == 0) playerRows.Children.Add(Txt("No players synced yet.", 13, Muted));
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, hyphen and underscore, up to 40 characters. Quotes and
        /// backslashes cannot survive, so the value cannot close the Lua string it is placed in.
        /// For example, player#12 β becomes player12, and input with nothing left or no input at
        /// all gives p.
        /// </summary>
        static string SanitizeLuaId(string raw) {
            if (string.IsNullOrEmpty(raw)) return "p";
            var sb = new StringBuilder(Math.Min(raw.Length, 40));
            foreach (char c in raw) {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
                    sb.Append(c);
                if (sb.Length >= 40) break;
            }
            return sb.Length > 0 ? sb.ToString() : "p";
        }

        /// <summary>
        /// Like SanitizeLuaId, but it also allows spaces and periods, caps the length at maxLen and
        /// trims the ends. For example, Max "Mad" Doe. becomes Max Mad Doe. Null or empty input, or
        /// input where no character survives the filter, gives Player.
        /// </summary>
        static string SanitizeLuaText(string raw, int maxLen) {
            if (string.IsNullOrEmpty(raw)) return "Player";
            var sb = new StringBuilder(Math.Min(raw.Length, maxLen));
            foreach (char c in raw) {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == ' ' || c == '_' || c == '-' || c == '.')
                    sb.Append(c);
                if (sb.Length >= maxLen) break;
            }
            return sb.Length > 0 ? sb.ToString().Trim() : "Player";
        }

        /// <summary>
        /// NaN and infinities would not print as Lua number literals, so they are replaced by the
        /// fallback coordinate.
        /// </summary>
        static double SafeNum(double v, double fallback) {
            if (double.IsNaN(v) || double.IsInfinity(v)) return fallback;
            return v;
        }

        /// <summary>
        /// Writes to a .tmp file first and then replaces or moves it over the target, so a reader
        /// sees either the old or the new script, not a partial write. It creates the folder if
        /// needed and swallows every I/O error.
        /// </summary>
        void WriteViseNetBridge(string body) {
            if (vodka == null) return;
            string path = vodka.ViseNetBridgePath();
            if (string.IsNullOrEmpty(path)) return;
            try {
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, body, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            } catch { }
        }

        /// <summary>
        /// Turns a state snapshot into a Lua script that emits zalleza:net_state with ping, total, the
        /// remote players and any admin command, then writes it through WriteViseNetBridge. It does
        /// nothing before a launch. Writes are throttled and skipped when the text has not changed.
        /// </summary>
        void SyncRemotePlayersToVise(SyncState state, bool force = false) {
            if (!launched || vodka == null || state == null) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Throttle window of 140 ms. After a write at 1000 ms, an unforced call at 1100 is
            // skipped and one at 1150 proceeds.
            if (!force && (now - lastBridgeWriteMs) < 140) return;

            var players = state.players ?? new SyncPlayer[0];
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new StringBuilder(512);
            sb.AppendLine("-- Auto-generated live multiplayer bridge written by ZalleZa.exe");
            sb.AppendLine("if type(vise) == \"table\" and type(vise.events) == \"table\" and type(vise.events.emit) == \"function\" then");
            sb.Append("  vise.events.emit(\"zalleza:net_state\", { ping = "); sb.Append(lastPingMs);
            // total is the larger of the listed count and the server's count, so it never reads
            // below the rows actually sent.
            sb.Append(", total = "); sb.Append(Math.Max(players.Length, state.totalPlayers));
            sb.AppendLine(", players = {");
            foreach (var p in players) {
                // Null entries, entries without an id, and the local player are left out; the game
                // already has its own ped.
                if (p == null || string.IsNullOrEmpty(p.id) || p.id == me) continue;
                string id = SanitizeLuaId(p.id);
                string name = SanitizeLuaText(p.name, 28);
                string model = SanitizeLuaId(String.IsNullOrEmpty(p.model) ? "a_m_m_aa_bigshot_beachpop_mixed_high_00" : p.model);
                // Coordinates are rounded to 2 decimals and heading to 1, and each falls back
                // through SafeNum when not finite.
                double wx = Math.Round(SafeNum(p.x, spawnX), 2);
                double wy = Math.Round(SafeNum(p.y, spawnY), 2);
                double wz = Math.Round(SafeNum(p.z, spawnZ), 2);
                double wh = Math.Round(SafeNum(p.h, 0.0), 1);
                sb.Append("    { id = \"").Append(id).Append("\", name = \"").Append(name).Append("\", model = \"").Append(model)
                  .Append("\", x = ").Append(wx.ToString(inv))
                  .Append(", y = ").Append(wy.ToString(inv))
                  .Append(", z = ").Append(wz.ToString(inv))
                  .Append(", h = ").Append(wh.ToString(inv))
                  .AppendLine(" },");
            }
            sb.AppendLine("  }");
            // The admin command is added as a second field of the emitted table, after the closing
            // brace of the players list, which is why it begins with a comma.
            if (pendingAdminCmd != null) {
                sb.Append("  , admin_cmd = { seq = ").Append(pendingAdminCmd.seq);
                sb.Append(", action = \"").Append(SanitizeLuaId(pendingAdminCmd.action)).Append("\"");
                if (!String.IsNullOrEmpty(pendingAdminCmd.message)) sb.Append(", message = \"").Append(SanitizeLuaText(pendingAdminCmd.message, 120)).Append("\"");
                if (!String.IsNullOrEmpty(pendingAdminCmd.weather)) sb.Append(", weather = \"").Append(SanitizeLuaId(pendingAdminCmd.weather)).Append("\"");
                if (!String.IsNullOrEmpty(pendingAdminCmd.job)) sb.Append(", job = \"").Append(SanitizeLuaId(pendingAdminCmd.job)).Append("\"");
                // An amount of 0 is left out. hour, value and the teleport coordinates are added
                // only for the time, freeze and teleport actions.
                if (pendingAdminCmd.amount != 0) sb.Append(", amount = ").Append(pendingAdminCmd.amount);
                if (pendingAdminCmd.action == "time") sb.Append(", hour = ").Append(pendingAdminCmd.hour);
                if (pendingAdminCmd.action == "freeze") sb.Append(", value = ").Append(pendingAdminCmd.value ? "true" : "false");
                if (pendingAdminCmd.action == "teleport") {
                    sb.Append(", x = ").Append(SafeNum(pendingAdminCmd.x, spawnX).ToString(inv));
                    sb.Append(", y = ").Append(SafeNum(pendingAdminCmd.y, spawnY).ToString(inv));
                    sb.Append(", z = ").Append(SafeNum(pendingAdminCmd.z, spawnZ).ToString(inv));
                }
                sb.AppendLine(" }");
            }
            sb.AppendLine("  })");
            sb.AppendLine("end");

            string payload = sb.ToString();
            // An unchanged script is neither written nor counted as a write, so lastBridgeWriteMs
            // moves only when the file really changes.
            if (payload == lastBridgePayload) return;
            lastBridgePayload = payload;
            lastBridgeWriteMs = now;
            WriteViseNetBridge(payload);
        }

        /// <summary>
        /// Runs its body only once, because closed is set first. It drops the cover, stops the
        /// video and timers, and cancels the token before the listener and socket are closed, so
        /// background loops see cancellation when their pending calls throw.
        /// </summary>
        void Cleanup() {
            if (closed) return;
            closed = true;
            if (loadingCoverActive) {
                loadingCoverActive = false;
                if (OnLoadingCoverChanged != null) OnLoadingCoverChanged(false);
            }
            try {
                if (loadingVideo != null) { loadingVideo.Stop(); loadingVideo.Close(); }
            } catch { }
            if (OnGameRunningChanged != null) OnGameRunningChanged(false);
            pingTimer.Stop();
            storagePollTimer.Stop();
            cancel.Cancel();
            if (launched) {
                // Leaves an empty-player script behind so the game stops drawing remote players
                // from the last state.
                WriteViseNetBridge("-- ZalleZa session ended\nif type(vise) == \"table\" and type(vise.events) == \"table\" and type(vise.events.emit) == \"function\" then\n  vise.events.emit(\"zalleza:net_state\", { ping = 0, total = 1, players = {} })\nend\n");
            }
            try {
                // Only embedded sessions kill the game, after unmuting it. A standalone window
                // leaves the process running.
                if (embeddedMode && gameProcess != null && !gameProcess.HasExited) {
                    GameWindowHost.SetProcessAudioMuted(gameProcess.Id, false);
                    gameProcess.Kill(); // kills GTA VI (window host / FastBoot session only)
                }
            } catch { }
            // Every teardown step has its own try, so one failure does not skip the rest.
            try { if (vodka != null) vodka.RestoreViseBackup(); } catch { }
            try { if (bridgeListener != null) bridgeListener.Stop(); } catch { }
            // Abort ends any pending receive or send at once; Dispose then releases the socket.
            try { socket.Abort(); socket.Dispose(); } catch { }
        }
    }
}
