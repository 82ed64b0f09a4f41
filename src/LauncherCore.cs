/*
 * Keeps a game client's install folder in step with a release manifest that it fetches over HTTP.
 * Manifest downloads and parses the release listing. Plan then picks the files to fetch, either by
 * comparing against the recorded installed release or by hashing the files on disk through
 * Changed. Install downloads those files into a staging folder, checks their size and SHA-256, and
 * only then swaps them into place. Validate and Target screen every manifest path. State between
 * runs lives in dot-prefixed files in the install root: the verified-hash cache, the installed
 * record, the incomplete marker and the staging folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ArchlordLauncher
{
    /// <summary>
    /// Path is relative to the install root and uses forward slashes. Sha256 is 64 lowercase hex
    /// characters, as Validate requires, and also serves as the blob URL name and the staging file
    /// name.
    /// </summary>
    public class ReleaseFile { public string Path; public string Sha256; public long Size; }
    /// <summary>
    /// Plan compares PatchNumber with the installed record's value and refuses a lower one unless
    /// repair is requested.
    /// </summary>
    public class Release { public string Version; public ReleaseFile[] Files; public int PatchNumber; public string PatchDigest; }
    /// <summary>
    /// Cache entry for the quick check in Changed; WriteTicks holds LastWriteTimeUtc.Ticks from the
    /// moment the file was verified.
    /// </summary>
    public class VerifiedFile { public string Path; public string Sha256; public long Size; public long WriteTicks; }

    /// <summary>
    /// BaseUri only accepts a base URL that ends with a slash, and it only allows plain http for
    /// loopback hosts such as this localhost default.
    /// </summary>
    public class Settings
    {
        public string BaseUrl = "http://localhost:18780/Temporary_Listen_Addresses/archlord/";
        public string HomepageUrl = "";
        public string RegistrationUrl = "";
        public string GameHost = "203.0.113.10";
        public int LoginPort = 11002;
        public int GamePort = 11008;
    }

    /// <summary>
    /// Done and Total count files while Changed checks the disk, and bytes while Install downloads.
    /// </summary>
    public class UpdateProgress
    {
        public string Message;
        public long Done;
        public long Total;
    }

    public static class Core
    {
        /// <summary>
        /// Returns a new serializer on each call; its 8 MiB JSON limit matches the size caps on the
        /// manifest, the cache and the installed record.
        /// </summary>
        public static JavaScriptSerializer Json()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 8 * 1024 * 1024;
            serializer.RecursionLimit = 32;
            return serializer;
        }

        /// <summary>
        /// Returns lowercase hex with the dashes removed, so the result compares directly with the
        /// manifest format that Validate enforces.
        /// </summary>
        public static string Hash(string path)
        {
            using (FileStream file = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static Uri BaseUri(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || !String.IsNullOrEmpty(uri.UserInfo)
                || !String.IsNullOrEmpty(uri.Query)
                || !String.IsNullOrEmpty(uri.Fragment)
                || !uri.AbsolutePath.EndsWith("/"))
            {
                throw new Exception("Ungueltige Serveradresse (abschliessender / erforderlich).");
            }
            if (uri.Scheme != "https" && !(uri.Scheme == "http" && (uri.Host == "localhost" || uri.Host == "127.0.0.1" || uri.Host == "[::1]")))
            {
                throw new Exception("Ausserhalb dieses PCs ist HTTPS erforderlich.");
            }
            return uri;
        }

        /// <summary>
        /// Maps a manifest path to a full path under root or throws. Validate passes checkLinks
        /// false, so its check is purely textual and touches no file system.
        /// </summary>
        public static string Target(string root, string path, bool checkLinks = true)
        {
            // Only forward-slash relative paths of up to 220 characters get through.
            if (String.IsNullOrEmpty(path) || path.Length > 220 || path.Contains("\\") || path.StartsWith("/")) throw new Exception("Ungueltiger Dateipfad.");
            var invalid = Path.GetInvalidFileNameChars();
            foreach (string part in path.Split('/'))
            {
                // Checks each segment. It rejects empty segments from "a//b", dot segments,
                // trailing dots or spaces (which Windows path normalisation drops), names starting
                // with ".launcher" (reserved for the launcher's own files) and device names such
                // as "nul" or "com1.txt".
                if (part == "." || part == ".." || part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(invalid) >= 0
                    || part.StartsWith(".launcher", StringComparison.OrdinalIgnoreCase)
                    || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)", RegexOptions.IgnoreCase))
                    throw new Exception("Unsicherer Dateipfad: " + path);
            }
            // The prefix ends with a separator, so a root of "C:\Game" does not accept
            // "C:\Game2\x"; the comparison ignores case.
            string full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("Datei ausserhalb Installationsordner.");
            if (checkLinks) NoLinks(full);
            return full;
        }

        /// <summary>
        /// Walks from the path up to the drive root and throws on any existing item that has the
        /// ReparsePoint attribute. Parts that don't exist yet are skipped, so the check can run
        /// before a file or folder is created. The loop ends when GetDirectoryName returns null at
        /// the root.
        /// </summary>
        public static void NoLinks(string path)
        {
            for (string current = Path.GetFullPath(path); !String.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if (File.Exists(current) || Directory.Exists(current))
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new Exception("Verknuepfte Ordner/Dateien werden nicht als Installationsziel unterstuetzt: " + current);
                }
            }
        }

        /// <summary>
        /// Plan, Changed and Install all run this before they use a release, so later code can rely
        /// on unique, well-formed paths and hashes.
        /// </summary>
        public static void Validate(Release r, string root)
        {
            if (r == null || String.IsNullOrWhiteSpace(r.Version) || r.Version.Length > 80 || r.Files == null || r.Files.Length == 0 || r.Files.Length > 50000)
                throw new Exception("Ungueltiges Updateverzeichnis.");
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (ReleaseFile f in r.Files)
            {
                // Each file needs exactly 64 lowercase hex characters as its hash and a size
                // between 0 and 20 GiB (21474836480 = 20 × 1024³).
                if (f == null || !Regex.IsMatch(f.Sha256 ?? "", "^[a-f0-9]{64}$") || f.Size < 0 || f.Size > 21474836480L) throw new Exception("Ungueltige Dateiinformation.");
                Target(root, f.Path, false);
                // Duplicates are matched without regard to case, so "Data/x" and "data/X" count as
                // the same path.
                if (!paths.Add(f.Path)) throw new Exception("Doppelter Dateipfad.");
                // checked turns a sum that overflows long into an OverflowException instead of a
                // wrapped total.
                total = checked(total + f.Size);
            }
            // Walks each path's ancestors: for "a/b/c" it checks "a/b" and then "a". If either is
            // also listed as a file, one name would have to be both a file and a folder.
            foreach (string p in paths)
            {
                string parent = p;
                while (parent.Contains("/"))
                {
                    parent = parent.Substring(0, parent.LastIndexOf('/'));
                    if (paths.Contains(parent)) throw new Exception("Datei-/Ordnerkonflikt.");
                }
            }
            // The total may be at most 100 GiB (107374182400 bytes), and "alefclient.exe" must be
            // listed at the root.
            if (total > 107374182400L || !paths.Contains("alefclient.exe")) throw new Exception("Client fehlt oder Paket zu gross.");
        }

        /// <summary>
        /// Sets the process-wide protocol to TLS 1.2. The handler follows no redirects and uses no
        /// proxy, so each response comes straight from the requested origin.
        /// </summary>
        public static HttpClient Client()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpClientHandler handler = new HttpClientHandler();
            handler.AllowAutoRedirect = false;
            handler.UseProxy = false;
            HttpClient client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMinutes(30);
            return client;
        }

        public static async Task<Release> Manifest(HttpClient http, Uri origin, CancellationToken ct)
        {
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The linked token cancels after 30 seconds or when ct fires, and it covers both
                // the wait for headers and each body read.
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                using (HttpResponseMessage response = await http.GetAsync(new Uri(origin, "manifest.json"), HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (MemoryStream content = new MemoryStream())
                    {
                        byte[] buffer = new byte[65536];
                        int n;
                        while ((n = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                        {
                            // The size check runs before each write, so no more than 8 MiB is ever
                            // buffered, even if the server sends no length.
                            if (content.Length + n > 8L * 1024 * 1024) throw new Exception("Updateverzeichnis zu gross.");
                            content.Write(buffer, 0, n);
                        }
                        // A leading BOM is trimmed before parsing. The result is not validated
                        // here; callers run Validate.
                        return Json().Deserialize<Release>(Encoding.UTF8.GetString(content.ToArray()).TrimStart('\uFEFF'));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the manifest files that are missing or differ on disk. In quick mode a cache
        /// entry can vouch for a file without hashing it again.
        /// </summary>
        public static List<ReleaseFile> Changed(Release release, string root, CancellationToken ct, IProgress<UpdateProgress> progress, bool quick = false)
        {
            Validate(release, root);
            List<ReleaseFile> result = new List<ReleaseFile>();
            int done = 0;
            // The cache name starts with ".launcher", which Target rejects, so no manifest path
            // can overwrite it.
            string cachePath = Path.Combine(root, ".launcher-verified.json");
            NoLinks(cachePath);
            Dictionary<string, VerifiedFile> cached = new Dictionary<string, VerifiedFile>(StringComparer.OrdinalIgnoreCase);
            List<VerifiedFile> verified = new List<VerifiedFile>();
            // A cache that is unreadable or 8 MiB or larger is ignored, and every file is then
            // hashed.
            if (quick && File.Exists(cachePath))
            {
                try
                {
                    if (new FileInfo(cachePath).Length < 8L * 1024 * 1024)
                    {
                        foreach (VerifiedFile old in Json().Deserialize<VerifiedFile[]>(File.ReadAllText(cachePath))) cached[old.Path] = old;
                    }
                }
                catch { cached.Clear(); }
            }
            foreach (ReleaseFile file in release.Files)
            {
                ct.ThrowIfCancellationRequested();
                string target = Target(root, file.Path);
                progress.Report(new UpdateProgress { Message = "Pruefe Dateien: " + (++done) + " / " + release.Files.Length, Done = done, Total = release.Files.Length });
                // An existing COption.ini is kept whatever its content; a missing one is
                // downloaded.
                if (file.Path.Equals("ini/COption.ini", StringComparison.OrdinalIgnoreCase) && File.Exists(target)) continue; // user settings
                if (!File.Exists(target)) { result.Add(file); continue; }
                FileInfo info = new FileInfo(target);
                VerifiedFile old;
                // The cache is trusted only if the stored hash and size match the manifest and the
                // file's current length and write time match what was recorded.
                bool current = quick && cached.TryGetValue(file.Path, out old)
                    && old.Sha256 == file.Sha256 && old.Size == file.Size && info.Length == file.Size
                    && old.WriteTicks == info.LastWriteTimeUtc.Ticks;
                // Comparing lengths first avoids hashing a file whose size is already wrong.
                if (!current) current = info.Length == file.Size && Hash(target) == file.Sha256;
                if (!current) result.Add(file);
                else verified.Add(new VerifiedFile { Path = file.Path, Sha256 = file.Sha256, Size = file.Size, WriteTicks = info.LastWriteTimeUtc.Ticks });
            }
            // The cache is rewritten with only the files verified in this run. It goes to a unique
            // temp file first and is then replaced or moved into place, so the cache file never
            // holds half-written JSON. The finally block removes the temp file if a step fails.
            if (Directory.Exists(root))
            {
                string temp = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temp, Json().Serialize(verified));
                    if (File.Exists(cachePath)) File.Replace(temp, cachePath, null);
                    else File.Move(temp, cachePath);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            return result;
        }

        /// <summary>
        /// Returns null if the record is missing, 8 MiB or larger, unparsable or fails Validate; a
        /// null makes Plan fall back to a full hash check.
        /// </summary>
        public static Release Installed(string root)
        {
            string marker = Path.Combine(root, ".launcher-installed.json");
            NoLinks(marker);
            if (!File.Exists(marker) || new FileInfo(marker).Length > 8L * 1024 * 1024) return null;
            try
            {
                Release release = Json().Deserialize<Release>(File.ReadAllText(marker));
                Validate(release, root);
                return release;
            }
            catch { return null; }
        }

        public static List<ReleaseFile> Plan(Release release, string root, CancellationToken ct, IProgress<UpdateProgress> progress, bool repair = false)
        {
            Validate(release, root);
            NoLinks(root);
            ct.ThrowIfCancellationRequested();
            Release installed = Installed(root);
            // A full hash check via Changed runs on repair, when there is no valid installed
            // record, after an interrupted install, or when the client executable is missing.
            if (repair || installed == null || File.Exists(Path.Combine(root, ".launcher-incomplete")) || !File.Exists(Target(root, "alefclient.exe")))
                return Changed(release, root, ct, progress, false);
            if (release.PatchNumber < installed.PatchNumber)
                throw new Exception("The server offers an older release. Use Repair only if this is intentional.");
            // ToDictionary cannot hit duplicate keys here because Validate already rejected paths
            // that differ only in case.
            Dictionary<string, ReleaseFile> known = installed.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            List<ReleaseFile> result = new List<ReleaseFile>();
            foreach (ReleaseFile file in release.Files)
            {
                ct.ThrowIfCancellationRequested();
                ReleaseFile old;
                // This compares against the installed record, not the disk, so a file changed
                // locally since the last install is only caught by the full check path.
                if (known.TryGetValue(file.Path, out old) && old.Size == file.Size && old.Sha256 == file.Sha256) continue;
                // An existing user COption.ini is never replaced.
                if (file.Path.Equals("ini/COption.ini", StringComparison.OrdinalIgnoreCase) && File.Exists(Target(root, file.Path))) continue;
                result.Add(file);
            }
            return result;
        }

        public static async Task Install(HttpClient http, Uri origin, Release release, List<ReleaseFile> files, string root, CancellationToken ct, IProgress<UpdateProgress> progress)
        {
            Validate(release, root);
            NoLinks(root);
            Directory.CreateDirectory(root);
            // Total includes files that are already staged. Their sizes are added to done when
            // they are skipped, so the progress bar still reaches the total.
            long total = files.Sum(f => f.Size), done = 0;
            // Requires free space on the root's drive of at least the download total plus 64 MiB.
            if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < total + 64L * 1024 * 1024) throw new Exception("Nicht genug freier Speicher fuer das Update.");
            string marker = Path.Combine(root, ".launcher-incomplete");
            string staging = Path.Combine(root, ".launcher-staging");
            NoLinks(marker);         // (throws on any symlink ancestor / existing link)
            NoLinks(staging);
            Directory.CreateDirectory(staging);
            // Download and verify every file before replacing anything.
            foreach (ReleaseFile file in files)
            {
                ct.ThrowIfCancellationRequested();
                // Naming staged files by hash lets a complete blob from an interrupted run be
                // reused, and lets entries with identical content share one blob.
                string temp = Path.Combine(staging, file.Sha256);
                NoLinks(temp);
                if (File.Exists(temp) && new FileInfo(temp).Length == file.Size && Hash(temp) == file.Sha256) { done += file.Size; continue; }
                using (HttpResponseMessage response = await http.GetAsync(new Uri(origin, "blobs/" + file.Sha256), HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    long fileDone = 0;
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                    {
                        byte[] buffer = new byte[65536];
                        int n;
                        while ((n = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                        {
                            fileDone += n;
                            // Stops as soon as more bytes arrive than the manifest announced.
                            if (fileDone > file.Size) throw new Exception("Download groesser als angekuendigt.");
                            await output.WriteAsync(buffer, 0, n, ct);
                            done += n;
                            progress.Report(new UpdateProgress { Message = "Lade " + file.Path, Done = done, Total = total });
                        }
                    }
                    // A short download or a wrong hash throws. The bad temp file stays, and
                    // FileMode.Create overwrites it on the next try.
                    if (fileDone != file.Size || Hash(temp) != file.Sha256) throw new Exception("Beschaedigter Download: " + file.Path + ". Bitte erneut versuchen.");
                }
            }
            ct.ThrowIfCancellationRequested();
            // Write a marker before the first replacement so an interrupted install is fail-closed on relaunch.
            File.WriteAllText(marker, release.Version);
            // Copy each verified file from staging into the install folder.
            foreach (ReleaseFile file in files)
            {
                // Each blob is copied to a fresh ".ready" file rather than moved, so the blob
                // stays available for another entry with the same hash. The ready file sits inside
                // root, so Replace and Move work on the same volume as the target.
                string target = Target(root, file.Path), source = Path.Combine(staging, file.Sha256);
                NoLinks(source);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                string stage = Path.Combine(staging, Guid.NewGuid().ToString("N") + ".ready");
                File.Copy(source, stage);
                if (File.Exists(target)) File.Replace(stage, target, null); else File.Move(stage, target);
            }
            // Record the installed release, then clear the incomplete marker.
            string installedRecord = Path.Combine(root, ".launcher-installed.json");
            // The record is written before the marker is deleted. If the process stops between the
            // two, the marker remains and the next Plan hashes everything.
            NoLinks(installedRecord);
            File.WriteAllText(installedRecord, Json().Serialize(release));
            File.Delete(marker);
            // Only the blobs used by this install are deleted; the staging folder itself stays.
            foreach (ReleaseFile file in files)
            {
                string source = Path.Combine(staging, file.Sha256);
                NoLinks(source);
                if (File.Exists(source)) File.Delete(source);
            }
        }
    }
}
