// Stand-in for the Windows COM object WScript.Shell, which Mono cannot activate ("Unmanaged activation is not supported").
// It has only the members SetupForm calls: CreateShortcut(file) gives a shortcut whose Save() writes a plain text file
// of Name=Value lines, and whose TargetPath reads back from a shortcut file that it saved. It is no Windows .lnk file.
using System.IO;
using System.Linq;

namespace TenthRiftSetup
{
    internal sealed class WScriptShell
    {
        public Shortcut CreateShortcut(string file) { return new Shortcut(file); }

        internal sealed class Shortcut
        {
            readonly string file;
            public string TargetPath { get; set; }
            public string Arguments { get; set; }
            public string WorkingDirectory { get; set; }
            public string IconLocation { get; set; }

            internal Shortcut(string file)
            {
                this.file = file;
                if (File.Exists(file)) TargetPath = File.ReadAllLines(file).Where(l => l.StartsWith("TargetPath=")).Select(l => l.Substring(11)).FirstOrDefault();
            }

            public void Save()
            {
                File.WriteAllLines(file, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation });
            }
        }
    }
}
