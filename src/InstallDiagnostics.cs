/*
 * Logs setup progress as one JSON line per event in a per-run file: Begin opens it, Mark updates
 * the shared Stage and logs it, and Failure logs an exception under the last marked stage.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace TenthRiftSetup {
    internal static class InstallDiagnostics {
        internal static string LogPath;
        internal static string Stage = "startup";

        internal static void Begin(string directory) {
            Release.SafePath(directory);
            Directory.CreateDirectory(directory);
            // The UTC timestamp plus a hyphen-free GUID gives each run its own file name.
            LogPath = Path.Combine(directory, "setup-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ") + "-" + Guid.NewGuid().ToString("N") + ".jsonl");
            Mark("startup.ready");
        }
        internal static void Mark(string stage) { Stage = stage; Write(null); }
        internal static void Failure(Exception error) { Write(error); }
        static void Write(Exception error) {
            try {
                // Before Begin sets LogPath nothing is written, though Mark still updates Stage.
                if (LogPath == null) return;
                var values = new System.Collections.Generic.Dictionary<string, object> {
                    {"utc", DateTime.UtcNow.ToString("o")},
                    {"pid", System.Diagnostics.Process.GetCurrentProcess().Id},
                    {"stage", Stage},
                    {"cwd", Environment.CurrentDirectory}
                };
                if (error != null) { values["exception_type"] = error.GetType().FullName; values["hresult"] = error.HResult.ToString("x8"); values["stack"] = error.StackTrace ?? ""; }
                // The encoding writes no byte-order mark, and the catch below discards any write
                // error.
                File.AppendAllText(LogPath, Release.Json.Serialize(values) + "\n", new System.Text.UTF8Encoding(false));
            } catch { }
        }
    }
}
