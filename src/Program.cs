/*
 * Sets up a local working directory through Release.PrepareProcessDirectory, enables TLS 1.2 and
 * visual styles, and, when started with --continue-install, waits up to 60 seconds for the process
 * given by --wait-pid to exit. A named local mutex then limits the setup form to one instance, and
 * --uninstall starts uninstalling once the form is shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace TenthRiftSetup
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try { Release.PrepareProcessDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TheTenthRiftUpdater")); }
            catch (Exception exception) { MessageBox.Show("The installer could not initialize its local working directory. " + exception.GetType().Name, "The Tenth Rift"); return; }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // A missing, unparsable or non-positive --wait-pid value ends the program silently. If
            // that process no longer exists, GetProcessById throws ArgumentException, which is
            // caught so setup continues.
            if (args.Contains("--continue-install")) { int p = Array.IndexOf(args,"--wait-pid"); int id; if (p < 0 || p + 1 >= args.Length || !int.TryParse(args[p+1], out id) || id <= 0) return; try { using (Process process = Process.GetProcessById(id)) { if (!SpinWait.SpinUntil(() => process.HasExited, 60000)) { MessageBox.Show("Close the previous installer, then retry."); return; } } } catch (ArgumentException) {} }
            using (Mutex singleInstance = new Mutex(false, "Local\\TheTenthRift-PC-Installer")) {
                // A zero timeout tests ownership without blocking.
                if (!singleInstance.WaitOne(0)) { MessageBox.Show("The Tenth Rift installer is already running."); return; }
                try { SetupForm form = new SetupForm(args); if (args.Contains("--uninstall")) form.Shown += (s,e) => form.Uninstall(); Application.Run(form); }
                finally { singleInstance.ReleaseMutex(); }
            }
        }
    }
}
