// Stand-in for the Windows service control manager, compiled in off Windows only: a service is the file services/<name>.
using System.IO;
namespace System.ServiceProcess {
enum ServiceControllerStatus { Stopped=1, Running=4 }
class ServiceController : IDisposable {
readonly string name;
public ServiceController(string name){this.name=name;}
public ServiceControllerStatus Status{get{if(!File.Exists(Path.Combine("services",name)))throw new InvalidOperationException("Service "+name+" was not found.");return ServiceControllerStatus.Running;}}
public void Dispose(){}
}
}
