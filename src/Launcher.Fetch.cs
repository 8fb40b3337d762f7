/*
 * Loads the server list, shows the launcher's sign-in state and switches local hosting between
 * local-only and LAN/friends mode. Fetch reads the servers; when that fails and starting is
 * allowed, it starts the local platform and polls until an online gta6 server appears. It checks a
 * saved session once and redraws after every attempt. The fetching, loggingIn and sessionVerified
 * flags stop overlapping work, and connected and servers are shared by all these methods.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace ZalleZa {
  public partial class Launcher : View {
    /// <summary>
    /// Passes true, so a timer tick may start an unreachable local platform.
    /// </summary>
    async void RefreshTimerTick()
    {
        await Fetch(true);
    }
    /// <summary>
    /// Shows any exception as a message box, so the returned task still completes normally and
    /// callers continue.
    /// </summary>
    async Task Safe(Func<Task> operation)
    {
        try { await operation(); }
        catch (Exception ex) { MessageBox.Show(this, "Could not complete the request. Check the platform or sign in again.\n"+ex.Message, "ZalleZa"); }
    }
    async Task Fetch(bool allowStart)
    {
        // Drops a call made while another fetch runs; the finally block clears the flag even on
        // failure.
        if (fetching) return;
        fetching=true;
        try
        {
            bool started=false;
            try
            {
                servers=await api.Servers();
            }
            catch
            {
                // Rethrows in QA mode, when starting is not allowed, or when the start fails; the
                // outer catch then sets connected to false and empties the list.
                if (qa || !allowStart || !api.StartLocal(false)) throw;
                started=true;
            }
            if (started) {
                // Polls up to 15 times at 400 ms, about 6 s, and stops early once a gta6 server is
                // online; failed polls are ignored.
                for (int i=0;i<15;i++) { await Task.Delay(400); try { servers=await api.Servers(); if (servers.Any(x=>x.online && x.game=="gta6")) break; } catch { } }
                // A last call is made if the list is still empty, and its failure reaches the
                // outer catch.
                if (servers.Length==0) servers=await api.Servers();
            }
            connected=true;
            if (!qa && !sessionVerified)
            {
                // Set before awaiting, so the saved session is checked at most once, even if the
                // check throws.
                sessionVerified=true;
                bool wasSignedIn=api.Name!=null;
                bool restored=await api.VerifySavedSession();
                if (restored || wasSignedIn) RefreshCurrentView();
            }
        }
        catch { connected=false; servers=new Server[0]; }
        finally { fetching=false; Draw(); }
    }
    async Task<bool> Login()
    {
        if (api.Name==null && !loggingIn && connected)
        {
            loggingIn=true;
            if (auth!=null) auth.Content="Check browser";
            // Refetches with false, so signing in never starts the platform.
            await Safe(async () => { await api.Login(null); await Fetch(false); });
            loggingIn=false; RefreshCurrentView();
        }
        return api.Name!=null;
    }
    async Task LocalHost()
    {
      // Hosting for friends only works against the loopback platform.
      if (api.Host!="127.0.0.1") {
          MessageBox.Show(this, "You are currently connected to a remote host (" + api.Origin + "). Switch back to Localhost in Direct Connect to host for friends.", "ZalleZa");
          return;
      }

      // Toggle local-only <-> open LAN/Friends Mode
      bool wasLan = api.LanHosting;
      bool newLan = !wasLan;
      if (!api.StartLocal(newLan)) {
          MessageBox.Show(this, "Could not restart the local ZalleZa platform in " + (newLan ? "LAN/Friends" : "Local-only") + " mode. If another ZalleZa server is already running, close it first or run Start-ZalleZa-Public.cmd.", "ZalleZa");
          return;
      }

      // Wait for engine to be reachable again (up to ~5s)
      for (int waitTick=0;waitTick<15;waitTick++)
      {
        await Task.Delay(350);
        try {
          servers=await api.Servers();
          if (servers.Any(x=>x.online && x.game=="gta6")) break;
        } catch { }
      }
      // Connected means the list is not empty, whether or not the last poll succeeded.
      connected=servers.Length>0;
      RefreshCurrentView();

      if (newLan)
      {
          string ipStr = Platform.DetectLanIp();
          string urlStr = "http://" + ipStr + ":3000";
          // A clipboard failure is ignored, so the message still shows the address.
          try { Clipboard.SetText(urlStr); } catch { }
          MessageBox.Show(this,
              "Your GTA VI ZalleZa server is now listening on 0.0.0.0 (open to friends)!\n\n" +
              "Address copied to clipboard:\n  " + urlStr + "\n\n" +
              "1. On the same Wi-Fi / LAN (or Radmin VPN / ZeroTier / Tailscale), tell your friend to open ZalleZa.exe -> Direct Connect -> paste " + urlStr + "\n" +
              "2. Allow TCP ports 3000 & 30161 in Windows Firewall if prompted.\n" +
              "3. Both of you click Connect on Vice City RP - MimeRen to spawn in Vice City together.",
              "ZalleZa  /  Friends Mode Active", MessageBoxButton.OK, MessageBoxImage.Information);
      }
    }
  }
}
