// Stand-in for the Windows directory calls, compiled in off Windows only: Mono applies no Windows ACL, so the folder is created and left as it is.
using System.Security.AccessControl;
namespace System.IO {
static class Directory {
public static bool Exists(string path){return new DirectoryInfo(path).Exists;}
public static DirectoryInfo CreateDirectory(string path,DirectorySecurity security){var d=new DirectoryInfo(path);d.Create();return d;}
public static void SetAccessControl(string path,DirectorySecurity security){}
}
}
