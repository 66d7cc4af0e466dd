// Stand-in for Microsoft's C++ runtime setup vc_redist.x64.exe, which these machines lack: it puts vcruntime140.dll,
// a copy of itself with file version 14.50, where Release.NeedsRuntime looks for it (the System folder, "" under Mono,
// so its working folder), and exits 0.
using System;
using System.IO;
using System.Reflection;

[assembly: AssemblyFileVersion("14.50.35719.0")]

static class VcRedist
{
    static int Main(string[] args)
    {
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "vcruntime140.dll");
        File.Copy(Assembly.GetExecutingAssembly().Location, target, true);
        Console.WriteLine("vc_redist stand-in (" + string.Join(" ", args) + ") wrote " + Path.GetFullPath(target));
        return 0;
    }
}
