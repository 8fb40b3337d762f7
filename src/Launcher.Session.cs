/*
 * Gates server joins on linked Steam and Discord accounts, then starts a session for the chosen
 * server. EnsureIdentity refreshes the account state from the API. If either link is missing, it
 * shows a modal dialog whose buttons open the linking pages and re-check the status, and it
 * reports whether both are linked once the dialog closes. JoinZalleZaServerFromId requests a join
 * ticket. For "gta6" servers it installs any needed client runtime and mods, replaces any running
 * embedded session, stops list polling and swaps the launcher's screen for the embedded game;
 * other games open in a separate Game window.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ZalleZa {
    public partial class Launcher : View {
        async Task<bool> EnsureIdentity(Server pendingServer = null) {
            // When qa is set, the identity check is skipped and joining is always allowed.
            if (qa) return true;
            await api.RefreshIdentity();
            // The view is refreshed before the early return, so it shows the newly fetched link
            // state even when no dialog is needed.
            RefreshCurrentView();
            if (api.SteamLinked && api.DiscordLinked) return true;

            var dlg = new Window { Title = "ZalleZa  /  Steam & Discord Required", Width = 540, Height = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, Background = B(Night), Foreground = B(White), ResizeMode = ResizeMode.NoResize };
            // Set only by the verify handler, when a re-check finds both links, so the result
            // outlives dlg.Close().
            bool verified = false;
            TextBlock steamStatus = Txt("", 13, Gold, true);
            TextBlock discordStatus = Txt("", 13, Gold, true);
            TextBlock msgTxt = Txt(pendingServer != null ? "You can browse all servers freely, but both Steam and Discord must be linked to your ZalleZa account before joining \"" + pendingServer.name + "\"." : "Link both Steam and Discord on the ZalleZa website so your launcher account is ready to join any server.", 13, Muted, false);
            msgTxt.TextWrapping = TextWrapping.Wrap;
            // Used both at setup and after each verify, so the badges always mirror the latest api
            // fields.
            Action updateBadges = delegate {
                steamStatus.Text = api.SteamLinked ? "✓ Steam Linked: " + api.SteamName : "✕ Steam Not Linked";
                steamStatus.Foreground = B(api.SteamLinked ? Green : Gold);
                discordStatus.Text = api.DiscordLinked ? "✓ Discord Linked: " + api.DiscordName : "✕ Discord Not Linked";
                discordStatus.Foreground = B(api.DiscordLinked ? Green : Gold);
            };
            updateBadges();

            var steamBtn = Btn("Link Steam on Website", delegate { OpenAuth("/auth/steam?zone=api-ui"); }, false);
            steamBtn.Background = B("#1B2838");
            steamBtn.BorderBrush = B("#4C6B8A");
            var discordBtn = Btn("Link Discord on Website", delegate { OpenAuth("/auth/discord/link"); }, false);
            discordBtn.Background = B("#5865F2");
            discordBtn.BorderBrush = B("#7983F5");
            var siteBtn = Btn("Open Website Account", delegate { OpenUrl(api.Origin + "/"); }, false);
            string verifyLabel = pendingServer != null ? "Verify & Join Server" : "Refresh Link Status";
            // The handler awaits RefreshIdentity while the modal dialog stays open. On success it
            // closes the dialog; otherwise it rewrites the message in the warning colour and
            // leaves the dialog up for another try.
            var verifyBtn = Btn(verifyLabel, async delegate {
                await api.RefreshIdentity();
                updateBadges();
                RefreshCurrentView();
                if (api.SteamLinked && api.DiscordLinked) {
                    verified = true;
                    dlg.Close();
                } else {
                    msgTxt.Text = "Both Steam and Discord must show Linked before entering a server. Finish linking in your browser, then click Verify again.";
                    msgTxt.Foreground = B(Gold);
                }
            }, true);
            var cancelBtn = Btn("Keep Browsing", delegate { dlg.Close(); }, false);
            Border steamRow = Box(Ends(steamStatus, steamBtn), "#141524", 12, 8, "#2F2F48");
            Border discordRow = Box(Ends(discordStatus, discordBtn), "#141524", 12, 8, "#2F2F48");
            dlg.Content = new Border { Padding = M(24, 0, 0, 0), Child = Stack(
                Txt("Link Steam & Discord", 22, White, true),
                Gap(msgTxt, 0, 8, 0, 14),
                Gap(steamRow, 0, 0, 0, 10),
                Gap(discordRow, 0, 0, 0, 16),
                Ends(Row(verifyBtn, Gap(siteBtn, 8, 0, 0, 0)), cancelBtn)
            ) };
            // Blocks until the dialog closes through Verify, Keep Browsing or the window frame.
            dlg.ShowDialog();
            // Closing by Keep Browsing or the frame returns false unless the last fetched api
            // state already shows both links.
            return verified || (api.SteamLinked && api.DiscordLinked);
        }

        async Task JoinZalleZaServerFromId(Server server) {
            // The ticket is requested before the game check, so the embedded session and the
            // separate Game window both receive a Grant.
            var grant = await api.Join(server.id);
            if (server.game == "gta6") {
                if (!qa && vodka != null) {
                    // A server with a vimpEndpoint needs the Vimp client, and one without it needs
                    // the Vise runtime. Each branch downloads only when its Needs check asks for
                    // it, then installs mods with Task.Run so the install runs off the UI thread;
                    // otherwise mods are not reinstalled.
                    if (!string.IsNullOrWhiteSpace(server.vimpEndpoint) && vodka.NeedsVimpClient()) {
                        await vodka.EnsureVimpClientAsync(api.Origin);
                        await Task.Run(delegate { vodka.InstallClientMods(AppDomain.CurrentDomain.BaseDirectory); });
                    } else if (string.IsNullOrWhiteSpace(server.vimpEndpoint) && vodka.NeedsViseRuntime()) {
                        await vodka.EnsureViseRuntimeAsync(api.Origin);
                        await Task.Run(delegate { vodka.InstallClientMods(AppDomain.CurrentDomain.BaseDirectory); });
                    }
                }
                // Only one embedded session is kept, so the old one is stopped before the new one
                // takes its place.
                if (activeGtaSession != null) {
                    activeGtaSession.StopEmbedded();
                    activeGtaSession = null;
                }
                var session = new GtaSession(grant, server.name, vodka, consoleModel, api.Name, api.Host, true, server.vimpEndpoint);
                // gameRunning is set directly, while the music update is queued onto the UI thread
                // through the Dispatcher.
                session.OnGameRunningChanged = delegate(bool running) {
                    gameRunning = running;
                    Dispatcher.BeginInvoke(new Action(UpdateMusicPlayback));
                };
                session.OnLoadingCoverChanged = delegate(bool coverOn) {
                    // Raises the launcher above other windows while the loading cover is on;
                    // errors from setting Topmost are ignored.
                    Dispatcher.BeginInvoke(new Action(() => { try { Topmost = coverOn; } catch { } }));
                };
                activeGtaSession = session;
                // Polling stops and the list, home and settings flags are cleared, because the
                // embedded screen replaces those views.
                polling.Stop();
                showingList = false;
                onHome = false;
                onSettings = false;

                string transitionUrl = null;
                if (!string.IsNullOrWhiteSpace(server.loadingMediaUrl)) {
                    // Relative paths are joined to api.Origin, so "/media/x.mp4" becomes Origin +
                    // "/media/x.mp4". Any value starting with "http", in any letter case, is used
                    // as is.
                    transitionUrl = server.loadingMediaUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? server.loadingMediaUrl
                        : api.Origin + server.loadingMediaUrl;
                }
                // The launcher's native window handle is handed to the session as the parent for
                // the embedded screen.
                IntPtr parent = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // The exit delegate clears the session, returns to this server's detail page and
                // restarts polling outside qa mode.
                var screen = session.BuildEmbeddedScreen(
                    ServerArtBrush(server.bannerUrl, cover),
                    ServerArtBrush(server.iconUrl, orbit),
                    delegate { activeGtaSession = null; ServerDetailPage(server, true); if (!qa) polling.Start(); },
                    transitionUrl,
                    parent);
                SetScreen(screen, true);
                session.StartEmbedded();
                return;
            }
            // Other games get their own window, owned by the launcher and shown without blocking.
            var w = new Game(grant, server.name) { Owner = this };
            w.Show();
        }
    }
}
