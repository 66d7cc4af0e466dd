using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TenthRiftSetup.Tests
{
    // Game folders and release sites made by the stand-in publisher, and an install through the program's own steps.
    sealed class Fixtures
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each Fixtures gets its own folder
        /// under ttr-tests.
        /// </summary>
        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "ttr-tests", Guid.NewGuid().ToString("N"));
        internal string Root => Path.Combine(Dir, "TheTenthRift");
        internal string GameFolder => Path.Combine(Dir, "source");
        internal string Site => Path.Combine(Dir, "site");
        internal string Pak => Path.Combine(GameFolder, "TheTenthRift", "Content", "Paks", "Game.pak");

        /// <summary>
        /// Runs once before the first instance and wipes folders left by earlier runs; only a
        /// missing folder is ignored, and any other failure propagates.
        /// </summary>
        static Fixtures() { try { Directory.Delete(Path.Combine(Path.GetTempPath(), "ttr-tests"), true); } catch (DirectoryNotFoundException) { } }

        internal Fixtures()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Pak));
            Directory.CreateDirectory(Path.Combine(GameFolder, "TheTenthRift", "Binaries", "Win64"));
            File.WriteAllText(Path.Combine(GameFolder, "TheTenthRift", "Binaries", "Win64", "TheTenthRift.exe"), "game");
            // Seed 7 makes the pak identical on every run. Random bytes barely compress, which is
            // what lets the fresh-install test expect more than 12,000,000 downloaded bytes.
            var data = new byte[12000000];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(Pak, data);
        }

        internal (Dictionary<string, object> feed, Dictionary<string, object> payload) Publish(int revision)
        {
            // The assembly that holds Release is published as the installer, so the feed's
            // installer descriptor describes that file; the self-update test relies on this.
            ReleasePublisher.Publish(GameFolder, revision, typeof(Release).Assembly.Location, Site);
            var feed = Release.Envelope(File.ReadAllBytes(Path.Combine(Site, "downloads", "pc-release", "latest.json")), "ttr.pc-release.v1");
            Release.CheckFeed(feed);
            // The feed goes through CheckFeed before it is returned, but the payload is only
            // opened with its expected purpose.
            return (feed, Release.Envelope(File.ReadAllBytes(Path.Combine(ReleaseFolder(revision), "TheTenthRiftBuild" + revision + ".payload.json")), "ttr.pc-payload.v2"));
        }

        /// <summary>
        /// Mirrors the publisher's layout: revision 61 gives
        /// site/downloads/releases/PC-Build61-alpha.
        /// </summary>
        internal string ReleaseFolder(long revision) => Path.Combine(Site, "downloads", "releases", "PC-Build" + revision + "-alpha");

        // The block range that FetchRange would ask the server for, read from the published part file.
        internal Task<byte[]> Fetch(Dictionary<string, object> part, Dictionary<string, object> block, long revision)
        {
            using (var stream = File.OpenRead(Path.Combine(ReleaseFolder(revision), Release.Str(part, "name"))))
            {
                // Reads stored_bytes bytes starting at the block's offset, which is the compressed
                // form that Decode checks, not the inflated data.
                var bytes = new byte[Release.Num(block, "stored_bytes")];
                stream.Seek(Release.Num(block, "offset"), SeekOrigin.Begin);
                stream.Read(bytes, 0, bytes.Length);
                return Task.FromResult(bytes);
            }
        }

        // SetupForm.Run's steps after the feed check: rebuild the game from blocks, verify it, swap it in.
        internal async Task<ReleaseDelta.Result> Install((Dictionary<string, object> feed, Dictionary<string, object> payload) release,
            Action integration = null, Action<string> checkpoint = null, CancellationTokenSource cancel = null)
        {
            // Staging gets a fresh name, so repeated installs into the same Root never collide.
            long revision = Release.Num(release.feed, "revision");
            string staging = Path.Combine(Root, "staging-" + Guid.NewGuid().ToString("N"));
            // Without a caller's source the token is never cancelled. With one, the fetch delegate
            // below requests cancellation on the first block fetch, so the install stops
            // mid-download.
            var token = (cancel ?? new CancellationTokenSource()).Token;
            // Progress reports are dropped, and every block comes from Fetch rather than a server.
            var result = await ReleaseDelta.Materialize(release.payload, release.feed, Path.Combine(Root, "Game"), staging, Path.Combine(Root, "DownloadCache"),
                (message, percent) => { }, token, (part, block, t) => { cancel?.Cancel(); return Fetch(part, block, revision); });
            // The staged tree is verified against the feed before the swap, as SetupForm.Run does.
            // The integration step defaults to doing nothing, and the checkpoint is handed through
            // so tests can act at each swap stage.
            Release.VerifyInventory(staging, release.feed);
            Release.ReplaceGame(Root, staging, integration ?? (() => { }), checkpoint);
            return result;
        }

        /// <summary>
        /// The receipt was written into the published game folder, so it lands in Game/TheTenthRift
        /// with the install. The root argument lets a test read a copied installation instead.
        /// </summary>
        internal long InstalledRevision(string root = null) => Release.Num(Release.Envelope(
            File.ReadAllBytes(Path.Combine(root ?? Root, "Game", "TheTenthRift", "ReleaseReceipt.json")), "ttr.pc-install-receipt.v1"), "revision");
    }
}
