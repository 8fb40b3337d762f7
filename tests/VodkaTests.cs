/*
 * The tests write small runner and game folders under a unique drive-style path and check what
 * Vodka reads from them or refuses. xUnit builds a new instance for each test, so each test gets
 * its own folder, which Dispose deletes. The two install tests fetch a runtime zip: once from the
 * shared StandIn server, and once from a one-shot listener whose hash header does not match the
 * download.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;
using ZalleZa;

// Runner and game are Windows hosts: the tests lay out the files Inspect and ReadGameFolder look for.
// Vodka takes only drive paths ("C:/..."); on Mono those resolve below the working directory.
public class VodkaTests : IDisposable {
 /// <summary>
 /// name is the drive-style path handed to Vodka. root is its full local path, used for the file
 /// writes and checks.
 /// </summary>
 readonly string name = "C:/vodka-" + Guid.NewGuid().ToString("N"), root;
 public VodkaTests() { root = Path.GetFullPath(name); Exe("runner/vodka.exe"); Game("game", "Grand Theft Auto VI"); }
 public void Dispose() { try { Directory.Delete(root, true); } catch { } }

 /// <summary>
 /// The two leading bytes give the file the executable header that Inspect accepts. A first of 0
 /// breaks that header, as the larp runner shows.
 /// </summary>
 void Exe(string rel, byte first = 77) { var b = new byte[4096]; b[0] = first; b[1] = 90; Put(rel, b); }
 void Put(string rel, byte[] data) { string f = Path.Combine(root, rel); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllBytes(f, data); }
 void Text(string rel, string text) { Put(rel, System.Text.Encoding.UTF8.GetBytes(text)); }
 /// <summary>
 /// The two game folders differ only in the display title, so Inspect refusing "other" shows that
 /// the title decides.
 /// </summary>
 void Game(string dir, string title) {
  Exe(dir + "/game_scarlett_master.exe");
  Text(dir + "/MicrosoftGame.Config", "<Game><ExecutableList><Executable Name='game_scarlett_master.exe' TargetDeviceFamily='Scarlett'/></ExecutableList><ShellVisuals DefaultDisplayName='" + title + "'/></Game>");
  // The package version written here is the GameVersion the tests expect back.
  Text(dir + "/appxmanifest.xml", "<Package xmlns='http://schemas.microsoft.com/appx/manifest/foundation/windows10'><Identity Name='GTA6' Version='1.0.2.1'/></Package>");
 }

 [Fact]
 public void RunnerAndGameFolderAreReadOrRefused() {
  var v = Vodka.Inspect(name + "/runner", name + "/game");
  Assert.Equal(Path.Combine(root, "runner", "vodka.exe"), v.RuntimePath);
  Assert.Equal("vodka", v.BuildFamily);
  Assert.Equal("1.0.2.1", v.GameVersion);
  Assert.True(v.CanJoin);
  Exe("larp/larp.exe", 0); // not a PE image
  Assert.Throws<InvalidDataException>(() => Vodka.Inspect(name + "/larp", name + "/game"));
  Game("other", "Another Game");
  Assert.Throws<InvalidDataException>(() => Vodka.Inspect(name + "/runner", name + "/other"));
 }

 [Fact]
 public void SettingsAreSavedIntoVodkaConfigAndReadBack() {
  // Only the launch settings go in first; the later Contains check shows they survive Save.
  Text("runner/launcher-config.json", "{\"launch\":{\"console\":\"series-x\"}}");
  Exe("runner/victory.exe");
  var v = Vodka.Storable(name + "/runner", name + "/game");
  Assert.False(v.TrySetBuildHint("darner")); // no darner.exe beside the runtime
  Assert.True(v.TrySetBuildHint("victory"));
  v.Save();
  // A Vodka rebuilt from the saved config path must report the chosen build hint.
  var back = new Vodka(name + "/runner", v.ConfigPath, name + "/game");
  Assert.Equal("victory", back.BuildFamily);
  Assert.Equal("1.0.2.1", back.GameVersion);
  Assert.Contains("series-x", File.ReadAllText(v.ConfigPath));
 }

 [Fact]
 public async Task ViseRuntimeInstallsFromStandInServer() {
  var v = Vodka.Inspect(name + "/runner", name + "/game");
  Assert.True(v.NeedsViseRuntime());
  Assert.True(await v.EnsureViseRuntimeAsync(StandIn.Start()));
  Assert.False(v.NeedsViseRuntime());
 }

 [Fact]
 public async Task ViseDownloadWithWrongHashIsRefused() {
  var zip = new MemoryStream();
  // leaveOpen keeps the MemoryStream usable after the archive is disposed, so its bytes can be
  // served.
  using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
   using (var w = new StreamWriter(a.CreateEntry("vise_core.dll").Open())) w.Write("core");
  var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
  var http = new HttpListener(); http.Prefixes.Add("http://127.0.0.1:" + port + "/"); http.Start();
  var serve = Task.Run(() => {
   var c = http.GetContext();
   // The header carries the hash of one byte, not of the zip, so it never matches the body.
   using (var sha = SHA256.Create()) c.Response.Headers["X-ZalleZa-SHA256"] = BitConverter.ToString(sha.ComputeHash(new byte[] { 1 })).Replace("-", "");
   c.Response.OutputStream.Write(zip.ToArray(), 0, (int)zip.Length); c.Response.Close();
  });
  try {
   var v = Vodka.Inspect(name + "/runner", name + "/game");
   // The mismatch makes EnsureViseRuntimeAsync return false. Awaiting serve afterwards confirms
   // that the one request was answered.
   Assert.False(await v.EnsureViseRuntimeAsync("http://127.0.0.1:" + port));
   await serve;
   Assert.False(File.Exists(Path.Combine(root, "runner", "vise_core.dll")));
  } finally { http.Close(); }
 }
}
