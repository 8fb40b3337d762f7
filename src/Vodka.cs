/*
 * Finds and checks a game runner executable and a GTA VI Xbox game folder, installs hook and mod
 * files beside that runner, writes their config files, and starts the game through the runner with
 * settings passed as environment variables. The usual path starts with Storable or the
 * three-argument constructor, which call Inspect; Inspect runs Normalize and ValidateExecutable,
 * hashes the files into Stamp, and then reads the game folder through ReadGameFolder or
 * ReadManifest. Save records the chosen build and game in the runner's JSON config.
 * EnsureViseRuntimeAsync and EnsureVimpClientAsync download and unpack bundles, and
 * InstallClientMods copies scripts. LaunchGame checks Stamp again before it stages hooks, prepares
 * the online data folder and starts the process. Most files sit under the folder of RuntimePath or
 * under LocalApplicationData\ZalleZa, and the methods that use RuntimePath do nothing or return
 * null when it is empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using System.Security.Cryptography;
namespace ZalleZa {
 /// <summary>
 /// Instances are normally built by Inspect, which fills the runner and game fields. The other
 /// public methods read and update the same public fields, so an instance that did not come from
 /// Inspect or the three-argument constructor has an empty RuntimePath and most of its methods do
 /// nothing.
 /// </summary>
 public sealed class Vodka {
  public string FileName;
  public string RuntimePath;
  public string Version;
  /// <summary>
  /// Holds two uppercase SHA-256 hex digests, of FileName and then of RuntimePath, joined by a
  /// colon. OpenAfterConfirmation and LaunchGame inspect the files again and refuse to start when
  /// the new value differs from this one.
  /// </summary>
  public string Stamp;
  public string GameExePath;
  public string GameDir;
  public string GameVersion;
  /// <summary>
  /// Only ReadGameFolder sets this, to "Xbox", and only after the whole folder check has passed.
  /// </summary>
  public string Platform;
  public string ModsDir;
  /// <summary>
  /// InstalledModsSummary, DetectedHookLoader and ModsInstalled are filled by InstallClientMods and
  /// stay at their defaults until that method runs.
  /// </summary>
  public string InstalledModsSummary;
  public string DetectedHookLoader;
  /// <summary>
  /// InstallClientMods reads client mods from this root. PrepareOnlineDataDirectory reads save
  /// adapters from it and falls back to the application base directory when it is empty.
  /// </summary>
  public string ZallezaRoot;
  public bool ModsInstalled;
  /// <summary>
  /// The three-argument constructor replaces this with the saved "build" value when the config has
  /// one. Otherwise Inspect derives it from the runner's file name.
  /// </summary>
  public string BuildFamily="vodka";
  /// <summary>Vodka UI config (launcher-config.json) that Save writes the ZalleZa settings into.</summary>
  public string ConfigPath;
  /// <summary>
  /// Another name for GameDir; reading or writing it reads or writes the same field.
  /// </summary>
  public string GameFolder { get { return GameDir; } set { GameDir=value; } }
  /// <summary>
  /// TryAttachZalleZaEngine uses this blank instance only to check a game folder and write data
  /// files, so no runner fields are needed.
  /// </summary>
  public Vodka() {}
  /// <summary>Inspect the runner with the given game, or the game saved in config, and take the saved build back.</summary>
  public Vodka(string file,string config,string game) {
   // Gives null when the config file is missing, cannot be parsed or has no "zalleza" object, and
   // DictStr then returns null for every key.
   var saved=SubDict(ReadConfig(config),"zalleza");
   // A game path passed in takes precedence over the saved one. Inspect throws when the runner is
   // invalid, or when an explicitly given game folder fails the check.
   var v=Inspect(file,game??DictStr(saved,"game"));
   // Only the inspected runner and game fields are copied, so the fields that InstallClientMods
   // fills stay unset here. The saved build, when present, replaces the family that Inspect
   // derived.
   FileName=v.FileName; RuntimePath=v.RuntimePath; Version=v.Version; BuildFamily=DictStr(saved,"build")??v.BuildFamily; Stamp=v.Stamp; GameExePath=v.GameExePath; GameDir=v.GameDir; GameVersion=v.GameVersion; Platform=v.Platform; ConfigPath=config;
  }
  /// <summary>Settings from the raw path fields, bound to the Vodka config beside the runner (or the roaming one when only that exists).</summary>
  public static Vodka Storable(string input,string gameInput) {
   // Normalize throws InvalidDataException for a path that is not a known runner, so Storable
   // fails before any config lookup.
   string config=Path.Combine(Path.GetDirectoryName(Normalize(input)),"launcher-config.json");
   string roaming=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"app.jalnolin.vodka","launcher-config.json");
   // The config next to the runner is used unless it is missing and the roaming one exists. A
   // blank game field becomes null, so the constructor falls back to the game saved in the config.
   return new Vodka(input,!File.Exists(config)&&File.Exists(roaming)?roaming:config,String.IsNullOrWhiteSpace(gameInput)?null:gameInput);
  }
  /// <summary>Take the chosen build when its runner exe sits beside the runtime (e.g. a VIctory overlay in a Vodka folder).</summary>
  public bool TrySetBuildHint(string hint) {
   // Only "vodka", "victory" and "darner" are accepted, and the matching exe must sit in
   // RuntimePath's folder. For example, the hint "victory" with RuntimePath C:\v\vodka.exe needs
   // C:\v\victory.exe to exist; otherwise BuildFamily stays unchanged and the result is false.
   if(hint!="vodka"&&hint!="victory"&&hint!="darner"||String.IsNullOrEmpty(RuntimePath)||!File.Exists(Path.Combine(Path.GetDirectoryName(RuntimePath),hint+".exe")))return false;
   BuildFamily=hint; return true;
  }
  /// <summary>
  /// Returns FileName, which may be the launcher wrapper rather than RuntimePath.
  /// </summary>
  public string Executable() { return FileName; }
  /// <summary>ZalleZa build folder for a runner family and version; InstallClientMods fills it.</summary>
  public static string ManagedFolder(string family,string version) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalleZa","builds",family,version); }
  /// <summary>
  /// Normalize checks each candidate folder against these names in this order, so
  /// vodka-launcher.exe is picked before vodka.exe in the same folder. Inspect maps every name
  /// other than the launcher, victory, darner and vodka to the "larp" family.
  /// </summary>
  static readonly string[] KnownRunnerExes = new string[]{"vodka-launcher.exe","vodka.exe","larp.exe","minixs.exe","victory.exe","darner.exe"};
  /// <summary>
  /// Checks only that the files exist. LaunchGame adds the Stamp comparison on top of this.
  /// </summary>
  public bool CanJoin { get { return !String.IsNullOrEmpty(GameExePath) && File.Exists(GameExePath) && !String.IsNullOrEmpty(RuntimePath) && File.Exists(RuntimePath); } }
  /// <summary>
  /// Produces a 64-character uppercase hex string with no dashes by hashing the whole file as a
  /// stream. A missing file makes File.OpenRead throw.
  /// </summary>
  public static string Hash(string path) { using (var input = File.OpenRead(path))using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", ""); }
  /// <summary>Parse "-- ZalleZa-Mod-Rev: N" from the mod source so the launcher refreshes multiplayer mods on update.</summary>
  static int ReadModRev(string text) {
   // The result is the revision number, or 0 when there is no text, no marker, or the value is not
   // a number.
   if (String.IsNullOrEmpty(text)) return 0;
   int at = text.IndexOf("-- ZalleZa-Mod-Rev:", StringComparison.OrdinalIgnoreCase);
   // The marker only counts when it starts within the first 256 characters. A marker found further
   // into the file gives 0.
   if (at < 0 || at > 256) return 0;
   int eol = text.IndexOfAny(new char[] { '\r', '\n' }, at);
   // Takes the text after the colon up to the next line break, or to the end when there is none.
   // For example, "-- ZalleZa-Mod-Rev: 7\r\n..." trims to "7" and returns 7.
   string num = (eol > at ? text.Substring(at + "-- ZalleZa-Mod-Rev:".Length, eol - (at + "-- ZalleZa-Mod-Rev:".Length)) : text.Substring(at + "-- ZalleZa-Mod-Rev:".Length)).Trim();
   int rev;
   return Int32.TryParse(num, out rev) ? rev : 0;
  }
  /// <summary>
  /// Strips spaces and surrounding quotes, then requires a drive-letter absolute path such as C:\
  /// or C:/. Relative paths, UNC paths and any further colon after the drive letter throw
  /// InvalidDataException.
  /// </summary>
  static string CleanPath(string input) { string t=(input ?? "").Trim().Trim('"'); if(t.Length<3||t[1]!=':'||t[2]!='\\'&&t[2]!='/'||t.Substring(2).Contains(":"))throw new InvalidDataException(); return Path.GetFullPath(t); }
  /// <summary>Filesystem-safe file name component (no path separators).</summary>
  public static string SanitizeFileWord(string name) { if(String.IsNullOrWhiteSpace(name))return "player"; System.Text.StringBuilder b=new System.Text.StringBuilder(); foreach(char ch in name.Trim()){ if(Char.IsLetterOrDigit(ch)||ch=='-'||(ch=='_'))b.Append(ch);} return b.Length>0?b.ToString():"player"; }
  /// <summary>
  /// For a folder, the folder itself, vodka-win64, bin and target\release are searched in that
  /// order, and the first known runner found is returned. When none matches, vodka-launcher.exe
  /// inside the folder is assumed; it may not exist, and in that case Inspect later throws
  /// FileNotFoundException.
  /// </summary>
  public static string Normalize(string input) { string file=CleanPath(input); if(Directory.Exists(file)){ string[] dirs=new string[]{file,Path.Combine(file,"vodka-win64"),Path.Combine(file,"bin"),Path.Combine(file,"target","release")}; foreach(string d in dirs){ if(!Directory.Exists(d))continue; foreach(string exe in KnownRunnerExes){ string c=Path.Combine(d,exe); if(File.Exists(c))return c; } } file=Path.Combine(file,"vodka-launcher.exe"); }
  // The file name must equal a known runner name, ignoring case. This line does not check that the
  // file exists.
  string fileName=Path.GetFileName(file); if(!KnownRunnerExes.Any(x=>String.Equals(fileName,x,StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException(); return file; }
  /// <summary>
  /// A folder input gets game_scarlett_master.exe appended. Any other file name throws; existence
  /// is left to the callers.
  /// </summary>
  public static string NormalizeGame(string input) { string file=CleanPath(input); if(Directory.Exists(file))file=Path.Combine(file,"game_scarlett_master.exe"); if(!String.Equals(Path.GetFileName(file),"game_scarlett_master.exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(); return file; }
  // Paths are composed from the user's Desktop.
  public static string DetectDefaultVodka() {
    string desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    string launcher=Path.Combine(desktop,"vodka","vodka-win64","vodka-launcher.exe");
    return File.Exists(launcher)?launcher:"";
  }
  /// <summary>
  /// Returns the first GTA6* folder on the Desktop, in enumeration order, that holds both the exe
  /// and MicrosoftGame.Config. This is a looser test than ReadGameFolder, and any error gives "".
  /// </summary>
  public static string DetectDefaultGame() {
    try {
      string desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      foreach(string d in Directory.GetDirectories(desktop,"GTA6*")) {
        string exe=Path.Combine(d,"game_scarlett_master.exe");
        if(File.Exists(exe)&&File.Exists(Path.Combine(d,"MicrosoftGame.Config")))return exe;
      }
    } catch(Exception){}
    return "";
  }
  /// <summary>
  /// Rejects files under 4096 bytes or over maxBytes, reparse points such as symlinks and
  /// junctions, and files that do not begin with the "MZ" bytes (77, 90) of a Windows executable
  /// header.
  /// </summary>
  static void ValidateExecutable(string file,long maxBytes) { FileInfo i=new FileInfo(file); if(i.Length<4096||i.Length>maxBytes||(i.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException(); using(FileStream input=File.OpenRead(file)){ if(input.ReadByte()!=77||input.ReadByte()!=90)throw new InvalidDataException(); } }
  /// <summary>
  /// Pin a known GTA VI Xbox runtime. Vodka is the default; MiniXS,
  /// VICTORY, and Darner remain supported as alternative loaders.
  /// </summary>
  public static Vodka Inspect(string input, string gameInput=null) {
   // Normalize has already checked the path form and the runner name, so the rest of the method
   // only checks the files themselves.
   string file=Normalize(input);
   string dir=Path.GetDirectoryName(file); string fileName=Path.GetFileName(file).ToLowerInvariant();
   // Vodka Launcher: validate both the wrapper and the vodka.exe it starts.
   string runtimePath=file; string runtimeKind="vodka";
   // In the wrapper case, vodka.exe must sit beside the launcher, both files must pass
   // ValidateExecutable, and the launcher's ProductName must be "VODKA". Version comes from the
   // wrapper with no "1.0" fallback, and the family is always "vodka".
   if(fileName=="vodka-launcher.exe"){ runtimePath=Path.Combine(dir,"vodka.exe"); if(!File.Exists(file)||!File.Exists(runtimePath))throw new FileNotFoundException(); foreach(string validate in new string[]{file,runtimePath})ValidateExecutable(validate,512L*1024*1024); var wrapper=FileVersionInfo.GetVersionInfo(file); if(!String.Equals(wrapper.ProductName,"VODKA",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(); var inspectedWrapper=new Vodka { FileName=file, RuntimePath=runtimePath, Version=wrapper.ProductVersion, BuildFamily="vodka", Stamp=Hash(file)+":"+Hash(runtimePath)}; if(!String.IsNullOrWhiteSpace(gameInput)){ string good=NormalizeGame(gameInput); if(!inspectedWrapper.ReadGameFolder(Path.GetDirectoryName(good)))throw new InvalidDataException("Invalid GTA VI game directory.");} else inspectedWrapper.ReadManifest(); return inspectedWrapper; }
   // For every runner other than the launcher, runtimePath is the chosen file itself, so Stamp
   // hashes the same file twice.
   if(!File.Exists(runtimePath))throw new FileNotFoundException();
   ValidateExecutable(runtimePath,512L*1024*1024);
   // victory.exe, darner.exe and vodka.exe keep their own family, while larp.exe and minixs.exe
   // fall through to "larp".
   if(fileName=="victory.exe") runtimeKind="victory";
   else if(fileName=="darner.exe") runtimeKind="darner";
   else if(fileName=="vodka.exe") runtimeKind="vodka";
   else runtimeKind="larp";
   var info=FileVersionInfo.GetVersionInfo(runtimePath);
   // A blank ProductVersion becomes "1.0", which also names the ManagedFolder path.
   string version=!String.IsNullOrWhiteSpace(info.ProductVersion)?info.ProductVersion:"1.0";
   var inspected=new Vodka { FileName=file, RuntimePath=runtimePath, Version=version, BuildFamily=runtimeKind, Stamp=Hash(file)+":"+Hash(runtimePath) };
   // An explicit game folder must validate or the method throws. Without one, ReadManifest
   // searches the Desktop silently.
   if(!String.IsNullOrWhiteSpace(gameInput)){ string good=NormalizeGame(gameInput); if(!inspected.ReadGameFolder(Path.GetDirectoryName(good)))throw new InvalidDataException("Invalid GTA VI game directory."); } else inspected.ReadManifest(); return inspected;
  }
  /// <summary>Validate an Xbox retail folder pinned by Scarlett executable name and appx manifest.</summary>
  bool ReadGameFolder(string dir) {
   try {
    string exe=Path.Combine(dir,"game_scarlett_master.exe");
    string manifest=Path.Combine(dir,"appxmanifest.xml"); string config=Path.Combine(dir,"MicrosoftGame.Config");
    // All three files must exist before any of them is read.
    if(!File.Exists(exe)||!File.Exists(manifest)||!File.Exists(config))return false;
    // Allows a game executable of up to 2 GiB.
    ValidateExecutable(exe,2L*1024*1024*1024);
    // These settings forbid DTDs, resolve no external resources and limit each document to 64K
    // characters. The same settings are used for both XML files.
    var settings=new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit, XmlResolver=null, MaxCharactersInDocument=64L*1024 };
    // MicrosoftGame.Config must declare game_scarlett_master.exe for the Scarlett device family
    // and the display name "Grand Theft Auto VI". local-name() makes the XPath match whatever XML
    // namespace is used.
    var appx=new XmlDocument { XmlResolver=null }; using(var reader=XmlReader.Create(config,settings))appx.Load(reader); var executable=appx.SelectSingleNode("//*[local-name()='Executable' and @Name='game_scarlett_master.exe' and @TargetDeviceFamily='Scarlett']"); var visuals=appx.SelectSingleNode("//*[local-name()='ShellVisuals' and @DefaultDisplayName='Grand Theft Auto VI']"); if(executable==null||visuals==null)return false;
    // Loading the manifest into the same XmlDocument replaces the config document, which is no
    // longer needed.
    using(var reader=XmlReader.Create(manifest,settings))appx.Load(reader);
    var ver=appx.SelectSingleNode("//*[local-name()='Identity']/@Version"); Version parsed; if(ver!=null&&System.Version.TryParse(ver.Value,out parsed)){ GameDir=dir; GameExePath=exe; GameVersion=parsed.ToString(); Platform="Xbox"; return true; }
   } catch(Exception){}
   return false;
  }
  /// <summary>The game executable behind a path or folder, or "" when there is none.</summary>
  public static string ResolveGameExecutable(string input) { try { string exe=NormalizeGame(input); return File.Exists(exe)?exe:""; } catch(Exception){ return ""; } }
  /// <summary>For a valid GTA VI folder, prepare the engine's online data and in-game theme.</summary>
  public static bool TryAttachZalleZaEngine(string gameExe) {
   // Uses the default larp\data folder as the settings source and asks for no save seeding, then
   // writes the theme files. Any exception in these steps gives false.
   try { var v=new Vodka(); if(!v.ReadGameFolder(Path.GetDirectoryName(gameExe)))return false; v.PrepareOnlineDataDirectory(null,true); v.EnsureZallezaInGameTheme(); return true; } catch(Exception){ return false; }
  }
  /// <summary>
  /// Stops at the first GTA6* Desktop folder that passes ReadGameFolder. If listing the Desktop
  /// throws, GameVersion is set to null and no exception escapes.
  /// </summary>
  void ReadManifest() { try {
      string desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      foreach(string d in Directory.GetDirectories(desktop,"GTA6*")) { if(ReadGameFolder(d))break; }
  } catch(Exception){ GameVersion=null; } }
  /// <summary>
  /// Runs Inspect again on the same runner and game, then starts FileName (which may be the
  /// launcher, not RuntimePath) with no arguments, from its own folder. The Stamp must match, or
  /// InvalidDataException is thrown before anything starts.
  /// </summary>
  public void OpenAfterConfirmation() { if(Inspect(FileName,GameExePath).Stamp!=Stamp)throw new InvalidDataException(); Process.Start(new ProcessStartInfo(FileName){ WorkingDirectory=Path.GetDirectoryName(FileName), UseShellExecute=false}); }
  /// <summary>
  /// These paths are relative to RuntimePath's folder. A missing entry makes NeedsViseRuntime true.
  /// </summary>
  static readonly string[] RequiredViseFiles = new string[]{"xinput1_4.dll","vise_core.dll","ViceHook.dll","vise.ini","plugins\\vise-luau.asi","profiles\\1.0.2.1.json","profiles\\natives.1.0.2.1.json","scripts\\lib\\vise_helpers.luau","scripts\\lib\\npc_director.luau"};
  /// <summary>
  /// These paths are relative to RuntimePath's folder as well, and NeedsVimpClient checks two of
  /// them beyond existence.
  /// </summary>
  static readonly string[] RequiredVimpFiles = new string[]{"mods\\vimp.asi","mods\\ViceHook.dll","mods\\zalleza_fastboot.asi","mods\\vimp-nui\\vimp.exe"};
  /// <summary>
  /// Returns false when there is no runtime, so an uninspected instance never asks for a download.
  /// </summary>
  public bool NeedsViseRuntime() {
    if(String.IsNullOrEmpty(RuntimePath))return false;
    string dir=Path.GetDirectoryName(RuntimePath);
    foreach(string f in RequiredViseFiles) if(!File.Exists(Path.Combine(dir,f)))return true;
    return false;
  }
  /// <summary>
  /// Returns false for a missing runtime or origin, a non-success HTTP status, or a hash mismatch.
  /// Returns true at once when no file is missing. Otherwise it downloads vise-bundle to a .part
  /// file, checks it, renames it to vise-runtime.zip and unpacks it into the runtime folder.
  /// </summary>
  public async Task<bool> EnsureViseRuntimeAsync(string platformOrigin,Action<double,string> onProgress=null) {
    if(String.IsNullOrEmpty(RuntimePath)||String.IsNullOrWhiteSpace(platformOrigin))return false;
    if(!NeedsViseRuntime())return true;
    string dir=Path.GetDirectoryName(RuntimePath);
    // The trailing separator makes the later prefix test exact. For a runtime folder of C:\v, an
    // entry that resolves to C:\vx\a.dll, or outside the folder through "..", does not start with
    // "C:\v\" and is skipped.
    string root=Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
    string zallezaDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalleZa");
    Directory.CreateDirectory(zallezaDir);
    string zip=Path.Combine(zallezaDir,"vise-runtime.zip");
    // The download goes to a .part file first, so the .zip name only ever holds a complete,
    // checked download.
    string part=zip+".part";
    string url=platformOrigin.TrimEnd('/')+"/api/v1/runtime/vise-bundle";
    try {
      if(onProgress!=null)onProgress(0.05,"Connecting to ZalleZa runtime mirror for VISE hook…");
      // Ignores the system proxy and follows redirects.
      var handler=new HttpClientHandler { UseProxy=false, AllowAutoRedirect=true };
      using(var http=new HttpClient(handler) { Timeout=TimeSpan.FromSeconds(90) }) {
        using(var response=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead)) {
          if(!response.IsSuccessStatusCode)return false;
          // With no Content-Length the total is 0, and no progress is reported during the
          // download.
          long total=response.Content.Headers.ContentLength??0;
          string expectedHash=null;
          IEnumerable<string> hashValues;
          // The expected hash comes from the first X-ZalleZa-SHA256 header value, when the
          // response has one.
          if(response.Headers.TryGetValues("X-ZalleZa-SHA256",out hashValues))expectedHash=hashValues.FirstOrDefault();
          using(var input=await response.Content.ReadAsStreamAsync())using(var output=File.Create(part)) {
            byte[] buf=new byte[65536];long done=0;int n;
            while((n=await input.ReadAsync(buf,0,buf.Length))>0) {
              await output.WriteAsync(buf,0,n);
              done+=n;
              // Maps download progress onto 0.08 to 0.82. For example, 50 of 100 MB gives 0.08 +
              // 0.74 × 0.5 = 0.45.
              if(onProgress!=null&&total>0) { double p=Math.Min(0.82,0.08+0.74*(done/(double)total)); onProgress(p,String.Format("Downloading VISE multiplayer hook ({0:0.0} / {1:0.0} MB)…",done/1048576.0,total/1048576.0)); }
            }
          }
          // Without the header no hash check is made. With it, the hex is compared ignoring case
          // after trimming spaces.
          if(!String.IsNullOrWhiteSpace(expectedHash))
          {
            string actualHash=Vodka.Hash(part);
            if(!String.Equals(actualHash,expectedHash.Trim(),StringComparison.OrdinalIgnoreCase))
            {
              try{File.Delete(part);}catch{}
              return false;
            }
          }
          // File.Move does not overwrite, so the previous zip is deleted first.
          if(File.Exists(zip))File.Delete(zip);
          File.Move(part,zip);
        }
      }
      if(onProgress!=null)onProgress(0.88,"Extracting VISE engine, plugins & Luau libraries…");
      using(var archive=System.IO.Compression.ZipFile.OpenRead(zip)) {
        foreach(var entry in archive.Entries) {
          // Entries with an empty Name are folders and are skipped; their paths are created by the
          // files inside them.
          if(String.IsNullOrEmpty(entry.Name))continue;
          // Zip entry names use '/', which is turned into the local separator before GetFullPath
          // resolves any "..".
          string target=Path.GetFullPath(Path.Combine(dir,entry.FullName.Replace('/',Path.DirectorySeparatorChar)));
          if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase))continue;
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          // An existing vise-menu-settings.json is kept, so the user's menu settings survive a
          // reinstall. Every other entry overwrites the file on disk.
          if(!String.Equals(entry.Name,"vise-menu-settings.json",StringComparison.OrdinalIgnoreCase)||!File.Exists(target))entry.ExtractToFile(target,true);
        }
      }
      if(onProgress!=null)onProgress(1,"VISE multiplayer hook installed.");
      // Success is judged by the files now on disk, not by the extraction alone.
      return !NeedsViseRuntime();
    } catch(Exception) {
      // After an exception the .part file is removed, and the result still reports true when all
      // the required files are already in place.
      try{if(File.Exists(part))File.Delete(part);}catch{}
      return !NeedsViseRuntime();
    }
  }
  /// <summary>
  /// Points into the same online-data folder that PrepareOnlineDataDirectory returns and LaunchGame
  /// clears in VIMP mode.
  /// </summary>
  public string BootStatePath() { string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); return Path.Combine(local,"ZalleZa","online-data","boot-state.txt"); }
  /// <summary>
  /// Returns false when there is no runtime.
  /// </summary>
  public bool NeedsVimpClient() {
    if(String.IsNullOrEmpty(RuntimePath))return false;
    string dir=Path.GetDirectoryName(RuntimePath);
    // Asks for a reinstall when any file is missing, when mods\ViceHook.dll is under 500000 bytes,
    // or when zalleza_fastboot.asi cannot be hashed or does not match ExpectedFastbootSha256.
    foreach(string f in RequiredVimpFiles) { string p=Path.Combine(dir,f); if(!File.Exists(p))return true; if(f.EndsWith("ViceHook.dll",StringComparison.OrdinalIgnoreCase)&&new FileInfo(p).Length<500000)return true; if(f.EndsWith("zalleza_fastboot.asi",StringComparison.OrdinalIgnoreCase)) { try { if(!String.Equals(Hash(p),ExpectedFastbootSha256,StringComparison.OrdinalIgnoreCase))return true; } catch { return true; } } }
    return false;
  }
  /// <summary>
  /// NeedsVimpClient compares zalleza_fastboot.asi with this digest, ignoring case.
  /// </summary>
  const string ExpectedFastbootSha256="68BA64576C72217A868CA14C121FBC73D6D55610FFEF7BB69C9FF5930EFBFCA2";
  /// <summary>
  /// Works like EnsureViseRuntimeAsync, but fetches vimp-client, unpacks into the mods folder and
  /// overwrites every entry. It also reports success by running NeedsVimpClient again.
  /// </summary>
  public async Task<bool> EnsureVimpClientAsync(string platformOrigin,Action<double,string> onProgress=null) {
    if(String.IsNullOrEmpty(RuntimePath)||String.IsNullOrWhiteSpace(platformOrigin))return false;
    if(!NeedsVimpClient())return true;
    string dir=Path.GetDirectoryName(RuntimePath);
    string mods=Path.Combine(dir,"mods");
    Directory.CreateDirectory(mods);
    // The prefix root is the mods folder, so entries that resolve outside mods are skipped.
    string root=Path.GetFullPath(mods).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
    string zallezaDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalleZa");
    Directory.CreateDirectory(zallezaDir);
    // A fixed zip name is used, and each download replaces it.
    string zip=Path.Combine(zallezaDir,"vimp-client-v0.3.0.zip");
    string part=zip+".part";
    string url=platformOrigin.TrimEnd('/')+"/api/v1/runtime/vimp-client";
    try {
      if(onProgress!=null)onProgress(0.05,"Connecting to ZalleZa Cloud for multiplayer engine…");
      var handler=new HttpClientHandler { UseProxy=false, AllowAutoRedirect=true };
      using(var http=new HttpClient(handler) { Timeout=TimeSpan.FromSeconds(90) }) {
        using(var response=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead)) {
          if(!response.IsSuccessStatusCode)return false;
          long total=response.Content.Headers.ContentLength??0;
          string expectedHash=null;
          IEnumerable<string> hashValues;
          if(response.Headers.TryGetValues("X-ZalleZa-SHA256",out hashValues))expectedHash=hashValues.FirstOrDefault();
          using(var input=await response.Content.ReadAsStreamAsync())using(var output=File.Create(part)) {
            byte[] buf=new byte[65536];long done=0;int n;
            while((n=await input.ReadAsync(buf,0,buf.Length))>0) {
              await output.WriteAsync(buf,0,n);
              done+=n;
              // Maps progress onto 0.08 to 0.84. For example, 25 of 100 MB gives 0.08 + 0.76 ×
              // 0.25 = 0.27.
              if(onProgress!=null&&total>0) { double p=Math.Min(0.84,0.08+0.76*(done/(double)total)); onProgress(p,String.Format("Downloading ZalleZa multiplayer engine ({0:0.0} / {1:0.0} MB)…",done/1048576.0,total/1048576.0)); }
            }
          }
          if(!String.IsNullOrWhiteSpace(expectedHash))
          {
            string actualHash=Vodka.Hash(part);
            if(!String.Equals(actualHash,expectedHash.Trim(),StringComparison.OrdinalIgnoreCase))
            {
              try{File.Delete(part);}catch{}
              return false;
            }
          }
          if(File.Exists(zip))File.Delete(zip);
          File.Move(part,zip);
        }
      }
      if(onProgress!=null)onProgress(0.90,"Installing ZalleZa multiplayer hooks & Liquid Glass HUD…");
      using(var archive=System.IO.Compression.ZipFile.OpenRead(zip)) {
        foreach(var entry in archive.Entries) {
          if(String.IsNullOrEmpty(entry.Name))continue;
          string target=Path.GetFullPath(Path.Combine(mods,entry.FullName.Replace('/',Path.DirectorySeparatorChar)));
          if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase))continue;
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          // Unlike the VISE bundle, no file is kept back here, so every entry replaces what is on
          // disk.
          entry.ExtractToFile(target,true);
        }
      }
      if(onProgress!=null)onProgress(1,"ZalleZa multiplayer engine ready.");
      return !NeedsVimpClient();
    } catch(Exception) {
      try{if(File.Exists(part))File.Delete(part);}catch{}
      // After an exception the .part file is removed, and the result still reports true when all
      // the required client files are already in place.
      return !NeedsVimpClient();
    }
  }
  /// <summary>
  /// For example, player "Ann B" gives mods\vimp-AnnB.log beside the runtime, and null or blank
  /// gives vimp-player.log. Returns null when there is no runtime.
  /// </summary>
  public string VimpLogPath(string playerName=null) {
    if(String.IsNullOrEmpty(RuntimePath))return null;
    string word=SanitizeFileWord(playerName);
    return Path.Combine(Path.GetDirectoryName(RuntimePath),"mods","vimp-"+word+".log");
  }
  /// <summary>
  /// Enabling moves xinput1_4.dll and ViceHook.dll from the runtime folder into
  /// .zalleza-vise-backup. Disabling hands over to RestoreViseBackup. mods\ViceHook.dll is a
  /// different path and is not touched, and every error is swallowed.
  /// </summary>
  public void StageVimpMode( bool enableVimp) {
    if(String.IsNullOrEmpty(RuntimePath))return;
    string dir=Path.GetDirectoryName(RuntimePath);
    string backup=Path.Combine(dir,".zalleza-vise-backup");
    string[] hooks=new string[]{"xinput1_4.dll","ViceHook.dll"};
    try {
      if(enableVimp) {
        Directory.CreateDirectory(backup);
        // A file already in the backup is deleted first, because File.Move does not overwrite.
        // This keeps the most recently moved copy.
        foreach(string h in hooks) { string src=Path.Combine(dir,h); string bak=Path.Combine(backup,h); if(File.Exists(src)) { if(File.Exists(bak))File.Delete(bak); File.Move(src,bak); } }
      } else {
        RestoreViseBackup();
      }
    } catch(Exception){}
  }
  /// <summary>
  /// Moves each backed-up hook back only when the runtime folder has no file of that name. A file
  /// already in place wins, and its backup is left where it is.
  /// </summary>
  public void RestoreViseBackup() {
    if(String.IsNullOrEmpty(RuntimePath))return;
    string dir=Path.GetDirectoryName(RuntimePath);
    string backup=Path.Combine(dir,".zalleza-vise-backup");
    if(!Directory.Exists(backup))return;
    try {
      foreach(string h in new string[]{"xinput1_4.dll","ViceHook.dll"}) { string bak=Path.Combine(backup,h); string dst=Path.Combine(dir,h); if(File.Exists(bak)&&!File.Exists(dst))File.Move(bak,dst); }
    } catch(Exception){}
  }
  /// <summary>Ensure the in-game ZalleZa Liquid Glass theme pack exists in personal_dir.</summary>
  public string EnsureZallezaInGameTheme() {
    string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    string personal=Path.Combine(local,"ZalleZa","personal");
    string themeDir=Path.Combine(personal,"zalleza-theme");
    try {
      Directory.CreateDirectory(themeDir);
      // UTF8Encoding(false) writes no byte-order mark.
      File.WriteAllText(Path.Combine(themeDir,"vimp-resource.json"),"{\"name\":\"zalleza-theme\",\"kind\":\"theme\",\"title\":\"ZalleZa Liquid Glass\",\"version\":\"0.3.0\"}\n",new System.Text.UTF8Encoding(false));
      File.WriteAllText(Path.Combine(themeDir,"theme.json"),"{\n  \"colors\": {\n    \"night0\": \"#070914\",\n    \"night2\": \"#11162B\",\n    \"flamingo\": \"#8B5CF6\",\n    \"sunset\": \"#6366F1\",\n    \"aqua\": \"#38F2FF\",\n    \"sun\": \"#38F2FF\",\n    \"sand\": \"#F4F7FF\",\n    \"mist\": \"#98A6C8\",\n    \"mist2\": \"#47557A\",\n    \"ok\": \"#22D3EE\",\n    \"warn\": \"#A78BFA\",\n    \"danger\": \"#F43F5E\"\n  }\n}\n",new System.Text.UTF8Encoding(false));
    } catch(Exception){}
    return personal;
  }
  /// <summary>
  /// Rewrites mods\vimp.ini completely and writes the theme files as a side effect. Does nothing
  /// without a runtime or a non-blank endpoint.
  /// </summary>
  public void WriteVimpConfig(string vimpEndpoint,string playerName) {
    if(String.IsNullOrEmpty(RuntimePath)||String.IsNullOrWhiteSpace(vimpEndpoint))return;
    string dir=Path.GetDirectoryName(RuntimePath);
    string mods=Path.Combine(dir,"mods");
    Directory.CreateDirectory(mods);
    string personal=EnsureZallezaInGameTheme();
    string ini=Path.Combine(mods,"vimp.ini");
    // Preserve voice device selections already written to the file.
    string voiceIn="", voiceOut="";
    try {
      if(File.Exists(ini)) {
        foreach(string line in File.ReadAllLines(ini)) {
          if(line.StartsWith("voice_input_device=",StringComparison.OrdinalIgnoreCase))voiceIn=line.Substring("voice_input_device=".Length).Trim();
          if(line.StartsWith("voice_output_device=",StringComparison.OrdinalIgnoreCase))voiceOut=line.Substring("voice_output_device=".Length).Trim();
        }
      }
    } catch(Exception){}
    // A blank name becomes "Player".
    string safeName=String.IsNullOrWhiteSpace(playerName)?"Player":playerName.Trim();
    // A name is trimmed and then cut to its first 28 characters, so a 30-character name loses its
    // last two.
    if(safeName.Length>28)safeName=safeName.Substring(0,28);
    // Every other key is fixed. personal_dir gets the absolute path returned by
    // EnsureZallezaInGameTheme.
    string[] lines=new string[]{
      "; Auto-configured by ZalleZa Launcher (ZalleZa Liquid Glass Theme)",
      "[vimp]",
      "server="+vimpEndpoint.Trim(),
      "name="+safeName,
      "freeroam=1",
      "freeroam_kill=F024C932,B5DDD565",
      "freeroam_kill_ms=0",
      "kill_scripts=0xF024C932,0xB5DDD565,0xCBC14F15,0x889F3695",
      "freeroam_wanted=0",
      "players_only=1",
      "empty_world=1",
      "npc_sync=1",
      "npc_damage=1",
      "npc_outfit=1",
      "pause_block=1",
      "pause_keep_running=1",
      "pause_world_runs=1",
      "tags=1",
      "tag_range=150",
      "players_list=1",
      "players_key=F3",
      "menu_key=F2",
      "console=1",
      "console_key=F8",
      "voice=1",
      "voice_key=N",
      "voice_mode=ptt",
      "voice_hud=1",
      "voice_input_device="+voiceIn,
      "voice_output_device="+voiceOut,
      "notices=1",
      "personal_pages=1",
      "personal_dir="+personal,
      "theme=zalleza-theme",
    };
    // Written as UTF-8 without a byte-order mark.
    File.WriteAllLines(ini,lines,new System.Text.UTF8Encoding(false));
  }
  /// <summary>
  /// Records the runner in its build folder, copies the client mod files, falls back to the
  /// embedded script, then detects the hook loader and fills ModsDir, ModsInstalled,
  /// DetectedHookLoader and InstalledModsSummary. An empty argument keeps the ZallezaRoot already
  /// set.
  /// </summary>
  public void InstallClientMods(string zallezaRoot) {
    if(!String.IsNullOrEmpty(zallezaRoot))ZallezaRoot=zallezaRoot;
    if(String.IsNullOrEmpty(RuntimePath))return;
    string dir=Path.GetDirectoryName(RuntimePath);
    ModsDir=Path.Combine(dir,"mods");
    string zallezaMods=Path.Combine(ModsDir,"zalleza");
    string scriptsDir=Path.Combine(dir,"scripts");
    Directory.CreateDirectory(zallezaMods);
    Directory.CreateDirectory(scriptsDir);
    // The ZalleZa build folder of this family and version names the runner it was installed for.
    try { string build=ManagedFolder(BuildFamily,Version); Directory.CreateDirectory(build); File.WriteAllText(Path.Combine(build,"runner.txt"),RuntimePath); } catch(Exception) {}
    // With a null ZallezaRoot this becomes the relative path runtime\client-mods, which resolves
    // against the process's current directory.
    string repo=Path.Combine(ZallezaRoot??"","runtime","client-mods");
    int found=0;
    if(Directory.Exists(repo)) {
      string luau=Path.Combine(repo,"zalleza_online.luau");
      if(File.Exists(luau)) {
        foreach(string dirFile in new string[]{Path.Combine(scriptsDir,"zalleza_online.luau"),Path.Combine(zallezaMods,"zalleza_online.luau")}) {
          // Copies the script to scripts and to mods\zalleza only when the target is missing or
          // its SHA-256 differs.
          if(!File.Exists(dirFile)||Hash(luau)!=Hash(dirFile))File.Copy(luau,dirFile,true);
        }
        // found counts the source files present in the repo, whether or not a copy was needed.
        found++;
      }
      foreach(string asi in new string[]{"ZalleZa-Client.asi","vise-luau.asi","ViceHook.asi"}) {
        string src=Path.Combine(repo,asi);
        if(!File.Exists(src))continue;
        string dst=Path.Combine(ModsDir,asi);
        // Each .asi in the repo goes into mods, and an identical copy already there is left alone.
        if(!File.Exists(dst)||Hash(src)!=Hash(dst))File.Copy(src,dst,true);
        found++;
      }
    }
    // Embedded fallback
    if(found==0) {
      try{
        using(var stream=typeof(Vodka).Assembly.GetManifestResourceStream("zalleza_online.luau")) {
          if(stream!=null) {
            // Copy into memory first.
            byte[] payload;
            // The resource is read into memory once, so the same bytes can give the revision and
            // be written to both targets.
            using(var mem=new MemoryStream()) { stream.CopyTo(mem); payload=mem.ToArray(); }
            int srcRev=ReadModRev(System.Text.Encoding.UTF8.GetString(payload));
            // Always refresh outdated bundled copies: don't skip just because the file exists.
            foreach(string dst in new string[]{Path.Combine(scriptsDir,"zalleza_online.luau"),Path.Combine(zallezaMods,"zalleza_online.luau")}) {
              int dstRev=File.Exists(dst)?ReadModRev(File.ReadAllText(dst,System.Text.Encoding.UTF8)):-1;
              // Writes when the target is missing or its revision is not newer. For example, a
              // bundled rev 5 replaces rev 3 and rewrites rev 5, but keeps rev 7. A target without
              // the marker reads as 0 and is always replaced.
              if(!File.Exists(dst)||srcRev>=dstRev)File.WriteAllBytes(dst,payload);
            }
            found++;
          }
        }
      } catch(Exception){}
    }
    // Checked in priority order: the VIMP engine pair in mods, then the VISE trio, then the first
    // of the three .asi names found in mods or plugins.
    DetectedHookLoader=null;
    string pluginsDir=Path.Combine(dir,"plugins");
    if(File.Exists(Path.Combine(ModsDir,"vimp.asi"))&&File.Exists(Path.Combine(ModsDir,"ViceHook.dll")))DetectedHookLoader="ZalleZa Multiplayer Engine v0.3";
    else if(File.Exists(Path.Combine(dir,"xinput1_4.dll"))&&File.Exists(Path.Combine(dir,"vise_core.dll"))&&File.Exists(Path.Combine(pluginsDir,"vise-luau.asi")))DetectedHookLoader="VISE (vise-luau.asi)";
    else foreach(string asi in new string[]{"ZalleZa-Client.asi","vise-luau.asi","ViceHook.asi"}) if(File.Exists(Path.Combine(ModsDir,asi))||File.Exists(Path.Combine(pluginsDir,asi))){DetectedHookLoader=asi;break;}
    // Also true when vimp.asi or the scripts copy already exists, even if nothing was copied this
    // time.
    ModsInstalled=found>0||File.Exists(Path.Combine(ModsDir,"vimp.asi"))||File.Exists(Path.Combine(scriptsDir,"zalleza_online.luau"));
    // The summary text depends only on whether any loader was detected.
    InstalledModsSummary=DetectedHookLoader!=null?"Multiplayer ready ("+DetectedHookLoader+")":"Multiplayer hooks pending · Click Verify & Save Paths";
  }
  /// <summary>
  /// This is the same JSON file that WriteClientSessionConfig writes.
  /// </summary>
  public string ViseStoragePath() {
    if(String.IsNullOrEmpty(RuntimePath))return null;
    return Path.Combine(Path.GetDirectoryName(RuntimePath),"scripts",".data","zalleza_online.json");
  }
  /// <summary>
  /// Only builds the path; nothing here reads or creates the file.
  /// </summary>
  public string ViseNetBridgePath() {
    if(String.IsNullOrEmpty(RuntimePath))return null;
    return Path.Combine(Path.GetDirectoryName(RuntimePath),"scripts","zalleza_net_bridge.luau");
  }
  /// <summary>
  /// Writes the session to mods\zalleza\zalleza_client.ini and to scripts\.data\zalleza_online.json
  /// beside the runtime. Does nothing without a runtime.
  /// </summary>
  public void WriteClientSessionConfig(string serverName,string playerName,int bridgePort,string pedModel,double x,double y,double z,double h,int pingMs=0) {
    if(String.IsNullOrEmpty(RuntimePath))return;
    string dir=Path.GetDirectoryName(RuntimePath);
    string zalleza=Path.Combine(dir,"mods","zalleza");
    Directory.CreateDirectory(zalleza);
    // An empty ped model, or a_m_y_skater_01, is replaced by the fixed default model. Any other
    // value is used as given.
    string ped=(String.IsNullOrEmpty(pedModel)||String.Equals(pedModel,"a_m_y_skater_01",StringComparison.OrdinalIgnoreCase))?"a_m_m_aa_bigshot_beachpop_mixed_high_00":pedModel;
    string ini=Path.Combine(zalleza,"zalleza_client.ini");
    // Coordinates are formatted with the invariant culture, so the decimal separator is always
    // '.', for example 10.25.
    var iniLines=new string[]{
     "[ZalleZa]",
     "story_mode=0",
     "freeroam=1",
     "skip_intro=1",
     "bridge_host=127.0.0.1",
     "bridge_port="+bridgePort,
     "server_name="+serverName??"",
     "player_name="+playerName??"",
     "ped_model="+ped,
     "spawn_x="+x.ToString(System.Globalization.CultureInfo.InvariantCulture),
     "spawn_y="+y.ToString(System.Globalization.CultureInfo.InvariantCulture),
     "spawn_z="+z.ToString(System.Globalization.CultureInfo.InvariantCulture),
     "spawn_h="+h.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
    File.WriteAllLines(ini,iniLines);
    string stateDir=Path.Combine(dir,"scripts",".data");
    Directory.CreateDirectory(stateDir);
    string json=Path.Combine(stateDir,"zalleza_online.json");
    // JavaScriptSerializer comes from System.Web.Extensions; it writes the numbers and booleans
    // below as JSON values.
    var ser=new System.Web.Script.Serialization.JavaScriptSerializer();
    var payload=new System.Collections.Generic.Dictionary<string,object> {
     {"story_mode",false},
     {"freeroam",true},
     {"bridge_port",bridgePort},
     {"server_name",serverName??""},
     {"player_name",playerName??""},
     {"ped_model",ped},
     {"spawn_x",x},
     {"spawn_y",y},
     {"spawn_z",z},
     {"spawn_h",h},
     {"ping_ms",Math.Max(0,pingMs)},
    };
    // The JSON goes to a .tmp file first. File.Replace needs an existing target, so a first write
    // moves the file into place instead, and the null backup name means no backup file is kept.
    string tmp=json+".tmp";
    File.WriteAllText(tmp,ser.Serialize(payload),new System.Text.UTF8Encoding(false));
    if(File.Exists(json))File.Replace(tmp,json,null);
    else File.Move(tmp,json);
  }
  // --- UI settings ↔ Vodka config bridge ---------------------------------------------------

  static void CopyDirectoryContents(string srcDir,string dstDir,bool overwrite) {
    // Copies files recursively, one at a time. With overwrite false, files that already exist are
    // kept; a missing source does nothing.
    if(!Directory.Exists(srcDir))return;
    Directory.CreateDirectory(dstDir);
    foreach(string f in Directory.GetFiles(srcDir))
    { string d=Path.Combine(dstDir,Path.GetFileName(f)); if(overwrite||!File.Exists(d))File.Copy(f,d,true); }
    foreach(string sub in Directory.GetDirectories(srcDir))
      CopyDirectoryContents(sub,Path.Combine(dstDir,Path.GetFileName(sub)),overwrite);
  }
  /// <summary>Load Vodka UI config.</summary>
  static Dictionary<string,object> LoadVodkaLauncherConfig(string vodkaDir) {
    // Tries the config beside the runner first, then the roaming one, and returns the first that
    // parses to a non-null object. A parse exception ends the search and gives null, so the
    // roaming file is not tried after a broken local one.
    try {
      string roaming=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      foreach(string cand in new string[]{ Path.Combine(vodkaDir,"launcher-config.json"), Path.Combine(roaming,"app.jalnolin.vodka","launcher-config.json") }) {
        if(!File.Exists(cand))continue;
        var json=new System.Web.Script.Serialization.JavaScriptSerializer();
        var root=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(cand,System.Text.Encoding.UTF8));
        if(root!=null)return root;
      }
    } catch(Exception){}
    return null;
  }

  static Dictionary<string,object> ReadConfig(string path) {
    // Returns null for a missing file or a parse failure, so callers treat a broken config like an
    // absent one.
    try { return File.Exists(path)?new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(path,System.Text.Encoding.UTF8)):null; } catch(Exception){ return null; }
  }
  /// <summary>Write the ZalleZa settings (build, game) into the Vodka config, keeping Vodka's own keys.</summary>
  public void Save() {
    // Keeps every other top-level key and replaces the whole "zalleza" object. ConfigPath must be
    // set, which the three-argument constructor does.
    var root=ReadConfig(ConfigPath)??new Dictionary<string,object>();
    root["zalleza"]=new Dictionary<string,object>{ {"build",BuildFamily}, {"game",GameExePath} };
    Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
    // The file is written in one step as UTF-8 without a byte-order mark.
    File.WriteAllText(ConfigPath,new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(root),new System.Text.UTF8Encoding(false));
  }
  /// <summary>Older ZalleZa builds pointed Vodka's dataDir into ZalleZa's own folder.</summary>
  public static bool IsOldModdedConfig(string path) {
    // Reads paths.dataDir and tests, ignoring case, whether it starts with
    // LocalApplicationData\ZalleZa. A missing value gives false.
    string data=DictStr(SubDict(ReadConfig(path),"paths"),"dataDir");
    return data!=null&&data.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalleZa"),StringComparison.OrdinalIgnoreCase);
  }

  static Dictionary<string,object> SubDict(Dictionary<string,object> root,string key) {
    if(root==null||!root.ContainsKey(key))return null;
    // Gives null when the value is not an object, since JavaScriptSerializer turns JSON objects
    // into Dictionary<string,object>.
    return root[key] as Dictionary<string,object>;
  }
  static string DictStr(Dictionary<string,object> d,string key) {
    if(d==null||!d.ContainsKey(key)||d[key]==null)return null;
    // Formats with the invariant culture, so the number 1.5 becomes "1.5" and the boolean true
    // becomes "True". A blank result becomes null, and any other result is trimmed.
    string s=Convert.ToString(d[key],System.Globalization.CultureInfo.InvariantCulture);
    return String.IsNullOrWhiteSpace(s)?null:s.Trim();
  }
  static bool? DictBool(Dictionary<string,object> d,string key) {
    if(d==null||!d.ContainsKey(key)||d[key]==null)return null;
    // Convert.ToBoolean accepts booleans, the strings "true" and "false", and numbers (non-zero
    // means true). Anything else gives null, so the caller treats it as unset.
    try{return Convert.ToBoolean(d[key]);}catch{return null;}
  }

  /// <summary>
  /// Uses the first folder that exists: the config's paths.dataDir, data beside the runner, then
  /// the roaming app.jalnolin.vodka\data. Otherwise it returns LocalApplicationData\larp\data
  /// without checking it.
  /// </summary>
  static string ResolveVodkaDataDir(string vodkaDir,Dictionary<string,object> cfg) {
    var paths=SubDict(cfg,"paths");
    string fromCfg=DictStr(paths,"dataDir");
    if(!String.IsNullOrEmpty(fromCfg)&&Directory.Exists(fromCfg))return fromCfg;
    string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    string nextTo=Path.Combine(vodkaDir,"data");
    if(Directory.Exists(nextTo))return nextTo;
    string roaming=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    string jalnolin=Path.Combine(roaming,"app.jalnolin.vodka","data");
    if(Directory.Exists(jalnolin))return jalnolin;
    return Path.Combine(local,"larp","data");
  }
  /// <summary>
  /// Uses the same order as ResolveVodkaDataDir, with cacheDir and "cache" folders, and ends at
  /// LocalApplicationData\larp\cache.
  /// </summary>
  static string ResolveVodkaCacheDir(string vodkaDir,Dictionary<string,object> cfg) {
    var paths=SubDict(cfg,"paths");
    string fromCfg=DictStr(paths,"cacheDir");
    if(!String.IsNullOrEmpty(fromCfg)&&Directory.Exists(fromCfg))return fromCfg;
    string nextTo=Path.Combine(vodkaDir,"cache");
    if(Directory.Exists(nextTo))return nextTo;
    string roaming=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    string jalnolin=Path.Combine(roaming,"app.jalnolin.vodka","cache");
    if(Directory.Exists(jalnolin))return jalnolin;
    string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    return Path.Combine(local,"larp","cache");
  }

  /// <summary>
  /// Returns a ZalleZa online data dir seeded with the user's settings and profile folders.
  /// Catsaves and locks left by earlier sessions are removed.
  /// </summary>
  public string PrepareOnlineDataDirectory(string sourceDataDir=null,bool freshNoSaves=true) {
    // Always rebuilds LocalApplicationData\ZalleZa\online-data and returns that root. It copies
    // settings and profile folders from the source, deletes SARC* entries, *.inuse locks and temp,
    // and, when freshNoSaves is false, seeds the freeroam adapter.
    string local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    string zallezaRoot=Path.Combine(local,"ZalleZa","online-data");
    string playerDataRoot=Path.Combine(zallezaRoot,"7952987A");
    // A null or missing source falls back to LocalApplicationData\larp\data.
    string userData=String.IsNullOrEmpty(sourceDataDir)||!Directory.Exists(sourceDataDir)?Path.Combine(local,"larp","data"):sourceDataDir;
    string userPlayerData=Path.Combine(userData,"7952987A");
    // The same fixed folder name is used in the source and in the target.
    Directory.CreateDirectory(playerDataRoot);

    // Copy the user's settings.
    try {
      string userSettings=Path.Combine(userPlayerData,"settings.ini");
      string ourSettings=Path.Combine(playerDataRoot,"settings.ini");
      // The target settings.ini and settings.xml are overwritten when the source has them. Errors
      // are ignored.
      if(File.Exists(userSettings))File.Copy(userSettings,ourSettings,true);
      string userInis=Path.Combine(userPlayerData,"storage","settings","settings.xml");
      string ourInis=Path.Combine(playerDataRoot,"storage","settings","settings.xml");
      if(File.Exists(userInis)) {
        Directory.CreateDirectory(Path.GetDirectoryName(ourInis));
        File.Copy(userInis,ourInis,true);
      }
    } catch(Exception){}

    // Seed Player and SettingsProfileSettings folders, but never copy game/world progress.
    string ourDir=Path.Combine(playerDataRoot,"saves","0009000000000001","00000000-0000-0000-0000-00007952987a");
    string userDir=Path.Combine(userPlayerData,"saves","0009000000000001","00000000-0000-0000-0000-00007952987a");
    Directory.CreateDirectory(ourDir);
    try {
      if(Directory.Exists(userDir)) {
        foreach(string sub in Directory.GetDirectories(userDir)) {
          string name=Path.GetFileName(sub);
          // Only Player~ and SettingsProfileSettings~ folders are copied, with overwrite, so other
          // save folders in the source never reach the target.
          if(name.StartsWith("Player~",StringComparison.OrdinalIgnoreCase)
             || name.StartsWith("SettingsProfileSettings~",StringComparison.OrdinalIgnoreCase))
            CopyDirectoryContents(sub,Path.Combine(ourDir,name),true);
        }
      }
    } catch(Exception){}
    // Never let a prior crash's catsave and its lock survive into a new join.
    try {
      // The cleanup runs after the profile copy and before adapter seeding, so the adapter added
      // below is not deleted again.
      foreach(string dir in Directory.GetDirectories(ourDir,"SARC*"))
        Directory.Delete(dir,true);
      foreach(string file in Directory.GetFiles(ourDir,"SARC*")) File.Delete(file);
      foreach(string file in Directory.GetFiles(ourDir,"*.inuse"))
        File.Delete(file);
      string temporary=Path.Combine(playerDataRoot,"temp");
      // The whole temp folder under the player data root is removed; errors in this cleanup are
      // ignored.
      if(Directory.Exists(temporary))Directory.Delete(temporary,true);
    } catch(Exception){}

    // Without fresh saves, seed the freeroam save adapter.
    if(!freshNoSaves) {
      string root=!String.IsNullOrEmpty(ZallezaRoot)?ZallezaRoot:AppDomain.CurrentDomain.BaseDirectory;
      string adapterZip=Path.Combine(root,"runtime","game-adapters","gta6-freeroam-save","freeroam-sarc0015.zip");
      string adapterDir=Path.Combine(root,"runtime","game-adapters","gta6-freeroam-save","SARC0015~f3ad35e1a05a7da0");
      // When neither the adapter zip nor the folder exists under root, the embedded resource is
      // written to LocalApplicationData\ZalleZa and used from there.
      if(!File.Exists(adapterZip)&&!Directory.Exists(adapterDir)) {
        try {
          using(var stream=typeof(Vodka).Assembly.GetManifestResourceStream("freeroam-sarc0015.zip")) {
            if(stream!=null) {
              string cached=Path.Combine(local,"ZalleZa","freeroam-sarc0015.zip");
              Directory.CreateDirectory(Path.GetDirectoryName(cached));
              using(var output=File.Create(cached))stream.CopyTo(output);
              adapterZip=cached;
            }
          }
        } catch(Exception){}
      }
      // The zip takes precedence over the folder. This step is not inside a try, so an extraction
      // error reaches the caller.
      if(File.Exists(adapterZip))
        System.IO.Compression.ZipFile.ExtractToDirectory(adapterZip,ourDir);
      else if(Directory.Exists(adapterDir))
        CopyDirectoryContents(adapterDir,Path.Combine(ourDir,"SARC0015~f3ad35e1a05a7da0"),true);
    }
    return zallezaRoot;
  }
  /// <summary>Spawn GTA VI through the Vodka runtime, in VIMP multiplayer mode when its engine
  /// is installed and an endpoint is given.</summary>
  public System.Diagnostics.Process LaunchGame(string consoleModel,string serverName,string playerName,int bridgePort,string vimpEndpoint=null) {
    // Refuses to start without the game exe and the runtime, then refuses again when a fresh
    // Inspect gives a different Stamp. Both checks throw before any file is changed.
    if (!CanJoin) throw new InvalidOperationException("GTA VI executable or Vodka runtime is missing.");
    if (Inspect(FileName, GameExePath).Stamp != Stamp) throw new InvalidDataException("Vodka files changed on disk.");
    string dir=Path.GetDirectoryName(RuntimePath);
    // cfg may be null. SubDict, DictStr and DictBool all accept null, so every launch option then
    // keeps its default.
    var cfg=LoadVodkaLauncherConfig(dir);
    var paths=SubDict(cfg,"paths");
    var launch=SubDict(cfg,"launch");
    // VIMP mode needs both a non-blank endpoint and mods\vimp.asi. Without either, any backed-up
    // VISE hooks are restored.
    bool vimpMode=!String.IsNullOrWhiteSpace(vimpEndpoint)&&File.Exists(Path.Combine(dir,"mods","vimp.asi"));
    if(vimpMode) {
      StageVimpMode(true);
      WriteVimpConfig(vimpEndpoint,playerName);
      // The player's old VIMP log is deleted so each session starts a new one, and errors are
      // ignored.
      try{ string vimpLog=VimpLogPath(playerName); if(!String.IsNullOrEmpty(vimpLog)&&File.Exists(vimpLog))File.Delete(vimpLog); }catch{}
    } else {
      RestoreViseBackup();
    }

    string consoleDefault=DictStr(launch,"console");
    // The config's launch.console wins. Otherwise only the exact value "series-x" is kept, and
    // anything else becomes "series-s".
    string console=!String.IsNullOrEmpty(consoleDefault)?consoleDefault:(consoleModel=="series-x"?"series-x":"series-s");

    string dataDir=ResolveVodkaDataDir(dir,cfg);
    // Returns the online-data root, which is passed on below as LARP_DATA_DIR.
    string saveDir=PrepareOnlineDataDirectory(dataDir,vimpMode);
    string cacheDir=ResolveVodkaCacheDir(dir,cfg);

    var psi=new System.Diagnostics.ProcessStartInfo(RuntimePath);
    // For example: run "C:\G\game_scarlett_master.exe" --execute --console series-s, with " --
    // -skipToIIS" added in VIMP mode. Only the game path is quoted.
    psi.Arguments="run \""+GameExePath+"\" --execute --console "+console+(vimpMode?" -- -skipToIIS":"");
    psi.WorkingDirectory=dir;
    psi.UseShellExecute=false;
    psi.CreateNoWindow=true; psi.WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden;
    // Output and error are redirected, so reading them is left to the caller of the returned
    // Process.
    psi.RedirectStandardOutput=true; psi.RedirectStandardError=true;
    // LARP_GAME_DIR selects the already-verified Xbox game folder.
    psi.EnvironmentVariables["LARP_GAME_DIR"]=GameDir;
    // The data and cache variables are set only when those folders exist.
    if(Directory.Exists(saveDir))psi.EnvironmentVariables["LARP_DATA_DIR"]=saveDir;
    if(Directory.Exists(cacheDir))psi.EnvironmentVariables["LARP_CACHE_DIR"]=cacheDir;

    if(vimpMode) {
      // Deletes boot-state.txt and zalleza-fastboot.log in the data folder before each VIMP
      // launch, and ignores errors.
      try{var bootState=Path.Combine(saveDir,"boot-state.txt");if(File.Exists(bootState))File.Delete(bootState);var fastbootLog=Path.Combine(saveDir,"zalleza-fastboot.log");if(File.Exists(fastbootLog))File.Delete(fastbootLog);}catch(Exception){}
      psi.EnvironmentVariables["LARP_MP"]="0";
      psi.EnvironmentVariables["LARP_MOUSE_RAW_THREAD"]="0";
      psi.EnvironmentVariables["LARP_LMB_MELEE"]="1";
      psi.EnvironmentVariables["ZALLEZA_FASTBOOT"]="1";
      psi.EnvironmentVariables["ZALLEZA_DATA_DIR"]=saveDir;
      // The spawn position is a fixed string of x, y and z values.
      psi.EnvironmentVariables["ZALLEZA_SPAWN_POS"]="-2309.5,-718.0,10.25";
      psi.EnvironmentVariables["VIMP_SERVER"]=vimpEndpoint.Trim();
      if(!String.IsNullOrWhiteSpace(playerName))psi.EnvironmentVariables["VIMP_NAME"]=playerName.Trim();
      psi.EnvironmentVariables["VIMP_FREEROAM"]="1";
      string vimpCache=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZalleZa","vimp-cache");
      Directory.CreateDirectory(vimpCache);
      psi.EnvironmentVariables["VIMP_CACHE_DIR"]=vimpCache;
      psi.EnvironmentVariables["VIMP_PERSONAL_DIR"]=EnsureZallezaInGameTheme();
      psi.EnvironmentVariables["VIMP_THEME"]="zalleza-theme";
      string nuiHost=Path.Combine(dir,"mods","vimp-nui","vimp.exe");
      if(File.Exists(nuiHost))psi.EnvironmentVariables["VIMP_NUI_HOST"]=nuiHost;
    }

    { string res=DictStr(launch,"resolution"); if(!String.IsNullOrEmpty(res)&&!String.Equals(res,"default",StringComparison.OrdinalIgnoreCase))psi.EnvironmentVariables["LARP_RESOLUTION"]=res; }
    // The launch options below are copied from the config only when present. "default", "auto" and
    // "off" mean the variable is left unset.
    psi.EnvironmentVariables["LARP_SKIP_INTRO"]="1";
    { string rt=DictStr(launch,"rt"); if(!String.IsNullOrEmpty(rt)&&!String.Equals(rt,"default",StringComparison.OrdinalIgnoreCase))psi.EnvironmentVariables["LARP_RT"]=rt; }
    { string preset=DictStr(launch,"dlssPreset"); if(!String.IsNullOrEmpty(preset)&&!String.Equals(preset,"default",StringComparison.OrdinalIgnoreCase))psi.EnvironmentVariables["LARP_DLSS_PRESET"]=preset; }
    { string int8=DictStr(launch,"dlssInt8"); if(!String.IsNullOrEmpty(int8)&&!String.Equals(int8,"off",StringComparison.OrdinalIgnoreCase))psi.EnvironmentVariables["LARP_DLSS_INT8"]=int8; }
    { string workers=DictStr(launch,"subrenderWorkers"); if(!String.IsNullOrEmpty(workers))psi.EnvironmentVariables["LARP_SUBRENDER_WORKERS"]=workers; }
    { string budget=DictStr(launch,"streamBudget"); if(!String.IsNullOrEmpty(budget))psi.EnvironmentVariables["LARP_STREAM_BUDGET"]=budget; }
    { string cards=DictStr(launch,"cardBudget"); if(!String.IsNullOrEmpty(cards))psi.EnvironmentVariables["LARP_CARD_BUDGET"]=cards; }
    { string mips=DictStr(launch,"keptMipsMb"); if(!String.IsNullOrEmpty(mips))psi.EnvironmentVariables["LARP_KEPT_MIPS_MB"]=mips; }
    { string mipBias=DictStr(launch,"mipBias"); if(!String.IsNullOrEmpty(mipBias))psi.EnvironmentVariables["LARP_MIP_BIAS"]=mipBias; }
    { string cacheGb=DictStr(launch,"dstorageCacheGb"); if(!String.IsNullOrEmpty(cacheGb))psi.EnvironmentVariables["LARP_DSTORAGE_CACHE_GB"]=cacheGb; }

    // ultrawide, lazyPipelines, perfOverlay and weatherFix are set only when true. allowTearing,
    // vsync and asyncCompute pass "1" or "0" whenever the config has a value.
    bool? ultra=DictBool(launch,"ultrawide"); if(ultra==true)psi.EnvironmentVariables["LARP_ULTRAWIDE"]="1";
    bool? tear=DictBool(launch,"allowTearing"); if(tear.HasValue)psi.EnvironmentVariables["LARP_ALLOW_TEARING"]=tear.Value?"1":"0";
    bool? vsyncCfg=DictBool(launch,"vsync"); if(vsyncCfg.HasValue)psi.EnvironmentVariables["LARP_VSYNC"]=vsyncCfg.Value?"1":"0";
    bool? asyncC=DictBool(launch,"asyncCompute"); if(asyncC.HasValue)psi.EnvironmentVariables["LARP_ASYNC_COMPUTE"]=asyncC.Value?"1":"0";
    bool? lazy=DictBool(launch,"lazyPipelines"); if(lazy==true)psi.EnvironmentVariables["LARP_LAZY_PIPELINES"]="1";
    bool? perf=DictBool(launch,"perfOverlay"); if(perf==true)psi.EnvironmentVariables["LARP_PERF_OVERLAY"]="1";
    psi.EnvironmentVariables["LARP_HIDE_PIPELINE_BANNER"]="1";
    bool? weather=DictBool(launch,"weatherFix"); if(weather==true)psi.EnvironmentVariables["LARP_WEATHER_FIX"]="1";
    { string langCfg=DictStr(launch,"gameLanguage"); if(!String.IsNullOrEmpty(langCfg)&&!String.Equals(langCfg,"auto",StringComparison.OrdinalIgnoreCase))psi.EnvironmentVariables["LARP_GAME_LANGUAGE"]=langCfg; }

    { string binds=DictStr(paths,"bindings"); if(!String.IsNullOrEmpty(binds)&&File.Exists(binds))psi.EnvironmentVariables["LARP_BINDINGS"]=binds; }
    { string shaders=DictStr(paths,"shaderReplace"); if(!String.IsNullOrEmpty(shaders)&&Directory.Exists(shaders))psi.EnvironmentVariables["LARP_SHADER_REPLACE"]=shaders; }

    // Bundled upscaler folders.
    string bundledDlss=Path.Combine(dir,"dlss");
    // Each bundled upscaler folder is passed only when it exists beside the runtime.
    string bundledSl=Path.Combine(dir,"streamline");
    string mfgPath=DictStr(launch,"mfgUnlocker");
    // Without a configured path, the unlocker is looked for at mfg\MFGUnlocker.dll beside the
    // runtime.
    if(String.IsNullOrEmpty(mfgPath))mfgPath=Path.Combine(dir,"mfg","MFGUnlocker.dll");
    string bundledFsr=Path.Combine(dir,"fsr");
    string bundledXeSS=Path.Combine(dir,"xess");
    if(Directory.Exists(bundledDlss))psi.EnvironmentVariables["LARP_DLSS_PATH"]=bundledDlss;
    if(Directory.Exists(bundledSl))psi.EnvironmentVariables["LARP_STREAMLINE_DIR"]=bundledSl;
    bool? mfgCfg=DictBool(launch,"useMfgUnlocker");
    // Requires both launch.useMfgUnlocker to be true and the file to exist.
    if(mfgCfg==true&&File.Exists(mfgPath))psi.EnvironmentVariables["LARP_MFG_UNLOCKER"]=mfgPath;
    if(Directory.Exists(bundledFsr))psi.EnvironmentVariables["LARP_FSR_PATH"]=bundledFsr;
    if(Directory.Exists(bundledXeSS))psi.EnvironmentVariables["LARP_XESS_PATH"]=bundledXeSS;

    // Multiplayer identity for bridge
    if(bridgePort>0)psi.EnvironmentVariables["ZALLEZA_BRIDGE_PORT"]=bridgePort.ToString();
    // The bridge port is passed only when positive, and the server and player names only when
    // non-empty.
    if(!String.IsNullOrEmpty(serverName))psi.EnvironmentVariables["ZALLEZA_SERVER_NAME"]=serverName;
    if(!String.IsNullOrEmpty(playerName))psi.EnvironmentVariables["ZALLEZA_PLAYER_NAME"]=playerName;
    // The returned Process has redirected streams and a hidden window; this method does not wait
    // for it.
    return Process.Start(psi);
  }
 }
}
