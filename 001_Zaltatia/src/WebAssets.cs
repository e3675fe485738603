using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zaltatia {
    /// <summary>
    /// Reads a web UI from the ui.pak zip in its folder; ":embedded:" is the UI bundled into the app.
    /// </summary>
    static class WebAssets {
        public const string Embedded = ":embedded:";
        const long ArchiveLimit = 128L * 1024 * 1024;
        static readonly Dictionary<string,ZipArchive> open = new Dictionary<string,ZipArchive>();
        static readonly object gate = new object();
        /// <summary>Relative paths of plain segments only: no empty, "." or ".." segment, backslash, colon or control character.</summary>
        static bool Safe(string path) {
            return path.Length > 0 && path.Length <= 1024 && !Regex.IsMatch(path, @"[\\:\x00-\x1f]")
                && path.Split('/').All(part => part.Length > 0 && part != "." && part != "..");
        }
        static ZipArchive Archive(string folder) {
            ZipArchive archive;
            if (!open.TryGetValue(folder, out archive)) {
                Stream pak = folder == Embedded ? typeof(WebAssets).Assembly.GetManifestResourceStream("ui.pak") : File.OpenRead(Path.Combine(folder, "ui.pak"));
                try { archive = new ZipArchive(pak, ZipArchiveMode.Read); } catch (InvalidDataException) { pak.Dispose(); throw new IOException("Windows UI archive is invalid."); }
                open[folder] = archive;
            }
            return archive;
        }
        /// <summary>A copy of the entry, or null when the archive has no such entry.</summary>
        public static Stream Read(string folder, string path, long limit) {
            if (!Safe(path)) throw new IOException("Unsafe Windows UI path.");
            lock (gate) {
                var entry = Archive(folder).GetEntry(path);
                if (entry == null) return null;
                if (entry.Length > limit) throw new IOException("Windows UI file is too large.");
                var copy = new MemoryStream();
                using (var source = entry.Open()) source.CopyTo(copy);
                copy.Position = 0; return copy;
            }
        }
        /// <summary>Refuses a file that is not a zip, an unsafe or duplicate entry name, or more than 128 MB unpacked.</summary>
        public static void ValidateArchive(string zip) {
            try {
                using (var archive = ZipFile.OpenRead(zip)) {
                    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (archive.Entries.Any(entry => !Safe(entry.FullName) || !names.Add(entry.FullName)) || archive.Entries.Sum(entry => entry.Length) > ArchiveLimit)
                        throw new IOException("Windows UI archive is invalid.");
                }
            } catch (InvalidDataException) { throw new IOException("Windows UI archive is invalid."); }
        }
        public static void Close() { lock (gate) { foreach (var archive in open.Values) archive.Dispose(); open.Clear(); } }
        public static void RunSelfTest(string dir) {
            Directory.CreateDirectory(dir);
            string good = Path.Combine(dir, "ui.pak"), bad = Path.Combine(dir, "bad.zip");
            using (var archive = ZipFile.Open(good, ZipArchiveMode.Create)) using (var writer = new StreamWriter(archive.CreateEntry("index.html").Open())) writer.Write("<title>ZaltaTia</title>");
            using (var archive = ZipFile.Open(bad, ZipArchiveMode.Create)) archive.CreateEntry("../index.html");
            try {
                using (var entry = Read(dir, "index.html", 1024)) if (entry == null || new StreamReader(entry, Encoding.UTF8).ReadToEnd() != "<title>ZaltaTia</title>") throw new Exception("Windows UI entry was not read");
                if (Read(dir, "missing.js", 1024) != null) throw new Exception("Missing Windows UI entry was found");
                foreach (var unsafePath in new[] { "../ui.pak", "/index.html", "a//b", "a\\b", "C:x" }) Refused(() => Read(dir, unsafePath, 1024), "Unsafe Windows UI path accepted");
                Refused(() => Read(dir, "index.html", 4), "Oversized Windows UI entry accepted");
                Refused(() => ValidateArchive(bad), "Unsafe Windows UI archive accepted");
                ValidateArchive(good);
            } finally { Close(); }
        }
        static void Refused(Action action, string failure) {
            try { action(); } catch (IOException) { return; }
            throw new Exception(failure);
        }
    }
}
