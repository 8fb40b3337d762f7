/*
 * Drives the launcher window's lifecycle and setup flow. At load it reads the saved settings lines
 * and either reopens first-run setup or reselects the saved game folder. Finishing setup resolves
 * the tool path and game id, saves them, and then goes to the home view. A polling timer repeats
 * the same Fetch(false) refresh that setup and joining run before they act. F11 toggles
 * fullscreen, and closing the window stops timers, the embedded session, music and the local API.
 * Small static selectors expose Server fields as sort and filter keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ZalleZa
{
    public partial class Launcher : View
    {
        /// <summary>
        /// Builds one setup status row: a check or cross badge beside the text, with every color
        /// chosen from ok.
        /// </summary>
        private Border SetupStatusCard(bool ok, string text)
        {
            Border dot = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(6), Background = B(ok ? "#22C55E" : Danger), Child = new TextBlock { Text = ok ? "✓" : "✕", FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = B(ok ? "#06160D" : White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            TextBlock label = Txt(text, 12.5, ok ? "#D7FCE4" : "#FECDD3", false); label.VerticalAlignment = VerticalAlignment.Center;
            StackPanel body = Row(dot, Gap(label, 12, 0, 0, 0));
            return Box(body, ok ? "#26163526" : "#263B1622", 12, 10, ok ? "#664ADE80" : "#66F43F5E");
        }

        private UIElement SummaryRow(string label, string value, bool ok)
        {
            StackPanel left = Row(Txt(ok ? "✓" : "•", 13, ok ? Green : Gold, true), Gap(Txt(label, 13, "#D2D1E6", true), 8, 0, 0, 0));
            return Gap(Ends(left, Txt(value, 12.5, ok ? Cyan : Muted, false)), 0, 0, 0, 8);
        }

        /// <summary>
        /// Fetches first so pathValue reflects the latest state, and stops with an exception when
        /// no folder is selected. Choices the user made take priority over detection. Without a
        /// pending game, the folder is tested for GTA VI before GTA V before the default, so a
        /// folder that looks like GTA VI gives "gta6". Prefs are saved before the installer scripts
        /// and setup state are written.
        /// </summary>
        private async Task HandleSetupNextAsync()
        {
            await Fetch(false);
            if (string.IsNullOrWhiteSpace(pathValue))
                throw new InvalidOperationException("Select a valid GTA V or GTA VI Enhanced folder before continuing.");

            configuredVodkaPath = String.IsNullOrEmpty(pendingVodkaPath) ? Vodka.DetectDefaultVodka() : pendingVodkaPath;
            configuredGame = String.IsNullOrEmpty(pendingGame) ? (LooksLikeGtaVi(pathValue) ? "gta6" : LooksLikeGtaV(pathValue) ? "gtav" : Vodka.DetectDefaultGame()) : pendingGame;

            SavePrefs();
            WriteInstallerScriptsSafe(configuredGame, pathValue);
            SaveSetupState();
            Home(false);
            SetMusicMode(true);
        }

        private void OnWindowKeyDown(object s, KeyEventArgs e)
        {
            // F11 does nothing while qa is set; the new mode is saved before it is applied.
            if (e.Key == Key.F11 && !qa)
            {
                fullscreen = !fullscreen;
                SavePrefs();
                ApplyWindowMode(true);
                RefreshCurrentView();
            }
        }

        private async void OnPollingTick(object s, EventArgs e)
        {
            await Fetch(false);
        }

        private void OnWindowClosed(object s, EventArgs e)
        {
            // Polling stops first so no further Fetch starts during teardown. The session and fade
            // timer are only cleaned up when they exist.
            polling.Stop();
            StopSetupAuthTimer();
            if (activeGtaSession != null)
            {
                activeGtaSession.StopEmbedded();
                activeGtaSession = null;
            }
            if (musicFadeTimer != null)
                musicFadeTimer.Stop();
            StopMusic();
            api.StopLocal();
        }

        private async void OnWindowLoaded(object s, RoutedEventArgs e)
        {
            InitMusic(true);
            await ShowSplashAsync();
            // Settings lines hold the tool path, the game folder and the game id, in that order. A
            // read failure leaves this empty, which counts as a first run.
            string[] old = new string[0];
            try
            {
                if (File.Exists(settings))
                    old = File.ReadAllLines(settings);
            }
            catch { }

            string savedRunner = (old.Length >= 2) ? old[0] : Vodka.DetectDefaultVodka();
            string savedGame = (old.Length >= 3) ? old[2] : Vodka.DetectDefaultGame();
            if (old.Length >= 2)
            {
                Setup(savedRunner, savedGame, false);
                await SelectPath(old[1], false);
            }
            else Setup(savedRunner, savedGame, true);
        }

        private static bool IsGta6Server(Server x)
        {
            return x.game == "gta6";
        }

        private static bool IsServerOnline(Server x)
        {
            return x.online;
        }

        private static int PlayersOf(Server x)
        {
            return x.players;
        }

        /// <summary>
        /// Online maps to 1 and offline to 0, so online status can serve as a numeric key.
        /// </summary>
        private static int OnlineRank(Server x)
        {
            if (!x.online)
                return 0;
            return 1;
        }

        private static int BoostsOf(Server x)
        {
            return x.boosts;
        }

        private static int PlayersThenOf(Server x)
        {
            return x.players;
        }

        /// <summary>
        /// Compares this executable's path with every other process of the same name. The first
        /// path that differs (ignoring case) sets pathsMatch to false. Processes whose module
        /// cannot be read are skipped, and an outer failure leaves pathsMatch true.
        /// </summary>
        private async void StartAfterInstanceCheck()
        {
            bool pathsMatch = true;
            try
            {
                int myPid = Process.GetCurrentProcess().Id;
                string myPath = Process.GetCurrentProcess().MainModule.FileName;
                StringComparison ic = StringComparison.OrdinalIgnoreCase;
                Process[] instances = Process.GetProcessesByName("ZalleZa");
                foreach (Process p in instances)
                {
                    try
                    {
                        if (p.Id == myPid)
                            continue;
                        string otherPath = p.MainModule.FileName;
                        if (!String.Equals(myPath, otherPath, ic))
                        {
                            pathsMatch = false;
                            break;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            string dir = Path.GetDirectoryName(Path.GetFullPath(settings));
            StringComparison ic2 = StringComparison.OrdinalIgnoreCase;
            // The settings folder qualifies only if its path contains neither AppData\Roaming nor
            // AppData\Local and its drive root exists.
            bool validDir = dir.IndexOf(Path.Combine("AppData", "Roaming"), ic2) < 0 && dir.IndexOf(Path.Combine("AppData", "Local"), ic2) < 0 && Directory.Exists(Path.GetPathRoot(Path.GetFullPath(settings)));
            if (!pathsMatch || !validDir)
            {
                string msg = "ZalleZa is already running from another folder. Please close the other version in your downloads folder first.";
                // A path mismatch takes precedence over the folder message.
                if (!pathsMatch)
                    msg = "ZalleZa is being run from a different folder. Two conflicting installs would fight over state. Please launch this ZalleZa.exe from the same folder where ZalleZa is already running.";
                else if (!validDir)
                    msg = "ZalleZa cannot store its data in this folder. Please move ZalleZa.exe to a normal folder, like Documents, Desktop, or Games.";
                // Once the error is dismissed, the app waits 100 ms and then exits with code 3
                // instead of booting.
                Error(msg, async (_s, _e) =>
                {
                    await Task.Delay(100);
                    Environment.Exit(3);
                });
                return;
            }

            await ShowSplashAsync();
            Boot();
        }

        private static long RecentOf(Server x)
        {
            return x.recent;
        }

        private static int FeaturedBoostsOf(Server x)
        {
            return x.boosts;
        }

        private static int FeaturedPlayersOf(Server x)
        {
            return x.players;
        }

        private static int ListBoostsOf(Server x)
        {
            return x.boosts;
        }

        private static int ListPlayersOf(Server x)
        {
            return x.players;
        }

        private async Task JoinSelectedAsync()
        {
            await Fetch(false);
            // A confirmation is asked only when a session is active and its id differs from the
            // typed id after trimming and upper-casing, e.g. " ab12 " becomes "AB12".
            if (activeSession != null && activeSession.id != sessionId.Text.Trim().ToUpper())
                ConfirmLeaveTransfer(async (_s, _e) =>
                {
                    await Safe(() => Join(server));
                });
            else await Join(server);
        }

        private void OpenSteamLogin()
        {
            // next=%2Faccount is the URL-encoded "/account", so sign-in returns to the page
            // OpenAccountPage opens.
            api.Browser("/api/v1/auth/steam/start?next=%2Faccount");
        }

        private void OpenDiscordLogin()
        {
            api.Browser("/api/v1/auth/discord/start?next=%2Faccount");
        }

        private void OpenAccountPage()
        {
            api.Browser("/account");
        }
    }
}
