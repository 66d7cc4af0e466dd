// Stand-in for the maker's release publishing, which can't be had: it lays out the site of the stand-in release server
// as the installer reads it, signed with the project's stand-in key (ReleasePrivateKey.xml), not the maker's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TenthRiftSetup
{
    static class ReleasePublisher
    {
        static int Main(string[] args)
        {
            if (args.Length != 4) { Console.Error.WriteLine("usage: mono ReleasePublisher.exe GAME_FOLDER REVISION INSTALLER SITE_FOLDER"); return 2; }
            Publish(args[0], int.Parse(args[1]), args[2], args[3]);
            Console.WriteLine("Published build " + args[1] + " at " + Release.FeedUrl);
            return 0;
        }

        internal static byte[] Sign(Dictionary<string, object> document)
        {
            byte[] payload = Encoding.UTF8.GetBytes(Release.Json.Serialize(document));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReleasePrivateKey.xml")));
                return Encoding.UTF8.GetBytes(Release.Json.Serialize(new Dictionary<string, object> {
                    { "schema", "ttr.pc-signed-envelope.v1" }, { "algorithm", "RS256" }, { "key_id", Release.KeyId },
                    { "payload_b64", Convert.ToBase64String(payload) }, { "signature_b64", Convert.ToBase64String(rsa.SignData(payload, "SHA256")) } }));
            }
        }

        static Dictionary<string, object> Descriptor(string path, string url)
        {
            return new Dictionary<string, object> { { "url", url }, { "sha256", Release.HashFile(path) }, { "bytes", new FileInfo(path).Length } };
        }

        internal static void Publish(string game, int revision, string installer, string site)
        {
            game = Path.GetFullPath(game);
            string meta = Path.Combine(game, "TheTenthRift"), filesPath = Path.Combine(meta, "ReleaseFiles.json"), receiptPath = Path.Combine(meta, "ReleaseReceipt.json");
            File.Delete(filesPath); File.Delete(receiptPath);
            var files = Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => new Dictionary<string, object> { { "path", p.Substring(game.Length + 1).Replace('\\', '/') }, { "bytes", new FileInfo(p).Length }, { "sha256", Release.HashFile(p) } }).ToList();
            File.WriteAllText(filesPath, Release.Json.Serialize(new Dictionary<string, object> { { "files", files } }));
            File.WriteAllBytes(receiptPath, Sign(new Dictionary<string, object> {
                { "schema", "ttr.pc-install-receipt.v1" }, { "channel", "pc-alpha" }, { "revision", revision }, { "native_protocol", 1 },
                { "files_manifest_sha256", Release.HashFile(filesPath) }, { "native_exe_sha256", Release.HashFile(Path.Combine(meta, "Binaries", "Win64", "TheTenthRift.exe")) } }));

            string tag = "PC-Build" + revision + "-alpha", name = "TheTenthRiftBuild" + revision, prefix = Release.DownloadPrefix + revision + "-alpha/";
            string release = Path.Combine(site, "downloads", "releases", tag), manifest = Path.Combine(release, name + ".manifest.json");
            if (Directory.Exists(release)) Directory.Delete(release, true);
            ReleaseDelta.Generate(game, release, manifest, revision);
            var payload = Release.Parse(File.ReadAllText(manifest));
            File.Delete(manifest);
            foreach (Dictionary<string, object> part in (object[])payload["parts"]) part["url"] = prefix + Release.Str(part, "name");
            File.WriteAllBytes(Path.Combine(release, name + ".payload.json"), Sign(payload));
            File.Copy(receiptPath, Path.Combine(release, name + ".receipt.json"));
            File.Copy(installer, Path.Combine(release, "TheTenthRiftSetup.exe"));

            string feed = Path.Combine(site, "downloads", "pc-release");
            Directory.CreateDirectory(feed);
            File.WriteAllBytes(Path.Combine(feed, "latest.json"), Sign(new Dictionary<string, object> {
                { "schema", "ttr.pc-release.v1" }, { "channel", "pc-alpha" }, { "state", "published" }, { "revision", revision },
                { "minimum_revision", Release.MinimumRelease }, { "native_protocol", 1 }, { "release_tag", tag },
                { "published_utc", DateTime.UtcNow.ToString("o") }, { "expires_utc", DateTime.UtcNow.AddDays(5).ToString("o") },
                { "installer", Descriptor(Path.Combine(release, "TheTenthRiftSetup.exe"), prefix + "TheTenthRiftSetup.exe") },
                { "payload", Descriptor(Path.Combine(release, name + ".payload.json"), prefix + name + ".payload.json") },
                { "receipt", Descriptor(Path.Combine(release, name + ".receipt.json"), prefix + name + ".receipt.json") } }));
        }
    }
}
