using System;
using System.IO;
using System.Linq;

namespace Zaltatia {
    /// <summary>A website the window can open: the bundled desktop-test UI or the live website, each with its own profile.</summary>
    sealed class AppSite {
        public static readonly AppSite DesktopTest = new AppSite("desktop-test", "https://zaltatia.example", "/test/", true);
        public static readonly AppSite Website = new AppSite("website", "https://zaltatia.example", "/", false);
        public static readonly AppSite[] All = { DesktopTest, Website };
        public readonly string Id, Origin, StartPath;
        public readonly bool Bundled;
        AppSite(string id, string origin, string startPath, bool bundled) {
            string configured = Environment.GetEnvironmentVariable("ZALTATIA_ORIGIN");
            Id = id; Origin = (string.IsNullOrEmpty(configured) ? origin : configured).TrimEnd('/'); StartPath = startPath; Bundled = bundled;
        }
        public string Address { get { return new Uri(Origin).Authority + StartPath.TrimEnd('/'); } }
        public string Url { get { return Origin + StartPath; } }
        /// <summary>Same origin, and the path is the start path or under it, as the injected bridge script checks.</summary>
        public bool Allows(Uri uri) {
            return string.Equals(uri.GetLeftPart(UriPartial.Authority), new Uri(Origin).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
                && (uri.AbsolutePath == StartPath.Substring(0, StartPath.Length - 1) || uri.AbsolutePath.StartsWith(StartPath, StringComparison.Ordinal));
        }
        public string ProfileRoot(string dataRoot) { return Path.Combine(dataRoot, "sites", Id); }
        public static string DataRoot() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaltaTia"); }
        static AppSite Find(string id) {
            var site = All.FirstOrDefault(value => value.Id == id);
            if (site == null) throw new IOException("Unknown website.");
            return site;
        }
        /// <summary>The saved choice, or the bundled desktop test when none is saved.</summary>
        public static AppSite Load(string dataRoot) {
            string file = Path.Combine(dataRoot, "site.txt");
            return File.Exists(file) ? Find(File.ReadAllText(file).Trim()) : DesktopTest;
        }
        public static void Save(string dataRoot, string id) {
            Find(id); Directory.CreateDirectory(dataRoot);
            File.WriteAllText(Path.Combine(dataRoot, "site.txt"), id);
        }
        public override string ToString() { return Address; }
    }
}
