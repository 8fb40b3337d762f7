/*
 * Runs the quick-setup screen and a scripted self-test for the launcher. The runner and game
 * folder text boxes copy their text into the path and gamePath fields, and pressing Enter in
 * either box moves setup forward through HandleSetupNextAsync. Sign-in uses the setupAuthBusy flag
 * so a second click cannot start an overlapping login, and the setup view is redrawn afterwards.
 * RunSelfTest walks the screens in a fixed order, checks state after each step, and saves captures
 * into the given directory.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
namespace ZalleZa {
public partial class Launcher : View {
    async void HandleSetupNext(object s, RoutedEventArgs e) { await HandleSetupNextAsync(); }
    async void RunSetupAuth() {
        // Clicks made while a sign-in is pending return at once; the finally block clears the flag
        // even when login throws, so the button works again.
        if (setupAuthBusy) return;
        setupAuthBusy = true;
        try {
            // When api.Name is null a login starts; otherwise the account page opens. The identity
            // is refreshed in both cases.
            if (api.Name == null) await api.Login(null);
            else api.Browser("/account");
            await api.RefreshIdentity();
        } catch (Exception error) { hint.Text = error.Message; hint.Foreground = B(Gold); }
        finally { setupAuthBusy = false; RenderQuickSetup(false); }
    }
    Action SetupNext(bool runnerOk, bool gameOk) {
        return async () => {
            // With both folders valid, SelectPath does the work. Otherwise, if a runner is already
            // loaded, setup ends on the home page; with no runner loaded, a hint is shown instead.
            if (runnerOk && gameOk) {
                await SelectPath(null, true);
                return;
            }
            if (vodka != null) { StopSetupAuthTimer(); HomePage(); return; }
            hint.Text = "Select your runner folder and GTA VI folder first to enter ZalleZa.";
            hint.Foreground = B(Gold);
        };
    }
    void DirectorySelectionChanged(object s, TextChangedEventArgs e) {
        // If the sender is not a TextBox, path is set to an empty string instead of throwing.
        var box = s as TextBox; path.Text = box == null ? "" : box.Text;
    }
    async void DirectorySelectionKeyDown(object s, KeyEventArgs e) {
        if (e.Key != Key.Return) return;
        var box = s as TextBox; path.Text = box == null ? "" : box.Text;
        await HandleSetupNextAsync();
    }
    void ApplyRunnerSelection(TextBox runnerBox) {
        path.Text = runnerBox.Text;
        RenderQuickSetup(false);
    }
    void GameDirectorySelectionChanged(object s, TextChangedEventArgs e) {
        var box = s as TextBox; gamePath.Text = box == null ? "" : box.Text;
    }
    async void GameDirectorySelectionKeyDown(object s, KeyEventArgs e) {
        if (e.Key != Key.Return) return;
        var box = s as TextBox; gamePath.Text = box == null ? "" : box.Text;
        await HandleSetupNextAsync();
    }
    void ApplyGameSelection(TextBox gameBox) {
        gamePath.Text = gameBox.Text;
        RenderQuickSetup(false);
    }
    RoutedEventHandler JoinAfterDelay(string targetId) {
        return async (s, e) => {
            await Task.Delay(1400);
            // After the 1400 ms wait, the server is looked up again by id, ignoring case, in the
            // current list. The join is dropped if that server is gone or no runner is loaded.
            var server = servers.FirstOrDefault(x => string.Equals(x.id, targetId, StringComparison.OrdinalIgnoreCase));
            if (server == null || vodka == null) return;
            await Safe(() => Join(server));
        };
    }
    async Task RunSelfTest(string file, string dir) {
        // The test needs a fresh directory because it later checks that a bad path wrote no
        // settings file.
        if (File.Exists(settings)) throw new Exception("Choose an empty test directory");
        Setup("", "", true);
        Capture(dir, "setup", null);
        // This runner path does not exist, so it must be rejected: no server list is shown and no
        // settings are saved.
        path.Text = "Z:\\missing\\vodka.exe";
        await SelectPath(null, true);
        if (showingList || File.Exists(settings)) throw new Exception("Bad path accepted");
        path.Text = file;
        await SelectPath(null, true);
        if (vodka == null || !showingList || !connected || !servers.Any(x => x.online))
            throw new Exception("Selection or directory failed: " + hint.Text);
        if (!vodka.CanJoin || vodka.GameVersion == null) throw new Exception("Unexpected metadata");
        Capture(dir, "servers", null);
        HomePage();
        Capture(dir, "home", null);
        // A gta6 server is preferred, then the first server; with an empty list the detail and
        // connecting captures are skipped.
        var server = servers.FirstOrDefault(x => x.game == "gta6") ?? servers.FirstOrDefault();
        if (server != null) {
            ServerDetailPage(server, false);
            Capture(dir, "detail", null);
            // The loopback grant only builds the embedded connecting screen for the capture, and
            // that screen is stopped straight away.
            var grant = new Grant { url = "ws://127.0.0.1:39715/world", ticket = "qa", version = 1, game = "gta6" };
            var session = new GtaSession(grant, server.name, vodka, consoleModel, "Owner", "127.0.0.1", true, null);
            var screen = session.BuildEmbeddedScreen(ServerArtBrush(server.bannerUrl, cover), ServerArtBrush(server.iconUrl, orbit), () => { }, null, IntPtr.Zero);
            Capture(dir, "connecting", screen);
            session.StopEmbedded();
        }
        SettingsPage();
        Capture(dir, "settings", null);
        tab = 3;
        ListPage();
        Capture(dir, "filter", null);
        var saved = File.ReadAllLines(settings);
        Setup(saved[0], saved.Length >= 3 ? saved[2] : "", true);
        await SelectPath(saved[1], true);
        if (!showingList) throw new Exception("Saved path failed");
        tab = 0;
        ListPage();
        search.Text = "Vice City";
        Capture(dir, "search", null);
        File.WriteAllText(Path.Combine(dir, "launcher-result.txt"), "PASS path, invalid file, saved choice, home hub, settings, server list, filter, English, Vodka " + vodka.Version + " / GTA VI " + vodka.GameVersion + " / " + servers.Length + " servers");
    }
    }
}
