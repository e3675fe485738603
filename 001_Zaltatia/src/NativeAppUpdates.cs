using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zaltatia {
    /// <summary>Finds, downloads and checks a newer Windows installer on the selected website.</summary>
    static class NativeAppUpdates {
        const string ApplicationId = "lk.zaltatia.windows";
        const int AppVersionCode = 12;
        const long Limit = 256L * 1024 * 1024;
        /// <summary>Whitespace and a BOM are tolerated; anything but a JSON object names the website.</summary>
        public static Dictionary<string,object> ParseManifest(byte[] bytes) {
            string text = Encoding.UTF8.GetString(bytes).Trim().TrimStart('\uFEFF');
            try { if (text.StartsWith("{", StringComparison.Ordinal)) return Json.Object(text); } catch (IOException) { }
            throw new IOException("The website did not return a Windows update manifest. Check the selected website and try again.");
        }
        public static void Validate(string applicationId, string version, int versionCode, string filename, string sha256, long size) {
            if (applicationId != ApplicationId || !Regex.IsMatch(version, @"^\d{1,8}\.\d{1,8}\.\d{1,8}$") || versionCode < 1
                || filename != "ZaltaTia-Setup-" + version + ".exe" || !Regex.IsMatch(sha256, "^[a-fA-F0-9]{64}$") || size < 1 || size > Limit)
                throw new IOException("Invalid Windows app update manifest.");
        }
        /// <summary>The verified installer's path, or null when the website has nothing newer than this app.</summary>
        public static string Prepare(AppSite site, string dataRoot) {
            string folder = site.Origin + "/downloads/windows/";
            var manifest = ParseManifest(Fetch(folder + "manifest.json", 64 * 1024));
            string version = Json.Text(manifest, "version", ""), filename = Json.Text(manifest, "filename", ""), hash = Json.Text(manifest, "sha256", "");
            int code = Json.Number(manifest, "version_code", 0), size = Json.Number(manifest, "size_bytes", 0);
            Validate(Json.Text(manifest, "application_id", ""), version, code, filename, hash, size);
            if (code <= AppVersionCode) return null;
            byte[] installer = Fetch(folder + filename, size);
            using (var sha = SHA256.Create())
                if (installer.Length != size || !BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "").Equals(hash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Windows app download checksum did not match.");
            string path = Path.Combine(dataRoot, "updates", filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, installer);
            return path;
        }
        static byte[] Fetch(string url, long limit) {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
            using (var response = (HttpWebResponse)request.GetResponse()) using (var source = response.GetResponseStream()) using (var target = new MemoryStream()) {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Windows app update is unavailable.");
                var buffer = new byte[64 * 1024]; int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                    if (target.Length + read > limit) throw new IOException("Windows app update exceeded its size limit.");
                    target.Write(buffer, 0, read);
                }
                return target.ToArray();
            }
        }
    }
}
