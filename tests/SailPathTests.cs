/*
 * Exercises the SailPath form and its static Settings method through reflection. A Python portal
 * process is started once, on a free loopback port, and its URL is published in SAILPATH_PORTAL
 * before any test runs. Profile tests render settings text and parse its AllowedIPs lines to
 * compare rule and global routing. Window tests set the working directory, create the form, type a
 * code and invoke Change. They then pump the message loop until the returned task completes and
 * read the status label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class SailPathTests {
const BindingFlags Any=BindingFlags.NonPublic|BindingFlags.Static|BindingFlags.Instance;
/// <summary>
/// Declared before Portal on purpose: static initializers run in text order, and StartPortal needs
/// this path as the script's working directory.
/// </summary>
static readonly string Stubs=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../stubs"));
static readonly string Portal=StartPortal();
static readonly Type App=Type.GetType("SailPath, SailPath");

/// <summary>
/// Binding to port 0 lets the OS choose a free port. The listener is stopped at once so that the
/// Python process can bind that port itself.
/// </summary>
static string StartPortal(){var l=new TcpListener(IPAddress.Loopback,0);l.Start();int port=((IPEndPoint)l.LocalEndpoint).Port;l.Stop();
var p=Process.Start(new ProcessStartInfo("python3","portal.py "+port){WorkingDirectory=Stubs,UseShellExecute=false,RedirectStandardOutput=true});
// The portal's first stdout line is its base URL. The trailing slash is trimmed so that
// Portal+"/api/profile" has a single slash.
AppDomain.CurrentDomain.DomainUnload+=(s,e)=>p.Kill();var url=p.StandardOutput.ReadLine().TrimEnd('/');Environment.SetEnvironmentVariable("SAILPATH_PORTAL",url);return url;}
/// <summary>
/// Builds a complete profile. Passing a field replaces that single entry, so each refusal test
/// changes exactly one value.
/// </summary>
static Dictionary<string,string> Profile(string field=null,string value=null){var o=new Dictionary<string,string>{{"private",Convert.ToBase64String(new byte[32])},{"public",Convert.ToBase64String(new byte[32])},{"address","10.89.0.7"},{"endpoint","203.0.113.10:51820"}};if(field!=null)o[field]=value;return o;}
/// <summary>
/// Rethrows the inner exception so that tests assert on the real type and message rather than the
/// reflection wrapper.
/// </summary>
static string Settings(Dictionary<string,string> o,bool global){try{return (string)App.GetMethod("Settings",Any).Invoke(null,new object[]{o,global});}catch(TargetInvocationException e){throw e.InnerException;}}
/// <summary>
/// 13 is the length of "AllowedIPs = ". Each line becomes one array of its comma-separated ranges.
/// </summary>
static string[][] Allowed(string cfg){return cfg.Split('\n').Where(l=>l.StartsWith("AllowedIPs = ")).Select(l=>l.Substring(13).TrimEnd('\r').Split(new[]{", "},0)).ToArray();}
static string Refused(Dictionary<string,string> o){return Assert.ThrowsAny<Exception>(()=>Settings(o,false)).Message;}
static Form Window(string dir){Directory.SetCurrentDirectory(dir);return (Form)Activator.CreateInstance(App,true);}
static T Field<T>(Form f,string name){return (T)App.GetField(name,Any).GetValue(f);}
static Task Start(Form f,bool on,string code=""){Field<TextBox>(f,"code").Text=code;return (Task)App.GetMethod("Change",Any).Invoke(f,new object[]{on});}
/// <summary>
/// DoEvents lets continuations queued to the UI thread run. Without it, a task resuming on the
/// form's context would never complete.
/// </summary>
static string Wait(Form f,Task t){while(!t.IsCompleted)Application.DoEvents();return Field<Label>(f,"status").Text;}
static string Connect(string dir,string code){using(var f=Window(dir))return Wait(f,Start(f,true,code));}
static string Code(){return Regex.Match(new WebClient{Encoding=System.Text.Encoding.UTF8}.DownloadString(Portal+"/"),"<code>(.+?)</code>").Groups[1].Value;}
/// <summary>
/// A null argument leaves no WireGuard folder. Otherwise the given script is written as
/// WireGuard/wireguard.exe and marked executable.
/// </summary>
static string Folder(string wireguard){var d=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Path.GetRandomFileName())).FullName;if(wireguard!=null){var wg=Path.Combine(Directory.CreateDirectory(Path.Combine(d,"WireGuard")).FullName,"wireguard.exe");File.WriteAllText(wg,wireguard);Process.Start("chmod","+x "+wg).WaitForExit();}return d;}

[Fact] public void RuleAndGlobalModes(){
// Every AllowedIPs line except the last holds exactly 20 ranges, and the last takes the remainder.
var rule=Allowed(Settings(Profile(),false));Assert.All(rule.Take(rule.Length-1),l=>Assert.Equal(20,l.Length));
Assert.Equal(File.ReadAllLines(Path.Combine(Stubs,"../src/rules")).Concat(new[]{"::/1","8000::/1"}),rule.SelectMany(l=>l));
Assert.Equal(new[]{"0.0.0.0/0","::/0"},Allowed(Settings(Profile(),true)).Single());}

[Fact] public void BadProfilesAreRefused(){
Assert.Equal("节点密钥格式错误。",Refused(Profile("public","AAAA=")));
Assert.Equal("设备地址无效。",Refused(Profile("address","10.90.0.7")));
Assert.Equal("设备地址无效。",Refused(Profile("endpoint","203.0.113.11:51820")));
// Removing endpoint surfaces a KeyNotFoundException even in global mode, rather than a user-facing
// message.
var o=Profile();o.Remove("endpoint");Assert.IsType<KeyNotFoundException>(Assert.ThrowsAny<Exception>(()=>Settings(o,true)));}

[Fact] public void ConnectAndDisconnect(){
string code=Code(),service=Path.Combine(Stubs,"services","WireGuardTunnel$SailPath");var w=new WebClient();w.Headers["Authorization"]="Bearer "+code;
using(var f=Window(Stubs)){
Assert.Equal("隧道已开启。切换模式前请先断开。",Wait(f,Start(f,true,code)));var cfg=File.ReadAllText(service);
// The tunnel address must match the one the portal assigns to this code, and the routes must equal
// the rule-mode output.
Assert.Contains("Address = "+Regex.Match(w.DownloadString(Portal+"/api/profile"),@"10\.89\.0\.\d+").Value+"/32,",cfg);Assert.Equal(Allowed(Settings(Profile(),false)),Allowed(cfg));
Assert.Equal("尚未连接。首次连接时将安装 WireGuard 驱动程序。",Wait(f,Start(f,false)));Assert.False(File.Exists(service)||File.Exists(Path.Combine(Stubs,"SailPath Client","SailPath.conf")));}}

[Fact] public void ConnectFailures(){
Assert.Equal("请输入会员中心生成的完整设备码。",Connect(Stubs,Code().Substring(1)));
Assert.Equal("无法取得配置，请检查设备码、套餐与域名连接。",Connect(Stubs,new string('a',43)));
// The wireguard.exe script exits with 1. The status reports that code, and no SailPath.conf may
// remain.
var d=Folder("#!/bin/sh\nexit 1\n");Assert.Equal("系统组件返回 1。",Connect(d,Code()));Assert.False(File.Exists(Path.Combine(d,"SailPath Client","SailPath.conf")));
// With no wireguard.exe in the folder, connecting reaches the installer check against this corrupt
// file, which is deleted again in finally.
var msi=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"wireguard-amd64.msi");File.WriteAllText(msi,"not the installer");
try{Assert.Equal("WireGuard 安装包校验失败。",Connect(Folder(null),Code()));}finally{File.Delete(msi);}}

[Fact] public void ClosingIsRefusedWhileConnecting(){
// Closing while the connect task is pending leaves the form visible. Once the task finishes, Close
// disposes it.
using(var f=Window(Stubs)){f.Show();var t=Start(f,true,new string('a',43));f.Close();Assert.True(f.Visible);Wait(f,t);f.Close();Assert.True(f.IsDisposed);}}
}
