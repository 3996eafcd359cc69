/*
 * Runs a single-instance WinForms client that turns one WireGuard tunnel service on or off. On
 * connect, the device code is sent as a bearer token to the portal, the returned profile is
 * checked and turned into a WireGuard config, and that config is written to an admin-only folder
 * and installed as a service, first installing WireGuard from the bundled MSI if it is missing. On
 * disconnect, the service is uninstalled and the config deleted. The shared busy flag and the
 * service status decide which controls are enabled and whether the window may close.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The service name is WireGuard's service prefix plus the tunnel name, and that name comes from
/// SailPath.conf, which is why uninstall passes just SailPath.
/// </summary>
class SailPath : Form {
const string Service = "WireGuardTunnel$SailPath";
readonly TextBox code = new TextBox{UseSystemPasswordChar=true,Width=356};
readonly ComboBox mode = new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=356};
readonly Button start=new Button{Text="连接",AutoSize=true},stop=new Button{Text="断开",AutoSize=true};
readonly Label status=new Label{AutoSize=true,MaximumSize=new System.Drawing.Size(355,0)};
bool busy;
static readonly string ProgramRoot=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
static readonly string Wg=Path.Combine(ProgramRoot,"WireGuard","wireguard.exe");
static readonly string DirectoryName=Path.Combine(ProgramRoot,"SailPath Client");
static readonly string Config=Path.Combine(DirectoryName,"SailPath.conf");
static readonly string Portal=Environment.GetEnvironmentVariable("SAILPATH_PORTAL")??"https://portal.example";

SailPath(){
Text="帆径 SailPath";Font=new System.Drawing.Font("Microsoft YaHei UI",10);ClientSize=new System.Drawing.Size(426,390);
FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(24),AutoScroll=true,BackColor=System.Drawing.Color.FromArgb(241,246,248)};
Controls.Add(p);
p.Controls.Add(new Label{Text="帆径  SailPath",AutoSize=true,ForeColor=System.Drawing.Color.FromArgb(16,62,85),Font=new System.Drawing.Font(Font.FontFamily,22,System.Drawing.FontStyle.Bold)});
p.Controls.Add(new Label{Text="美国 · 洛杉矶",AutoSize=true});
p.Controls.Add(new Label{Text="设备码",AutoSize=true,Margin=new Padding(3,14,3,3)});p.Controls.Add(code);
p.Controls.Add(new Label{Text="连接模式",AutoSize=true});mode.Items.AddRange(new object[] { "规则模式（中国大陆 IPv4 地址直连）","全局模式" });mode.SelectedIndex=0;p.Controls.Add(mode);
var buttons=new FlowLayoutPanel{AutoSize=true};buttons.Controls.Add(start);buttons.Controls.Add(stop);p.Controls.Add(buttons);p.Controls.Add(status);
var member=new LinkLabel{Text="打开会员中心",AutoSize=true};member.LinkClicked+=(s,e)=>Process.Start(Portal+"/#member");
p.Controls.Add(member);
start.Click+=async(s,e)=>await Change(true);
stop.Click+=async(s,e)=>await Change(false);
Shown+=(s,e)=>RefreshState();
// Closing is refused while busy, so a half-finished install or uninstall is not left running after
// the window closes.
FormClosing+=(s,e)=>{if(busy)e.Cancel=true;};
}
/// <summary>
/// Any state other than Stopped, pending states included, counts as running. A missing service
/// throws InvalidOperationException and is reported as not running.
/// </summary>
static bool Running(){try{using(var s=new ServiceController(Service))return s.Status!=ServiceControllerStatus.Stopped;}catch(InvalidOperationException){return false;}}
void RefreshState(){bool r=Running();start.Enabled=!busy&&!r;stop.Enabled=!busy&&r;mode.Enabled=!busy&&!r;code.Enabled=!busy&&!r;status.Text=r?"隧道已开启。切换模式前请先断开。":"尚未连接。首次连接时将安装 WireGuard 驱动程序。";}
/// <summary>
/// Waits at most 120000 ms, or two minutes. Exit code 3010, msiexec's restart-required code, is
/// treated as success alongside 0.
/// </summary>
static void Exec(string file,string args){using(var p=Process.Start(new ProcessStartInfo(file,args){UseShellExecute=false,CreateNoWindow=true})){if(!p.WaitForExit(120000))throw new Exception("操作超时，请检查系统服务状态。");if(p.ExitCode!=0 && p.ExitCode!=3010)throw new Exception("系统组件返回 "+p.ExitCode+"。");}}
/// <summary>
/// The MSI is only run when wireguard.exe is absent, and only after its SHA-256 matches the fixed
/// hex string. A second existence check catches installs that exit cleanly but leave no executable.
/// </summary>
static void Engine(){if(File.Exists(Wg))return;var path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"wireguard-amd64.msi");using(var sha=SHA256.Create())using(var f=File.OpenRead(path))if(BitConverter.ToString(sha.ComputeHash(f)).Replace("-","")!="7BFED60AD61B785C914B38B61555A975488E1D3EC472DBFB2FCDF498FCA75242")throw new Exception("WireGuard 安装包校验失败。");Exec(Path.Combine(Environment.SystemDirectory,"msiexec.exe"),"/i \""+path+"\" /qn /norestart DO_NOT_LAUNCH=1");if(!File.Exists(Wg))throw new Exception("WireGuard 安装未完成。");}
/// <summary>
/// Inheritance is cut off and full control goes to SYSTEM and Administrators only. CreateDirectory
/// applies the ACL only when it creates the folder, so SetAccessControl also applies it to a folder
/// that already exists, after a reparse-point folder is rejected.
/// </summary>
static void ProtectDirectory(){var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));if(Directory.Exists(DirectoryName)&&((File.GetAttributes(DirectoryName)&FileAttributes.ReparsePoint)!=0))throw new IOException("配置目录异常。");Directory.CreateDirectory(DirectoryName,security);Directory.SetAccessControl(DirectoryName,security);}
async Task Change(bool on){
string d=code.Text.Trim(),error=null;bool global=mode.SelectedIndex==1;
// The device code is checked only when connecting: exactly 43 characters from letters, digits,
// underscore and hyphen.
if(on&&!Regex.IsMatch(d,"^[a-zA-Z0-9_-]{43}$")){status.Text="请输入会员中心生成的完整设备码。";return;}
busy=true;RefreshState();status.Text=on?"正在连接…":"正在断开…";
try{
if(on){
ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
string json;
using(var h=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false})){h.Timeout=TimeSpan.FromSeconds(15);h.DefaultRequestHeaders.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",d);var resp=await h.GetAsync(Portal+"/api/profile");if(!resp.IsSuccessStatusCode)throw new Exception("无法取得配置，请检查设备码、套餐与域名连接。");json=await resp.Content.ReadAsStringAsync();}
string cfg=Settings(new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(json),global);
// If the tunnel install fails, the config is deleted only when no tunnel service is running, so a
// working tunnel keeps its file. The error is then rethrown.
await Task.Run(()=>{Engine();ProtectDirectory();File.WriteAllText(Config,cfg,new UTF8Encoding(false));try{Exec(Wg,"/installtunnelservice \""+Config+"\"");}catch{if(!Running())File.Delete(Config);throw;}});
}else await Task.Run(()=>{Exec(Wg,"/uninstalltunnelservice SailPath");if(File.Exists(Config))File.Delete(Config);});
}catch(Exception ex){error=ex.Message;}
finally{busy=false;RefreshState();if(error!=null)status.Text=error;}
}
/// <summary>
/// Each key must be 43 base64 characters plus one padding sign, which decodes to 32 bytes. A
/// missing profile field throws from the dictionary indexer. In rule mode, every 20 resource lines
/// form one AllowedIPs line, and the leftovers plus both IPv6 halves go on the last line, so 45
/// lines give 20, 20, then 5 plus two.
/// </summary>
static string Settings(Dictionary<string,string> o,bool global){foreach(string k in new[]{"private","public"})if(!Regex.IsMatch(o[k],@"^[A-Za-z0-9+/]{43}=$") || Convert.FromBase64String(o[k]).Length!=32)throw new Exception("节点密钥格式错误。");IPAddress address;if(!IPAddress.TryParse(o["address"],out address) || !address.ToString().StartsWith("10.89.") || o["endpoint"]!="203.0.113.10:51820")throw new Exception("设备地址无效。");var b=new StringBuilder();b.AppendLine("[Interface]").AppendLine("PrivateKey = "+o["private"]).AppendLine("Address = "+address+"/32, fd89::2/128").AppendLine("DNS = 1.1.1.1").AppendLine("MTU = 1280");b.AppendLine("[Peer]").AppendLine("PublicKey = "+o["public"]).AppendLine("Endpoint = "+o["endpoint"]).AppendLine("PersistentKeepalive = 25");if(global)b.AppendLine("AllowedIPs = 0.0.0.0/0, ::/0");else using(var r=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("rules"))){string line;var values=new List<string>();while((line=r.ReadLine())!=null){values.Add(line);if(values.Count==20){b.AppendLine("AllowedIPs = "+string.Join(", ",values));values.Clear();}}values.Add("::/1");values.Add("8000::/1");b.AppendLine("AllowedIPs = "+string.Join(", ",values));}return b.ToString();}
/// <summary>
/// WaitOne(0) returns at once, so a second copy exits without showing a window.
/// </summary>
[STAThread] static void Main(){using(var gate=new Mutex(false,@"Local\SailPathDesktop")){if(!gate.WaitOne(0))return;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new SailPath());}}
}
