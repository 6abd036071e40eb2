// The update server's folder laid out as the launcher expects it, served by the stand-in server on a free
// loopback port with UNITY_WEB_BASE pointed at it; the install folder and the authorization
// under the test home (Tests.csproj sets HOME) are removed first.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using static ManifestManager;

public sealed class Site : IDisposable
{
    /// <summary>
    /// Appending "pak", "ucas" or "utoc" gives the three file paths, relative to Root, used both on
    /// disk and in the manifest.
    /// </summary>
    public const string Paks = "TVSR_CPlusPlus/Content/Paks/pakchunk0-Windows.";
    public static readonly string InstallPath = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "VirtualShowRoom"));
    /// <summary>
    /// A fresh GUID folder per instance, so two Sites never share served files.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"));
    public readonly Manifest Manifest;
    public PatchServer Server;
    /// <summary>
    /// Stays 0 until the first Start; later Start calls pass it back, so a restarted server keeps
    /// the address already put in UNITY_WEB_BASE.
    /// </summary>
    int port;

    public Site(string extraZipEntry = null)
    {
        if (Directory.Exists(InstallPath))
            Directory.Delete(InstallPath, true);
        File.Delete(Path.Combine(InstallPath, "..", ".playerprefs"));
        // A fixed seed gives the same 200000 random bytes per file on every run.
        var random = new Random(7);
        foreach (string extension in new[] { "pak", "ucas", "utoc" })
        {
            var bytes = new byte[200000];
            random.NextBytes(bytes);
            Write(Paks + extension, bytes);
        }
        var standIn = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInApp.exe"));
        Manifest = new Manifest { update = true, files = new List<FileEntry> { new FileEntry { file = Paks + "pak", ucas = new UcasEntry { file = Paks + "ucas" }, utoc = new UtocEntry { file = Paks + "utoc" } } } };
        // This first pass records the original sizes and hashes, which the manifest.json inside
        // the zip captures.
        Describe();
        var entries = new Dictionary<string, byte[]>
        {
            ["manifest.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Manifest)),
            ["VirtualShowRoom.exe"] = standIn,
        };
        // The zip holds the files as first written, before the ucas change below.
        foreach (var group in new[] { Manifest.files[0].file, Manifest.files[0].ucas.file, Manifest.files[0].utoc.file })
            entries[group] = File.ReadAllBytes(Path.Combine(Root, group));
        if (extraZipEntry != null)
            entries[extraZipEntry] = new byte[1];
        Directory.CreateDirectory(Path.GetDirectoryName(ZipPath));
        using (var zip = new ZipArchive(File.Create(ZipPath), ZipArchiveMode.Create))
            foreach (var entry in entries)
                using (var stream = zip.CreateEntry(entry.Key).Open())
                    stream.Write(entry.Value, 0, entry.Value.Length);
        // Changing the served ucas after the zip is built makes it differ from the zip copy: the
        // next Describe records 200008 bytes and a new hash for it in the served manifest.
        File.AppendAllText(Path.Combine(Root, Paks + "ucas"), "alterado");
        Describe();
        Write("team/NexusGuard/raw/main/NexusGuard.exe", standIn);
        foreach (string file in new[] { "Newtonsoft.Json.dll", "Newtonsoft.Json.xml", "NexusGuard.exe.config", "NexusGuard.pdb" })
            Write("team/NexusGuard/raw/main/" + file, new byte[1]);
        Start();
        // Set only after Start, since the port is known only then.
        Environment.SetEnvironmentVariable("UNITY_WEB_BASE", "http://127.0.0.1:" + port);
    }

    public string ZipPath => Path.Combine(Root, "fullpatch", "patch.zip");

    // Sizes and MD5s of the served files, written to the served manifest.json.
    void Describe()
    {
        // Updates the shared Manifest object in place, so later serializations carry these values.
        var group = Manifest.files[0];
        (group.size, group.hash) = Of(group.file);
        (group.ucas.size, group.ucas.hash) = Of(group.ucas.file);
        (group.utoc.size, group.utoc.hash) = Of(group.utoc.file);
        WriteManifest();
    }

    public void WriteManifest() => File.WriteAllText(Path.Combine(Root, "manifest.json"), JsonConvert.SerializeObject(Manifest));

    (long, string) Of(string file)
    {
        // The hash comes out as 32 uppercase hex digits, since BitConverter.ToString emits
        // uppercase pairs split by dashes.
        byte[] bytes = File.ReadAllBytes(Path.Combine(Root, file));
        using (var md5 = MD5.Create())
            return (bytes.Length, BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", ""));
    }

    void Write(string file, byte[] bytes)
    {
        string path = Path.Combine(Root, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    public void Start()
    {
        Server = new PatchServer(Root, port);
        port = Server.Port;
    }

    public void Dispose()
    {
        // The install folder is not removed here; the next Site constructor clears it.
        Server.Dispose();
        Directory.Delete(Root, true);
    }
}
