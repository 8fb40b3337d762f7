using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// Starts stubs/dev.mjs once per test run on a free loopback port and returns its origin.
public static class StandIn {
 static string origin;
 static Process node; // held, so its input stays open until the run ends
 // A free port, without the state a stand-in of an earlier run kept for it.
 public static int FreePort() {
  var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
  File.Delete(Path.Combine(Path.GetTempPath(), "zalleza-stand-in-" + port + ".json"));
  return port;
 }
 public static string Start() {
  lock (typeof(StandIn)) {
   if (origin != null) return origin;
   string root = AppDomain.CurrentDomain.BaseDirectory;
   while (!File.Exists(Path.Combine(root, "ZalleZa.csproj"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
   int port = FreePort();
   // Like the launcher, the test run holds the stand-in's input, so it stops when the run ends.
   var psi = new ProcessStartInfo("node", "stubs/dev.mjs") { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
   psi.EnvironmentVariables["PORT"] = port.ToString();
   psi.EnvironmentVariables["ZALLEZA_LAUNCHER_PARENT"] = "1";
   node = Process.Start(psi);
   WaitFor(port);
   return origin = "http://127.0.0.1:" + port;
  }
 }
 public static void WaitFor(int port) {
  for (int i = 0; i < 100; i++) {
   try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; } } catch (SocketException) { Thread.Sleep(100); }
  }
  throw new TimeoutException("stand-in did not start on " + port);
 }
}
