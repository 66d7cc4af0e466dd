/*
 * Fetches a signed release feed, checks every field of it, downloads the listed artifacts with
 * size and SHA-256 checks, and swaps a verified staged game directory into place. Feed, receipt
 * and other release documents arrive as RSA-signed envelopes and are verified against a public key
 * embedded in the assembly by Envelope before their fields are read. Get and Download follow
 * redirects themselves, re-approving each hop with TransportUrl. ReplaceGame records each swap in
 * a journal under the install root, and RecoverGame reads that journal on a later run to finish or
 * undo a swap that was interrupted. Paths pass through SafePath and Under so that reparse points
 * and escapes from the root are refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace TenthRiftSetup
{
static class Release
{
    /// <summary>
    /// Read once when the type initializes; FeedUrl and DownloadPrefix are built from it, so a
    /// later change to the environment variable has no effect in this process.
    /// </summary>
    static readonly string Origin = Environment.GetEnvironmentVariable("TTR_RELEASE_ORIGIN") ?? "https://203.0.113.10";
    internal static readonly string FeedUrl = Origin + "/downloads/pc-release/latest.json";
    internal static readonly string DownloadPrefix = Origin + "/downloads/releases/PC-Build";
    /// <summary>
    /// Feeds below this revision get a retry message rather than the channel-unavailable error.
    /// </summary>
    internal const int MinimumRelease = 61;
    /// <summary>
    /// These static fields initialize in order, so a missing key resource fails the type
    /// initializer and every later use of Release throws.
    /// </summary>
    internal static string Resource(string name)
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (stream == null) throw new Exception("The installer trust anchor is missing.");
            using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
        }
    }
    /// <summary>
    /// The 3 MiB limit matches the largest envelope Envelope accepts.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 3 * 1024 * 1024 };
    internal static readonly string PublicXml = Resource("ReleasePublicKey.xml");
    /// <summary>
    /// Envelope rejects any document whose key_id differs from this value.
    /// </summary>
    internal static readonly string KeyId = Str(Parse(Resource("ReleasePublicKey.json")), "key_id");
    /// <summary>
    /// A top-level array or scalar fails the cast and throws, so callers always get an object.
    /// </summary>
    internal static Dictionary<string, object> Parse(string text) { return Json.DeserializeObject(text) as Dictionary<string, object> ?? throw new Exception("Invalid release document."); }
    /// <summary>
    /// Only real JSON strings pass; numbers or null throw rather than being converted.
    /// </summary>
    internal static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v is string ? (string)v : throw new Exception("Missing release field: " + k); }
    /// <summary>
    /// Accepts whole, non-negative numbers up to 2^36. For example, 3.0 returns 3, while 3.5, -1
    /// and the string "3" all throw.
    /// </summary>
    internal static long Num(Dictionary<string, object> d, string k) { object v; double n; if (!d.TryGetValue(k, out v) || v is string || v is bool || double.IsNaN(n = Convert.ToDouble(v)) || double.IsInfinity(n) || n != Math.Floor(n) || n < 0 || n > (1L << 36)) throw new Exception("Invalid release size/revision."); return checked((long)n); }
    internal static Dictionary<string, object> Obj(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v is Dictionary<string, object> ? (Dictionary<string, object>)v : throw new Exception("Invalid release object."); }
    /// <summary>
    /// Lowercase with no separators, for example bytes AB 01 give "ab01".
    /// </summary>
    internal static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    internal static string Hash(byte[] b) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(b)); }
    /// <summary>
    /// Streams the file, so large files are hashed without being loaded into memory.
    /// </summary>
    internal static string HashFile(string p) { SafePath(p); using (var s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(s)); }
    /// <summary>
    /// Walks from the full path up through each ancestor to the root. Any element that exists and
    /// is a reparse point throws. Elements that don't exist yet are skipped, so a path can be
    /// checked before it is created.
    /// </summary>
    internal static void SafePath(string path) { string full = Path.GetFullPath(path); for (string cur = full; !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur)) if ((File.Exists(cur) || Directory.Exists(cur)) && (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) throw new Exception("Redirected installation paths are not supported."); }
    /// <summary>
    /// 64 hex digits is a SHA-256 digest; later comparisons ignore case, so either case is allowed.
    /// </summary>
    internal static bool Hex64(string s) { return s != null && s.Length == 64 && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')); }
    /// <summary>
    /// The path is checked before it is created, and logging starts only once it is the working
    /// directory.
    /// </summary>
    internal static void PrepareProcessDirectory(string directory)
    {
        directory = Path.GetFullPath(directory);
        SafePath(directory);
        Directory.CreateDirectory(directory);
        Environment.CurrentDirectory = directory;
        InstallDiagnostics.Begin(Path.Combine(directory, "Logs"));
    }
    internal static bool GameInUse(string executable)
    {
        SafePath(executable);
        // Opening for read/write while letting others share succeeds when no process holds the
        // file. A missing file or folder also counts as not in use.
        try { using (new FileStream(executable, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete)) return false; }
        catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
        catch (IOException exception) { if (exception.HResult == unchecked((int)0x80070020) || exception.HResult == unchecked((int)0x80070021)) return true; throw; }
    }
    /// <summary>
    /// Does nothing without --wait-pid. If the flag is present, the next argument must be a
    /// positive integer or the method throws.
    /// </summary>
    internal static async Task WaitForClient(string[] args, string gameExe, Action<string> status)
    {
        int index = Array.IndexOf(args, "--wait-pid");
        if (index < 0) return;
        if (index + 1 >= args.Length || !int.TryParse(args[index + 1], out var pid) || pid <= 0) throw new Exception("Invalid update parent.");
        try
        {
            using (var p = Process.GetProcessById(pid))
            {
                // Under --update, the waited process must be running this installation's
                // executable, compared without case.
                if (args.Contains("--update") && !string.Equals(p.MainModule.FileName, gameExe, StringComparison.OrdinalIgnoreCase)) throw new Exception("The update parent is not this installation.");
                status("Waiting for this game client to close...");
                // Polls on a pool thread for up to 60 seconds. A timeout throws before any file is
                // touched.
                if (!await Task.Run(() => SpinWait.SpinUntil(() => p.HasExited, 60000)).ConfigureAwait(false)) throw new Exception("Close the game to continue. No installation files were changed.");
            }
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }
    /// <summary>
    /// The outer document needs the fixed schema, RS256 and the embedded key_id. The signature must
    /// be 384 bytes, the size of a 3072-bit RSA signature, and it is checked over the raw payload
    /// bytes.
    /// </summary>
    internal static Dictionary<string, object> Envelope(byte[] bytes, string expected)
    {
        if (bytes.Length == 0 || bytes.Length > 3 * 1024 * 1024) throw new Exception("Invalid signed release document size.");
        // The strict decoder throws on invalid UTF-8 instead of substituting characters.
        var root = Parse(new UTF8Encoding(false, true).GetString(bytes));
        string keyId = Str(root, "key_id");
        if (Str(root, "schema") != "ttr.pc-signed-envelope.v1" || Str(root, "algorithm") != "RS256" || keyId != KeyId) throw new Exception("Unrecognized release signature.");
        var payload = Convert.FromBase64String(Str(root, "payload_b64"));
        var signature = Convert.FromBase64String(Str(root, "signature_b64"));
        if (payload.Length == 0 || payload.Length > 2 * 1024 * 1024 || signature.Length != 384) throw new Exception("Invalid release signature size.");
        using (var rsa = new RSACryptoServiceProvider())
        {
            // Keeps the imported public key out of the machine's key-container store.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(PublicXml);
            if (!rsa.VerifyData(payload, "SHA256", signature)) throw new Exception("Release signature verification failed.");
        }
        var inner = Parse(new UTF8Encoding(false, true).GetString(payload));
        // Binding the inner schema stops, for example, a signed receipt being accepted as a feed.
        if (Str(inner, "schema") != expected) throw new Exception("The release document has the wrong purpose.");
        return inner;
    }
    /// <summary>
    /// Accepts DownloadPrefix + digits + "-alpha/" + one file name starting with TheTenthRift that
    /// uses only letters, digits, '-', '_' and '.'. For example,
    /// prefix+"61-alpha/TheTenthRiftSetup.exe" passes.
    /// </summary>
    internal static bool ArtifactUrl(string text)
    {
        if (text == null || !text.StartsWith(DownloadPrefix, StringComparison.Ordinal) || text.Length > 512 || text.Contains("..")) return false;
        string rest = text.Substring(DownloadPrefix.Length);
        int slash = rest.IndexOf('/');
        if (slash < 1 || rest.IndexOf('/', slash + 1) >= 0) return false;
        string release = rest.Substring(0, slash), exe = rest.Substring(slash + 1);
        // Length > 6 requires at least one digit before "-alpha", so "-alpha" alone fails.
        return release.EndsWith("-alpha", StringComparison.Ordinal) && release.Length > 6 && release.Substring(0, release.Length - 6).All(c => c >= '0' && c <= '9') && exe.StartsWith("TheTenthRift", StringComparison.Ordinal) && exe.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.');
    }
    internal static bool TransportUrl(Uri uri, bool feed)
    {
        // Feed requests must equal FeedUrl exactly, while artifact requests must satisfy
        // ArtifactUrl, both over HTTPS on port 443 with no user info.
        return uri != null && uri.IsAbsoluteUri && uri.Scheme == "https" && uri.Port == 443 && string.IsNullOrEmpty(uri.UserInfo) && (feed ? uri.OriginalString == FeedUrl : ArtifactUrl(uri.OriginalString));
    }
    internal static void CheckDescriptor(Dictionary<string, object> d, long limit)
    {
        // Num is called twice on "bytes", and both calls must give a value from 1 to limit.
        if (!ArtifactUrl(Str(d, "url")) || !Hex64(Str(d, "sha256")) || Num(d, "bytes") < 1 || Num(d, "bytes") > limit) throw new Exception("Invalid verified download descriptor.");
    }
    /// <summary>
    /// Length is compared first, so a file of the wrong size is never hashed.
    /// </summary>
    internal static bool Matches(string path, Dictionary<string, object> d) { return File.Exists(path) && new FileInfo(path).Length == Num(d, "bytes") && HashFile(path).Equals(Str(d, "sha256"), StringComparison.OrdinalIgnoreCase); }
    internal static void CheckFeed(Dictionary<string, object> d)
    {
        long rev = Num(d, "revision");
        if (rev < MinimumRelease) throw new Exception("Build" + MinimumRelease + " is not visible at the update address yet. Retry shortly; your game and folder selection are preserved.");
        // Channel, state, revision range 53–9999, minimum_revision no greater than revision, and a
        // positive native_protocol are all required.
        if (Str(d, "channel") != "pc-alpha" || Str(d, "state") != "published" || rev < 53 || rev > 9999 || Num(d, "minimum_revision") < 53 || Num(d, "minimum_revision") > rev || Num(d, "native_protocol") < 1) throw new Exception("The signed update channel is unavailable.");
        // For example, revision 61 must carry the tag "PC-Build61-alpha".
        if (Str(d, "release_tag") != "PC-Build" + rev + "-alpha") throw new Exception("The release tag does not match its revision.");
        if (rev >= 60)
        {
            var style = System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal;
            // Publication may be at most five minutes in the future, and expiry must be in the
            // future, after publication and no more than 31 days later.
            if (!DateTimeOffset.TryParse(Str(d, "published_utc"), System.Globalization.CultureInfo.InvariantCulture, style, out var published) || !DateTimeOffset.TryParse(Str(d, "expires_utc"), System.Globalization.CultureInfo.InvariantCulture, style, out var expires) || published > DateTimeOffset.UtcNow.AddMinutes(5) || expires <= DateTimeOffset.UtcNow || expires <= published || expires > published.AddDays(31)) throw new Exception("The signed update information has expired or its publication time is invalid.");
        }
        // Size caps are 64 MiB for the installer, 2 MiB for the payload and 16 KiB for the
        // receipt.
        CheckDescriptor(Obj(d, "installer"), 64L * 1024 * 1024);
        CheckDescriptor(Obj(d, "payload"), 2L * 1024 * 1024);
        CheckDescriptor(Obj(d, "receipt"), 16L * 1024);
        string prefix = DownloadPrefix + rev + "-alpha/", payload = "TheTenthRiftBuild" + rev;
        // For revision 61, the URLs must end "61-alpha/TheTenthRiftSetup.exe",
        // "61-alpha/TheTenthRiftBuild61.payload.json" and
        // "61-alpha/TheTenthRiftBuild61.receipt.json".
        if (Num(d, "native_protocol") != 1 || Str(Obj(d, "installer"), "url") != prefix + "TheTenthRiftSetup.exe" || Str(Obj(d, "payload"), "url") != prefix + payload + ".payload.json" || Str(Obj(d, "receipt"), "url") != prefix + payload + ".receipt.json") throw new Exception("Unexpected signed release descriptors.");
    }
    /// <summary>
    /// Returns the whole body in memory, capped at maximum both by Content-Length and by the bytes
    /// actually read.
    /// </summary>
    internal static async Task<byte[]> Get(string url, long maximum, CancellationToken token)
    {
        using (var handler = new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false})using(var client=new HttpClient(handler)){ client.Timeout=TimeSpan.FromMinutes(10); client.DefaultRequestHeaders.UserAgent.ParseAdd("TheTenthRiftSetup/1.0");
        var uri=new Uri(url);
        // Whether a request is a feed request depends on the original url, so every hop from the
        // feed must again be exactly FeedUrl. At most six requests are made.
        for(int hop=0;hop<6;hop++){ if(!TransportUrl(uri,url==FeedUrl)) throw new Exception("An update redirected outside its allowed HTTPS origins.");
        // A relative Location is resolved against the current hop before it is checked on the next
        // loop.
        using(var r=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,token)){int code=(int)r.StatusCode; if(code>=300&&code<400){ if(r.Headers.Location==null) throw new Exception("Invalid download redirect."); uri=r.Headers.Location.IsAbsoluteUri?r.Headers.Location:new Uri(uri,r.Headers.Location); continue;} r.EnsureSuccessStatusCode(); if(r.Content.Headers.ContentLength!=null&&r.Content.Headers.ContentLength.Value>maximum) throw new Exception("The release document is too large.");
        using(var input=await r.Content.ReadAsStreamAsync())using(var output=new MemoryStream()){ var buf=new byte[65536]; int read; while((read=await input.ReadAsync(buf,0,buf.Length,token))>0){ if(output.Length+read>maximum) throw new Exception("The release document is too large."); output.Write(buf,0,read);} return output.ToArray(); }}}
        throw new Exception("Too many update redirects.");}
    }
    /// <summary>
    /// Streams to destination+".part", hashing as it writes, and moves the file into place only
    /// after its size and hash match the descriptor.
    /// </summary>
    internal static async Task Download(Dictionary<string,object> d,string destination,Action<long,long> progress,CancellationToken token)
    {
        CheckDescriptor(d,int.MaxValue); SafePath(destination);
        // An existing file that already matches reports full progress and skips the network.
        if(Matches(destination,d)){progress(Num(d,"bytes"),Num(d,"bytes"));return;}
        string partial=destination+".part"; Directory.CreateDirectory(Path.GetDirectoryName(destination)); SafePath(partial); long expected=Num(d,"bytes");
        using(var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false})using(var client=new HttpClient(handler)){
        client.Timeout=TimeSpan.FromMinutes(30); client.DefaultRequestHeaders.UserAgent.ParseAdd("TheTenthRiftSetup/1.0");
        var uri=new Uri(Str(d,"url"));
        for(int hop=0;hop<6;hop++){if(!TransportUrl(uri,false)) throw new Exception("Unapproved HTTPS download origin.");
        // A declared Content-Length must equal the signed size exactly.
        using(var r=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,token)){int code=(int)r.StatusCode; if(code>=300&&code<400){ if(r.Headers.Location==null) throw new Exception("Invalid download redirect."); uri=r.Headers.Location.IsAbsoluteUri?r.Headers.Location:new Uri(uri,r.Headers.Location); continue;} r.EnsureSuccessStatusCode(); if(r.Content.Headers.ContentLength!=null&&r.Content.Headers.ContentLength.Value!=expected) throw new Exception("The download size differs from its signed descriptor.");
        // Aborts as soon as the byte count passes the signed size; progress gets (done, expected)
        // after each chunk.
        using(var input=await r.Content.ReadAsStreamAsync())using(var output=new FileStream(partial,FileMode.Create,FileAccess.Write,FileShare.None,65536,true))using(var sha=SHA256.Create()){var buf=new byte[65536];long done=0;int read;while((read=await input.ReadAsync(buf,0,buf.Length,token))>0){done+=read;if(done>expected)throw new Exception("The update exceeded its signed size.");sha.TransformBlock(buf,0,read,buf,0);await output.WriteAsync(buf,0,read,token);progress(done,expected);}
        // Flush(true) forces data to disk before the hash is compared and the file is renamed.
        sha.TransformFinalBlock(new byte[0],0,0);output.Flush(true);if(done!=expected||!Hex(sha.Hash).Equals(Str(d,"sha256"),StringComparison.OrdinalIgnoreCase))throw new Exception("Downloaded update failed SHA256 verification.");}
        // The old destination is deleted only after the .part file has passed every check.
        if(File.Exists(destination))File.Delete(destination);File.Move(partial,destination);return;}}throw new Exception("Too many update redirects.");}
    }
    /// <summary>
    /// Returns root joined with a '/'-separated relative path, or throws.
    /// </summary>
    internal static string Under(string root,string relative)
    {
        if(string.IsNullOrEmpty(relative)||relative.Contains("..")||relative.Contains(":")||relative.Contains("\\")||Path.IsPathRooted(relative))throw new Exception("Invalid payload path.");
        string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
        string prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        // The trailing separator in prefix stops a sibling such as "Game2" from passing as inside
        // "Game".
        if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new Exception("Payload path leaves its installation.");
        SafePath(full);return full;
    }
    internal static void VerifyInventory(string game,Dictionary<string,object> feed)
    {
        // The installed receipt must equal the feed's receipt descriptor byte for byte before its
        // signature is checked.
        string receiptPath=Under(game,"TheTenthRift/ReleaseReceipt.json");
        if(!Matches(receiptPath,Obj(feed,"receipt")))throw new Exception("Installed receipt differs from the published release.");
        var receipt=Envelope(File.ReadAllBytes(receiptPath),"ttr.pc-install-receipt.v1");
        if(Num(receipt,"revision")!=Num(feed,"revision")||Str(receipt,"channel")!="pc-alpha"||Num(receipt,"native_protocol")!=Num(feed,"native_protocol"))throw new Exception("Installed revision/native compatibility differs.");
        VerifyReleaseFiles(game,receipt,true);
    }
    /// <summary>
    /// ReleaseFiles.json is trusted only through its hash in the signed receipt.
    /// </summary>
    private static void VerifyReleaseFiles(string game,Dictionary<string,object> receipt,bool exact)
    {
        string filesPath=Under(game,"TheTenthRift/ReleaseFiles.json");
        if(!HashFile(filesPath).Equals(Str(receipt,"files_manifest_sha256"),StringComparison.OrdinalIgnoreCase))throw new Exception("Payload inventory failed verification.");
        var files=Parse(File.ReadAllText(filesPath,Encoding.UTF8));
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);bool exe=false;
        // Each path must be unique ignoring case, exist and match its size and hash. The game
        // executable entry must also match native_exe_sha256.
        foreach(var item in (IEnumerable)files["files"]){var entry=(Dictionary<string,object>)item;string rel=Str(entry,"path");if(!seen.Add(rel))throw new Exception("Duplicate payload path.");string path=Under(game,rel);if(!File.Exists(path)||new FileInfo(path).Length!=Num(entry,"bytes")||!HashFile(path).Equals(Str(entry,"sha256"),StringComparison.OrdinalIgnoreCase))throw new Exception("Installed payload verification failed: "+rel);if(rel=="TheTenthRift/Binaries/Win64/TheTenthRift.exe")exe=HashFile(path).Equals(Str(receipt,"native_exe_sha256"),StringComparison.OrdinalIgnoreCase);}
        if(!exe)throw new Exception("The verified game executable is missing.");
        if(exact)
        {
            // The two manifest files are not listed in themselves but are allowed in the tree.
            seen.Add("TheTenthRift/ReleaseFiles.json");seen.Add("TheTenthRift/ReleaseReceipt.json");
            string prefix=Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;var stack=new Stack<string>();stack.Push(game);
            // In exact mode, every file on disk must remove one expected entry, and every entry
            // must be removed.
            while(stack.Count>0)foreach(string entry in Directory.EnumerateFileSystemEntries(stack.Pop()))
            {
                SafePath(entry);
                if(Directory.Exists(entry)){stack.Push(entry);continue;}
                string rel=entry.Substring(prefix.Length).Replace('\\','/');
                if(!seen.Remove(rel))throw new Exception("Unexpected file in the staged release.");
            }
            if(seen.Count!=0)throw new Exception("A staged release file is missing.");
        }
    }
    private static string SwapJournal(string root) { return Path.Combine(root, ".ttr-swap.json"); }
    internal static bool HasPendingSwap(string root) { return File.Exists(SwapJournal(root)); }
    /// <summary>
    /// Writes a uniquely named .part file and flushes it to disk before renaming it over the
    /// journal.
    /// </summary>
    private static void SaveSwap(string journal, Dictionary<string, object> record, bool commit)
    {
        string partial = journal + "." + Guid.NewGuid().ToString("N") + ".part";
        using (var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(record));
            stream.Write(data, 0, data.Length);
            stream.Flush(true);
        }
        // Move throws if a journal already exists, while Replace needs one; the first save uses
        // Move and the commit uses Replace.
        if (commit) File.Replace(partial, journal, null);
        else File.Move(partial, journal);
    }
    /// <summary>
    /// Returns the hash of the tree's receipt, or an empty string when the receipt is absent, which
    /// can never match a journaled 64-digit hash.
    /// </summary>
    private static string ReceiptHash(string game)
    {
        string path = Under(game, "TheTenthRift/ReleaseReceipt.json");
        return File.Exists(path) ? HashFile(path) : string.Empty;
    }
    private static void VerifyRecoveryGame(string game)
    {
        string receiptPath = Under(game, "TheTenthRift/ReleaseReceipt.json");
        // No feed is available during recovery, so only the receipt's size, signature and channel
        // are checked, and extra files are tolerated.
        if (new FileInfo(receiptPath).Length > 16 * 1024) throw new Exception("Recovery receipt exceeds its bound.");
        var receipt = Envelope(File.ReadAllBytes(receiptPath), "ttr.pc-install-receipt.v1");
        if (Str(receipt, "channel") != "pc-alpha") throw new Exception("Recovery receipt belongs to another channel.");
        VerifyReleaseFiles(game, receipt, false);
    }
    internal static void RecoverGame(string root)
    {
        root = InstallLocation.Validate(root);
        string journal = SwapJournal(root);
        SafePath(journal);
        if (!File.Exists(journal)) return;
        // A record larger than 4 KiB is refused before it is parsed.
        if (new FileInfo(journal).Length > 4096) throw new Exception("Invalid installation recovery journal.");
        var record = Parse(File.ReadAllText(journal, Encoding.UTF8));
        string phase = Str(record, "phase"), receiptHash = Str(record, "receipt_sha256");
        Guid transaction;
        if (Str(record, "schema") != "ttr.install-swap.v1" || !Guid.TryParseExact(Str(record, "transaction"), "N", out transaction) ||
            (phase != "prepared" && phase != "committed") || !Hex64(receiptHash) || !(record["had_game"] is bool))
            throw new Exception("Invalid installation recovery journal.");
        string game = Under(root, "Game"), backup = Under(root, "previous-" + transaction.ToString("N"));
        // The swap committed and Game holds the journaled receipt, so only the backup cleanup is
        // left, and failures there are just logged.
        if (phase == "committed" && Directory.Exists(game) && ReceiptHash(game) == receiptHash)
        {
            VerifyRecoveryGame(game);
            if (Directory.Exists(backup)) { try { RemoveOwnedBackup(root, backup); } catch (Exception exception) { InstallDiagnostics.Failure(exception); } }
        }
        else if (Directory.Exists(backup))
        {
            // Backup exists without commit: restore it. A backup when the record says no game
            // existed is refused.
            if (!(bool)record["had_game"]) throw new Exception("Unexpected rollback directory.");
            VerifyRecoveryGame(backup);
            if (Directory.Exists(game))
            {
                // Only a Game tree carrying the candidate's receipt is moved aside to failed-*;
                // any other tree stops recovery.
                if (ReceiptHash(game) != receiptHash) throw new Exception("Installation recovery found an unrelated Game directory.");
                Directory.Move(game, Under(root, "failed-" + Guid.NewGuid().ToString("N")));
            }
            Directory.Move(backup, game);
        }
        else if ((bool)record["had_game"])
        {
            // There is no backup, so either the game was never moved or it was already restored;
            // it is verified where it is.
            VerifyRecoveryGame(game);
        }
        else if (Directory.Exists(game))
        {
            // No previous game existed: a candidate left in place is moved aside, leaving no Game.
            if (ReceiptHash(game) != receiptHash) throw new Exception("Installation recovery found an unrelated Game directory.");
            Directory.Move(game, Under(root, "failed-" + Guid.NewGuid().ToString("N")));
        }
        // Reached on every branch that doesn't throw, so the journal is removed only after the
        // tree is settled.
        File.Delete(journal);
        InstallDiagnostics.Mark("rollback.recovered_interrupted_swap");
    }
    internal static void ReplaceGame(string root,string staging,Action integration,Action<string> checkpoint = null)
    {
        root=Path.GetFullPath(root);staging=Path.GetFullPath(staging);SafePath(root);SafePath(staging);
        // Staging must be a direct child of root named staging-*, so the moves stay on one volume
        // under root.
        if(!string.Equals(Path.GetDirectoryName(staging),root,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(staging).StartsWith("staging-"))throw new Exception("Invalid installation staging path.");
        string transaction=Guid.NewGuid().ToString("N"),journal=SwapJournal(root);
        string game=Under(root,"Game"),backup=Under(root,"previous-"+transaction),failed=Under(root,"failed-"+transaction);
        if(File.Exists(journal))throw new Exception("Recover the previous installation before updating.");
        string replacementHash=ReceiptHash(staging);
        // A journal is kept only when the staging tree has a receipt hash for recovery to
        // recognize.
        bool durable=Hex64(replacementHash),hadGame=false,placed=false;
        // had_game is read before any move, matching what RecoverGame expects.
        var record=new Dictionary<string,object>{{"schema","ttr.install-swap.v1"},{"transaction",transaction},{"phase","prepared"},{"receipt_sha256",replacementHash},{"had_game",Directory.Exists(game)}};
        if(durable)SaveSwap(journal,record,false);
        try
        {
            // Order matters: back up, place, integrate, then commit. The checkpoint callback sees
            // "backed_up" and "placed".
            if(Directory.Exists(game)){InstallDiagnostics.Mark("swap.move_current_to_backup");Directory.Move(game,backup);hadGame=true;if(checkpoint!=null)checkpoint("backed_up");}
            InstallDiagnostics.Mark("swap.place_verified_staging");Directory.Move(staging,game);placed=true;if(checkpoint!=null)checkpoint("placed");
            InstallDiagnostics.Mark("swap.integration");integration();
            if(durable){record["phase"]="committed";SaveSwap(journal,record,true);}
        }
        catch(Exception failure)
        {
            InstallDiagnostics.Failure(failure);
            try
            {
                // The failed candidate is moved aside first so that the backup can be restored to
                // Game.
                if(placed&&Directory.Exists(game)){InstallDiagnostics.Mark("rollback.preserve_failed_candidate");Directory.Move(game,failed);}
                if(hadGame&&Directory.Exists(backup)){InstallDiagnostics.Mark("rollback.restore_previous");Directory.Move(backup,game);}
                // If rollback itself throws, the journal stays for RecoverGame and the rollback
                // exception is thrown instead.
                if(durable)File.Delete(journal);
            }
            catch(Exception rollback){InstallDiagnostics.Failure(rollback);throw;}
            throw;
        }
        // Backup removal errors are ignored here, and the previous-* folder may remain.
        if(hadGame){try{RemoveOwnedBackup(root,backup);}catch{}}
        if(durable)File.Delete(journal);
    }
    internal static void RemoveOwnedBackup(string root,string backup)
    {
        root=Path.GetFullPath(root);backup=Path.GetFullPath(backup);SafePath(root);SafePath(backup);
        // "previous-" plus a 32-digit GUID is 41 characters, the only name accepted.
        if(!string.Equals(Path.GetDirectoryName(backup),root,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(backup).StartsWith("previous-")||Path.GetFileName(backup).Length!=41)throw new Exception("Invalid backup cleanup path.");
        // Revalidate every node before deletion. No reparse point is followed or removed.
        var stack=new Stack<string>();stack.Push(backup);
        // The whole tree is checked before Directory.Delete runs, so a reparse point anywhere
        // aborts with nothing deleted.
        while(stack.Count>0)foreach(string entry in Directory.GetFileSystemEntries(stack.Pop())){SafePath(entry);if(Directory.Exists(entry))stack.Push(entry);}
        Directory.Delete(backup,true);
    }
    /// <summary>
    /// True when vcruntime140.dll is missing from the system folder or older than 14.50; for
    /// example, 14.44 returns true and 14.50 returns false.
    /// </summary>
    internal static bool NeedsRuntime() { string p=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"vcruntime140.dll");if(!File.Exists(p))return true;var v=FileVersionInfo.GetVersionInfo(p);return v.FileMajorPart<14||(v.FileMajorPart==14&&v.FileMinorPart<50); }
}
}
