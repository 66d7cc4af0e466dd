/*
 * End-to-end installer scenarios that run on the Fixtures site: a fresh install, a block-level
 * update, the self-update comparison, cancellation, waiting for the game process, refusal of
 * unsuitable folders, recovery of a swap cut short, and an uninstaller started outside an
 * installation. The process tests start sh and true, so they need a Unix-like host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TenthRiftSetup.Tests
{
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own Fixtures and
        /// temp folder.
        /// </summary>
        readonly Fixtures site = new Fixtures();

        [Fact]
        public async Task FreshInstallDownloadsEveryBlockAndReusesNone()
        {
            var result = await site.Install(site.Publish(61));
            Assert.True(result.DownloadedBytes > 12000000);
            Assert.Equal(0, result.ReusedBytes);
            Assert.Equal(61, site.InstalledRevision());
            // Besides the cache, only Game may remain; this checks that the staging folder and any
            // other working files were removed.
            Assert.Equal(new[] { "Game" }, Directory.GetFileSystemEntries(site.Root).Select(Path.GetFileName).Where(n => n != "DownloadCache"));
        }

        [Fact]
        public async Task UpdateDownloadsOnlyTheChangedBlocks()
        {
            await site.Install(site.Publish(61));
            // Cached blocks from the first install are dropped, so the reuse expected below must
            // come from somewhere other than the cache.
            ReleaseDelta.ClearDownloadCache(site.Root);
            // OpenWrite does not truncate, so the pak keeps its 12,000,000 bytes and only the byte
            // at offset 11,000,000 changes. Only the blocks that cover it should be fetched again.
            using (var pak = File.OpenWrite(site.Pak)) { pak.Seek(11000000, SeekOrigin.Begin); pak.WriteByte(1); }
            var result = await site.Install(site.Publish(62));
            Assert.True(result.ReusedBytes > 1000000);
            Assert.True(result.DownloadedBytes < 9000000);
            Assert.Equal(62, site.InstalledRevision());
        }

        [Fact]
        public void SelfUpdateHandsOffOnlyWhenTheRunningInstallerDiffersFromThePublishedOne()
        {
            var installer = Release.Obj(site.Publish(61).feed, "installer");
            // Publish passed this same assembly as the installer, so it must match. The test
            // assembly is a different file, so it must not.
            Assert.True(Release.Matches(typeof(Release).Assembly.Location, installer));
            Assert.False(Release.Matches(typeof(JobTests).Assembly.Location, installer));
        }

        [Fact]
        public async Task CancelDuringDownloadLeavesNoGame()
        {
            // ThrowsAnyAsync also accepts derived types such as TaskCanceledException. Fixtures
            // cancels on the first fetch, so no game may be left behind.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => site.Install(site.Publish(61), cancel: new CancellationTokenSource()));
            Assert.False(Directory.Exists(Path.Combine(site.Root, "Game")));
        }

        [Fact]
        public async Task TheUpdateWaitsUntilTheGameThatStartedItHasClosed()
        {
            // sh backgrounds a 3-second sleep, prints its pid and exits, so the process to wait
            // for outlives the shell.
            var shell = Process.Start(new ProcessStartInfo("sh", "-c 'sleep 3 & echo $!'") { RedirectStandardOutput = true, UseShellExecute = false });
            int pid = int.Parse(shell.StandardOutput.ReadLine());
            var clock = Stopwatch.StartNew();
            await Release.WaitForClient(new[] { "--wait-pid", pid.ToString() }, site.Pak, status => { });
            // Over 2 seconds shows that WaitForClient blocked until the sleep ended rather than
            // returning at once.
            Assert.True(clock.Elapsed > TimeSpan.FromSeconds(2));
            // Repeated ten times because "true" exits at varying moments relative to the calls.
            // Only the parent-mismatch message is tolerated; any other exception from Resolve or
            // WaitForClient fails the test.
            for (int i = 0; i < 10; i++)
                using (var game = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
                {
                    // the game ends as the update starts: its id is still found, its module is gone
                    var args = new[] { "--update", "--wait-pid", game.Id.ToString() };
                    InstallLocation.Resolve(args);
                    try { await Release.WaitForClient(args, site.Pak, status => { }); }
                    catch (Exception e) when (e.Message == "The update parent is not this installation.") { }
                    InstallLocation.Resolve(args);
                }
        }

        [Fact]
        public void AFolderWithOtherFilesIsRefused()
        {
            Directory.CreateDirectory(site.Root);
            // An existing but empty folder must pass; only after a foreign file is added is it
            // refused.
            InstallLocation.CheckDestination(site.Root);
            File.WriteAllText(Path.Combine(site.Root, "notes.txt"), "mine");
            Assert.StartsWith("Choose an empty game folder", Assert.Throws<Exception>(() => InstallLocation.CheckDestination(site.Root)).Message);
        }

        [Fact]
        public async Task AnInterruptedSwapIsRolledBackAtTheNextRun()
        {
            await site.Install(site.Publish(61));
            string crashed = Path.Combine(site.Dir, "crashed", "TheTenthRift");
            // At the "backed_up" stage the root is copied mid-swap, which freezes a state like a
            // crash. The real install then goes on to revision 62.
            await site.Install(site.Publish(62), checkpoint: stage => { if (stage == "backed_up") Copy(site.Root, crashed); });
            Assert.True(Release.HasPendingSwap(crashed));
            Release.RecoverGame(crashed);
            Assert.False(Release.HasPendingSwap(crashed));
            // Recovery must bring back the revision that was backed up, 61, not the one being
            // swapped in.
            Assert.Equal(61, site.InstalledRevision(crashed));
        }

        /// <summary>
        /// Copies files only, so empty folders are not recreated. File.Copy without overwrite
        /// throws if a target exists, which the fresh crashed folder avoids.
        /// </summary>
        static void Copy(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = to + file.Substring(from.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        [Fact]
        public void UninstallerOutsideAnInstallationIsRefusedAtStart()
        {
            // The test runner's folder is no installation, so Resolve must refuse at once with
            // this exact message.
            Assert.Equal("The uninstaller does not belong to a recognized installation.", Assert.Throws<Exception>(() => InstallLocation.Resolve(new[] { "--uninstall" })).Message);
        }
    }
}
