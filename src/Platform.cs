/*
 * Keeps a player's session with one game platform server. Sign-in is a browser-approved proof-code
 * exchange. Tokens are kept per server origin in a file encrypted for the current Windows user.
 * The class can also start a local Node development host. Every API call goes through Request,
 * which attaches the shared bearer header and, on a 401 reply, drops that header and the saved
 * token. Login, SetOrigin and the constructor set the header. RefreshIdentity and
 * VerifySavedSession fill in the account and link fields from /users/me. StartLocal only runs when
 * the origin is a loopback address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ZalleZa {
    public class Platform {
        public const string DefaultPublicOrigin = "https://platform.example";
        private readonly HttpClient http;
        private readonly bool persistSession;
        private readonly string sessionFile;

        public string Origin { get; private set; }
        public string Host { get { return new Uri(Origin).Host; } }
        public string Name;
        public bool SteamLinked { get; private set; }
        public bool DiscordLinked { get; private set; }
        public string SteamName { get; private set; }
        public string DiscordName { get; private set; }
        /// <summary>
        /// True only when a name is known and both the Steam and Discord links are reported by the
        /// last identity reply.
        /// </summary>
        public bool ReadyToPlay { get { return !String.IsNullOrEmpty(Name) && SteamLinked && DiscordLinked; } }
        private Process localPlatform;

        static Platform()
        {
            // This adds TLS 1.2 to whatever protocols are already enabled. A failure here is
            // ignored, so startup never stops because of it.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        public Platform(int port, bool loadNetworkConfig = false) {
            // Redirects are not followed, so any 3xx reply fails the success check in Request and
            // is thrown as an error.
            http = new HttpClient(new HttpClientHandler { UseProxy = false, UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
            sessionFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalleZa", "session.dat");
            persistSession = loadNetworkConfig;
            Origin = loadNetworkConfig ? DefaultPublicOrigin
                : "http://127.0.0.1:" + port;
            if (loadNetworkConfig) {
                try { string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zalleza-network.json");
                    // Only a string "origin" key is used. That exact fixed address, with or
                    // without a trailing slash, is replaced by the default origin. Any read, parse
                    // or SetOrigin error leaves the default origin in place.
                    if (File.Exists(f)) { Dictionary<string, object> v = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f, Encoding.UTF8)); if (v != null && v.ContainsKey("origin") && v["origin"] is string) { string value = ((string)v["origin"]).Trim(); if (String.Equals(value.TrimEnd('/'), "http://203.0.113.10", StringComparison.OrdinalIgnoreCase)) value = DefaultPublicOrigin; if (!String.IsNullOrEmpty(value)) SetOrigin(value); } } } catch { }
                LoadSavedSession();
            }
        }
        /// <summary>
        /// Returns a map from origin, compared without regard to case, to a token and a name.
        /// Decryption or parse failures give an empty map rather than an error. Entries missing
        /// either field are skipped.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> ReadSessionMap()
        {
            Dictionary<string, Dictionary<string, string>> map = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (!persistSession || !File.Exists(sessionFile)) return map;
            try
            {
                byte[] encrypted = File.ReadAllBytes(sessionFile);
                // CurrentUser scope means only the same Windows account can decrypt the file.
                byte[] secret = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(secret));
                if (values != null)
                {
                    foreach (KeyValuePair<string, object> pair in values)
                    {
                        Dictionary<string, object> entry = pair.Value as Dictionary<string, object>;
                        if (entry != null && entry.ContainsKey("token") && entry.ContainsKey("name"))
                            map[pair.Key] = new Dictionary<string, string> { { "token", Convert.ToString(entry["token"]) }, { "name", Convert.ToString(entry["name"]) } };
                    }
                }
            }
            catch { }
            return map;
        }
        private void WriteSessionMap(Dictionary<string, Dictionary<string, string>> map)
        {
            // Writes nothing when persistence is off. Any disk or encryption error is ignored.
            if (!persistSession) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sessionFile));
                string json = new JavaScriptSerializer().Serialize(map);
                byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(sessionFile, encrypted);
            }
            catch { }
        }
        private void SaveCurrentSession(string token, string name)
        {
            // The map is read first, so saved sessions for other origins are kept when this
            // origin's entry is replaced.
            if (!persistSession || String.IsNullOrEmpty(token)) return;
            Dictionary<string, Dictionary<string, string>> map = ReadSessionMap();
            map[Origin] = new Dictionary<string, string> { { "token", token }, { "name", name ?? "" } };
            WriteSessionMap(map);
        }
        private void ClearSavedSession()
        {
            if (!persistSession) return;
            Dictionary<string, Dictionary<string, string>> map = ReadSessionMap();
            // The file is rewritten only when an entry for this origin was actually removed.
            if (map.Remove(Origin)) WriteSessionMap(map);
        }
        private void LoadSavedSession()
        {
            if (!persistSession) return;
            Dictionary<string, Dictionary<string, string>> map = ReadSessionMap();
            Dictionary<string, string> entry;
            // When the origin is the default one and has no saved entry, a token stored under the
            // fixed address is reused. This matches the remapping done in the constructor.
            if (!map.TryGetValue(Origin, out entry) && String.Equals(Origin, DefaultPublicOrigin, StringComparison.OrdinalIgnoreCase)) map.TryGetValue("http://203.0.113.10", out entry);
            if (entry != null && entry.ContainsKey("token") && !String.IsNullOrEmpty(entry["token"]))
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", entry["token"]);
                // Only the bearer header and the name are restored here. Link flags stay cleared
                // until a refresh runs.
                Name = entry.ContainsKey("name") ? entry["name"] : null;
            }
        }
        private void ApplyUserInfo(UserInfo u)
        {
            if (u == null)
            {
                // A null reply resets every identity field, so ReadyToPlay becomes false.
                Name = null; SteamLinked = DiscordLinked = false;
                SteamName = DiscordName = "";
                return;
            }
            Name = u.name;
            SteamLinked = u.steamLinked; DiscordLinked = u.discordLinked;
            SteamName = u.steamName ?? ""; DiscordName = u.discordName ?? "";
        }
        /* Refreshes an existing desktop session without starting OAuth. */
        public async Task<bool> RefreshIdentity()
        {
            // Without a token there is nothing to check, so the identity is cleared instead of
            // sending an anonymous request.
            if (http.DefaultRequestHeaders.Authorization == null)
            {
                ApplyUserInfo(null);
                return false;
            }
            try
            {
                MeReply me = await Request<MeReply>("/users/me");
                if (me != null && me.user != null && !String.IsNullOrEmpty(me.user.name))
                {
                    ApplyUserInfo(me.user);
                    return true;
                }
            }
            catch { }
            // On a network error or an empty reply, the token is kept so a later refresh can try
            // again. A 401 has already cleared it inside Request.
            return false;
        }
        /// <summary>
        /// Unlike RefreshIdentity, any failure here, including timeouts, discards the token and
        /// this origin's saved entry.
        /// </summary>
        public async Task<bool> VerifySavedSession()
        {
            if (http.DefaultRequestHeaders.Authorization == null) return false;
            try
            {
                MeReply me = await Request<MeReply>("/users/me");
                if (me != null && me.user != null && !String.IsNullOrEmpty(me.user.name))
                {
                    ApplyUserInfo(me.user);
                    return true;
                }
            }
            catch { }
            ApplyUserInfo(null);
            http.DefaultRequestHeaders.Authorization = null;
            ClearSavedSession();
            return false;
        }
        public void SetOrigin(string url)
        {
            // A relative or malformed URL throws UriFormatException from the Uri constructor
            // before the scheme check.
            Uri u = new Uri(url.Trim().TrimEnd('/'));
            if ((u.Scheme != "http" && u.Scheme != "https") || !String.IsNullOrEmpty(u.UserInfo)) throw new InvalidDataException("Invalid server URL.");
            Origin = u.GetLeftPart(UriPartial.Authority); ApplyUserInfo(null); http.DefaultRequestHeaders.Authorization = null;
            LoadSavedSession();
        }
        /// <summary>
        /// The path must start with exactly one slash, so the target is always Origin followed by a
        /// path. It is opened through the shell's default handler.
        /// </summary>
        public void Browser(string path) { if (!path.StartsWith("/") || path.StartsWith("//")) throw new InvalidDataException(); Process.Start(new ProcessStartInfo(Origin + path) { UseShellExecute = true }); }
        public async Task<T> Request<T>(string path, object body = null) {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // A call with no body sends a GET. Any body is serialized to JSON and POSTed, so
            // Logout passes an empty object to force a POST.
            using (HttpResponseMessage response = body == null ? await http.GetAsync(Origin + "/api/v1" + path) : await http.PostAsync(Origin + "/api/v1" + path, new StringContent(serializer.Serialize(body), Encoding.UTF8, "application/json")))
            {
                // A 401 clears the session before the throw below, so callers see both an
                // exception and a signed-out state.
                if (response.StatusCode == HttpStatusCode.Unauthorized) { Name = null; http.DefaultRequestHeaders.Authorization = null; ClearSavedSession(); }
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("HTTP " + (int)response.StatusCode);
                return serializer.Deserialize<T>(await response.Content.ReadAsStringAsync());
            }
        }
        /// <summary>
        /// A join ticket for one server. An unknown id is refused by the server and thrown by
        /// Request.
        /// </summary>
        public Task<Grant> Join(string id) { return Request<Grant>("/servers/" + Uri.EscapeDataString(id) + "/join-ticket", new { }); }
        /// <summary>
        /// The platform's identity: signed in when /users/me names a user, whose id is the SIX ID.
        /// </summary>
        public async Task<SixIdReply> SixId() { MeReply me = await Request<MeReply>("/users/me"); UserInfo u = me != null ? me.user : null; return new SixIdReply { authenticated = u != null, sixId = u != null ? u.id : null }; }
        public Task<ArenaReply> Arena() { return Request<ArenaReply>("/arenas"); }
        /// <summary>
        /// Selects the arena, then opens the local host to the LAN.
        /// </summary>
        public async Task SelectArena(string id) { await Request<object>("/arenas/select", new { id = id }); StartLocal(true); }
        public Task<AuditReply> Audit() { return Request<AuditReply>("/audit"); }
        public Task<bool> IsLanHosting() { return Task.FromResult(LanHosting); }
        /// <summary>
        /// Starts the local host in its current mode and waits up to five seconds for it to answer.
        /// </summary>
        public async Task EnsureStarted() { StartLocal(LanHosting); for (int i = 0; i < 20 && !ProbeAvailable(); i++) await Task.Delay(250); }
        /// <summary>
        /// True when the origin's port accepts a connection within half a second.
        /// </summary>
        public bool ProbeAvailable() {
            try { using (System.Net.Sockets.TcpClient c = new System.Net.Sockets.TcpClient()) return c.ConnectAsync(Host, new Uri(Origin).Port).Wait(500) && c.Connected; }
            catch { return false; }
        }
        public const string OfficialOriginUrl = DefaultPublicOrigin;
        /// <summary>
        /// Every build family's local host listens on port 3000.
        /// </summary>
        public static string DefaultOriginFor(string family) { return "http://127.0.0.1:3000"; }
        /// <summary>
        /// Takes a host URL or IP:PORT (any scheme is read as http on the same host and port), makes
        /// it the origin and reports whether it answers. "connect IP:PORT" is read as IP:PORT, and
        /// zalleza://connect/ID keeps the origin and reports that server of its directory.
        /// </summary>
        public async Task<Dictionary<string, object>> ConnectDirect(string raw) {
            if (raw.StartsWith("connect ", StringComparison.OrdinalIgnoreCase)) raw = raw.Substring(8).Trim();
            if (raw.StartsWith("zalleza://connect/", StringComparison.OrdinalIgnoreCase)) {
                string id = raw.Substring("zalleza://connect/".Length).Trim('/');
                Server s = Array.Find(await Servers() ?? new Server[0], x => x.id == id);
                if (s == null) throw new InvalidOperationException("Server " + id + " is not in the directory of " + Origin + ".");
                Uri at = new Uri("http://" + (s.endpoint ?? new Uri(Origin).Authority));
                return new Dictionary<string, object> { { "status", "online" }, { "name", s.name }, { "ip", s.ip }, { "port", at.Port }, { "reachable", true } };
            }
            Uri u = new Uri(raw.Contains("://") ? raw : "http://" + raw);
            SetOrigin((u.Scheme == "https" ? "https://" : "http://") + u.Authority);
            bool reachable = ProbeAvailable();
            return new Dictionary<string, object> { { "status", reachable ? "online" : "offline" }, { "name", Host }, { "ip", Host }, { "port", new Uri(Origin).Port }, { "reachable", reachable } };
        }
        /// <summary>
        /// Without a token this runs the desktop sign-in first. The result is the identity refresh.
        /// </summary>
        public async Task<bool> Poll() { if (http.DefaultRequestHeaders.Authorization == null) await Login(); return await RefreshIdentity(); }
        /// <summary>
        /// True while a signed-in account still lacks a link, so polling has something to wait for.
        /// </summary>
        public bool PollInFlight() { return http.DefaultRequestHeaders.Authorization != null && !ReadyToPlay; }
        public Task<bool> RefreshProfile() { return RefreshIdentity(); }
        /// <summary>
        /// Unlike RefreshIdentity, a failed request throws to the caller.
        /// </summary>
        public async Task LinkStatus() { MeReply me = await Request<MeReply>("/users/me"); ApplyUserInfo(me.user); }
        public async Task RequestLinkStatus(bool force) { MeReply me = await Request<MeReply>("/users/me/links", new { force = force }); ApplyUserInfo(me.user); }
        /// <summary>
        /// Asks the platform for the account link page and opens it in the browser.
        /// </summary>
        public Task StartDiscord(bool openBrowser) { return StartLink("discord", openBrowser); }
        public Task StartSteam(bool openBrowser) { return StartLink("steam", openBrowser); }
        private async Task StartLink(string provider, bool openBrowser) { Grant g = await Request<Grant>("/auth/" + provider + "/start", new { }); if (openBrowser) Browser(g.url); }
        /// <summary>
        /// The chosen language is sent as Accept-Language with every later request.
        /// </summary>
        public Task SetLocale(string locale) { http.DefaultRequestHeaders.AcceptLanguage.Clear(); http.DefaultRequestHeaders.AcceptLanguage.ParseAdd(locale); return Task.CompletedTask; }
        public bool? SeedProfile;
        public bool SurveyCompleted;
        public string LastSetupAt;
        /// <summary>
        /// Writes the setup survey state to account.json beside the session file when sessions are
        /// kept. A disk error is ignored.
        /// </summary>
        public void PersistAccount() {
            if (!persistSession) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(sessionFile)); File.WriteAllText(Path.Combine(Path.GetDirectoryName(sessionFile), "account.json"), new JavaScriptSerializer().Serialize(new { surveyCompleted = SurveyCompleted, lastSetupAt = LastSetupAt }), Encoding.UTF8); }
            catch { }
        }
        public async Task<Server[]> Servers() { DirectoryReply r = await Request<DirectoryReply>("/servers"); return r.servers; }
        /// <summary>
        /// An optional callback receives the grant code for local approval. Without it, the
        /// approval page opens in the browser.
        /// </summary>
        public async Task Login(Func<string, Task> localConsent = null) {
            byte[] seed = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(seed);
            // The verifier is Base64 of 32 random bytes, which is 44 characters. The challenge is
            // the lowercase hex SHA-256 of its ASCII bytes, which is 64 characters. Only the
            // challenge is sent at start, and the verifier is revealed only at exchange.
            string verifier = Convert.ToBase64String(seed);
            string challenge;
            using (SHA256 sha = SHA256.Create())
                challenge = BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).Replace("-", "").ToLowerInvariant();
            Grant grant = await Request<Grant>("/auth/desktop/start", new { challenge = challenge });
            if (localConsent != null) await localConsent(grant.code);
            else Browser("/desktop?code=" + Uri.EscapeDataString(grant.code));
            // Polls 75 times at 1.5-second gaps, about 112 seconds plus request time, before
            // giving up. A failed exchange request throws out of the loop instead of retrying.
            for (int attempt = 0; attempt < 75; attempt++) {
                await Task.Delay(1500);
                Grant done = await Request<Grant>("/auth/desktop/exchange", new { code=grant.code, verifier=verifier });
                if (done.pending) continue;
                // The token is applied and saved before RefreshIdentity so that call is
                // authorized. Its boolean result is not checked.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", done.token); Name = done.name; SaveCurrentSession(done.token, done.name); await RefreshIdentity(); return;
            }
            throw new TimeoutException();
        }
        /// <summary>
        /// The local state is cleared in finally, so the user is signed out locally even when the
        /// server call fails.
        /// </summary>
        public async Task Logout() { try { await Request<object>("/auth/logout", new {}); } finally { http.DefaultRequestHeaders.Authorization = null; ApplyUserInfo(null); ClearSavedSession(); } }
        internal Process OwnedProcess { get { return localPlatform; } }
        /// <summary>
        /// The field is cleared first, so a repeated call does nothing. The host is asked to stop
        /// by closing its standard input. The method does not wait for the process to exit.
        /// </summary>
        public void StopLocal() {
            Process p = localPlatform;
            localPlatform = null;
            if (p == null) return;
            try {
                if (!p.HasExited) p.StandardInput.Close();
            } catch (InvalidOperationException) {
            }
            p.Dispose();
        }
        /// <summary>
        /// Search order: the override variable, each PATH entry, Program Files\nodejs, one fixed
        /// packaged-app path, then package roots listed in the registry. Returns null when none
        /// exists.
        /// </summary>
        private static string FindNode() {
            string overridePath = Environment.GetEnvironmentVariable("CODEX_TASK_WORKSPACE_NODE");
            if (!String.IsNullOrEmpty(overridePath) && File.Exists(overridePath)) return overridePath;
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string part in path.Split(Path.PathSeparator))
                if (!String.IsNullOrWhiteSpace(part))
                    try { string c = Path.Combine(part.Trim().Trim('"'), "node.exe"); if (File.Exists(c)) return c; }
                    catch { }
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string nodeInstall = Path.Combine(programFiles, "nodejs", "node.exe");
            if (File.Exists(nodeInstall)) return nodeInstall;
            /* Codex Desktop bundles its own runtime even when Node is absent. */
            string codex = Path.Combine(programFiles,
                "WindowsApps\\OpenAI.Codex_26.1209.5187.0_x64__2p2nqsd0c76g0\\app\\resources\\cua_node\\bin\\node.exe");
            if (File.Exists(codex)) return codex;
            try {
                using (RegistryKey repository = Registry.CurrentUser.OpenSubKey(
                    "Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages"))
                    if (repository != null)
                        foreach (string name in repository.GetSubKeyNames())
                            if (name.StartsWith("OpenAI.Codex_", StringComparison.OrdinalIgnoreCase))
                                using (RegistryKey package = repository.OpenSubKey(name)) {
                                    string root = package == null ? null : package.GetValue("PackageRootFolder") as string;
                                    if (!String.IsNullOrEmpty(root)) {
                                        string executable = Path.Combine(root, "app", "resources", "cua_node", "bin", "node.exe");
                                        if (File.Exists(executable)) return executable;
                                    }
                                }
            } catch { }
            return null;
        }
        public bool LanHosting { get; private set; }
        /// <summary>
        /// Returns the first IPv4 address, in enumeration order, from an up, non-loopback interface
        /// that is neither 127.* nor link-local 169.254.*. It falls back to 127.0.0.1.
        /// </summary>
        public static string DetectLanIp()
        {
            try
            {
                foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (i.OperationalStatus != OperationalStatus.Up
                        || i.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation a in i.GetIPProperties().UnicastAddresses)
                        if (a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            string ip = a.Address.ToString();
                            if (!ip.StartsWith("127.") && !ip.StartsWith("169.254.")) return ip;
                        }
                }
            }
            catch { }
            return "127.0.0.1";
        }
        public bool StartLocal(bool openToFriends = false) {
            // Refuses any non-loopback origin, so a remote server can never cause a local host to
            // start.
            if (Host != "127.0.0.1") return false;
            if (localPlatform != null && !localPlatform.HasExited)
            {
                // A host already running in the requested mode is left alone and false is
                // returned. A mode change stops it and, once it has let go of the port, starts a
                // new one.
                if (LanHosting == openToFriends) return false;
                int old = localPlatform.Id;
                StopLocal();
                try { using (Process p = Process.GetProcessById(old)) p.WaitForExit(5000); } catch (ArgumentException) { }
            }
            // A host that has exited on its own is released before the new one takes its place.
            else StopLocal();
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            if (!File.Exists(Path.Combine(directory, "scripts", "dev.mjs"))) return false;
            string node = FindNode();
            if (String.IsNullOrEmpty(node) || !File.Exists(node)) return false;
            ProcessStartInfo psi = new ProcessStartInfo(node, "scripts/dev.mjs") { WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true };
            psi.EnvironmentVariables["PORT"] = (new Uri(Origin).Port).ToString();
            // The game port follows the web port: 3000 gives 30160, and any other port gives
            // 39727.
            psi.EnvironmentVariables["GAME_PORT"] = new Uri(Origin).Port == 3000 ? "30160" : "39727";
            psi.EnvironmentVariables["ZALLEZA_BIND_HOST"] = openToFriends ? "0.0.0.0" : "127.0.0.1";
            psi.EnvironmentVariables["ZALLEZA_LAUNCHER_PARENT"] = "1";
            psi.EnvironmentVariables["APP_ENV"] = "development";
            // Standard input is redirected so StopLocal can signal shutdown by closing it.
            localPlatform = Process.Start(psi);
            LanHosting = openToFriends;
            return true;
        }
    }
}
