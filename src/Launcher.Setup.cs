/*
 * The first-run wizard's own members: the language page shown before Quick Setup, the Verify and
 * guess handlers of the runner and game steps, progress and engine preparation for the install,
 * the old-config install flow, and FinishSetup, which leaves the wizard for the home page with
 * the runner saved. Checks reuse IsSetupRunnerValid / IsSetupGameValid and Vodka's Normalize,
 * NormalizeGame and ResolveGameExecutable; SelectPath is the Try check that ends on a page.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalleZa
{
    public partial class Launcher : View
    {
        /// <summary>
        /// Storage keys of the last setup step: the stored runner settings as JSON, and the runner
        /// executable alone in the form older launchers kept it.
        /// </summary>
        const string SettingsKey = "launcher-setup.json";
        const string LegacyKey = "launcher";
        string SessionUrl { get { return api.Origin + "/account"; } }
        string DiscordAuthUrl { get { return api.Origin + "/api/v1/auth/discord/start?next=%2Faccount"; } }
        /// <summary>
        /// The locale the language page picked (sent with SetLocale) and the ones it offers.
        /// </summary>
        (string locale, string[] all) locales = ("en-US", new[] { "en-US", "de-DE", "fr-FR", "es-ES", "pt-BR" });
        /// <summary>
        /// Runner and game id the Verify buttons accepted, which HandleSetupNextAsync prefers to
        /// detection, and the pair it then configured.
        /// </summary>
        string pendingVodkaPath, pendingGame, configuredVodkaPath, configuredGame;
        /// <summary>Bumped by every install flow start and cancel; a flow whose number moved on stops.</summary>
        int setupInstallRun = 0;

        /// <summary>
        /// The folder of the game executable the game field points at, or null while there is none.
        /// </summary>
        string pathValue
        {
            get { string exe = Vodka.ResolveGameExecutable(gamePath != null ? gamePath.Text : null); return exe == "" ? null : Path.GetDirectoryName(exe); }
        }

        /// <summary>
        /// Checks the runner and game fields and installs through Try. previous is the stamp saved
        /// with the settings, so files changed since then stop the run.
        /// </summary>
        Task SelectPath(string previous, bool showProgress) { return Try(previous, showProgress); }

        void RenderLocaleSetup()
        {
            StopSetupAuthTimer();
            var cards = Stack();
            foreach (string code in locales.all)
            {
                string c = code;
                bool active = c == locales.locale;
                var card = CardBtn(Ends(Txt(CultureInfo.GetCultureInfo(c).NativeName, 15, White, true), active ? TagPill("Selected", "#32225C", Cyan) : TagPill(c, "#1B1C2E", Muted)),
                    delegate { locales.locale = c; RenderLocaleSetup(); }, active ? "#D91F183B" : "#B8121322", active ? "#8B5CF6" : "#2D2C48", 12);
                cards.Children.Add(Gap(card, 0, 0, 0, 8));
            }
            // A failed SetLocale shows through Safe and the wizard still opens at step 1.
            var go = Btn("NEXT   ENTER", async delegate
            {
                await Safe(delegate { return api.SetLocale(locales.locale); });
                setupStep = 1;
                RenderQuickSetup(false);
            }, true);
            go.MinWidth = 148; go.Height = 42; go.HorizontalAlignment = HorizontalAlignment.Right;
            var page = Stack(Logo(0.72),
                Gap(Txt("LANGUAGE", 11.5, Accent, true), 0, 24, 0, 0),
                Gap(Txt("CHOOSE YOUR LANGUAGE", 27, White, true), 0, 6, 0, 6),
                Gap(Txt("ZalleZa sends it with your account, so the platform answers in it.", 13.5, "#B9B8CE"), 0, 0, 0, 18),
                cards, Gap(go, 0, 10, 0, 0));
            var root = new Grid { Background = new ImageBrush(cover) { Stretch = Stretch.UniformToFill } };
            root.Children.Add(new Border { Background = B("#E607070E") });
            root.Children.Add(new Border {
                Width = 520, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(18), Background = B("#E60D0E1B"), BorderBrush = B("#40A78BFA"), BorderThickness = new Thickness(1),
                Padding = M(38, 30, 38, 30), Child = page });
            SetScreen(root, true);
        }

        /// <summary>
        /// An empty game field takes the GTA VI folder found on the desktop, as Setup seeds it.
        /// </summary>
        void GuessGame()
        {
            if (gamePath != null && string.IsNullOrWhiteSpace(gamePath.Text)) gamePath.Text = Vodka.DetectDefaultGame();
        }

        /// <summary>
        /// Only the "auto" card defers the build to the folder: the runner's file name then picks
        /// VIctory, Darner, or the Vodka / larp card. A path that is no runner yet changes nothing.
        /// </summary>
        void GuessBuild()
        {
            if (setupBuild != "auto") return;
            try
            {
                string exe = Path.GetFileName(Vodka.Normalize(path.Text)).ToLowerInvariant();
                setupBuild = exe == "victory.exe" ? "victory" : exe == "darner.exe" ? "darner" : "vodka";
            }
            catch { }
        }

        /// <summary>
        /// A runner that passes becomes the pending choice; AdvanceSetupAsync then keeps a failing
        /// folder on step 2 with its status card, or moves on to the game.
        /// </summary>
        async Task VerifySetupRunnerAsync()
        {
            if (IsSetupRunnerValid(out _)) pendingVodkaPath = Vodka.Normalize(path.Text);
            await AdvanceSetupAsync();
        }

        /// <summary>The game step's counterpart; only a GTA VI folder passes IsSetupGameValid.</summary>
        async Task VerifySetupGameAsync()
        {
            if (IsSetupGameValid(out _)) pendingGame = "gta6";
            await AdvanceSetupAsync();
        }

        bool LooksLikeGtaVi(string folder) { return Vodka.ResolveGameExecutable(folder) != ""; }

        bool LooksLikeGtaV(string folder) { return File.Exists(Path.Combine(folder, "GTA5.exe")) || File.Exists(Path.Combine(folder, "GTA5_Enhanced.exe")); }

        void SetStep(double progress, string message) { SetInstallProgress(progress, message); }

        /// <summary>
        /// Try's install steps for an already inspected runner: the multiplayer engine when it is
        /// missing, the client mods, then the online data folder. Progress runs from 0.05 to 0.95.
        /// </summary>
        async Task EnsureMultiplayerEngineReady(Vodka v, Action<double, string> progress)
        {
            if (v.NeedsVimpClient())
            {
                progress(0.1, "Installing ZalleZa multiplayer engine…");
                await v.EnsureVimpClientAsync(api.Origin, (double p, string msg) => Dispatcher.BeginInvoke(new Action(() => progress(0.1 + 0.55 * p, msg))));
            }
            progress(0.7, "Configuring ZalleZa Online & Vice City world hooks…");
            await Task.Run(() => v.InstallClientMods(AppDomain.CurrentDomain.BaseDirectory));
            progress(0.9, "Preparing isolated Vice City freeroam profile…");
            await Task.Run(() => v.PrepareOnlineDataDirectory(null, true));
            progress(0.95, "ZalleZa multiplayer engine ready.");
        }

        /// <summary>
        /// For a runner with an old ZalleZa config: shows the ready page, installs the engine for it
        /// with that config, writes the config anew and finishes setup. A cancel meanwhile stops it
        /// at the next step.
        /// </summary>
        async Task StartSetupInstallFlow(string runner, string config, bool animate = true)
        {
            int run = ++setupInstallRun;
            setupStep = 5;
            RenderQuickSetup(animate);
            var v = new Vodka(runner, config, null);
            await EnsureMultiplayerEngineReady(v, delegate(double p, string msg) { if (run == setupInstallRun) SetStep(p, msg); });
            if (run != setupInstallRun) return;
            v.Save();
            vodka = v;
            await FinishSetup();
        }

        void CancelSetupInstallFlow()
        {
            setupInstallRun++;
            if (installBarWrap != null) installBarWrap.Visibility = Visibility.Collapsed;
            if (installStepTxt != null) installStepTxt.Text = "";
        }

        /// <summary>
        /// Leaves the wizard as Try ends a check: the runner in vodka is saved, so the next start
        /// skips setup, and the home page loads the list. Without a runner, SetupNext's rule shows
        /// the hint instead.
        /// </summary>
        internal async Task FinishSetup()
        {
            if (vodka == null) { SetupNext(false, false)(); return; }
            StopSetupAuthTimer();
            Save();
            HomePage();
            await Fetch(true);
        }

        /// <summary>
        /// Writes Start-ZalleZa-Public.cmd beside the exe, the script the hosting message points to:
        /// it starts the local platform open to friends, as StartLocal(true) does. Errors are ignored.
        /// </summary>
        void WriteInstallerScriptsSafe(string game, string folder)
        {
            try
            {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Start-ZalleZa-Public.cmd"),
                    "@echo off\r\nrem ZalleZa platform open to LAN/friends, set up for " + game + " in " + folder + "\r\ncd /d \"%~dp0\"\r\n"
                    + "set PORT=3000\r\nset GAME_PORT=30160\r\nset ZALLEZA_BIND_HOST=0.0.0.0\r\nset APP_ENV=development\r\nnode scripts\\dev.mjs\r\n");
            }
            catch { }
        }

        /// <summary>The setup state is the launcher's settings file that Save writes.</summary>
        void SaveSetupState() { Save(); }

        void OpenAuth(string path) { api.Browser(path); }

        void OpenUrl(string url) { API.Process(url); }
    }
}
