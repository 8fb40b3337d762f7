/*
 * Renders the server browser and home card from the shared servers array, the connected flag and
 * the tab and search state. It fetches new data through the api object and redraws afterwards.
 * Sign-in, LAN hosting, direct connect and joining all run through api calls. Their errors either
 * reach the user through Safe as a themed alert or are thrown as InvalidOperationException for a
 * caller to show. Main starts the window and can fetch and join a server named by a connect-link
 * argument once it has loaded. The setup section checks the runner and game folders and drives a
 * wizard whose Next button branches on setupStep, with polling stopped while it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ZalleZa
{
    public partial class Launcher : View
    {
        /// <summary>
        /// Rebuilds the visible UI from the current servers array. On the home view it fills
        /// homeTopHost with one featured card and returns. Otherwise it refills rows with filtered,
        /// sorted server rows and refreshes the featured side list. Each control is null-checked,
        /// so a redraw before part of the layout exists just skips that part.
        /// </summary>
        void Draw()
        {
            // Setup clears showingList, so a poll-driven redraw cannot paint over the setup
            // wizard.
            if (!showingList)
                return;

            // Only servers flagged online reach the counts, cards and lists below, so offline
            // entries never appear in this view.
            var connectedServers = servers.Where(s => s.online).ToArray();
            var online = connectedServers.Count(s => s.online);
            var players = connectedServers.Sum(s => s.players);

            if (state != null)
            {
                // The status line names the api host while connected, and otherwise shows the
                // offline wording in the gold colour.
                state.Text = connected ? "●  SixSync (" + api.Host + ")" : "●  Directory offline";
                state.Foreground = B(connected ? Green : Gold);
            }

            if (count != null)
                count.Text = online + " online   /   " + players + " players";

            if (homeCount != null)
                homeCount.Text = online + " online   ·   " + players + " players";

            if (onHome && homeTopHost != null)
            {
                homeTopHost.Children.Clear();
                // The featured server has the most players, with ties broken by boosts and then
                // capacity. For two servers at 10 players with 3 and 5 boosts, the one with 5
                // wins.
                var featured = connectedServers
                    .OrderByDescending(s => s.players)
                    .ThenByDescending(s => s.boosts)
                    .ThenByDescending(s => s.capacity)
                    .FirstOrDefault();

                if (featured != null)
                {
                    var icon = new Border {
                        Width = 104, Height = 104, CornerRadius = new CornerRadius(10),
                        Background = ServerArtBrush(featured.iconUrl, cover),
                        BorderBrush = B("#5E43A8"), BorderThickness = new Thickness(1)
                    };

                    var tags = Row(new UIElement[] {
                        TagPill("roleplay", TagBg, "#C8C7DA"),
                        TagPill("sixcore", TagBg, "#C8C7DA"),
                        TagPill("freeroam", TagBg, "#C8C7DA"),
                        TagPill("onesync", TagBg, "#C8C7DA"),
                        TagPill("gta6", "#2B1E4E", Accent)
                    });

                    var fav = Btn(featured.favorite ? "♥" : "♡", delegate { ToggleFavorite(featured); }, false);
                    fav.Foreground = B(featured.favorite ? Accent : White); fav.MinWidth = 42;
                    var viewInfo = Btn("View Server", delegate { ServerDetails(featured); }, false); viewInfo.MinWidth = 110;
                    var joinFeatured = Btn("Connect", async delegate { await Safe(() => Join(featured)); }, true);
                    // Connect is enabled only for an online server with a free slot (players
                    // strictly below capacity) when the runner reports CanJoin. A 32 / 32 server
                    // stays disabled.
                    joinFeatured.IsEnabled = featured.online && featured.players < featured.capacity && vodka.CanJoin;
                    joinFeatured.MinWidth = 124;

                    var actions = Row(new UIElement[] { joinFeatured, Gap(viewInfo, 8, 0, 0, 0), Gap(fav, 8, 0, 0, 0) });
                    var meta = Row(new UIElement[] {
                        Txt(featured.online ? "● Online" : "● Offline", 13, featured.online ? Green : Muted, true),
                        Gap(Txt(featured.players + " / " + featured.capacity + " players",13,White,true),14),
                        Gap(Txt("★ " + featured.boosts + " boosts",13,Gold,true),14)
                    });

                    var identity = Stack(new UIElement[] {
                        Txt(featured.name,22,White,true),
                        Gap(Txt(!string.IsNullOrWhiteSpace(featured.description) ? featured.description : "Vice City Open World · SixCore Jobs & Economy · Random Citizen Spawn · Zero Story Mode",13,"#CBC9DC",false),0,5,0,0),
                        Gap(meta, 0, 10, 0, 0), Gap(tags, 0, 10, 0, 0), Gap(actions, 0, 14, 0, 0)
                    });

                    var featuredGrid = new Grid();
                    featuredGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    featuredGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                    featuredGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    icon.VerticalAlignment = VerticalAlignment.Top; Grid.SetColumn(icon, 0); featuredGrid.Children.Add(icon);
                    Grid.SetColumn(identity, 2); featuredGrid.Children.Add(identity);

                    homeTopHost.Children.Add(Box(featuredGrid, CardBg, 18, 12, "#3B355C"));
                }
                else
                {
                    // This card replaces the featured card when no online server exists, and its
                    // heading depends on whether the last fetch succeeded.
                    homeTopHost.Children.Add(Box(Stack(new UIElement[] {
                        Txt(connected ? "No GTA VI servers online yet." : "Starting local ZalleZa platform…", 16, White, true),
                        Gap(Txt("Click Play to browse servers, or Refresh once the local platform finishes starting.",13,Muted,false),0,6,0,0),
                        Gap(Btn("Refresh", async delegate {
                            // The Refresh button fetches with start allowed when the api answers a
                            // probe. Otherwise it runs Refresh through Safe so that a failure
                            // shows an alert. If anything still throws, it tries one bare Refresh
                            // whose errors are swallowed.
                            try
                            {
                                if (api != null && api.ProbeAvailable())
                                    await Fetch(true);
                                else
                                    await Safe(Refresh);
                            }
                            catch { try { await Refresh(); } catch { } }
                        }, true), 0, 12, 0, 0)
                    }), CardBg, 20, 12, Line));
                }
                // Returning here leaves rows and featuredRows untouched while the home view is
                // active.
                return;
            }

            if (rows == null) return;
            rows.Children.Clear();
            // The trimmed search text is compared as typed against the Searchable forms of name, ip and
            // description.
            string query = search != null ? search.Text.Trim() : "";
            // A query that starts with ">" counts as empty, so every online server is listed.
            if (query.StartsWith(">"))
                query = "";
            // An empty query matches every server. Otherwise one hit in name, ip or description is
            // enough.
            IEnumerable<Server> filtered = connectedServers.Where(s =>
                query.Length == 0 || Searchable(s.name).Contains(query) || Searchable(s.ip).Contains(query) || Searchable(s.description).Contains(query));
            // The tab filter (favorites, recent, boosted) is ServerFilter's; its name test passes with an empty query.
            filtered = filtered.Where(new ServerFilter { Owner = this, query = "" }.Matches);

            // Tab 2 lists the highest ids first. Every other tab sorts by players and then by
            // boosts.
            filtered = tab == 2 ? filtered.OrderByDescending(s => s.id) : filtered.OrderByDescending(s => s.players).ThenByDescending(s => s.boosts);

            foreach (Server v in filtered)
            {
                var icon = new Border {
                    Background = ServerArtBrush(v.iconUrl, cover),
                    CornerRadius = new CornerRadius(6),
                    Width = 44,
                    Height = 44,
                    BorderBrush = B("#473A72"),
                    BorderThickness = new Thickness(1)
                };

                var tags = Row(new UIElement[] {
                    TagPill("roleplay", TagBg, "#C8C7DA"),
                    TagPill("sixcore", TagBg, "#C8C7DA"),
                    TagPill("freeroam", TagBg, "#C8C7DA"),
                    TagPill("gta6", "#2B1E4E", Accent)
                });

                var left = Stack(new UIElement[] {
                    Row(new UIElement[] { Txt(v.name,15,White,true), Gap(Txt("  ·  GTA VI 1.0.2.1  ·  Story OFF",12,Muted,false),2) }),
                    Gap(tags, 0, 5, 0, 0)
                });

                var row = new DockPanel { Cursor = Cursors.Hand };
                DockPanel.SetDock(icon, Dock.Left); row.Children.Add(Gap(icon, 0, 0, 12, 0)); row.Children.Add(left);
                // A click anywhere on the name area opens details, while the buttons on the right
                // run their own actions.
                row.MouseLeftButtonUp += delegate { ServerDetails(v); };

                var boosts = Txt(v.boosts > 0 ? "★ " + v.boosts : "★ 0", 12, v.boosts > 0 ? Gold : Muted, true);
                var playerCount = Txt(v.online ? v.players + " / " + v.capacity : "Offline", 13, v.online ? Green : Muted, true);
                var fav = Btn(v.favorite ? "♥" : "♡", delegate { ToggleFavorite(v); }, false); fav.ToolTip = "Favorite";
                fav.Foreground = B(v.favorite ? Accent : White); fav.Padding = M(10, 4, 10, 5); fav.MinHeight = 32;
                var viewInfo = Btn("Details", delegate { ServerDetails(v); }, false); viewInfo.Padding = M(12, 4, 12, 5); viewInfo.MinHeight = 32;
                var join = Btn("Connect", async delegate { await Safe(() => Join(v)); }, true);
                // This uses the same join rule as the featured card: online, below capacity, and
                // CanJoin.
                join.IsEnabled = v.online && v.players < v.capacity && vodka.CanJoin;
                join.Padding = M(14, 4, 14, 5); join.MinHeight = 32;

                var right = Row(new UIElement[] { boosts, Gap(playerCount,14), Gap(fav, 10, 0, 0, 0), Gap(viewInfo, 8, 0, 0, 0), Gap(join, 8, 0, 0, 0) });
                var rowHost = Box(Ends(row, right), RowBg, 11, 8, "#27273C");
                rows.Children.Add(Gap(rowHost, 0, 0, 0, 8));
            }

            // The empty message checks the offline case first, then tab 3, and otherwise reports
            // no search match.
            if (rows.Children.Count == 0)
                rows.Children.Add(Box(Txt(!connected ? "Start the local platform, then click Refresh." : tab == 3 ? "No boosted servers yet." : "No matching GTA VI servers.", 14, Muted, false), RowBg, 22, 8, Line));

            if (featuredRows != null)
            {
                featuredRows.Children.Clear();
                // The side list ignores the search text and always takes at most the five busiest
                // online servers, tie-broken by boosts.
                foreach (Server v in connectedServers.OrderByDescending(s => s.players).ThenByDescending(s => s.boosts).Take(5))
                {
                    var icon = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(6),
                        Background = ServerArtBrush(v.iconUrl, orbit)
                    };

                    var desc = Stack(new UIElement[] {
                        Txt(v.name, 13, White, true),
                        Gap(Txt("SixCore · OneSync · Freeroam", 11, Muted, false), 0, 2, 0, 0)
                    });
                    var content = new DockPanel();
                    var slots = Txt(v.players + "/" + v.capacity, 12, v.online ? Green : Muted, true);
                    DockPanel.SetDock(icon, Dock.Left);
                    DockPanel.SetDock(slots, Dock.Right);
                    content.Children.Add(Gap(icon, 0, 0, 10, 0));
                    content.Children.Add(Gap(slots, 8));
                    content.Children.Add(desc);
                    featuredRows.Children.Add(Gap(CardBtn(content, delegate { ServerDetails(v); }, "#CC191A2B", "#2D2D46", 10), 0, 0, 0, 8));
                }
                // With no online servers, a placeholder line keeps the side list from being blank.
                if (featuredRows.Children.Count == 0) featuredRows.Children.Add(Txt("Featured GTA VI servers will appear here once online.",12,Muted,false));
            }
        }

        /// <summary>
        /// Requires a non-empty managed folder for the current build family and version, and treats
        /// an unreadable folder as empty. It records whether hosting was already on and makes sure
        /// the backend is started. When hosting was off, it also requires a signed-in account and
        /// an arena, which it selects. It then re-reads the hosting state and updates the host
        /// panel labels for the build family.
        /// </summary>
        async Task ToggleLanHosting()
        {
            bool empty;
            var dir = Vodka.ManagedFolder(vodka.BuildFamily, vodka.Version);
            try { empty = !Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any(); } catch { empty = true; }
            if (empty) throw new InvalidOperationException("Open the latest ZalleZa build folder before exposing the game.");

            // This is read before anything changes, so comparing it with afterSwitch shows whether
            // the call changed the hosting state.
            bool wasRunning = await api.IsLanHosting();
            await api.EnsureStarted();
            if (!wasRunning)
            {
                bool logged = false;
                // A failed account lookup counts as not signed in and leads to the error on the
                // next line.
                try { var s = await api.SixId(); logged = s.authenticated == true && !string.IsNullOrWhiteSpace(s.sixId); } catch { }
                if (!logged) throw new InvalidOperationException("Connect your SIX ID before exposing the game.\n\nOpen Identity in the sidebar and tap Connect SIX ID, then try again.");
                string arena = null;
                // If the Arena call throws, arena stays null and the check below stops with the
                // open-an-arena message.
                try { arena = (await api.Arena()).activeId ?? "vice-beachside-v2"; } catch { }
                if (string.IsNullOrWhiteSpace(arena)) throw new InvalidOperationException("Open an arena from the arena library before exposing the game.");
                await api.SelectArena(arena);
            }

            var afterSwitch = await api.IsLanHosting();
            string commandLabel, runningNote, stoppedNote;
            System.Windows.Media.Brush exposeStrokeBrush;
            System.Windows.Media.Brush hostStrokeBrush;
            // The label depends on the build family. For victory, off before and on after gives
            // "Switched to Host", and unchanged gives "Host already active". The default family
            // looks only at the new state.
            switch (vodka.BuildFamily)
            {
                case "victory":
                    commandLabel = afterSwitch == wasRunning ? "Host already active" : "Switched to Host";
                    runningNote = "Running · Host";
                    stoppedNote = "Exposes GTA VI as a host for your arena";
                    exposeStrokeBrush = CyanStrokeBrush;
                    hostStrokeBrush = VioletStrokeBrush;
                    break;
                case "darner":
                    commandLabel = afterSwitch == wasRunning ? "Connect already active" : "Switched to Connect";
                    runningNote = "Running · Connect";
                    stoppedNote = "Switches this ZalleZa build between Connect and Host";
                    exposeStrokeBrush = CyanStrokeBrush;
                    hostStrokeBrush = VioletStrokeBrush;
                    break;
                default:
                    commandLabel = afterSwitch ? "Expose Now" : "Hosting Stopped";
                    runningNote = "Running · exposing your game";
                    stoppedNote = "Allows players to find your session";
                    exposeStrokeBrush = PrimaryStrokeBrush;
                    hostStrokeBrush = PrimaryStrokeBrush;
                    break;
            }
            if (hostExposeBtn != null)
            {
                hostExposeBtn.Content = commandLabel;
                hostExposeBtn.Background = B(afterSwitch ? "#3B1C1C" : "#1F1530");
                hostExposeBtn.BorderBrush = B(afterSwitch ? "#4A2727" : "#635184");
            }
            if (hostExposeStroke != null)
                hostExposeStroke.BorderBrush = exposeStrokeBrush;
            if (hostMainStroke != null)
                hostMainStroke.BorderBrush = hostStrokeBrush;
            if (hostState != null)
                hostState.Text = afterSwitch ? runningNote : stoppedNote;
            if (hostInfo != null)
            {
                // Only the victory family gets an extra space before the host word in the shown
                // command line.
                string arg = vodka.BuildFamily == "victory" ? " " : "";
                hostInfo.Text = afterSwitch
                    ? "Address: lan://<your-pc-lan-ip>:26157   ·   Log: <global LOCALAPPDATA>/ZalleZa/host.log   ·   <runner> " + arg + "host"
                    : "Start ZalleZa Mod, then start this host session from the same ZalleZa build.";
            }

            // A failed profile refresh is ignored, so the panel keeps the state just drawn.
            try { await api.RefreshProfile(); } catch { }
        }

        /// <summary>
        /// Opens a modal dialog prefilled with api.Origin. Connect sends the typed text to
        /// ConnectDirect through Safe, and the other two buttons only replace the field text.
        /// </summary>
        void OpenDirectConnect()
        {
            var dlg = new Window {
                Title = "ZalleZa  /  Direct Connect", Width = 460, Height = 230,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
                Background = B(Night), Foreground = B(White), ResizeMode = ResizeMode.NoResize
            };
            var input = Field(api.Origin);
            input.FlowDirection = FlowDirection.LeftToRight;
            var info = Txt("Enter a ZalleZa host URL, connect IP:PORT, zalleza://connect/SERVER_ID, vctp://IP:PORT, or gtaivc://IP:PORT.", 12, Muted, false);
            var join = Btn("Connect", delegate {
                string raw = input.Text.Trim();
                Func<Task> operation = async delegate {
                    var r = await api.ConnectDirect(raw);
                    // When the response's status entry is an object array, the dialog closes
                    // without the confirmation alert.
                    if (r["status"] is object[]) { dlg.Close(); return; }
                    info.Text = raw;
                    Refresh();
                    dlg.Close();
                    ThemedBox.Alert(Owner ?? this, "ZalleZa",
                        "Added to servers list.\n\n"
                        + (string)r["name"] + " — " + r["ip"] + ":" + r["port"] + (r["reachable"] as bool? == true ? "\nReachable" : "\nSaved, but no response was found."));
                };
                // Safe is not awaited, so the click handler returns at once and any failure later
                // appears as an alert.
                Safe(operation);
            }, true);
            var local = Btn("Use ZalleZa Official", delegate { input.Text = Platform.OfficialOriginUrl; }, false);
            local.ToolTip = Platform.OfficialOriginUrl;
            var loopback = Btn("Use Localhost", delegate {
                // With no runner loaded, the localhost origin is chosen for the "vodka" family.
                input.Text = Platform.DefaultOriginFor(vodka != null ? vodka.BuildFamily : "vodka");
            }, false);
            dlg.Content = new Border { Padding = M(22,0,0,0), Child = Stack(new UIElement[] {
                Txt("Direct Connect",20,White,true), Gap(input,0,12,0,8), info,
                Gap(Row(new UIElement[] { join, Gap(local), Gap(loopback) }),0,14,0,0)
            })};
            // ShowDialog blocks until the dialog closes, either from Connect or by the user.
            dlg.ShowDialog();
        }

        /// <summary>
        /// Awaits the link status request and then reports true. A failing request throws to the
        /// caller instead of returning false.
        /// </summary>
        async Task<bool> EnsureIdentitiesLinked(Server pendingServer)
        {
            await api.LinkStatus();
            return true;
        }

        async Task Join(Server v)
        {
            // A false result would stop the join before the ticket is requested.
            if (!await EnsureIdentitiesLinked(v)) return;
            await JoinZalleZaServerFromId(v);
        }

        public async Task Audit(string file, string dir)
        {
            // Only an ok value of exactly true counts as success. Null or false shows the
            // open-folder message and returns.
            var r = await api.Audit();
            if (r.ok != true)
            {
                ThemedBox.Alert(this, "ZalleZa", "Open the latest ZalleZa simulation folder first.");
                return;
            }
            ThemedBox.Alert(this, "ZalleZa", "Identity checked:\n" + r.game.exe + "\nOpen ZalleZa Mod to play.");
        }


        /// <summary>
        /// Lays out the element at a fixed 1280 × 760 (the window content when none is given),
        /// draws it over the Night background at 96 DPI and writes name.png into dir. File.Create
        /// overwrites an existing file of that name.
        /// </summary>
        void Capture(string dir, string name, FrameworkElement element = null)
        {
            FrameworkElement source = element ?? (FrameworkElement)Content;
            // Measure and Arrange give the element a size even when it has not been shown yet,
            // which the VisualBrush needs in order to draw.
            source.Measure(new Size(1280,760)); source.Arrange(new Rect(0,0,1280,760)); source.UpdateLayout();
            var bitmap = new RenderTargetBitmap(1280,760,96,96,PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            // The background rectangle is drawn first, so transparent parts of the element come
            // out in the Night colour instead of as empty pixels.
            using (var context = drawing.RenderOpen()){ context.DrawRectangle(B(Night),null,new Rect(0,0,1280,760)); context.DrawRectangle(new VisualBrush(source),null,new Rect(0,0,1280,760)); }
            bitmap.Render(drawing);
            using (var output = File.Create(Path.Combine(dir, name + ".png"))) { new PngBitmapEncoder{Frames={BitmapFrame.Create(bitmap)}}.Save(output); }
        }

        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment, hence the attribute on the
        /// entry point.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var app = new Application();
            // "--self-test RUNNER DIR" and "--audit FILE DIR" open a test-mode launcher on DIR and
            // start their run once the window has loaded.
            bool run = args.Length >= 3 && (args[0] == "--self-test" || args[0] == "--audit");
            var launcher = new Launcher(run ? args[2] : null, 3000);
            if (run) launcher.Loaded += async delegate { await launcher.Safe(() => args[0] == "--audit" ? launcher.Audit(args[1], args[2]) : launcher.RunSelfTest(args[1], args[2])); };

            // Only the first argument is checked, with a case-insensitive prefix match. A
            // remaining "42/" is trimmed of slashes to "42".
            if (args.Length >= 1 && args[0].StartsWith("zalleza://connect/", StringComparison.OrdinalIgnoreCase))
            {
                string linkTarget = args[0].Substring("zalleza://connect/".Length).Trim('/');
                // The work waits for Loaded so that alerts have a window to own them, and then until
                // the home page is shown with its runner (on a first run, once setup has finished
                // installing) and its fetch has ended. It fetches with start allowed, matches a
                // server by its id text and joins it. With no match nothing happens, and errors go
                // through Safe.
                launcher.Loaded += async delegate {
                    while (launcher.vodka == null || !launcher.showingList || launcher.fetching) await Task.Delay(200);
                    await launcher.Safe(async delegate {
                        await launcher.Fetch(true);
                        // A null servers array is treated as empty, so the match simply finds
                        // nothing.
                        var target = (launcher.servers ?? new Server[0]).FirstOrDefault(s => s.id.ToString() == linkTarget);
                        if (target != null) await launcher.Join(target);
                    });
                };
            }

            app.Run(launcher);
        }

        void StopSetupAuthTimer()
        {
            // The timer is set to null after Stop, so later calls do nothing.
            if (setupAuthTimer != null) { setupAuthTimer.Stop(); setupAuthTimer = null; }
        }

        // ---------- Setup flow ----------
        bool IsSetupRunnerValid(out string infoText)
        {
            // infoText starts as guidance, and each failing check overwrites it. The result is
            // true only when the normalized path exists and Inspect succeeds. Any exception from
            // Normalize or Inspect is reported as an unrecognized folder.
            infoText = "Type the folder, or press Browse and pick vodka.exe / vodka-launcher.exe / larp.exe.";
            if (path == null || string.IsNullOrWhiteSpace(path.Text)) return false;
            try
            {
                string raw = Vodka.Normalize(path.Text);
                if (!File.Exists(raw)) { infoText = "Runner executable not found in this folder."; return false; }
                var info = Vodka.Inspect(raw, null);
                infoText = "Found " + info.BuildFamily.ToUpperInvariant() + " " + info.Version + " (" + Path.GetFileName(info.RuntimePath) + ")";
                return true;
            }
            catch { infoText = "Not a recognized GTA VI build folder (vodka-launcher.exe, vodka.exe, larp.exe, victory.exe, or darner.exe)."; return false; }
        }

        bool IsSetupGameValid(out string infoText)
        {
            // The result is valid only when the normalized game executable exists and both
            // MicrosoftGame.Config and appxmanifest.xml sit in the same directory.
            infoText = "Select your GTA VI folder containing game_scarlett_master.exe (1.0.2.1).";
            if (gamePath == null || string.IsNullOrWhiteSpace(gamePath.Text)) return false;
            try
            {
                string raw = Vodka.NormalizeGame(gamePath.Text);
                if (!File.Exists(raw)) { infoText = "game_scarlett_master.exe not found at this path."; return false; }
                var dir = Path.GetDirectoryName(raw);
                if (!File.Exists(Path.Combine(dir, "MicrosoftGame.Config")) || !File.Exists(Path.Combine(dir, "appxmanifest.xml")))
                { infoText = "Selected folder is missing MicrosoftGame.Config or appxmanifest.xml."; return false; }
                infoText = "GTA VI Xbox Series 1.0.2.1 verified · Original game files are never modified.";
                return true;
            }
            catch { infoText = "Pick game_scarlett_master.exe inside your GTA VI folder."; return false; }
        }

        /// <summary>
        /// Cuts an over-long path to maxLen characters, the last being an ellipsis. A 30-character
        /// path with maxLen 26 keeps 25 characters plus "…". Null or whitespace returns an empty
        /// string.
        /// </summary>
        string ShortenPath(string raw, int maxLen = 26)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string s = raw.Trim();
            if (s.Length <= maxLen) return s;
            return s.Substring(0, maxLen - 1) + "…";
        }

        /// <summary>
        /// Known family keys get their own labels. Any other value, null included, falls through to
        /// the Vodka / larp label.
        /// </summary>
        string BuildDisplayName(string b)
        {
            if (b == "victory") return "VIctory";
            if (b == "darner") return "Darner";
            if (b == "auto") return "Auto-Detect";
            return "Vodka / larp";
        }

        /// <summary>
        /// Stops polling and the sign-in timer and clears every view flag so that Draw does
        /// nothing. It resolves the runner and game paths, builds fresh wizard controls into
        /// fields, wires Next, and then renders from step 1.
        /// </summary>
        void Setup(string value, string gameValue = null, bool animate = true)
        {
            polling.Stop();
            StopSetupAuthTimer();
            showingList = false; onHome = false; onSettings = false;

            // The resolution order is the argument, then the loaded runner, then auto-detection. A
            // null result becomes an empty field below.
            string resolvedVal = !string.IsNullOrWhiteSpace(value) ? value : (vodka != null ? vodka.FileName : Vodka.DetectDefaultVodka());
            string resolvedGame = !string.IsNullOrWhiteSpace(gameValue) ? gameValue : (vodka != null ? vodka.GameExePath : Vodka.DetectDefaultGame());

            path = Field(resolvedVal ?? "");
            path.FlowDirection = FlowDirection.LeftToRight; path.MaxLength = 1024;
            gamePath = Field(resolvedGame ?? "");
            gamePath.FlowDirection = FlowDirection.LeftToRight; gamePath.MaxLength = 1024;
            hint = Txt("", 13, Muted, false);
            installStepTxt = Txt("", 12, Cyan, true);
            // The progress fill starts at width 0 inside a collapsed track, and stays hidden until
            // an install flow makes the track visible.
            installBarFill = new Border
            {
                Height = 6, Width = 0, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left,
                Background = new LinearGradientBrush(Color.FromRgb(124, 58, 237), Color.FromRgb(56, 242, 255), 0)
            };
            installBarWrap = new Border
            {
                Height = 6, CornerRadius = new CornerRadius(3), Background = B("#23223A"), Child = installBarFill, Visibility = Visibility.Collapsed
            };
            next = Btn("Next", async delegate {
                try
                {
                    // Step 0 saves the locale and finishes, step 1 moves to 2, step 2 checks the
                    // runner, and step 3 checks the game. Any other step finishes for families
                    // other than vodka and auto, and otherwise returns to the locale step.
                    switch (setupStep)
                    {
                        case 0: await Safe(async delegate { await api.SetLocale(locales.locale); await FinishSetup(); }); return;
                        case 1: setupStep = 2; RenderQuickSetup(); return;
                        case 2:
                            string raw = path != null ? path.Text.Trim() : "";
                            if (string.IsNullOrWhiteSpace(raw) || !IsSetupRunnerValid(out _))
                            { ThemedBox.Alert(this, "ZalleZa", "Please select a valid runner folder or executable."); return; }

                            string normalized = Vodka.Normalize(raw);
                            Vodka inspected = Vodka.Inspect(normalized);
                            if ((inspected.BuildFamily == "vodka" && vodka != null && !string.IsNullOrWhiteSpace(vodka.ConfigPath))
                                || (inspected.BuildFamily != "victory" && inspected.BuildFamily != "darner"
                                    && inspected.Version == "1.0.1.3"
                                    && (normalized.ToLowerInvariant().Contains("modded") || normalized.ToLowerInvariant().Contains("copy")
                                        || inspected.BuildFamily == "larp"
                                        || (vodka != null && !string.IsNullOrWhiteSpace(vodka.ConfigPath) && File.Exists(vodka.ConfigPath))))
                                )
                            {
                                // Yes keeps the chosen runner. No switches to vodka-launcher.exe
                                // in the same folder, but only when victory.exe is also there, and
                                // otherwise stops with an alert.
                                if (ThemedBox.Confirm(this, "ZalleZa",
                                        (vodka ?? inspected).BuildFamily.ToUpperInvariant() + " 1.0.1.3 is detected. Use the normal official mod flow instead?\n\n"
                                        + "Choose Yes for the official Fanty/Vodka setup.\n"
                                        + "Choose No if this folder is a VIctory host overlay.",
                                        "Yes", "No", success: false))
                                {
                                    vodka = Vodka.Inspect(normalized);
                                }
                                else
                                {
                                    var launcherExe = Path.Combine(Path.GetDirectoryName(normalized), "vodka-launcher.exe");
                                    var victoryExe = Path.Combine(Path.GetDirectoryName(normalized), "victory.exe");
                                    if (File.Exists(launcherExe) && File.Exists(victoryExe))
                                    {
                                        normalized = launcherExe;
                                        inspected = Vodka.Inspect(normalized);
                                    }
                                    else
                                    {
                                        ThemedBox.Alert(this, "ZalleZa", "VIctory host files were not found in that source folder.");
                                        return;
                                    }
                                }
                            }

                            // The old-config check runs only for a vodka-family pick while a
                            // config path is known, and only when that file exists.
                            string cfgCheck = inspected.BuildFamily == "vodka" && vodka != null && !string.IsNullOrWhiteSpace(vodka.ConfigPath) ? vodka.ConfigPath : null;
                            if (!string.IsNullOrWhiteSpace(cfgCheck) && File.Exists(cfgCheck))
                            {
                                bool oldMod = Vodka.IsOldModdedConfig(cfgCheck);
                                if (oldMod)
                                {
                                    bool go = ThemedBox.Confirm(this, "ZalleZa", "The selected runner has an old ZalleZa config. Start installing the up-to-date build?", "Install build", "Cancel", success: true);
                                    if (!go) return;
                                    // A non-empty Backups folder under ReadRoot adds a second
                                    // confirmation before the install starts.
                                    bool hasBackups = Directory.Exists(Path.Combine(AppPaths.ReadRoot, "Backups") ) && Directory.EnumerateFileSystemEntries(Path.Combine(AppPaths.ReadRoot, "Backups") ).Any();
                                    if (hasBackups && !ThemedBox.Confirm(this, "ZalleZa", "A previous ZalleZa backup exists. Continue and try to reuse the saved verified GTA copy?", "Continue", "Cancel", success: true))
                                        return;
                                    // The install flow takes the place of FinishSetup on this
                                    // path, and the handler returns without assigning vodka.
                                    await Safe(delegate { return StartSetupInstallFlow(normalized, cfgCheck, animate: animate); });
                                    return;
                                }
                            }

                            // In every other case the inspected runner becomes current and setup
                            // finishes.
                            vodka = inspected;
                            await Safe(delegate { return FinishSetup(); });
                            return;

                        default:
                            if (setupStep == 3)
                            {
                                string gRaw = gamePath != null ? gamePath.Text.Trim() : "";
                                if (string.IsNullOrWhiteSpace(gRaw) || !IsSetupGameValid(out _))
                                { ThemedBox.Alert(this, "ZalleZa", "Please select a valid GTA VI folder or game_scarlett_master.exe (Xbox Series 1.0.2.1)."); return; }
                                var gResolved = Vodka.NormalizeGame(gRaw);
                                // Keeps the runner file and config path, and replaces only the
                                // game executable path.
                                vodka = new Vodka(vodka.FileName, vodka.ConfigPath, gResolved);
                                await Safe(delegate { return FinishSetup(); });
                                return;
                            }

                            if (vodka != null && !string.IsNullOrWhiteSpace(vodka.BuildFamily) && vodka.BuildFamily != "vodka" && vodka.BuildFamily != "auto")
                            {
                                await Safe(delegate { return FinishSetup(); });
                                return;
                            }

                            // Falls back to the locale step and cancels any install flow that is
                            // running.
                            setupStep = 0;
                            CancelSetupInstallFlow();
                            RenderLocaleSetup();
                            return;
                    }
                }
                catch (Exception ex)
                {
                    // Errors outside Safe, such as from Normalize or Inspect in step 2, cancel the
                    // install flow and redraw the wizard with the message in the hint. Without a
                    // hint control they show as an alert.
                    CancelSetupInstallFlow();
                    if (hint != null)
                    {
                        hint.Foreground = B(Muted);
                        hint.Text = ex.Message;
                        RenderQuickSetup();
                    }
                    else
                        ThemedBox.Alert(this, "ZalleZa", ex.Message);
                }
            }, true);

            // Starting at step 1 means the first Next press moves straight to the runner step.
            setupStep = 1;
            RenderQuickSetup(animate);
        }
    }
}
