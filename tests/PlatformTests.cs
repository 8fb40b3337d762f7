/*
 * Tests drive Platform over HTTP against the server that StandIn.Start launches, while the shared
 * HttpClient acts as the user's browser: it posts the approval page's consent to /desktop and the
 * provider links to /link/. Most tests build a Platform with Connected, pointed at that one
 * origin. Each test uses its own account name, so state left on the shared server by other tests
 * does not get in the way. The local-host test starts its own server on a fresh port, and the
 * direct-connect test moves the origin itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using ZalleZa;

// Runs Platform against the stand-in platform server of stubs/dev.mjs.
public class PlatformTests {
 static readonly HttpClient browser = new HttpClient();
 readonly string origin = StandIn.Start();

 // What the approval page's buttons post.
 static Func<string, Task> Consent(string name, bool deny = false, string at = null) {
  // The returned callback posts the code it is given, the name and the deny flag ("1" or empty) to
  // /desktop, on at or else the shared origin. A non-success status throws, failing the sign-in
  // that awaited it.
  return async code => (await browser.PostAsync((at ?? StandIn.Start()) + "/desktop", new FormUrlEncodedContent(new Dictionary<string, string> { { "code", code }, { "name", name }, { "deny", deny ? "1" : "" } }))).EnsureSuccessStatusCode();
 }
 /// <summary>
 /// With persist true, a later Connected(true) instance is expected to restore the session an
 /// earlier one saved, as the first test checks.
 /// </summary>
 Platform Connected(bool persist = false) { var p = new Platform(0, persist); p.SetOrigin(origin); return p; }

 [Fact]
 public async Task DesktopSignInIsSavedRestoredAndSignedOut() {
  // A random suffix keeps this account apart from any other on the shared server.
  string name = "ana-" + Guid.NewGuid().ToString("N").Substring(0, 6);
  var first = Connected(true);
  await first.Login(Consent(name));
  Assert.Equal(name, first.Name);
  var restored = Connected(true);
  Assert.True(await restored.VerifySavedSession());
  Assert.Equal(name, restored.Name);
  await first.Logout();
  Assert.Null(first.Name);
  // The token was revoked on the server, so a session restored from it no longer verifies.
  var stale = Connected(true);
  Assert.False(await stale.VerifySavedSession());
 }

 [Fact]
 public async Task RefusedSignInFailsAndLeavesNoName() {
  var p = Connected();
  // A deny of "1" refuses the approval, so Login throws and no identity is left to refresh.
  await Assert.ThrowsAsync<InvalidOperationException>(() => p.Login(Consent("bo", true)));
  Assert.Null(p.Name);
  Assert.False(await p.RefreshIdentity());
 }

 [Fact]
 public async Task ServerListAndJoinTicketForKnownServerOnly() {
  var p = Connected();
  Server[] servers = await p.Servers();
  Server gta = servers.First(s => s.game == "gta6");
  Assert.True(gta.online);
  await Assert.ThrowsAsync<InvalidOperationException>(() => p.Join(gta.id)); // signed out
  await p.Login(Consent("cy"));
  Grant g = await p.Join(gta.id);
  Assert.Equal("gta6", g.game);
  Assert.Equal(1, g.version);
  // The join ticket points at the world socket on the loopback host the server runs on.
  Assert.StartsWith("ws://127.0.0.1:", g.url);
  Assert.EndsWith("/world", g.url);
  Assert.True((await p.Servers()).First(s => s.id == gta.id).recent > 0); // on the Recent tab
  await Assert.ThrowsAsync<InvalidOperationException>(() => p.Join("no-such-server"));
 }

 [Fact]
 public async Task LinksArePolledUntilReadyToPlay() {
  var p = Connected();
  Assert.False(p.PollInFlight()); // nothing to wait for while signed out
  await p.Login(Consent("di"));
  Assert.True(p.PollInFlight());
  foreach (string provider in new[] { "discord", "steam" })
   (await browser.PostAsync(origin + "/link/" + provider, new FormUrlEncodedContent(new Dictionary<string, string> { { "account", "di" }, { "as", "di-" + provider } }))).EnsureSuccessStatusCode();
  await p.RequestLinkStatus(true);
  Assert.True(await p.Poll());
  Assert.True(p.ReadyToPlay);
  Assert.Equal("di-steam", p.SteamName);
  Assert.False(p.PollInFlight());
 }

 [Fact]
 public async Task StartLocalRunsTheStandInAndSelectArenaRestartsItKeepingItsState() {
  Environment.SetEnvironmentVariable("CODEX_TASK_WORKSPACE_NODE", "/usr/bin/node");
  // FreePort also deletes the saved state file for that port, so this host starts without state
  // from an earlier run.
  int port = StandIn.FreePort();
  var p = new Platform(port);
  Assert.True(p.StartLocal());
  try {
   StandIn.WaitFor(port);
   Assert.NotEmpty(await p.Servers());
   Assert.False((await p.Audit()).ok == true); // asked signed out, before an arena is selected
   Assert.False(p.StartLocal()); // already running in this mode
   // The consent goes to this local host, not to the shared server, because the account must exist
   // where p signs in.
   await p.Login(Consent("eve", false, p.Origin));
   await p.SelectArena("vice-beachside-v2"); // restarts the host open to friends
   Assert.True(p.LanHosting);
   StandIn.WaitFor(port); // the old host has exited, so this waits for the new one
   Assert.Equal("vice-beachside-v2", (await p.Arena()).activeId);
   AuditReply audit = await p.Audit();
   Assert.True(audit.ok == true);
   // The audit reports a game executable path that names the selected arena.
   Assert.Contains("vice-beachside-v2", audit.game.exe);
   // The sign-in survives the restart, which is the state the test name says is kept.
   Assert.True(await p.RefreshIdentity());
   Assert.Equal("eve", p.Name);
  } finally { p.StopLocal(); }
 }

 [Fact]
 public async Task DirectConnectMovesTheOriginAndReportsReachability() {
  var p = new Platform(0);
  // A "connect host:port" line moves the origin to that host, and the reply's "reachable" key
  // reports whether it answered.
  var up = await p.ConnectDirect("connect " + new Uri(origin).Authority);
  Assert.Equal(origin, p.Origin);
  Assert.Equal(true, up["reachable"]);
  Assert.Equal("Meridian Sandbox", (await p.ConnectDirect("zalleza://connect/2"))["name"]);
  await Assert.ThrowsAsync<InvalidOperationException>(() => p.ConnectDirect("zalleza://connect/no-such-server"));
  Assert.Equal(origin, p.Origin);
  // Nothing listens on a fresh port, yet the origin still moves there and the reply reports it
  // unreachable.
  var down = await p.ConnectDirect("gtaivc://127.0.0.1:" + StandIn.FreePort());
  Assert.StartsWith("http://127.0.0.1:", p.Origin);
  Assert.Equal(false, down["reachable"]);
 }
}
