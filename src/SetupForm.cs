/*
 * Runs a one-window installer. It reads a signed release feed, rebuilds the game data in a staging
 * folder, verifies it, swaps it into the chosen folder, and registers shortcuts and an uninstall
 * entry for the current user. The constructor resolves the folder from the command line and can
 * start Run on its own when shown. Run drives the whole sequence and shares busy, finished, root
 * and the cancellation source with the button and closing handlers. Download progress flows
 * through ReportDownload into a half-second timer that redraws a rate meter, and Say stops that
 * timer for other messages. Uninstall removes registry and shortcut entries, then hands file
 * deletion to a detached PowerShell process that waits for this process to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TenthRiftSetup {
    /// <summary>
    /// Per-run state lives in fields. busy blocks re-entry and closing, and finished turns the
    /// Install button into a button that closes the form.
    /// </summary>
    internal sealed class SetupForm : Form {
        private readonly Label heading = new Label();
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button install = new Button();
        private readonly Button cancel = new Button();
        private readonly CheckBox launch = new CheckBox();
        private readonly CheckBox desktop = new CheckBox();
        /// <summary>
        /// Each tick redraws the meter from the latest counters, so the status changes at most
        /// about twice a second however often progress arrives.
        /// </summary>
        private readonly System.Windows.Forms.Timer downloadRefresh = new System.Windows.Forms.Timer { Interval = 500 };
        private readonly Stopwatch downloadClock = new Stopwatch();
        /// <summary>
        /// downloadReceived and downloadTotal hold the latest reported counts. sampledBytes and
        /// sampledTicks are the snapshot from the previous redraw, used to measure the rate over
        /// one interval.
        /// </summary>
        private long downloadReceived, downloadTotal, sampledBytes, sampledTicks;
        /// <summary>
        /// A new source is created at the start of each Run, because a source that has been
        /// cancelled cannot be reset.
        /// </summary>
        private CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly string[] args;
        private bool busy, finished;
        private string root;
        private readonly TextBox location = new TextBox();
        private readonly Button browse = new Button();
        /// <summary>
        /// True when the resolved folder is recognized as an existing installation. The folder box
        /// is then read-only and Browse is disabled, so an update keeps its location.
        /// </summary>
        private bool locationLocked;

        internal SetupForm(string[] arguments) {
            args = arguments;
            root = InstallLocation.Resolve(args);
            locationLocked = InstallLocation.Recognized(root, false);
            Text = "The Tenth Rift Setup";
            ClientSize = new System.Drawing.Size(570, 385);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new System.Drawing.Font("Segoe UI", 10f);
            // The icon comes from an embedded resource, and a missing resource aborts
            // construction. The clone is assigned so that the form's icon outlives the disposed
            // source icon and stream.
            using (var icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Application.ico")) {
                if (icon == null) throw new Exception("The application icon is missing.");
                using (var source = new System.Drawing.Icon(icon)) Icon = (System.Drawing.Icon)source.Clone();
            }
            heading.SetBounds(24, 22, 520, 34);
            heading.Text = "The Tenth Rift — PC multiplayer test";
            heading.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
            status.SetBounds(24, 68, 520, 88);
            status.Text = "Install the latest verified test client. Your account and local preferences are preserved.";
            progress.SetBounds(24, 165, 520, 20);
            launch.SetBounds(24, 195, 310, 24);
            launch.Text = "Launch the game when finished";
            launch.Checked = true;
            desktop.SetBounds(24, 222, 310, 24);
            desktop.Text = "Create a desktop shortcut";
            desktop.Checked = true;
            install.SetBounds(340, 253, 98, 30);
            install.Text = "Install";
            cancel.SetBounds(446, 253, 98, 30);
            cancel.Text = "Cancel";
            var folderLabel = new Label();
            folderLabel.SetBounds(24, 157, 520, 24);
            folderLabel.Text = locationLocked ? "Installation folder (kept for this update)" : "Installation folder";
            location.SetBounds(24, 184, 420, 28);
            location.Text = root; location.ReadOnly = locationLocked;
            browse.SetBounds(452, 183, 92, 30); browse.Text = "Browse...";
            browse.Enabled = !locationLocked;
            browse.Click += (s, e) => {
                using (var dialog = new FolderBrowserDialog()) {
                    dialog.Description = "Choose a parent folder for The Tenth Rift";
                    dialog.SelectedPath = Directory.Exists(location.Text) ? location.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);
                    // A chosen folder already named TheTenthRift is used as it is; any other
                    // choice gets that subfolder appended. For example, picking D:\Games gives
                    // D:\Games\TheTenthRift.
                    if (dialog.ShowDialog(this) == DialogResult.OK) location.Text = string.Equals(Path.GetFileName(dialog.SelectedPath), "TheTenthRift", StringComparison.OrdinalIgnoreCase) ? dialog.SelectedPath : Path.Combine(dialog.SelectedPath, "TheTenthRift");
                }
            };
            // The bounds above leave no room for the folder row, so these five controls move down
            // 85 pixels. For example, the progress bar goes from 165 to 250.
            progress.Top += 85; launch.Top += 85; desktop.Top += 85; install.Top += 85; cancel.Top += 85;
            Controls.AddRange(new Control[] { heading, status, folderLabel, location, browse, progress, launch, desktop, install, cancel });
            install.Click += async (s, e) => await Run();
            // While busy, Cancel only signals the token. The form stays open until Run's finally
            // clears busy.
            cancel.Click += (s, e) => { if (busy) cancellation.Cancel(); else Close(); };
            // Closing during a run is refused and turned into a cancel request. The handoff path
            // clears busy before calling Close so that this handler does not veto it.
            FormClosing += (s, e) => { if (busy) { cancellation.Cancel(); e.Cancel = true; } };
            downloadRefresh.Tick += (s, e) => RefreshDownload();
            FormClosed += (s, e) => downloadRefresh.Dispose();
            // Starts Run on its own, but never with --uninstall. It starts with --update, or with
            // --continue-install when the folder is locked or --confirmed-location is present,
            // which the handoff always passes. Otherwise it waits for the user.
            Shown += async (s, e) => { if (!args.Contains("--uninstall") && (args.Contains("--update") || (args.Contains("--continue-install") && (locationLocked || args.Contains("--confirmed-location"))))) await Run(); };
        }

        /// <summary>
        /// A negative percent leaves the bar unchanged; any other value is clamped to 0–100, so 130
        /// shows as 100.
        /// </summary>
        private void SetStatus(string message, int percent) {
            if (IsDisposed) return;
            status.Text = message;
            if (percent >= 0) progress.Value = Math.Max(0, Math.Min(100, percent));
        }

        // Ordinary status messages must not keep repainting the live transfer meter.
        private void Say(string message, int percent = -1) {
            if (IsDisposed) return;
            downloadRefresh.Stop();
            SetStatus(message, percent);
        }

        /// <summary>
        /// Uses 1000-based units with up to two decimals. For example, 1500000 gives "1.5 MB" and
        /// 999 gives "999 B".
        /// </summary>
        private static string FormatSize(long bytes) {
            if (bytes >= 1000000000L) return (bytes / 1000000000.0).ToString("0.##") + " GB";
            if (bytes >= 1000000L) return (bytes / 1000000.0).ToString("0.##") + " MB";
            if (bytes >= 1000L) return (bytes / 1000.0).ToString("0.##") + " kB";
            return bytes + " B";
        }

        /// <summary>
        /// While the timer runs, reports only update the counters. The first report after the timer
        /// stops resets the rate baseline and the clock, redraws at once and restarts the timer.
        /// This is how the meter resumes after a Say.
        /// </summary>
        private void ReportDownload(long received, long total) {
            if (IsDisposed) return;
            downloadReceived = received; downloadTotal = total;
            if (downloadRefresh.Enabled) return;
            sampledBytes = 0; sampledTicks = 0; downloadClock.Restart(); RefreshDownload(); downloadRefresh.Start();
        }

        /// <summary>
        /// The rate is the bytes received since the previous redraw divided by the elapsed time, in
        /// MB/s: 3000000 bytes over 0.5 s shows 6 MB/s. The bar maps the download onto 5–70
        /// percent, so half the total shows 5 + 32 = 37.
        /// </summary>
        private void RefreshDownload() {
            long ticks = downloadClock.ElapsedTicks;
            double seconds = (ticks - sampledTicks) / (double)Stopwatch.Frequency;
            double megabytes = seconds > 0 ? (downloadReceived - sampledBytes) / seconds / 1000000.0 : 0;
            sampledBytes = downloadReceived; sampledTicks = ticks;
            SetStatus("Downloading game data...\r\n" + FormatSize(downloadReceived) + " / " + FormatSize(downloadTotal) + "   •   " + megabytes.ToString("0.##") + " MB/s", 5 + (int)(downloadReceived * 65 / downloadTotal));
        }

        /// <summary>
        /// Rebuilt from root on every use, so it follows the folder that Run validates.
        /// </summary>
        private string GameExe { get { return Path.Combine(root, "Game", "TheTenthRift", "Binaries", "Win64", "TheTenthRift.exe"); } }

        private async Task WaitForClient() {
            InstallDiagnostics.Mark("parent.wait_for_exit");
            // The waiter's messages go through Say, which stops the download meter before they are
            // shown.
            await Release.WaitForClient(args, GameExe, m => Say(m, -1));
        }

        // Mono has no COM activation; its stand-in in stubs/WScriptShell writes plain text shortcut files.
        private static dynamic Shell() { try { return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); } catch (NotImplementedException) { return new WScriptShell(); } }

        private void Shortcut(string file, string target, string arguments) {
            dynamic shell = Shell();
            // The working directory is the executable's folder, and the icon is the first icon in
            // the executable.
            dynamic link = shell.CreateShortcut(file); link.TargetPath = target; link.Arguments = arguments; link.WorkingDirectory = Path.GetDirectoryName(target); link.IconLocation = target + ",0"; link.Save();
        }

        /// <summary>
        /// Passed to ReplaceGame as a callback. It always creates a Start menu shortcut and adds a
        /// desktop shortcut only when that box is checked. It copies this installer into root as
        /// Uninstall.exe, registers a per-user uninstall entry that runs it with --uninstall, and
        /// writes install-state.json, whose product field Uninstall checks.
        /// </summary>
        private void Integration(long revision) {
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheTenthRiftPlayer");
            // These are the same arguments Run uses to launch the game. The user directory lies
            // under local app data, outside root, so uninstalling leaves it in place.
            string arguments = "-dx11 -FKMotionMatching \"-UserDir=" + userData + "\"";
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "The Tenth Rift");
            Directory.CreateDirectory(startMenu);
            Shortcut(Path.Combine(startMenu, "The Tenth Rift.lnk"), GameExe, arguments);
            if (desktop.Checked) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "The Tenth Rift.lnk"), GameExe, arguments);
            string source = System.Reflection.Assembly.GetExecutingAssembly().Location, current = Path.Combine(root, "Uninstall.exe");
            // Skips the copy when this process already is the installed Uninstall.exe, since the
            // comparison ignores case.
            if (!string.Equals(source, current, StringComparison.OrdinalIgnoreCase)) File.Copy(source, current, true);
            using (var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TheTenthRiftPC")) {
                key.SetValue("DisplayName", "The Tenth Rift PC Test"); key.SetValue("DisplayVersion", "Build " + revision); key.SetValue("InstallLocation", root);
                key.SetValue("DisplayIcon", GameExe + ",0"); key.SetValue("UninstallString", "\"" + current + "\" --uninstall");
                key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
            }
            // Writes UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(root, "install-state.json"), Release.Json.Serialize(new Dictionary<string, object> { { "product", "TheTenthRiftPC" }, { "revision", revision } }), new UTF8Encoding(false));
        }

        private async Task Run() {
            // While busy the call does nothing. After a success the button reads Finish and closes
            // the form.
            if (busy || finished) { if (finished) Close(); return; }
            // A fresh token is created for each attempt. The options stay disabled until the
            // finally block.
            cancellation.Dispose(); cancellation = new CancellationTokenSource(); busy = true; install.Enabled = false; launch.Enabled = false; desktop.Enabled = false;
            string staging = null;
            try {
                // root takes the validated text-box value here, so every later path uses it.
                root = InstallLocation.Validate(location.Text);
                Release.RecoverGame(root);
                InstallLocation.CheckDestination(root);
                // An update must point at a recognized existing installation.
                if (args.Contains("--update") && !InstallLocation.Recognized(root, false)) throw new Exception("Select your existing The Tenth Rift installation to update it.");
                location.Enabled = false; browse.Enabled = false;
                InstallDiagnostics.Mark("release.verify_feed");
                Release.SafePath(root); InstallLocation.BeginDestination(root); Say("Checking the signed published release...", 0);
                byte[] feedBytes = await Release.Get(Release.FeedUrl, 65536, cancellation.Token);
                Dictionary<string, object> feed = Release.Envelope(feedBytes, "ttr.pc-release.v1"); Release.CheckFeed(feed); long rev = Release.Num(feed, "revision");
                string receiptPath = Path.Combine(root, "Game", "TheTenthRift", "ReleaseReceipt.json");
                if (File.Exists(receiptPath)) {
                    Dictionary<string, object> receipt = null; try { receipt = Release.Envelope(File.ReadAllBytes(receiptPath), "ttr.pc-install-receipt.v1"); } catch { }
                    // An unreadable or invalid receipt is ignored, so only a valid receipt can
                    // block. For example, an installed revision of 42 against a feed revision of
                    // 41 stops with an error.
                    if (receipt != null && Release.Num(receipt, "revision") > rev) throw new Exception("This installation is newer than the published channel. Retry after publication; downgrades are blocked.");
                }
                // The work folder depends on the revision, e.g. Build41 under local app data.
                string work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheTenthRiftUpdater", "Build" + rev); Release.SafePath(work); Directory.CreateDirectory(work);
                // When this executable does not match the feed's installer entry, the listed
                // installer is downloaded and started with the folder and this process id. This
                // form then closes. The new process starts itself because it receives
                // --continue-install and --confirmed-location.
                if (!Release.Matches(System.Reflection.Assembly.GetExecutingAssembly().Location, Release.Obj(feed, "installer"))) {
                    string fresh = Path.Combine(work, "TheTenthRiftSetup-latest.exe");
                    // The percent is n * 100 / t, so 3 MB of 12 MB shows 25.
                    await Release.Download(Release.Obj(feed, "installer"), fresh, (n, t) => Say("Downloading the current verified installer...", (int)(n * 100 / t)), cancellation.Token);
                    InstallDiagnostics.Mark("bootstrap.verified_handoff");
                    var handoff = new ProcessStartInfo(fresh, "--continue-install --launch --confirmed-location --install-dir \"" + root + "\" --wait-pid " + Process.GetCurrentProcess().Id) { WorkingDirectory = work, UseShellExecute = true };
                    Process.Start(handoff);
                    busy = false;
                    Close();
                    return;
                }
                InstallDiagnostics.Mark("payload.verify_manifest"); string payloadPath = Path.Combine(work, "TheTenthRiftBuild" + rev + ".payload.json");
                await Release.Download(Release.Obj(feed, "payload"), payloadPath, (n, t) => Say("Checking the signed payload manifest...", 0), cancellation.Token);
                // The manifest must carry the feed's revision and the pc-alpha channel.
                Dictionary<string, object> payload = Release.Envelope(File.ReadAllBytes(payloadPath), "ttr.pc-payload.v2"); if (Release.Num(payload, "revision") != rev || Release.Str(payload, "channel") != "pc-alpha") throw new Exception("The payload belongs to a different release.");
                // The unique name keeps separate attempts from sharing a staging folder. The
                // variable is cleared once ReplaceGame has taken the folder.
                staging = Path.Combine(root, "staging-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
                // The existing Game folder and the download cache are passed in next to staging.
                // Messages go to Say and byte counts to ReportDownload. The result's downloaded
                // and reused totals appear in the final message.
                ReleaseDelta.Result transfer = await ReleaseDelta.Materialize(payload, feed, Path.Combine(root, "Game"), staging, Path.Combine(root, "DownloadCache"), Say, cancellation.Token, null, ReportDownload);
                // Verification runs on the thread pool so the window stays responsive. The token
                // is only checked before the task starts.
                Say("Verifying the signed game inventory...", 90); InstallDiagnostics.Mark("payload.reconstructed_inventory"); await Task.Run(() => Release.VerifyInventory(staging, feed), cancellation.Token);
                // The running client is awaited only after the data is ready. If the executable is
                // still in use, the run stops before anything is replaced.
                await WaitForClient(); if (Release.GameInUse(GameExe)) throw new Exception("Close the game after your match, then retry. The working installation was preserved.");
                // The runtime installer comes from the verified staging folder. Exit codes 0, 3010
                // and 1638 are accepted, and the need is checked again afterwards.
                if (Release.NeedsRuntime()) {
                    InstallDiagnostics.Mark("runtime.prerequisite");
                    string prereq = Path.Combine(staging, "Engine", "Extras", "Redist", "en-us", "vc_redist.x64.exe"); if (!File.Exists(prereq)) throw new Exception("The required Microsoft C++ runtime is absent from the verified payload.");
                    Say("Installing the required Microsoft C++ runtime. Follow its Windows prompt...", 95);
                    using (var dependency = Process.Start(new ProcessStartInfo(prereq, "/install /passive /norestart") { UseShellExecute = true })) {
                        await Task.Run(dependency.WaitForExit);
                        if (dependency.ExitCode != 0 && dependency.ExitCode != 3010 && dependency.ExitCode != 1638) throw new Exception("Microsoft C++ runtime setup did not finish. Retry after completing it.");
                    }
                    if (Release.NeedsRuntime()) throw new Exception("Complete the Microsoft C++ runtime installation and restart Windows if requested, then retry.");
                }
                // ReplaceGame calls Integration with this revision as its callback.
                Say("Finishing the verified installation...", 97); Release.ReplaceGame(root, staging, () => Integration(rev), null); staging = null; InstallDiagnostics.Mark("installation.complete");
                // The cache is cleared only after a successful replacement.
                ReleaseDelta.ClearDownloadCache(root);
                Say("Build " + rev + " is installed. Downloaded " + FormatSize(transfer.DownloadedBytes) + ". Reused " + FormatSize(transfer.ReusedBytes) + ".", 100); finished = true; install.Text = "Finish";
                if (launch.Checked) {
                    var info = new ProcessStartInfo(GameExe, "-dx11 -FKMotionMatching \"-UserDir=" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheTenthRiftPlayer") + "\"") { WorkingDirectory = Path.GetDirectoryName(GameExe), UseShellExecute = true }; Process.Start(info);
                }
            } catch (OperationCanceledException) {
                Say("Installation cancelled. Your working installation was preserved.");
            } catch (Exception error) {
                InstallDiagnostics.Failure(error);
                Say(error.Message + "\r\nRetry when ready; no unverified download was executed.", -1); install.Text = "Retry";
            } finally {
                // Browse is enabled again only when the folder isn't locked, and Cancel now reads
                // Close.
                busy = false; install.Enabled = true; cancel.Text = "Close"; launch.Enabled = true; desktop.Enabled = true; location.Enabled = true; browse.Enabled = !locationLocked;
            }
        }

        /// <summary>
        /// Answering No just closes the form. Before anything is removed, the game must not be
        /// running and install-state.json must name the expected product. The registry key is
        /// deleted without failing if it is absent. Only shortcuts whose target is this
        /// installation's executable are deleted.
        /// </summary>
        internal void Uninstall() {
            if (MessageBox.Show("Remove The Tenth Rift game files? Your account and AppData preferences will be preserved.", "The Tenth Rift", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { Close(); return; }
            try {
                Release.SafePath(root);
                if (Release.GameInUse(GameExe)) throw new Exception("Close the game after your match before uninstalling.");
                var state = Release.Parse(File.ReadAllText(Path.Combine(root, "install-state.json"))); if (Release.Str(state, "product") != "TheTenthRiftPC") throw new Exception("Unrecognized installation; no files were removed.");
                Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TheTenthRiftPC", false);
                foreach (string shortcut in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "The Tenth Rift", "The Tenth Rift.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "The Tenth Rift.lnk") }) {
                    if (!File.Exists(shortcut)) continue;
                    dynamic shell = Shell(); dynamic link = shell.CreateShortcut(shortcut);
                    if (string.Equals((string)link.TargetPath, GameExe, StringComparison.OrdinalIgnoreCase)) File.Delete(shortcut);
                }
                // The script runs only when root is the folder of the running executable and not a
                // drive root, and the state file names the product. It waits up to 60 s for this
                // process to exit. It refuses reparse points, deletes Game and DownloadCache, then
                // the three root files, and removes root only if empty. Exit codes 3–7 mark the
                // check that stopped it and are not read here.
                string script = ""
                    + "$ErrorActionPreference='Stop'; $target=[IO.Path]::GetFullPath($env:TTR_UNINSTALL_ROOT); $expected=[IO.Path]::GetFullPath([IO.Path]::GetDirectoryName($env:TTR_UNINSTALL_IMAGE));"
                    + " if($target -ne $expected -or $target -eq [IO.Path]::GetPathRoot($target)){exit 3}; $state=Join-Path $target 'install-state.json'; if(-not (Test-Path -LiteralPath $state -PathType Leaf)){exit 3}; if((Get-Content -LiteralPath $state -Raw|ConvertFrom-Json).product -ne 'TheTenthRiftPC'){exit 3}"
                    + "; $p=Get-Process -Id ([int]$env:TTR_UNINSTALL_PID) -ErrorAction SilentlyContinue; if($p -and -not $p.WaitForExit(60000)){exit 4}"
                    + "; if((Get-Item -LiteralPath $target -Force).Attributes -band [IO.FileAttributes]::ReparsePoint){exit 5}; foreach($name in @('Game','DownloadCache')){$directory=[IO.Path]::GetFullPath((Join-Path $target $name)); if(-not $directory.StartsWith($target+[IO.Path]::DirectorySeparatorChar,[StringComparison]::OrdinalIgnoreCase)){exit 5}; if(Test-Path -LiteralPath $directory){foreach($entry in @((Get-Item -LiteralPath $directory -Force)) + @(Get-ChildItem -LiteralPath $directory -Recurse -Force)){if(($entry.FullName -ne $directory -and -not $entry.FullName.StartsWith($directory+[IO.Path]::DirectorySeparatorChar,[StringComparison]::OrdinalIgnoreCase)) -or ($entry.Attributes -band [IO.FileAttributes]::ReparsePoint)){exit 6}}; Remove-Item -LiteralPath $directory -Recurse -Force}};"
                    + " foreach($name in @('Uninstall.exe','install-state.json','.ttr-installing.json')){$file=[IO.Path]::GetFullPath((Join-Path $target $name));if(-not $file.StartsWith($target+[IO.Path]::DirectorySeparatorChar,[StringComparison]::OrdinalIgnoreCase)){exit 7};Remove-Item -LiteralPath $file -Force -ErrorAction SilentlyContinue};"
                    + "if(@(Get-ChildItem -LiteralPath $target -Force).Count -eq 0){Remove-Item -LiteralPath $target -Force}";
                // The script is passed as Base64 of UTF-16 text, and the paths travel in
                // environment variables rather than in the script itself.
                var scrub = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true };
                // The process is not awaited. The form closes at once so that the script's wait
                // ends and the running executable can be deleted.
                scrub.EnvironmentVariables["TTR_UNINSTALL_ROOT"] = root; scrub.EnvironmentVariables["TTR_UNINSTALL_IMAGE"] = System.Reflection.Assembly.GetExecutingAssembly().Location; scrub.EnvironmentVariables["TTR_UNINSTALL_PID"] = Process.GetCurrentProcess().Id.ToString(); Process.Start(scrub); Close();
            } catch (Exception e) { Say(e.Message); }
        }
    }
}
