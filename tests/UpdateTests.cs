/*
 * End-to-end update tests against a patch server on the loopback address. ReleaseServer serves a
 * manifest plus blobs named by each file's SHA-256, and it records every requested path. Each test
 * drives Core.Manifest, Core.Plan and Core.Install through Update into a fresh temp root, then
 * checks what was fetched and what ended up on disk. The cases cover incremental updates, refusing
 * an older release, repair, a corrupt download, path validation and base URI rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ArchlordLauncher;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>A patch server on localhost: manifest.json and blobs/&lt;sha256&gt;, the rest 404.</summary>
    sealed class ReleaseServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keyed by the path under Origin, such as "manifest.json" or "blobs/&lt;hash&gt;". The
        /// lock on it also guards Requests, since the serving loop runs on another thread.
        /// </summary>
        readonly Dictionary<string, byte[]> content = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public readonly Uri Origin;

        public ReleaseServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system choose a free port, which is read and then released for the
            // HttpListener to use.
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Origin = Core.BaseUri("http://localhost:" + port + "/release/");
            listener.Prefixes.Add(Origin.AbsoluteUri);
            listener.Start();
            // Serves one request at a time until Dispose closes the listener. Closing makes
            // GetContextAsync throw, which ends the loop.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    // Strips the origin path, so "/release/manifest.json" becomes "manifest.json".
                    string path = context.Request.Url.AbsolutePath.Substring(Origin.AbsolutePath.Length);
                    byte[] body;
                    lock (content) { Requests.Add(path); content.TryGetValue(path, out body); }
                    // Unknown paths are still recorded, then answered with 404.
                    if (body == null) context.Response.StatusCode = 404;
                    else context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>Serves a release of the given files; the blob of a path in corrupt gets other bytes.</summary>
        public Release Publish(int patch, Dictionary<string, string> files, string corrupt = null)
        {
            List<ReleaseFile> list = new List<ReleaseFile>();
            Release release;
            lock (content)
            {
                foreach (KeyValuePair<string, string> file in files)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(file.Value);
                    string sha;
                    using (SHA256 hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                    // A corrupt file keeps the true hash as its blob name but serves its
                    // uppercased text, for example "PATCHED" for "patched". The bytes have the
                    // same length, so only the hash check can catch the corruption.
                    content["blobs/" + sha] = file.Key == corrupt ? Encoding.UTF8.GetBytes(file.Value.ToUpperInvariant()) : bytes;
                    list.Add(new ReleaseFile { Path = file.Key, Sha256 = sha, Size = bytes.Length });
                }
                release = new Release { Version = "1." + patch, PatchNumber = patch, Files = list.ToArray() };
                content["manifest.json"] = Encoding.UTF8.GetBytes(Core.Json().Serialize(release));
                // Clearing here means Requests shows only what was fetched since the latest
                // publish.
                Requests.Clear();
            }
            return release;
        }

        public void Dispose() { listener.Close(); }
    }

    public class UpdateTests : IDisposable
    {
        readonly ReleaseServer server = new ReleaseServer();
        readonly HttpClient http = Core.Client();
        readonly string root = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        readonly IProgress<UpdateProgress> progress = new Progress<UpdateProgress>();
        /// <summary>
        /// Three files, of which only world.dat varies between releases.
        /// </summary>
        static Dictionary<string, string> Files(string data) { return new Dictionary<string, string> { { "alefclient.exe", "client" }, { "data/world.dat", data }, { "ini/COption.ini", "Width=1024" } }; }

        /// <summary>
        /// Returns the planned files, that is, what Plan chose to download.
        /// </summary>
        async Task<List<ReleaseFile>> Update(bool repair = false)
        {
            Release release = await Core.Manifest(http, server.Origin, CancellationToken.None);
            List<ReleaseFile> files = Core.Plan(release, root, CancellationToken.None, progress, repair);
            await Core.Install(http, server.Origin, release, files, root, CancellationToken.None, progress);
            return files;
        }

        [Fact]
        public async Task UpdateInstallsTheReleaseThenFetchesOnlyTheChangedFile()
        {
            server.Publish(1, Files("first"));
            // An empty root plans all three files.
            Assert.Equal(3, (await Update()).Count);
            Assert.Equal("first", File.ReadAllText(Path.Combine(root, "data", "world.dat")));

            server.Publish(2, Files("second"));
            Assert.Equal(new[] { "data/world.dat" }, (await Update()).Select(f => f.Path));
            // Only the manifest and one blob are requested, and the installed file's hash names
            // that blob.
            Assert.Equal(new[] { "manifest.json", "blobs/" + Core.Hash(Path.Combine(root, "data", "world.dat")) }, server.Requests);
            Assert.Equal("second", File.ReadAllText(Path.Combine(root, "data", "world.dat")));
            Assert.Equal(2, Core.Installed(root).PatchNumber);

            // Nothing changed: nothing is fetched. An older release is refused.
            Assert.Empty(await Update());
            server.Publish(1, Files("first"));
            // Republishing patch 1 after patch 2 is installed makes the update throw.
            await Assert.ThrowsAsync<Exception>(() => Update());
        }

        [Fact]
        public async Task RepairFindsADamagedFileButLeavesUserSettingsAlone()
        {
            server.Publish(1, Files("original"));
            await Update();
            File.WriteAllText(Path.Combine(root, "data", "world.dat"), "damaged!");
            File.WriteAllText(Path.Combine(root, "ini", "COption.ini"), "Width=1920");

            // The quick plan trusts the install record; only Repair hashes the disk.
            Assert.Empty(await Update());
            // Repair catches world.dat but not COption.ini, though both now differ from the
            // release.
            Assert.Equal(new[] { "data/world.dat" }, (await Update(true)).Select(f => f.Path));
            Assert.Equal("original", File.ReadAllText(Path.Combine(root, "data", "world.dat")));
            Assert.Equal("Width=1920", File.ReadAllText(Path.Combine(root, "ini", "COption.ini")));
        }

        [Fact]
        public async Task ACorruptDownloadFailsBeforeAnyFileIsReplaced()
        {
            server.Publish(1, Files("original"));
            await Update();
            // Patch 2 publishes world.dat with a corrupt blob.
            server.Publish(2, Files("patched"), "data/world.dat");

            Exception error = await Assert.ThrowsAsync<Exception>(() => Update());
            Assert.Contains("data/world.dat", error.Message);
            // The failed update keeps the old content and patch number and leaves no
            // .launcher-incomplete file.
            Assert.Equal("original", File.ReadAllText(Path.Combine(root, "data", "world.dat")));
            Assert.False(File.Exists(Path.Combine(root, ".launcher-incomplete")));
            Assert.Equal(1, Core.Installed(root).PatchNumber);
        }

        [Fact]
        public void ValidateRefusesUnsafePathsDuplicatesAndAReleaseWithoutClient()
        {
            Func<string[], Release> release = paths => new Release { Version = "1", Files = paths.Select(p => new ReleaseFile { Path = p, Sha256 = new string('a', 64) }).ToArray() };
            // Each unsafe path is paired with alefclient.exe so that only it can cause the
            // refusal. The list covers parent traversal, an absolute path, a backslash, a dot
            // segment, a reserved device name, a trailing dot and the .launcher-installed.json
            // name.
            foreach (string unsafePath in new[] { "../evil.dll", "/etc/passwd", "data\\x.dat", "data/./x", "CON.txt", "data/x.", ".launcher-installed.json" })
                Assert.Throws<Exception>(() => Core.Validate(release(new[] { "alefclient.exe", unsafePath }), root));
            // Paths that differ only in case count as duplicates.
            Assert.Throws<Exception>(() => Core.Validate(release(new[] { "alefclient.exe", "Data.dat", "data.DAT" }), root));
            // A file named data cannot sit beside a file under data/.
            Assert.Throws<Exception>(() => Core.Validate(release(new[] { "alefclient.exe", "data", "data/x.dat" }), root));
            // A release without alefclient.exe is refused.
            Assert.Throws<Exception>(() => Core.Validate(release(new[] { "data/x.dat" }), root));
            Core.Validate(release(new[] { "alefclient.exe", "data/x.dat" }), root);
        }

        [Fact]
        public void BaseUriNeedsATrailingSlashAndHttpsBeyondThisMachine()
        {
            // The first URI is refused for lacking the trailing slash, and the second for using
            // plain http on a host that is not local.
            Assert.Throws<Exception>(() => Core.BaseUri("http://localhost:18780/release"));
            Assert.Throws<Exception>(() => Core.BaseUri("http://example.com/release/"));
        }

        public void Dispose()
        {
            server.Dispose();
            http.Dispose();
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
