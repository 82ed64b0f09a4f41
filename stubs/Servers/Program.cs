// Stand-in for the launcher's servers, which no machine here has: the patch server (manifest,
// blobs and news feed over HTTP on localhost:18780) and the game server (its login and game ports
// on 127.0.0.1, which the launcher only probes). Usage: Servers.exe <release folder> <feed file> <patch number>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

class Servers
{
    const string Prefix = "http://localhost:18780/Temporary_Listen_Addresses/archlord/";
    static readonly Dictionary<string, string> blobs = new Dictionary<string, string>();

    static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[0]), feed = args[1];
        int patch = int.Parse(args[2]);
        foreach (int port in new[] { 11002, 11008 }) Accept(new TcpListener(IPAddress.Loopback, port));
        HttpListener http = new HttpListener();
        http.Prefixes.Add(Prefix);
        http.Start();
        Console.WriteLine("Patch " + patch + " of " + folder + " at " + Prefix + "; game server on 127.0.0.1:11002 and 11008");
        while (true)
        {
            HttpListenerContext context = http.GetContext();
            string name = context.Request.Url.AbsolutePath.Substring(new Uri(Prefix).AbsolutePath.Length);
            byte[] body = null;
            lock (blobs)
            {
                string path;
                if (name == "manifest.json") body = Manifest(folder, patch);
                else if (name == "launcher-feed.json") body = File.ReadAllBytes(feed);
                else if (name.StartsWith("blobs/") && blobs.TryGetValue(name.Substring(6), out path)) body = File.ReadAllBytes(path);
            }
            Console.WriteLine(context.Request.HttpMethod + " " + name + (body == null ? " 404" : ""));
            if (body == null) context.Response.StatusCode = 404;
            else context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    // The folder is read anew for every manifest, so a changed file is served as a new patch.
    static byte[] Manifest(string folder, int patch)
    {
        blobs.Clear();
        var files = new List<object>();
        foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            string sha;
            using (FileStream file = File.OpenRead(path))
            using (SHA256 hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            blobs[sha] = path;
            files.Add(new { Path = path.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), Sha256 = sha, Size = new FileInfo(path).Length });
        }
        string json = new JavaScriptSerializer().Serialize(new { Version = "1." + patch, PatchNumber = patch, Files = files });
        return System.Text.Encoding.UTF8.GetBytes(json);
    }

    static async void Accept(TcpListener listener)
    {
        listener.Start();
        while (true) (await listener.AcceptTcpClientAsync()).Close();
    }
}
