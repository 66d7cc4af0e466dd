/*
 * Exercises the single rules behind an install: block decoding checks, inventory verification,
 * rollback of a failed swap, acceptance of the installer's own unfinished folder, and limits on
 * clearing the download cache. Each test gets a new Fixtures, as xUnit makes a new instance per
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TenthRiftSetup.Tests
{
    public class RuleTests
    {
        readonly Fixtures site = new Fixtures();

        [Fact]
        public void DecodeChecksStoredBytesInflatedSizeAndHash()
        {
            var data = Enumerable.Repeat((byte)'a', 5000).ToArray();
            var memory = new MemoryStream();
            using (var deflate = new DeflateStream(memory, CompressionLevel.Fastest)) deflate.Write(data, 0, data.Length);
            var stored = memory.ToArray();
            // The descriptor signs both sizes: bytes is the inflated size (5000) and stored_bytes
            // the deflated size. Decode's third argument is the expected hash of the inflated
            // data.
            var block = new Dictionary<string, object> { { "bytes", 5000 }, { "stored_bytes", stored.Length }, { "stored_sha256", Release.Hash(stored) }, { "codec", "deflate" } };
            Assert.Equal(data, ReleaseDelta.Decode(block, stored, Release.Hash(data)));
            // One extra zero byte changes the stored size and hash, so the block is rejected
            // before it is inflated.
            Assert.Equal("Downloaded block verification failed.", Assert.Throws<Exception>(() => ReleaseDelta.Decode(block, stored.Concat(new byte[1]).ToArray(), Release.Hash(data))).Message);
            // Correct stored bytes but an expected hash taken of the compressed form must be
            // caught after inflating.
            Assert.Equal("Downloaded block hash differs from the signed manifest.", Assert.Throws<Exception>(() => ReleaseDelta.Decode(block, stored, Release.Hash(stored))).Message);
            // Lowered to 4000, the signed size is below the 5000 bytes that inflate, so decoding
            // must stop with the size error.
            block["bytes"] = 4000;
            Assert.Equal("Compressed block exceeds its signed size.", Assert.Throws<Exception>(() => ReleaseDelta.Decode(block, stored, Release.Hash(data))).Message);
        }

        [Fact]
        public async Task VerifyInventoryRefusesAnExtraOrChangedFile()
        {
            var release = site.Publish(61);
            await site.Install(release);
            string game = Path.Combine(site.Root, "Game"), extra = Path.Combine(game, "TheTenthRift", "extra.txt");
            File.WriteAllText(extra, "x");
            // Any file the feed does not list fails, even a harmless one.
            Assert.Equal("Unexpected file in the staged release.", Assert.Throws<Exception>(() => Release.VerifyInventory(game, release.feed)).Message);
            File.Delete(extra);
            // One appended byte changes both the size and the hash of the pak.
            File.AppendAllText(Path.Combine(game, "TheTenthRift", "Content", "Paks", "Game.pak"), "x");
            Assert.StartsWith("Installed payload verification failed", Assert.Throws<Exception>(() => Release.VerifyInventory(game, release.feed)).Message);
        }

        [Fact]
        public async Task ReplaceGameRollsBackWhenIntegrationThrows()
        {
            await site.Install(site.Publish(61));
            // The exception from the integration step must reach the caller unchanged.
            await Assert.ThrowsAsync<InvalidOperationException>(() => site.Install(site.Publish(62), () => throw new InvalidOperationException()));
            Assert.Equal(61, site.InstalledRevision());
            Assert.False(Release.HasPendingSwap(site.Root));
            // After the rollback revision 61 is back, no swap is left pending, and exactly one
            // failed-* folder is kept.
            Assert.Single(Directory.GetDirectories(site.Root, "failed-*"));
        }

        [Fact]
        public void CheckDestinationAcceptsItsOwnUnfinishedInstallOnlyWithItsClaim()
        {
            // BeginDestination leaves the claim file .ttr-installing.json, which is deleted below
            // to show that the claim alone decides acceptance.
            InstallLocation.BeginDestination(site.Root);
            Directory.CreateDirectory(Path.Combine(site.Root, "DownloadCache"));
            Directory.CreateDirectory(Path.Combine(site.Root, "staging-" + Guid.NewGuid().ToString("N")));
            // With the claim present, a cache folder and a staging folder do not count as foreign
            // files.
            InstallLocation.CheckDestination(site.Root);
            File.Delete(Path.Combine(site.Root, ".ttr-installing.json"));
            Assert.Throws<Exception>(() => InstallLocation.CheckDestination(site.Root));
        }

        [Fact]
        public void ClearDownloadCacheRemovesOnlyACacheOfBlocks()
        {
            // The block file is named like a 64-character hash with .raw, which is how a cached
            // block looks.
            string cache = Path.Combine(site.Root, "DownloadCache"), block = Path.Combine(cache, new string('a', 64) + ".raw");
            Directory.CreateDirectory(cache);
            File.WriteAllText(block, "b");
            File.WriteAllText(Path.Combine(cache, "notes.txt"), "mine");
            // With a foreign file present the cache is left in place, block included.
            ReleaseDelta.ClearDownloadCache(site.Root);
            Assert.True(File.Exists(block));
            File.Delete(Path.Combine(cache, "notes.txt"));
            ReleaseDelta.ClearDownloadCache(site.Root);
            // Once only block files remain, the whole cache folder is removed.
            Assert.False(Directory.Exists(cache));
        }
    }
}
