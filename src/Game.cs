/*
 * Opens a WebSocket to the game world, sends a join message with the ticket, then loops receiving
 * JSON messages until cancelled, closed or an error arrives. A "welcome" message stores the player's id
 * and starts the input timer; each "state" message is kept and redrawn onto the canvas. Input and
 * Play share one socket, serializer and cancellation source, so input is only sent once the timer
 * is started after welcome. Closing the window stops the timer, cancels pending calls and aborts
 * the socket.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace ZalleZa {public sealed class Game:View{readonly Canvas scene=new Canvas{Width=1280,Height=720};readonly BitmapImage sprite=Art("skiff",126);
readonly TextBlock status=Txt("",15,Accent,true);readonly ClientWebSocket socket=new ClientWebSocket();readonly CancellationTokenSource cancel=new CancellationTokenSource();readonly System.Web.Script.Serialization.JavaScriptSerializer json=new System.Web.Script.Serialization.JavaScriptSerializer();
/// <summary>
/// The 50 ms tick sends about 20 input messages a second; the sending flag skips a tick while the
/// previous send is still pending.
/// </summary>
readonly DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(50)};internal State lastState;int seq;bool sending;string me;
internal Task Probe(Grant grant){return Play(new Uri(grant.url),grant);}
internal void StopProbe(){timer.Stop();cancel.Cancel();socket.Abort();socket.Dispose();}
public Game(Grant pass,string name){Title="ZalleZa   /   "+name;Width=1080;Height=710;MinWidth=620;MinHeight=460;var uri=new Uri(pass.url);var gameWorld=uri.AbsolutePath=="/world"||uri.AbsolutePath.StartsWith("/ws/");if((uri.Scheme!="ws"&&uri.Scheme!="wss")||!gameWorld||pass.version!=1)throw new InvalidOperationException();scene.Background=new ImageBrush(Art("rift",1440)){Stretch=Stretch.UniformToFill};var root=new DockPanel();var top=Gap(Ends(Row(Logo(1),Gap(Txt("Meridian   /   Sandbox",16,White,true),24)),Btn("Leave",()=>Close(),false)),20,10,20,10);DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);var bottom=Gap(Ends(Txt("WASD or arrows   /   Collect the energy cores",14,White,false),status),20,12,20,12);DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);root.Children.Add(new Viewbox{Child=scene,Stretch=Stretch.Uniform});Content=root;KeyDown+=(s,e)=>{if(e.Key==Key.Escape)Close();};timer.Tick+=async(s,e)=>await Input();Closed+=(s,e)=>{timer.Stop();cancel.Cancel();socket.Abort();socket.Dispose();};Loaded+=async(s,e)=>{try{await Play(uri,pass);}catch{Close();}};}
Task Send(object msg){return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json.Serialize(msg))),WebSocketMessageType.Text,true,cancel.Token);}
/// <summary>
/// Returns false while the window is inactive, so an unfocused window sends zero movement.
/// </summary>
bool Held(Key a,Key b){return IsActive&&(Keyboard.IsKeyDown(a)||Keyboard.IsKeyDown(b));}
async Task Input(){if(sending)return;sending=true;
// Each axis subtracts opposite keys: D alone gives x = 1 - 0 = 1, A with D gives 0, and W gives y
// = -1 because screen y grows downward. A failed send stops the timer.
try{await Send(new{type="input",seq=++seq,x=(Held(Key.D,Key.Right)?1:0)-(Held(Key.A,Key.Left)?1:0),y=(Held(Key.S,Key.Down)?1:0)-(Held(Key.W,Key.Up)?1:0)});}
catch{timer.Stop();}finally{sending=false;}}
async Task Play(Uri uri,Grant pass){status.Text="Connecting…";
try{socket.Options.Proxy=null;
// The 6000 ms token only bounds the connect; receives use the long-lived cancel token.
using(var connectTimeout=new CancellationTokenSource(6000))await socket.ConnectAsync(uri,connectTimeout.Token);
// Fragments are appended into one 16384-byte buffer until EndOfMessage; a message that fills it
// throws.
await Send(new{type="join",ticket=pass.ticket,version=1});var data=new byte[16384];while(!cancel.IsCancellationRequested){int at=0;while(true){if(at>=data.Length)throw new InvalidOperationException();var result=await socket.ReceiveAsync(new ArraySegment<byte>(data,at,data.Length-at),cancel.Token);if(result.MessageType==WebSocketMessageType.Close)return;at+=result.Count;if(result.EndOfMessage)break;}
// If the window isn't visible and nothing was cancelled, a failure is rethrown to the caller;
// otherwise it reads "Connection lost". Afterwards, a status with "/" (the Paint text) becomes
// "Disconnected".
var msg=json.Deserialize<State>(Encoding.UTF8.GetString(data,0,at));if(msg.type=="welcome"){me=msg.id;timer.Start();}if(msg.type=="state"){lastState=msg;Paint(msg);}if(msg.type=="error"){status.Text=msg.error;break;}}}
catch(Exception ex){if(!IsVisible&&!cancel.IsCancellationRequested)throw new InvalidOperationException("Native client",ex);status.Text="Connection lost";}
finally{timer.Stop();if(status.Text.Contains("/"))status.Text="Disconnected";}}
void Place(UIElement view,double x,double y){Canvas.SetLeft(view,x);Canvas.SetTop(view,y);scene.Children.Add(view);}
/// <summary>
/// The scene is rebuilt from scratch on every state.
/// </summary>
void Paint(State msg){scene.Children.Clear();
// The diamond spans 24 by 32 units, so offsetting by 12 and 16 centres it on the core.
foreach(var core in msg.cores){var energy=new Polygon{Points=new PointCollection{new Point(12,0),new Point(23,16),new Point(12,32),new Point(1,16)},Fill=B("#9958FF"),Stroke=B("#F3DFFF"),StrokeThickness=2,Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=18,Color=Colors.MediumPurple,ShadowDepth=0}};Place(energy,core.x-12,core.y-16);}
// The heading in radians becomes degrees for RotateTransform. The 220-wide tag is clamped to x
// between 0 and 1060, keeping it inside the 1280 canvas, and sits 58 above the ship unless y is
// under 66, then 32 below.
foreach(var p in msg.players){var skiff=new Image{Source=sprite,Width=62,Height=62,RenderTransformOrigin=new Point(.5,.5),RenderTransform=new RotateTransform(p.a*180/Math.PI)};Place(skiff,p.x-31,p.y-31);var tag=Txt(p.name+"   "+p.score,17,p.id==me?Cyan:White,true);tag.TextAlignment=TextAlignment.Center;tag.Width=220;Place(tag,Math.Max(0,Math.Min(1060,p.x-110)),p.y<66?p.y+32:p.y-58);}status.Text=msg.players.Length+"  /  Score "+msg.players.Where(p=>p.id==me).Sum(p=>p.score);}
public class Pilot {public string id;public string name;public double x;public double y;public double a;public int score;}
public class Core {public int x;public int y;}
public class State {public string type;public string id;public string error;public Pilot[] players;public Core[] cores;}}}
