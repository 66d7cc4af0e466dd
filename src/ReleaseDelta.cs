/*
 * Splits files into content-defined blocks named by their SHA-256 and uses them in two directions.
 * Generate packs a game folder's unique blocks into part files and writes a JSON manifest listing
 * each file's ordered block recipe. Materialize takes such a manifest and rebuilds every listed
 * file in a staging folder. It reuses matching blocks found by rescanning the installed game, then
 * verified blocks in a local cache, and downloads only the rest as HTTP byte ranges. Both sides
 * must cut blocks through the same Scan and Hash, or no installed block would ever match a
 * manifest hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TenthRiftSetup
{
    /// <summary>
    /// Holds no instance state. The Gear table is built once and only read afterwards, and each
    /// call keeps its own buffers.
    /// </summary>
    static class ReleaseDelta
    {
        /// <summary>
        /// Smallest block Scan cuts, 1 MiB, except for the tail of a file. Maximum, 8 MiB, is a
        /// hard cut that also bounds every block buffer, descriptor size and decoded block.
        /// </summary>
        internal const int Minimum = 1048576;
        internal const int Maximum = 8388608;
        /// <summary>
        /// Keeps the low 22 bits of the rolling value. A cut happens where they are all zero, which
        /// is on average once per 4 MiB of input past the minimum.
        /// </summary>
        const ulong Mask = 0x3FFFFFUL;
        /// <summary>
        /// Maps each byte value to a 64-bit number that the rolling value adds per byte. The table
        /// is derived from fixed constants, so it is identical on every machine and run.
        /// </summary>
        static readonly ulong[] Gear = MakeGear();

        /// <summary>
        /// Fills 256 entries by advancing a counter by a fixed increment and passing each step
        /// through two xor-shift-multiply rounds and a final xor-shift. This spreads each byte's
        /// influence across all 64 bits.
        /// </summary>
        static ulong[] MakeGear()
        {
            ulong[] table = new ulong[256];
            ulong state = 6076572246091182129UL;
            const ulong inc = 0x9E3779B97F4A7C15UL;
            for (int index = 0; index < 256; index++)
            {
                state += inc;
                ulong value = state;
                value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
                value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
                table[index] = value ^ (value >> 31);
            }
            return table;
        }

        /// <summary>
        /// Reads a file in 256 KiB pieces, copies bytes into an 8 MiB window and calls emit with
        /// the window, the block length and the block's file offset. The window is reused for the
        /// next block, so emit must hash or copy the bytes before it returns. An empty file emits
        /// nothing.
        /// </summary>
        internal static void Scan(string path, Action<byte[], int, long> emit, CancellationToken token)
        {
            Release.SafePath(path);
            // Sized to Maximum, so used can never overrun it, because a cut is forced when used
            // reaches Maximum.
            byte[] window = new byte[Maximum];
            byte[] io = new byte[256 * 1024];
            int used = 0;
            long offset = 0;
            ulong rolling = 0;
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int n;
                while ((n = input.Read(io, 0, io.Length)) > 0)
                {
                    // Cancellation is checked once per 256 KiB read, not per byte.
                    token.ThrowIfCancellationRequested();
                    for (int index = 0; index < n; index++)
                    {
                        byte value = io[index];
                        window[used++] = value;
                        // The shift moves older bytes toward the high bits, and carries only move
                        // upward. A byte added j steps ago therefore affects only bits j and
                        // above, so the masked low 22 bits depend on the last 22 bytes alone. This
                        // lets an insertion early in a file leave later cut points unchanged.
                        rolling = (rolling << 1) + Gear[value];
                        // For example, a file of 3 MiB with no hash hit before that point becomes
                        // one block of 3 MiB. A run of 20 MiB with no hit becomes 8, 8 and 4 MiB
                        // blocks, provided no hit falls in the last part.
                        if (used >= Minimum && ((rolling & Mask) == 0 || used == Maximum))
                        {
                            emit(window, used, offset);
                            offset += used;
                            used = 0;
                            // Resetting the rolling value makes each block's cut decision start
                            // from the same state, whatever preceded it.
                            rolling = 0;
                        }
                    }
                }
                // The final block may be shorter than Minimum, down to a single byte.
                if (used > 0) emit(window, used, offset);
            }
        }

        /// <summary>
        /// Hashes only the first count bytes, because Scan's window can still hold bytes from an
        /// earlier, longer block.
        /// </summary>
        static string Hash(byte[] bytes, int count)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return Release.Hex(sha.ComputeHash(bytes, 0, count));
        }

        /// <summary>
        /// Locates a verified copy of a block: a range inside an installed game file, or a whole
        /// cached file starting at offset 0.
        /// </summary>
        internal sealed class SourceBlock
        {
            internal string Path;
            internal long Offset;
            internal int Bytes;
        }

        /// <summary>
        /// Byte tallies that Materialize returns. DownloadedBytes counts stored bytes received.
        /// ReusedBytes counts decoded bytes copied from the installed game. CachedBytes counts
        /// decoded bytes found in the cache before downloading.
        /// </summary>
        internal sealed class Result
        {
            internal long DownloadedBytes;
            internal long ReusedBytes;
            internal long CachedBytes;
        }

        /// <summary>
        /// Accepts only forward-slash relative paths with no empty segments and no "..", colon or
        /// backslash. For example, "TheTenthRift/Content/a.pak" passes. "TheTenthRift/Saved/x"
        /// fails on the segment name, and "Engine//x" fails on the empty segment. The input string
        /// is returned unchanged.
        /// </summary>
        static string PathName(string relative)
        {
            if (string.IsNullOrEmpty(relative) || relative.Length > 512 || relative.Contains("\\") ||
                relative.Contains("..") || relative.Contains(":"))
                throw new Exception("Invalid content path.");
            string[] parts = relative.Split('/');
            if (parts.Any(p => p.Length == 0 || p == "Private" || p == "Saved" ||
                p == "Source" || p == "SourceAssets" || p == "Intermediate"))
                throw new Exception("Private or generated content is forbidden.");
            // Apart from the Engine and TheTenthRift trees, only three exact top-level file names
            // are allowed.
            if (parts[0] != "Engine" && parts[0] != "TheTenthRift" && relative != "The Tenth Rift.exe" &&
                relative != "NOTICES.txt" && relative != "START_HERE.txt")
                throw new Exception("Unrecognized game file.");
            return relative;
        }

        /// <summary>
        /// Returns the named list with every item cast to a row dictionary. An empty list is
        /// returned as empty, and callers apply their own count limits.
        /// </summary>
        static List<Dictionary<string, object>> Rows(Dictionary<string, object> d, string name)
        {
            object value;
            if (!d.TryGetValue(name, out value) || !(value is System.Collections.IEnumerable) || value is string)
                throw new Exception("Missing content list.");
            var rows = new List<Dictionary<string, object>>();
            foreach (object item in (System.Collections.IEnumerable)value)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row == null) throw new Exception("Invalid content row.");
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Keeps the recipe order, which is the order in which Materialize concatenates blocks into
        /// the file. Duplicate hashes are kept, because a block may repeat inside one file.
        /// </summary>
        static List<string> BlockNames(Dictionary<string, object> row)
        {
            object value;
            if (!row.TryGetValue("blocks", out value) || !(value is System.Collections.IEnumerable) || value is string)
                throw new Exception("Missing file blocks.");
            var names = new List<string>();
            foreach (object item in (System.Collections.IEnumerable)value)
            {
                string name = item as string;
                if (!Release.Hex64(name)) throw new Exception("Invalid block hash.");
                names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Walks the tree with an explicit stack instead of recursion, checking each entry with
        /// Release.SafePath.
        /// </summary>
        static IEnumerable<string> PhysicalFiles(string root)
        {
            var items = new List<string>();
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string dir = pending.Pop();
                Release.SafePath(dir);
                foreach (string child in Directory.GetFileSystemEntries(dir))
                {
                    Release.SafePath(child);
                    if (Directory.Exists(child)) pending.Push(child);
                    else items.Add(child);
                }
            }
            // Ordinal sorting gives Generate the same file order, and so the same part layout, on
            // every run.
            return items.OrderBy(p => p, StringComparer.Ordinal);
        }

        /// <summary>
        /// The game folder must exist, the manifest file must not exist yet, and the revision must
        /// be within 59 to 9999. Part files are created with CreateNew, so leftover parts from an
        /// earlier run with the same revision make it fail.
        /// </summary>
        internal static void Generate(string game, string assets, string output, int revision)
        {
            game = Path.GetFullPath(game);
            assets = Path.GetFullPath(assets);
            Release.SafePath(game);
            Release.SafePath(assets);
            Release.SafePath(output);
            if (File.Exists(output) || !Directory.Exists(game) || revision < 59 || revision > 9999)
                throw new Exception("Invalid delta authoring inputs.");
            Directory.CreateDirectory(assets);
            var files = new List<object>();
            var blocks = new Dictionary<string, object>(StringComparer.Ordinal);
            var partRows = new List<object>();
            FileStream part = null; string partPath = null; int partNumber = 0;
            // Seals the current part: it flushes to disk, then records the part's name, size and
            // SHA-256. Parts are appended in creation order, so a block's zero-based part index is
            // partNumber - 1.
            Action close = delegate() {
                if (part == null) return;
                part.Flush(true);
                part.Dispose(); part = null;
                partRows.Add(new Dictionary<string, object> {
                    { "name", Path.GetFileName(partPath) }, { "bytes", new FileInfo(partPath).Length },
                    { "sha256", Release.HashFile(partPath) } });
            };
            try
            {
                foreach (string path in PhysicalFiles(game))
                {
                    Release.SafePath(path);
                    // Removes the game folder prefix and its separator, then converts to forward
                    // slashes, so PathName checks the same form that Materialize later reads.
                    string rel = PathName(path.Substring(game.Length + 1).Replace('\\', '/'));
                    var recipe = new List<object>();
                    Scan(path, delegate(byte[] buffer, int length, long sourceOffset) {
                        string hash = Hash(buffer, length);
                        recipe.Add(hash);
                        // The recipe always gets the hash, but each distinct block is stored only
                        // once across all files.
                        if (blocks.ContainsKey(hash)) return;
                        byte[] stored;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (DeflateStream ds = new DeflateStream(ms, CompressionLevel.Fastest, true))
                                ds.Write(buffer, 0, length);
                            stored = ms.ToArray();
                        }
                        // Keeps the deflated form only when it is strictly smaller than the
                        // original. Otherwise it copies the raw bytes out of Scan's shared window.
                        bool deflate = stored.Length < length;
                        if (!deflate) { stored = new byte[length]; Buffer.BlockCopy(buffer, 0, stored, 0, length); }
                        // Starts a new part when this block would push the current one past 1536
                        // MiB. The first block always opens part 01.
                        if (part == null || part.Length + stored.Length > 1536L * 1024 * 1024)
                        {
                            close(); partNumber++;
                            partPath = Path.Combine(assets, "TheTenthRiftBuild" + revision + ".blocks" + partNumber.ToString("00") + ".bin");
                            Release.SafePath(partPath);
                            part = new FileStream(partPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                        }
                        // The offset is taken before writing, so it is where this block's stored
                        // bytes begin inside the part.
                        long offset = part.Position; part.Write(stored, 0, stored.Length);
                        blocks.Add(hash, new Dictionary<string, object> {
                            { "bytes", length }, { "stored_bytes", stored.Length }, { "stored_sha256", Release.Hash(stored) },
                            { "codec", deflate ? "deflate" : "raw" }, { "part", partNumber - 1 }, { "offset", offset } });
                    }, CancellationToken.None);
                    files.Add(new Dictionary<string, object> {
                        { "path", rel }, { "bytes", new FileInfo(path).Length }, { "sha256", Release.HashFile(path) }, { "blocks", recipe } });
                }
                close();
                var root = new Dictionary<string, object> { { "schema", "ttr.pc-payload.v2" }, { "channel", "pc-alpha" }, { "revision", revision }, { "native_protocol", 1 },
                    { "chunker", "ttr-gear64-v1-1m-4m-8m" }, { "files", files }, { "blocks", blocks }, { "parts", partRows } };
                string body = Release.Json.Serialize(root);
                // The manifest is refused if its UTF-8 form exceeds 2 MiB, before any output file
                // is created.
                if (Encoding.UTF8.GetByteCount(body) > 2097152) throw new Exception("Content manifest exceeds its signature bound.");
                using (FileStream outfile = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { byte[] bytes = Encoding.UTF8.GetBytes(body); outfile.Write(bytes, 0, bytes.Length); }
            }
            finally { if (part != null) part.Dispose(); }
        }

        /// <summary>
        /// Deletes the cache only if every entry is a file whose name matches one of the forms
        /// Materialize writes. These are a hash with ".raw", a renamed ".invalid-" copy or a
        /// ".part" temporary file. Any other entry, or any failure, leaves the folder alone.
        /// Failures are logged rather than thrown.
        /// </summary>
        internal static void ClearDownloadCache(string root)
        {
            try
            {
                root = InstallLocation.Validate(root);
                string cache = Path.Combine(root, "DownloadCache");
                Release.SafePath(cache);
                if (!Directory.Exists(cache)) return;
                var entries = Directory.GetFileSystemEntries(cache);
                foreach (string entry in entries)
                {
                    Release.SafePath(entry);
                    string name = Path.GetFileName(entry);
                    // A single foreign entry or subfolder makes the method return before anything
                    // is deleted.
                    if (Directory.Exists(entry) ||
                        !Regex.IsMatch(name, @"^[a-f0-9]{64}\.raw(?:\.invalid-[a-f0-9]{32}|\.[a-f0-9]{32}\.part)?$"))
                        return;
                }
                foreach (string entry in entries) File.Delete(entry);
                // Non-recursive delete, because the folder was just shown to hold only files, all
                // of them deleted above.
                Directory.Delete(cache, false);
            }
            catch (Exception failure) { InstallDiagnostics.Failure(failure); }
        }

        /// <summary>
        /// Reads exactly Bytes from Offset and checks the bytes against the block hash. This
        /// catches an installed or cached file that changed after it was scanned.
        /// </summary>
        internal static byte[] ReadSource(SourceBlock source, string hash)
        {
            Release.SafePath(source.Path);
            byte[] bytes = new byte[source.Bytes];
            using (FileStream input = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                input.Seek(source.Offset, SeekOrigin.Begin);
                // Read may return fewer bytes than asked, so the loop keeps reading until the
                // block is full or the stream ends.
                int total = 0, n;
                while (total < bytes.Length && (n = input.Read(bytes, total, bytes.Length - total)) > 0) total += n;
                if (total != bytes.Length) throw new Exception("Installed data changed while preparing the update.");
            }
            if (Release.Hash(bytes) != hash) throw new Exception("Installed data changed while preparing the update.");
            return bytes;
        }

        /// <summary>
        /// Checks the stored bytes against the descriptor before decoding, then checks the decoded
        /// bytes against the block hash. For example, a deflate block with bytes 1,048,576 must
        /// inflate to exactly 1,048,576 bytes whose SHA-256 equals hash.
        /// </summary>
        internal static byte[] Decode(Dictionary<string, object> block, byte[] stored, string hash)
        {
            int expected = checked((int)Release.Num(block, "bytes"));
            if (expected < 1 || expected > Maximum || stored.Length != Release.Num(block, "stored_bytes") ||
                Release.Hash(stored) != Release.Str(block, "stored_sha256"))
                throw new Exception("Downloaded block verification failed.");
            byte[] data;
            if (Release.Str(block, "codec") == "raw") data = stored;
            else if (Release.Str(block, "codec") == "deflate")
            {
                using (MemoryStream source = new MemoryStream(stored))
                using (DeflateStream inflate = new DeflateStream(source, CompressionMode.Decompress))
                using (MemoryStream output = new MemoryStream(expected))
                {
                    byte[] io = new byte[64 * 1024]; int n;
                    // The actual output is bounded while inflating.
                    while ((n = inflate.Read(io, 0, io.Length)) > 0)
                    {
                        // Stops as soon as inflating would go past the declared size, so a highly
                        // compressible block cannot grow memory beyond Maximum.
                        if (output.Length + n > expected) throw new Exception("Compressed block exceeds its signed size.");
                        output.Write(io, 0, n);
                    }
                    data = output.ToArray();
                }
            }
            else throw new Exception("Unknown content codec.");
            if (data.Length != expected || Release.Hash(data) != hash) throw new Exception("Downloaded block hash differs from the signed manifest.");
            return data;
        }

        /// <summary>
        /// Fetches one block's stored bytes from the part's URL, with normal proxy use and redirect
        /// checks through Release.TransportUrl.
        /// </summary>
        internal static Task<byte[]> FetchRange(Dictionary<string, object> part, Dictionary<string, object> block,
            CancellationToken token, Action<int> reportRead)
        {
            return FetchRangeAt(part, block, token, new Uri(Release.Str(part, "url")), null, reportRead);
        }

        /// <summary>
        /// When fixtureOrigin is set, only that exact scheme, host and port without user info is
        /// allowed, with no proxy and no redirects. Otherwise each hop is checked by
        /// Release.TransportUrl.
        /// </summary>
        static async Task<byte[]> FetchRangeAt(Dictionary<string, object> part, Dictionary<string, object> block,
            CancellationToken token, Uri current, Uri fixtureOrigin, Action<int> reportRead)
        {
            long offset = Release.Num(block, "offset"), count = Release.Num(block, "stored_bytes");
            // The HTTP range end is inclusive. For example, offset 4096 and count 1000 request
            // bytes 4096 to 5095.
            long last = checked(offset + count - 1);
            // Automatic redirects are off, so the loop below can check every hop's target before
            // any request is sent to it.
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false,
                UseProxy = fixtureOrigin == null })
            using (HttpClient client = new HttpClient(handler))
            {
                client.Timeout = TimeSpan.FromMinutes(10);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("TheTenthRiftSetup/2.0");
                // Allows at most six requests, the first one plus up to five redirects.
                for (int redirect = 0; redirect < 6; redirect++)
                {
                    bool allowed = fixtureOrigin == null ? Release.TransportUrl(current, false) :
                        current.Scheme == fixtureOrigin.Scheme && current.Host == fixtureOrigin.Host &&
                        current.Port == fixtureOrigin.Port && current.UserInfo == "" && redirect == 0;
                    if (!allowed) throw new Exception("Unapproved content download origin.");
                    // Every hop owns and disposes a fresh request and response.
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, current))
                    {
                        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, last);
                        using (HttpResponseMessage response = await client.SendAsync(request,
                            HttpCompletionOption.ResponseHeadersRead, token))
                        {
                            int status = (int)response.StatusCode;
                            if (status >= 300 && status < 400)
                            {
                                if (response.Headers.Location == null) throw new Exception("Invalid content redirect.");
                                // A relative Location is resolved against the URL that returned
                                // it.
                                current = response.Headers.Location.IsAbsoluteUri ? response.Headers.Location : new Uri(current, response.Headers.Location);
                                continue;
                            }
                            response.EnsureSuccessStatusCode();
                            var range = response.Content.Headers.ContentRange;
                            // A full 200 response is accepted only when the block spans the whole
                            // part, because then ignoring the Range header still yields the right
                            // bytes. Any other case needs a 206 whose Content-Range exactly
                            // matches the requested span and the part's total size.
                            bool wholePart = status == 200 && offset == 0 && count == Release.Num(part, "bytes");
                            if (!wholePart && (status != 206 || range == null || range.From != offset || range.To != last ||
                                range.Length != Release.Num(part, "bytes")))
                                throw new Exception("The download host did not honor the requested update range. Retry; the working game is preserved.");
                            if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != count)
                                throw new Exception("Content range size differs.");
                            using (Stream input = await response.Content.ReadAsStreamAsync())
                                return await ReadRangeBody(input, count, token, reportRead);
                        }
                    }
                }
                throw new Exception("Too many content redirects.");
            }
        }

        /// <summary>
        /// Reads at most count bytes in 64 KiB chunks, passing each chunk's length to reportRead.
        /// Overflowing casts and over-long or short bodies all throw.
        /// </summary>
        internal static async Task<byte[]> ReadRangeBody(Stream input, long count, CancellationToken token, Action<int> reportRead)
        {
            using (MemoryStream ms = new MemoryStream(checked((int)count)))
            {
                byte[] io = new byte[64 * 1024]; int n;
                while ((n = await input.ReadAsync(io, 0, io.Length, token)) > 0)
                {
                    if (ms.Length + n > count) throw new Exception("Content range exceeded its bound.");
                    ms.Write(io, 0, n);
                    if (reportRead != null) reportRead(n);
                }
                if (ms.Length != count) throw new Exception("Incomplete content range.");
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns only after every manifest file is rebuilt in staging and its size and SHA-256
        /// are checked. Blocks come from the installed game first, then the cache, then downloads.
        /// Downloads go through fetch when it is given, or FetchRange otherwise. The staging folder
        /// must not already hold any of the manifest's files.
        /// </summary>
        internal static async Task<Result> Materialize(Dictionary<string, object> payload, Dictionary<string, object> feed,
            string oldGame, string staging, string cache, Action<string, int> progress, CancellationToken token,
            Func<Dictionary<string, object>, Dictionary<string, object>, CancellationToken, Task<byte[]>> fetch = null,
            Action<long, long> downloadProgress = null)
        {
            // The payload must match the feed's revision and protocol, and must name the same
            // chunker that Scan implements.
            if (Release.Str(payload, "schema") != "ttr.pc-payload.v2" || Release.Str(payload, "channel") != "pc-alpha" ||
                Release.Num(payload, "revision") != Release.Num(feed, "revision") ||
                Release.Num(payload, "native_protocol") != Release.Num(feed, "native_protocol") ||
                Release.Str(payload, "chunker") != "ttr-gear64-v1-1m-4m-8m")
                throw new Exception("Incompatible content manifest.");
            var files = Rows(payload, "files"); var parts = Rows(payload, "parts");
            var blocks = Release.Obj(payload, "blocks");
            // Caps of 4096 files, 32 parts and 16000 distinct blocks limit the work a manifest can
            // ask for.
            if (files.Count < 1 || files.Count > 4096 || parts.Count < 1 || parts.Count > 32 || blocks.Count > 16000)
                throw new Exception("Content manifest exceeds its bounds.");
            foreach (var part in parts)
            {
                Release.CheckDescriptor(part, int.MaxValue);
                // Every part URL must sit under this revision's build folder, so parts from
                // different revisions cannot be mixed.
                if (!Release.Str(part, "url").Contains("/PC-Build" + Release.Num(feed, "revision") + "-alpha/")) throw new Exception("Mixed content revisions.");
            }
            // Duplicate paths are compared without case, so two entries that differ only in letter
            // case are rejected.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var needed = new HashSet<string>(StringComparer.Ordinal);
            long logicalBytes = 0;
            foreach (var row in files)
            {
                string rel = PathName(Release.Str(row, "path"));
                if (!paths.Add(rel) || !Release.Hex64(Release.Str(row, "sha256"))) throw new Exception("Invalid or duplicate game file.");
                long rowBytes = 0;
                foreach (string block in BlockNames(row))
                {
                    object value;
                    if (!blocks.TryGetValue(block, out value) || !(value is Dictionary<string, object>)) throw new Exception("Missing content block.");
                    var descriptor = (Dictionary<string, object>)value;
                    long bytes = Release.Num(descriptor, "bytes"), stored = Release.Num(descriptor, "stored_bytes"), index = Release.Num(descriptor, "part"), offset = Release.Num(descriptor, "offset");
                    // Each block must be 1 byte to 8 MiB both decoded and stored, must fit inside
                    // its part's declared size, and must use a known codec.
                    if (bytes < 1 || bytes > Maximum || stored < 1 || stored > Maximum || index >= parts.Count || checked(offset + stored) > Release.Num(parts[(int)index], "bytes") ||
                        !Release.Hex64(Release.Str(descriptor, "stored_sha256")) || (Release.Str(descriptor, "codec") != "raw" && Release.Str(descriptor, "codec") != "deflate")) throw new Exception("Invalid content block descriptor.");
                    rowBytes = checked(rowBytes + bytes); needed.Add(block);
                }
                // The decoded sizes of a file's blocks must add up to the file's declared size.
                if (rowBytes != Release.Num(row, "bytes")) throw new Exception("File recipe size differs.");
                logicalBytes = checked(logicalBytes + rowBytes);
            }
            // The two release metadata files must be present, and the rebuilt game may not exceed
            // 64 GiB.
            if (!paths.Contains("TheTenthRift/ReleaseFiles.json") || !paths.Contains("TheTenthRift/ReleaseReceipt.json") || logicalBytes > 64L * 1024 * 1024 * 1024)
                throw new Exception("Incomplete game content manifest.");
            Release.SafePath(oldGame); Release.SafePath(staging); Release.SafePath(cache);
            Directory.CreateDirectory(staging); Directory.CreateDirectory(cache);
            var sources = new Dictionary<string, SourceBlock>(StringComparer.Ordinal);
            var result = new Result();
            progress("Checking reusable installed game data...", 2);
            var missing = new List<string>(); long downloadBytes = 0, rawMissing = 0;
            // Both the scan and the cache check run off the caller's thread. The sources map is
            // filled only here and is read after the await.
            await Task.Run(delegate() {
                foreach (var row in files)
                {
                    token.ThrowIfCancellationRequested();
                    string path = Release.Under(oldGame, Release.Str(row, "path"));
                    // Rescans each old file that shares a manifest path with the same chunker, so
                    // its unchanged regions produce the same block hashes. The first location
                    // found for each needed hash is the one kept.
                    if (File.Exists(path)) Scan(path, delegate(byte[] data, int count, long offset) {
                        string hash = Hash(data, count);
                        if (needed.Contains(hash) && !sources.ContainsKey(hash)) sources.Add(hash, new SourceBlock { Path = path, Offset = offset, Bytes = count });
                    }, token);
                }
                foreach (string hash in needed)
                {
                    token.ThrowIfCancellationRequested();
                    if (sources.ContainsKey(hash)) continue;
                    var block = (Dictionary<string, object>)blocks[hash]; long raw = Release.Num(block, "bytes");
                    string cached = Path.Combine(cache, hash + ".raw"); Release.SafePath(cached);
                    // A cache file counts only if its length and full SHA-256 match the block.
                    // Otherwise the block is queued for download, and its stored size is added to
                    // the download total.
                    if (File.Exists(cached) && new FileInfo(cached).Length == raw && Release.HashFile(cached) == hash)
                    { sources.Add(hash, new SourceBlock { Path = cached, Offset = 0, Bytes = (int)raw }); result.CachedBytes += raw; }
                    else { missing.Add(hash); downloadBytes += Release.Num(block, "stored_bytes"); rawMissing += raw; }
                }
            }, token);
            // Free space must cover a full staging copy, the decoded missing blocks added to the
            // cache, and a 512 MiB margin. For example, a 20 GiB game with 3 GiB missing needs
            // 23.5 GiB.
            if (new DriveInfo(Path.GetPathRoot(staging)).AvailableFreeSpace < logicalBytes + rawMissing + 512L * 1024 * 1024)
                throw new Exception("More free space is needed to prepare the update safely.");
            long received = 0;
            Action<int> report = null;
            // With a byte-level callback, progress is reported per chunk received. Without it, the
            // coarse progress below is used.
            if (downloadProgress != null && downloadBytes > 0)
            {
                downloadProgress(0, downloadBytes);
                report = delegate(int count) {
                    received += count;
                    downloadProgress(received, downloadBytes);
                };
            }
            foreach (string hash in missing)
            {
                token.ThrowIfCancellationRequested();
                var block = (Dictionary<string, object>)blocks[hash];
                var part = parts[(int)Release.Num(block, "part")];
                if (report == null)
                    progress("Downloading changed game data...", 5 + (int)(result.DownloadedBytes * 65 / downloadBytes));
                byte[] stored = fetch == null ? await FetchRange(part, block, token, report) :
                    await fetch(part, block, token);
                // An injected fetch gets no per-chunk callback, so its whole block is reported at
                // once.
                if (fetch != null && report != null) report(stored.Length);
                byte[] data = Decode(block, stored, hash);
                string cached = Path.Combine(cache, hash + ".raw");
                // Publish only verified bytes.
                string partial = cached + "." + Guid.NewGuid().ToString("N") + ".part";
                Release.SafePath(partial);
                using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { output.Write(data, 0, data.Length); output.Flush(true); }
                // A cache file already at this name failed the earlier check, so it is renamed
                // aside with a unique suffix rather than overwritten.
                if (File.Exists(cached))
                {
                    Release.SafePath(cached);
                    File.Move(cached, cached + ".invalid-" + Guid.NewGuid().ToString("N"));
                }
                File.Move(partial, cached);
                sources.Add(hash, new SourceBlock { Path = cached, Offset = 0, Bytes = data.Length });
                // Counts stored bytes, which for deflate blocks are fewer than the decoded bytes
                // written to the cache.
                result.DownloadedBytes += stored.Length;
            }
            // The trailing separator keeps a sibling folder whose name starts with the game
            // folder's name from being counted as reused.
            string installedRoot = Path.GetFullPath(oldGame) + Path.DirectorySeparatorChar;
            int rowIndex = 0;
            foreach (var row in files)
            {
                token.ThrowIfCancellationRequested();
                string target = Release.Under(staging, Release.Str(row, "path"));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Assembly maps to 70 to 90 percent by how many files are done.
                progress("Assembling and verifying game files...", 70 + rowIndex * 20 / files.Count);
                await Task.Run(delegate() {
                    // CreateNew makes assembly fail if the staging file already exists.
                    using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        foreach (string block in BlockNames(row))
                        {
                            token.ThrowIfCancellationRequested();
                            SourceBlock src = sources[block];
                            // Rereads and rehashes every block, even one found minutes earlier,
                            // because the source file may have changed since the scan.
                            byte[] data = ReadSource(src, block);
                            output.Write(data, 0, data.Length);
                            if (src.Path.StartsWith(installedRoot, StringComparison.OrdinalIgnoreCase)) result.ReusedBytes += data.Length;
                        }
                        output.Flush(true);
                    }
                    // The finished file must match the manifest's size and whole-file hash, on top
                    // of every per-block check.
                    if (new FileInfo(target).Length != Release.Num(row, "bytes") || Release.HashFile(target) != Release.Str(row, "sha256"))
                        throw new Exception("Reconstructed game file failed verification.");
                }, token);
                rowIndex++;
            }
            return result;
        }
    }
}
