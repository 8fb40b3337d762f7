/*
 * Checks the launcher path and optional game path off the UI thread. Unless qa is set, it then
 * installs the client if needed, installs mods and prepares the online data directory, moving a
 * progress bar through four steps. On success it stores the result, saves and opens the next page.
 * On failure it shows a hint. The checking flag and read-only inputs block a second run until the
 * finally block releases them.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using System.Windows.Threading;

namespace ZalleZa
{
public partial class Launcher : View
{
async Task Try(string previous,bool showProgress)
{
// A call made while a check is running returns at once and leaves the controls as they are.
if(checking)return;checking=true;next.IsEnabled=false;path.IsReadOnly=true;if(gamePath!=null)gamePath.IsReadOnly=true;
// The text is read here on the UI thread, because WPF controls can't be read from inside Task.Run.
var input=path.Text;var gameInput=gamePath!=null?gamePath.Text:"";

try{
if(!qa&&showProgress&&installBarWrap!=null){SetInstallProgress(0.16,"Step 1/4 · Verifying GTA VI 1.0.2.1 & Vodka runtime…");await Task.Delay(200);}
var result=await Task.Run(()=>Vodka.Inspect(input,string.IsNullOrWhiteSpace(gameInput)?null:gameInput));
// A stamp that differs from the previous one stops the run, and finally still unlocks the inputs.
if(previous!=null&&previous!=result.Stamp){hint.Text="Files changed. Review the path before continuing.";hint.Foreground=B(Gold);return;}
if(!qa){
if(result.NeedsVimpClient()){
if(showProgress&&installBarWrap!=null)SetInstallProgress(0.22,"Step 2/4 · Installing ZalleZa multiplayer engine…");
// BeginInvoke moves progress updates onto the UI thread. It maps p from 0–1 onto 0.22–0.64, so
// p=0.5 gives 0.43.
await result.EnsureVimpClientAsync(api.Origin,(double p,string msg)=>{if(showProgress&&installBarWrap!=null)Dispatcher.BeginInvoke(new Action(()=>SetInstallProgress(0.22+0.42*p,"Step 2/4 · "+msg)));});
}else if(showProgress&&installBarWrap!=null){
SetInstallProgress(0.62,"Step 2/4 · ZalleZa multiplayer engine verified.");await Task.Delay(160);
}
if(showProgress&&installBarWrap!=null){SetInstallProgress(0.76,"Step 3/4 · Configuring ZalleZa Online & Vice City world hooks…");
await Task.Delay(200);}
await Task.Run(()=>result.InstallClientMods(AppDomain.CurrentDomain.BaseDirectory));
if(showProgress&&installBarWrap!=null){SetInstallProgress(0.92,"Step 4/4 · Preparing isolated Vice City freeroam profile…");
await Task.Delay(200);}
await Task.Run(()=>result.PrepareOnlineDataDirectory(null,true));
if(showProgress&&installBarWrap!=null){SetInstallProgress(1.0,"✓ Installation complete! Launching ZalleZa…");await Task.Delay(320);}
}
vodka=result;Save();
if(qa)ListPage();else HomePage();await Fetch(true);
}catch(Exception ex){
// In qa mode, when the file exists, the error goes back to the caller instead of becoming a hint.
if(qa&&File.Exists(input))throw;
if(installBarWrap!=null){installBarWrap.Visibility=Visibility.Collapsed;if(installStepTxt!=null)installStepTxt.Text="";}
hint.Text=ex is UnauthorizedAccessException?"Check permissions for this file or settings folder.":"Select a valid vodka-launcher.exe next to vodka.exe (and valid GTA VI folder if specified).";
hint.Foreground=B(Gold);
}finally{checking=false;next.IsEnabled=true;path.IsReadOnly=false;if(gamePath!=null)gamePath.IsReadOnly=false;}
}
}
}
