/*
 * Builds the five-step setup wizard as a WPF tree in code and rebuilds the whole screen from
 * scratch whenever its state changes. RenderQuickSetup reads the shared fields setupStep,
 * setupBuild, path, gamePath and api, works out validity flags once, and assembles a left step
 * list plus the page for the current step. Step rows, build cards, buttons and file dialogs change
 * those fields and then call RenderQuickSetup again, rather than updating existing controls. On
 * the last step the primary button stores settings, awaits engine preparation while reporting
 * progress through SetStep, saves the account flags, announces and exits. Step four also runs a
 * 2.5-second timer that re-checks link status, and each render stops the previous timer first so
 * that only one can be live.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ZalleZa
{
    public partial class Launcher : View
    {
        /// <summary>
        /// Each call discards the previous tree and hands a new root to SetScreen; animate is only
        /// passed through, and the internal re-renders all pass false.
        /// </summary>
        private void RenderQuickSetup(bool animate = false)
        {
            // Stops the step-four polling timer before anything else. Without this, every
            // re-render on step four would leave the old timer ticking next to the new one created
            // further down.
            StopSetupAuthTimer();

            string runnerStatus;
            // Runner and game validity, with their status texts, are computed once per render and
            // shared by the step list, the status cards and the rule that enables the primary
            // button.
            bool runnerOk = IsSetupRunnerValid(out runnerStatus);
            string gameStatus;
            bool gameOk = IsSetupGameValid(out gameStatus);
            // accountReady needs both a signed-in name and ReadyToPlay. It only changes labels and
            // the summary; the final install is gated on runner and game alone (ready).
            bool accountReady = api != null && api.Name != null && api.ReadyToPlay;
            bool ready = runnerOk && gameOk;

            // Children of root are layered in the order they are added: cover image, dark overlay,
            // window controls, then the centred panel on top.
            var root = new Grid
            {
                Background = new ImageBrush(cover)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Center
                },
                FlowDirection = FlowDirection.LeftToRight
            };

            // The overlay darkens the cover image so the panel and its text stay readable over any
            // picture.
            root.Children.Add(new Border
            {
                Background = new LinearGradientBrush(
                    Color.FromArgb(242, 8, 8, 16),
                    Color.FromArgb(214, 12, 10, 26),
                    45.0)
                {
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(245, 7, 7, 14), 0),
                        new GradientStop(Color.FromArgb(232, 12, 10, 26), 0.55),
                        new GradientStop(Color.FromArgb(245, 7, 8, 16), 1)
                    }
                }
            });

            // The window controls sit on root at the top-right of the window, outside the panel,
            // so they stay reachable on the full-window background.
            var controls = WindowControls();
            controls.HorizontalAlignment = HorizontalAlignment.Right;
            controls.VerticalAlignment = VerticalAlignment.Top;
            controls.Margin = M(0, 18, 22, 0);
            root.Children.Add(controls);

            // Work-area size minus a margin, clamped to fixed bounds. For example, a 1366-wide
            // work area gives 1246, which is capped to 1040; 900 gives 780, which is raised to
            // 820. A height of 768 gives 668, which is capped to 650.
            var panel = new Border
            {
                Width = Math.Min(1040, Math.Max(820, SystemParameters.WorkArea.Width - 120)),
                Height = Math.Min(650, Math.Max(560, SystemParameters.WorkArea.Height - 100)),
                CornerRadius = new CornerRadius(18),
                Background = B("#E60D0E1B"),
                BorderBrush = B("#40A78BFA"),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true
            };

            // The 4-pixel accent strip is docked at the top, and the body, added last, fills the
            // rest of the DockPanel.
            var shell = new DockPanel();

            var top = new Border
            {
                Height = 4,
                Background = new LinearGradientBrush(
                    Color.FromRgb(139, 92, 246),
                    Color.FromRgb(56, 242, 255),
                    0)
            };
            DockPanel.SetDock(top, Dock.Top);
            shell.Children.Add(top);

            var body = new Grid();
            // The step list column has a fixed 252 width, and the page column takes all the
            // remaining width.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(252) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var left = new DockPanel { Margin = M(20, 22, 18, 20) };
            var leftHeader = Stack(
                Row(Logo(0.72), Gap(TagPill("v0.3", "#2A1F4A", Cyan), 8)),
                Gap(Txt("QUICK SETUP", 11, Cyan, true), 0, 14, 0, 2),
                Txt("GET IN GAME", 22, White, true));
            DockPanel.SetDock(leftHeader, Dock.Top);
            left.Children.Add(Gap(leftHeader, 0, 0, 0, 20));

            // The footer is docked before the step list is added, so the step list, as the last
            // child, fills the space between header and footer.
            var footer = Txt("Each step gets a ✓ once ZalleZa verifies what it needs.", 11.5, Muted);
            DockPanel.SetDock(footer, Dock.Bottom);
            left.Children.Add(footer);

            // There are three cases: fully ready gives "name · Linked"; a known name that is not
            // yet ready gives "Link pending"; no name gives the generic label.
            string accountLabel = accountReady
                ? api.Name + " · Linked"
                : api.Name != null
                    ? api.Name + " · Link pending"
                    : "Discord & Steam";

            // Step 1 is always shown as done and step 5 never is. A failed runner or game check
            // passes an empty subtitle, which WizardStepRow hides. The runner subtitle is the
            // folder of the normalized path, shortened to 24.
            var steps = Stack(
                WizardStepRow(1, "BUILD", BuildDisplayName(setupBuild), true),
                WizardStepRow(2, "RUNNER FOLDER", runnerOk
                    ? ShortenPath(Path.GetDirectoryName(Vodka.Normalize(path.Text)), 24) : "", runnerOk),
                WizardStepRow(3, "GAME", gameOk
                    ? "game_scarlett_master.exe" : "", gameOk),
                WizardStepRow(4, "ACCOUNT", accountLabel, accountReady),
                WizardStepRow(5, "READY", ready
                    ? "ZalleZa Engine · Vice City" : "", false));
            left.Children.Add(steps);

            var leftPanel = new Border
            {
                Background = B("#CC090A14"),
                BorderBrush = B("#26FFFFFF"),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = left
            };
            Grid.SetColumn(leftPanel, 0);
            body.Children.Add(leftPanel);

            var right = new DockPanel();

            // Skip calls API.Exit directly and bypasses every storage and save call that the final
            // button makes.
            var skip = NavBtn("Skip for now", API.Exit, false);
            skip.Foreground = B(Muted);

            // Back only goes down to step 1. The button is only placed in the bar from step 2
            // onward anyway.
            var back = Btn("BACK", delegate
            {
                if (setupStep > 1)
                {
                    setupStep--;
                    RenderQuickSetup(false);
                }
            }, false);
            back.MinWidth = 88;
            back.Height = 42;

            string primaryText = setupStep == 5 ? "INSTALL & ENTER ZALLEZA" : "NEXT   ENTER";
            // The handler uses the field next rather than a local, so disabling and re-enabling
            // act on whichever button the latest render stored.
            next = Btn(primaryText, async delegate
            {
                // Steps 1 to 4 advance with no validation, so the user can walk past an invalid
                // runner or game. Only the step-5 action is gated, by the enable rule below.
                if (setupStep < 5)
                {
                    setupStep++;
                    RenderQuickSetup(false);
                    return;
                }

                // Disabling the button blocks a second click while the async install runs. It is
                // re-enabled only in the catch, because a successful run ends with exit.
                next.IsEnabled = false;
                next.Cursor = Cursors.Wait;

                try
                {
                    // Settings are built from the raw text of both path fields and stored before
                    // engine preparation, so the choices stay stored even if a later step throws.
                    vodka = Vodka.Storable(path.Text, gamePath.Text);
                    API.PutStorage(SettingsKey, JSON.Write(vodka));
                    // The build hint is applied after the first storage write. Whatever it changes
                    // reaches storage only through the second write below.
                    vodka.TrySetBuildHint(setupBuild);

                    SetStep(0.05, "Preparing ZalleZa...");

                    // The callback forwards each (fraction, message) pair to SetStep. Progress
                    // opens at 0.05 here and is set to 1.0 just before launch.
                    await EnsureMultiplayerEngineReady(vodka, delegate(double p, string msg)
                    {
                        SetStep(p, msg);
                    });

                    // A non-empty resolved executable replaces both GameExePath and GameFolder,
                    // with the folder taken from the resolved file, and only then is the engine
                    // attached. An empty result keeps the stored values and skips the attach.
                    if (vodka.GameExePath != null)
                    {
                        var resolvedGame = Vodka.ResolveGameExecutable(vodka.GameExePath);
                        if (!string.IsNullOrEmpty(resolvedGame))
                        {
                            vodka.GameExePath = resolvedGame;
                            vodka.GameFolder = Path.GetDirectoryName(resolvedGame);
                            Vodka.TryAttachZalleZaEngine(resolvedGame);
                        }
                    }

                    // Settings are written again after resolution so the resolved game path is
                    // what gets stored. The Executable() string is then also written under
                    // LegacyKey.
                    API.PutStorage(SettingsKey, JSON.Write(vodka));
                    vodka.Save();
                    API.PutStorage(LegacyKey, vodka.Executable());

                    SetStep(1.0, "Launching ZalleZa...");
                    // The short pause lets the launching message render before the process
                    // announces and exits.
                    await Task.Delay(450);

                    // The account is marked completed only after the settings have been saved. The
                    // "o" format writes an ISO 8601 round-trip UTC timestamp.
                    api.SurveyCompleted = true;
                    api.LastSetupAt = DateTime.UtcNow.ToString("o");
                    api.PersistAccount();

                    API.Announce(vodka);
                    API.Exit();
                }
                catch (Exception ex)
                {
                    // Any exception along the way shows its message and re-enables the button for
                    // a retry. Settings written before the failure stay in storage.
                    ErrorBox("Setup failed", ex.Message);
                    next.IsEnabled = true;
                    next.Cursor = Cursors.Hand;
                }
            }, true);
            // The wider minimum fits the longer step-5 caption.
            next.MinWidth = setupStep == 5 ? 210 : 148;
            next.Height = 42;
            // Steps 1 to 4 always allow Next. Step 5 needs both the runner and the game to be
            // valid, and the account is not required. The 0.48 opacity only marks the disabled
            // state visually.
            next.IsEnabled = setupStep < 5 || (runnerOk && gameOk);
            next.Opacity = next.IsEnabled ? 1 : .48;

            var actions = Row();
            if (setupStep > 1)
                actions.Children.Add(Gap(back, 0, 0, 10, 0));
            actions.Children.Add(next);

            var controlBar = new Border
            {
                BorderBrush = B("#22FFFFFF"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Background = B("#990B0C18"),
                Padding = M(34, 16, 34, 16),
                Child = Ends(skip, actions)
            };
            DockPanel.SetDock(controlBar, Dock.Bottom);
            right.Children.Add(controlBar);

            var content = Stack();
            content.Margin = M(38, 30, 38, 22);
            // This builds the header, for example "STEP 3 OF 5".
            content.Children.Add(Txt("STEP " + setupStep + " OF 5", 11.5, Accent, true));

            // Steps 1 to 4 have explicit branches. Any other value, including 5, renders the ready
            // page in the final else.
            if (setupStep == 1)
            {
                content.Children.Add(Gap(Txt("WHICH BUILD DO YOU PLAY WITH?", 27, White, true), 0, 6, 0, 6));
                content.Children.Add(Gap(Txt("ZalleZa rides on the PC compatibility layer that runs GTA VI 1.0.2.1. Pick yours and ZalleZa configures multiplayer automatically.",
                    13.5, "#B9B8CE"), 0, 0, 0, 22));

                // This is a 2×2 grid. The right and bottom margins of 12 on the cards form the
                // gutters, so the last card gets none.
                var choices = new UniformGrid { Columns = 2, Rows = 2 };
                // Each card's key is what setupBuild stores and what BuildChoiceCard compares
                // case-insensitively. The "auto" key defers build detection to the folder step.
                choices.Children.Add(Gap(BuildChoiceCard(
                    "vodka",
                    "VODKA / LARP",
                    "VODKA, larp, larp-amd, GIMZZY, minixs and all larp forks.",
                    "vodka.exe · vodka-launcher.exe · bin\\larp.exe"), 0, 0, 12, 12));
                choices.Children.Add(Gap(BuildChoiceCard(
                    "victory",
                    "VICTORY",
                    "VIctory and its forks, such as Raptor and VIcious Scarlett.",
                    "victory.exe"), 0, 0, 0, 12));
                choices.Children.Add(Gap(BuildChoiceCard(
                    "darner",
                    "DARNER",
                    "The Darner GTA VI PC compatibility build.",
                    "bin\\darner.exe"), 0, 0, 12, 0));
                choices.Children.Add(BuildChoiceCard(
                    "auto",
                    "NOT SURE",
                    "Pick your folder on the next step and ZalleZa detects the build automatically.",
                    "any supported GTA VI PC build"));
                content.Children.Add(choices);
            }
            else if (setupStep == 2)
            {
                // Two build keys get their own heading. Every other value, including "auto", falls
                // through to the default heading.
                content.Children.Add(Gap(Txt(setupBuild == "victory"
                    ? "WHERE IS VICTORY?"
                    : setupBuild == "darner"
                        ? "WHERE IS DARNER?"
                        : "WHERE IS VODKA / LARP?", 27, White, true), 0, 6, 0, 6));
                content.Children.Add(Gap(Txt("Select the folder containing vodka-launcher.exe, vodka.exe, bin\\larp.exe, victory.exe, or darner.exe.",
                    13.5, "#B9B8CE"), 0, 0, 0, 22));

                // The text box is rebuilt on every render and seeded from path, a field that keeps
                // the runner path across renders. Edits are copied back into path.
                var runnerBox = Field(path.Text);
                runnerBox.FlowDirection = FlowDirection.LeftToRight;
                runnerBox.MaxLength = 1024;
                runnerBox.Height = 44;
                runnerBox.Padding = M(14, 11, 14, 11);
                // The border colour reflects the validity computed at the start of this render.
                runnerBox.BorderBrush = B(runnerOk ? "#664ADE80" : "#808B5CF6");
                // Typing updates path, hides hint and runs GuessGame and GuessBuild, but does not
                // re-render. The status card and step list stay as they were until Enter, Verify
                // Path, Browse or another action rebuilds the screen.
                runnerBox.TextChanged += delegate
                {
                    path.Text = runnerBox.Text;
                    hint.Visibility = Visibility.Collapsed;
                    GuessGame();
                    GuessBuild();
                };
                runnerBox.KeyDown += async delegate(object _, KeyEventArgs e)
                {
                    if (e.Key == Key.Enter)
                        await VerifySetupRunnerAsync();
                };

                var browse = Btn("BROWSE", delegate
                {
                    var open = new OpenFileDialog
                    {
                        Title = "Choose your GTA VI PC runner executable",
                        Filter = "GTA VI Runner|vodka-launcher.exe;vodka.exe;larp.exe;minixs.exe;victory.exe;darner.exe|All Executables|*.exe",
                        CheckFileExists = true,
                        Multiselect = false
                    };
                    // A fixed folder under the desktop is used as the starting directory only when
                    // it exists. Otherwise the dialog opens at its default location.
                    string vodkaHint = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        "vodka", "vodka-win64");
                    if (Directory.Exists(vodkaHint))
                        open.InitialDirectory = vodkaHint;
                    // ShowDialog returns a nullable bool, and == true treats both cancel and null
                    // as no choice. The picked file goes into path, and the re-render seeds a new
                    // box from it and refreshes validity.
                    if (open.ShowDialog(this) == true)
                    {
                        path.Text = open.FileName;
                        RenderQuickSetup(false);
                    }
                }, false);
                browse.Height = 44;
                browse.MinWidth = 108;
                content.Children.Add(Gap(Ends(runnerBox, Gap(browse, 12, 0, 0, 0)), 0, 0, 0, 14));
                content.Children.Add(SetupStatusCard(runnerOk, runnerStatus));

                var verifyRunner = Btn("Verify Path", async delegate
                {
                    await VerifySetupRunnerAsync();
                }, false);
                content.Children.Add(Gap(verifyRunner, 0, 14, 0, 0));
            }
            else if (setupStep == 3)
            {
                content.Children.Add(Gap(Txt("WHERE IS THE GAME?", 27, White, true), 0, 6, 0, 6));
                content.Children.Add(Gap(Txt("Select game_scarlett_master.exe (GTA VI Xbox Series 1.0.2.1). ZalleZa never modifies your original game files.",
                    13.5, "#B9B8CE"), 0, 0, 0, 22));

                // The game box follows the runner pattern and writes through to gamePath. Its
                // TextChanged only hides hint and runs no guessing.
                var gameBox = Field(gamePath.Text);
                gameBox.FlowDirection = FlowDirection.LeftToRight;
                gameBox.MaxLength = 1024;
                gameBox.Height = 44;
                gameBox.Padding = M(14, 11, 14, 11);
                gameBox.BorderBrush = B(gameOk ? "#664ADE80" : "#808B5CF6");
                gameBox.TextChanged += delegate
                {
                    gamePath.Text = gameBox.Text;
                    hint.Visibility = Visibility.Collapsed;
                };
                gameBox.KeyDown += async delegate(object _, KeyEventArgs e)
                {
                    if (e.Key == Key.Enter)
                        await VerifySetupGameAsync();
                };

                var browse = Btn("BROWSE", delegate
                {
                    var open = new OpenFileDialog
                    {
                        Title = "Choose GTA VI executable (game_scarlett_master.exe)",
                        Filter = "GTA VI Executable|game_scarlett_master.exe",
                        CheckFileExists = true,
                        Multiselect = false
                    };
                    // The dialog starts in the folder of DetectDefaultGame's result when that
                    // result is non-empty.
                    string gameInitial = Vodka.DetectDefaultGame();
                    if (!string.IsNullOrEmpty(gameInitial))
                        open.InitialDirectory = Path.GetDirectoryName(gameInitial);
                    if (open.ShowDialog(this) == true)
                    {
                        gamePath.Text = open.FileName;
                        RenderQuickSetup(false);
                    }
                }, false);
                browse.Height = 44;
                browse.MinWidth = 108;
                content.Children.Add(Gap(Ends(gameBox, Gap(browse, 12, 0, 0, 0)), 0, 0, 0, 14));
                content.Children.Add(SetupStatusCard(gameOk, gameStatus));

                var verifyGame = Btn("Verify Game Folder", async delegate
                {
                    await VerifySetupGameAsync();
                }, false);
                content.Children.Add(Gap(verifyGame, 0, 14, 0, 0));
            }
            else if (setupStep == 4)
            {
                content.Children.Add(Gap(Txt("CONNECT DISCORD & STEAM", 27, White, true), 0, 6, 0, 6));
                content.Children.Add(Gap(Txt("Sign in through the ZalleZa website and link both Discord and Steam. Your website identity syncs straight to ZalleZa.exe and Vice City.",
                    13.5, "#B9B8CE"), 0, 0, 0, 18));

                // The link flags count only when a name is present, so a stale linked flag without
                // a sign-in shows as not linked.
                bool signedIn = api != null && api.Name != null;
                bool discordLinked = signedIn && api.DiscordLinked;
                bool steamLinked = signedIn && api.SteamLinked;

                string signInCaption = signedIn
                    ? "✓ Signed in as " + api.Name + " (Switch Account)"
                    : "SIGN IN VIA ZALLEZA WEBSITE";
                // SessionUrl is opened only when non-null, then the handler awaits Poll. The
                // screen re-renders if Poll returns true or either link flag is set; otherwise the
                // user is asked to sign in first.
                var signIn = Btn(signInCaption, async delegate
                {
                    try
                    {
                        if (SessionUrl != null)
                            Process.Start(SessionUrl);
                        API.Notify("Sign in on the ZalleZa website, then come back.");

                        bool ok = await api.Poll();
                        if (api.SteamLinked || api.DiscordLinked || ok)
                        {
                            RenderQuickSetup(false);
                            API.Notify("Account identified as " + api.Name + " · Link both Discord and Steam to finish Quick Setup.");
                        }
                        else
                        {
                            API.Notify("Sign in on the ZalleZa website first.");
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorBox("Sign-in failed", ex.Message);
                    }
                }, true);
                signIn.Height = 44;

                string discordLabel = discordLinked ? "Linked ✓" : "Connect Discord";
                var discordBtn = Btn(discordLabel, async delegate
                {
                    // The button stays clickable after linking, but this guard makes a click a
                    // no-op when no one is signed in or Discord is already linked.
                    if (api == null || api.Name == null || api.DiscordLinked)
                        return;

                    try
                    {
                        // SeedProfile is a nullable bool. Only true opens DiscordAuthUrl through
                        // API.Process; false or null goes through StartDiscord instead.
                        if (api.SeedProfile.GetValueOrDefault(false))
                            API.Process(DiscordAuthUrl);
                        else
                        {
                            await api.StartDiscord(true);
                            API.Notify("Open Discord OAuth2, wait for linking, then come back. ZalleZa syncs website accounts automatically.");
                        }

                        // Poll runs after either path and the page is always re-rendered. The
                        // message then depends on which flags are set; any case other than the two
                        // success cases counts as pending.
                        bool ok = await api.Poll();
                        RenderQuickSetup(false);
                        if (ok && api.DiscordLinked && api.SteamLinked)
                            API.Notify(api.Name + " is verified · Complete Quick Setup to enter ZalleZa.");
                        else if (ok && api.DiscordLinked && !api.SteamLinked)
                            API.Notify("Discord linked · Now connect your Steam account to proceed.");
                        else
                            API.Notify("Discord linking is pending · Connect Steam and click Check Link Status.");
                    }
                    catch (Exception ex)
                    {
                        ErrorBox("Discord OAuth2 failed", ex.Message);
                    }
                }, false);
                discordBtn.Background = B(discordLinked ? "#264ADE80" : "#5865F2");
                discordBtn.BorderBrush = B(discordLinked ? "#804ADE80" : "#8090FF");

                string steamLabel = steamLinked ? "Linked ✓" : "Connect Steam";
                var steamBtn = Btn(steamLabel, async delegate
                {
                    // The same guard as Discord: a no-op when no one is signed in or Steam is
                    // already linked.
                    if (api == null || api.Name == null || api.SteamLinked)
                        return;

                    try
                    {
                        await api.StartSteam(true);
                        API.Notify("Steam sign-in opened. Verify securely on Steam, then return.");

                        // The page is re-rendered whatever Poll returns. Only both flags together
                        // count as verified; every other combination gets the pending message.
                        bool ok = await api.Poll();
                        RenderQuickSetup(false);
                        if (ok && api.DiscordLinked && api.SteamLinked)
                            API.Notify(api.Name + " is verified · Complete Quick Setup to enter ZalleZa.");
                        else
                            API.Notify("Steam / Discord linking is pending · Check link status again soon.");
                    }
                    catch (Exception ex)
                    {
                        ErrorBox("Steam authorization failed", ex.Message);
                    }
                }, false);
                steamBtn.Background = B(steamLinked ? "#264ADE80" : "#1B2838");
                steamBtn.BorderBrush = B(steamLinked ? "#804ADE80" : "#4C6B8A");

                // The account names are shown only when linked, and the border turns green at the
                // same time. The Steam box below follows the same pattern.
                var discordInfo = Box(Ends(
                    Stack(
                        Txt("Discord Account", 14.5, White, true),
                        Txt(discordLinked
                            ? "Connected as " + api.DiscordName
                            : "Required for ZalleZa identity, avatar & server access", 12,
                            discordLinked ? Green : Muted)), discordBtn),
                    "#B8141528", 14, 12, discordLinked ? "#664ADE80" : "#353356");

                var steamInfo = Box(Ends(
                    Stack(
                        Txt("Steam Account (OpenID 2.0)", 14.5, White, true),
                        Txt(steamLinked
                            ? "Connected as " + api.SteamName
                            : "Required alongside Discord before joining any GTA VI server", 12,
                            steamLinked ? Green : Muted)), steamBtn),
                    "#B8141528", 14, 12, steamLinked ? "#664ADE80" : "#353356");

                var verifyLink = Btn("Check Link Status", async delegate
                {
                    try
                    {
                        // A link-status request is sent only for a signed-in user, while Poll and
                        // the re-render always run.
                        if (api != null && api.Name != null)
                            await api.RequestLinkStatus(true);

                        bool ok = await api.Poll();
                        RenderQuickSetup(false);

                        if (ok && api.DiscordLinked && api.SteamLinked)
                            API.Notify("Both Discord and Steam are linked · Complete Quick Setup to enter ZalleZa.");
                        else if (ok && api.DiscordLinked && !api.SteamLinked)
                            API.Notify("Discord verified · Now connect your Steam account and check status again.");
                        else
                            API.Notify("Still waiting for linking status. Connect both Discord and Steam and try again.");
                    }
                    catch (Exception ex)
                    {
                        ErrorBox("Profile sync failed", ex.Message);
                    }
                }, false);

                content.Children.Add(Gap(Row(signIn, Gap(verifyLink, 10, 0, 0, 0)), 0, 0, 0, 14));
                content.Children.Add(Gap(discordInfo, 0, 0, 0, 10));
                content.Children.Add(Gap(steamInfo, 0, 0, 0, 12));

                // The card's tick and text follow accountReady, which was computed at the start of
                // the render.
                content.Children.Add(SetupStatusCard(
                    accountReady,
                    accountReady
                        ? "Ready! Both Discord (" + api.DiscordName + ") and Steam (" + api.SteamName + ") are verified on ZalleZa."
                        : "Sign in on the ZalleZa website and link both Discord & Steam — this page updates automatically."));

                if (!qa && !accountReady)
                {
                    setupAuthTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
                    setupAuthTimer.Tick += async delegate
                    {
                        // The timer stops itself once the wizard has left step 4, api is null, or
                        // PollInFlight() returns false. It keeps going only while that call
                        // returns true.
                        if (setupStep != 4 || api == null || !api.PollInFlight())
                        {
                            StopSetupAuthTimer();
                            return;
                        }
                        try
                        {
                            await api.RequestLinkStatus(false);
                            await api.Poll();
                            // setupStep is checked again after the awaits, because the user may
                            // have changed steps while the requests were running.
                            if (setupStep != 4)
                                return;
                            // Becoming ready stops the timer before re-rendering. A partial link
                            // re-renders, and that render stops this timer at its start and
                            // creates a fresh one, because the account is still not ready.
                            if (api.ReadyToPlay)
                            {
                                StopSetupAuthTimer();
                                RenderQuickSetup(false);
                            }
                            else if (api.SteamLinked || api.DiscordLinked)
                                RenderQuickSetup(false);
                        }
                        catch { }
                    };
                    setupAuthTimer.Start();
                }
            }
            else
            {
                content.Children.Add(Gap(Txt("READY TO PLAY VICE CITY", 27, White, true), 0, 6, 0, 6));
                content.Children.Add(Gap(Txt("ZalleZa will automatically install the ZalleZa Multiplayer Engine (Voice, Vehicles, Shared NPCs & Liquid Glass HUD), disable Story Mode permanently, and launch you into the ZalleZa Hub.",
                    13.5, "#B9B8CE"), 0, 0, 0, 18));

                // The summary rows reuse this render's flags. The runner row shows only the file
                // name of the normalized path, and the account row is listed as optional.
                var summary = Box(Stack(
                    SummaryRow("PC Compatibility Build", BuildDisplayName(setupBuild), true),
                    SummaryRow("Runner Executable", runnerOk ? Path.GetFileName(Vodka.Normalize(path.Text)) : "Missing", runnerOk),
                    SummaryRow("GTA VI 1.0.2.1 Folder", gameOk ? "Verified (game_scarlett_master.exe)" : "Missing", gameOk),
                    SummaryRow("ZalleZa Account (Discord + Steam)", accountReady ? api.Name + " · Verified" : "Optional now (required before joining servers)", accountReady),
                    SummaryRow("Multiplayer Engine", "ZalleZa Engine v0.3 · Auto-installed from ZalleZa Cloud (3.7 MB)", true)
                ), "#B8131426", 16, 12, "#353058");
                content.Children.Add(Gap(summary, 0, 0, 0, 14));

                // installStepTxt, installBarWrap and hint are fields kept across renders rather
                // than created here. Their current contents appear on each rebuilt ready page, so
                // each is first taken out of the panel of the previous render.
                foreach (FrameworkElement kept in new FrameworkElement[] { installStepTxt, installBarWrap, hint })
                    (kept.Parent as Panel)?.Children.Remove(kept);
                content.Children.Add(Stack(installStepTxt, Gap(installBarWrap, 0, 6, 0, 6)));
                content.Children.Add(Gap(hint, 0, 4, 0, 0));
            }

            // Disabling the horizontal scroll bar keeps the content to the column's width; only
            // vertical scrolling appears, and only when the page overflows.
            var scroll = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            right.Children.Add(scroll);

            Grid.SetColumn(right, 1);
            body.Children.Add(right);

            shell.Children.Add(body);
            panel.Child = shell;
            root.Children.Add(panel);
            SetScreen(root, animate);
        }

        /// <summary>
        /// Builds one clickable step row. Dot colours favour done over current, while the row
        /// highlight follows current only. Clicking sets setupStep directly, so any step, including
        /// 5, can be reached without going through the earlier ones; the install is still gated by
        /// runner and game validity.
        /// </summary>
        Border WizardStepRow(int num, string title, string subtitle, bool done)
        {
            bool current = setupStep == num;
            var dot = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(7),
                Background = B(done ? "#22C55E" : current ? "#7C3AED" : "#18192A"),
                BorderBrush = B(done ? "#4ADE80" : current ? "#A78BFA" : "#343554"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = done ? "✓" : num.ToString(),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = B(done ? "#06160D" : current ? White : Muted),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var text = Stack(Txt(title, 12.5, current ? White : done ? "#E4E4F4" : "#8F8FA8", true));
            // A null or blank subtitle, such as the empty strings RenderQuickSetup passes for
            // unverified steps, leaves the row with its title only.
            if (!string.IsNullOrWhiteSpace(subtitle))
                text.Children.Add(Txt(subtitle, 10.5, done ? Cyan : Muted));
            text.VerticalAlignment = VerticalAlignment.Center;

            var content = Row(dot, Gap(text, 11, 0, 0, 0));

            var row = new Border
            {
                Padding = M(10, 9, 10, 9),
                Margin = M(0, 0, 0, 8),
                CornerRadius = new CornerRadius(10),
                Background = B(current ? "#2C204C" : "Transparent"),
                BorderBrush = B(current ? "#7C3AED" : "Transparent"),
                BorderThickness = new Thickness(current ? 1 : 0),
                Cursor = Cursors.Hand,
                Child = content
            };

            row.MouseLeftButtonUp += delegate
            {
                setupStep = num;
                RenderQuickSetup(false);
            };

            return row;
        }

        Border BuildChoiceCard(string key, string title, string desc, string exes)
        {
            // Builds one build choice card and compares the stored build case-insensitively, so
            // "Victory" and "victory" both mark the card as selected. Clicking sets setupBuild to
            // the card's key and re-renders, which moves the Selected tag and highlight without
            // changing the step.
            bool active = string.Equals(setupBuild, key, StringComparison.OrdinalIgnoreCase);
            var panel = Stack(
                Ends(
                    Txt(title, 17, White, true),
                    active ? TagPill("Selected", "#32225C", Cyan) : TagPill("Supported", "#1B1C2E", Muted)),
                Gap(Txt(desc, 12.5, "#BEBDCF"), 0, 8, 0, 10),
                Txt(exes, 11, active ? Cyan : "#7D7D99"));

            var card = Box(panel,
                active ? "#D91F183B" : "#B8121322",
                16, 12,
                active ? "#8B5CF6" : "#2D2C48");
            card.Cursor = Cursors.Hand;
            card.MouseLeftButtonUp += delegate
            {
                setupBuild = key;
                RenderQuickSetup(false);
            };
            return card;
        }
    }
}
