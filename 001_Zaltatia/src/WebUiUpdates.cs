/*
 * Keeps a downloaded web interface under dataRoot\windows-ui beside a bundled copy and chooses
 * which one to serve. Active reads an "active" marker that names a version-hash folder, and falls
 * back to the bundled copy on IO or argument errors or when the staged version is not newer.
 * Download fetches a small manifest and checks host compatibility. It streams the zip under size
 * and time caps, verifies its length and SHA-256, validates it through WebAssets and moves it into
 * its final folder. MarkActive then swaps in the marker, and a lock lets only one Download run at
 * a time.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zaltatia {
    /// <summary>Verifies, stages, and exposes a separately versioned offline web interface.</summary>
    sealed class WebUiUpdates {
        const long Limit = 40L * 1024 * 1024;
        /// <summary>
        /// A manifest whose minimum_app_version_code is above this value is refused.
        /// </summary>
        const int HostVersion = 12;
        /// <summary>
        /// File names are appended directly to this base, so an override needs a trailing slash.
        /// </summary>
        static readonly string Feed = Environment.GetEnvironmentVariable("ZALTATIA_UI_FEED") ?? "https://updates.example/test/windows-ui/";
        static readonly Regex VersionPattern = new Regex(@"^\d{1,8}\.\d{1,8}\.\d{1,8}$");
        /// <summary>
        /// Release keys are a version plus 64 lowercase hex characters, the same form Download uses
        /// for folder names.
        /// </summary>
        static readonly Regex ReleasePattern = new Regex(@"^\d{1,8}\.\d{1,8}\.\d{1,8}-[a-f0-9]{64}$");
        readonly string root, bundled; readonly object gate=new object();
        public WebUiUpdates(string dataRoot, string bundled){ root=Path.Combine(dataRoot,"windows-ui"); this.bundled=bundled; }
        public Release Bundled { get { return new Release(bundled, ReadVersion(bundled)); } }
        public Release Active() {
            string marker=Path.Combine(root,"active");
            // A marker over 4096 bytes or not matching the key pattern means the bundled copy is
            // used.
            try { if(!File.Exists(marker)) return Bundled; string key=ReadSmallFile(marker); if(!ReleasePattern.IsMatch(key)) return Bundled;
                string folder=Path.Combine(root,key), version=ReadVersion(folder);
                // The key prefix must agree with version.json in the folder and be strictly newer
                // than the bundled copy; with bundled 1.4.0, a staged 1.3.9 is ignored.
                if(key.StartsWith(version+"-", StringComparison.Ordinal) && Newer(version, Bundled.Version)) return new Release(folder, version);
            } catch(IOException){} catch(ArgumentException){}
            return Bundled;
        }
        /// <summary>
        /// Writes a uniquely named .part file, then replaces or moves it onto the marker. The
        /// bundled release writes an empty marker, which fails ReleasePattern, so Active resolves
        /// it to Bundled.
        /// </summary>
        public void MarkActive(Release release){ Directory.CreateDirectory(root); string marker=Path.Combine(root,"active"), staging=Path.Combine(root,Guid.NewGuid().ToString("N")+".part"); try { File.WriteAllText(staging, release.Folder==bundled?"":Path.GetFileName(release.Folder)); if(File.Exists(marker)) File.Replace(staging,marker,null); else File.Move(staging,marker); } finally { File.Delete(staging); } }
        /// <summary>
        /// Both must be three-part numbers, compared numerically: 1.10.0 is newer than 1.9.0.
        /// </summary>
        static bool Newer(string version,string current){ return VersionPattern.IsMatch(version)&&VersionPattern.IsMatch(current)&&new Version(version)>new Version(current); }
        /// <summary>
        /// The manifest is capped at 4096 bytes and rejected unless the hash is 64 lowercase hex
        /// characters, the size is above 0 and at most Limit, and the minimum is at least 1.
        /// </summary>
        static Manifest Latest(){ using(var ms=new MemoryStream()){ Fetch("manifest.json",ms,4096); var fields=Json.Object(Encoding.UTF8.GetString(ms.ToArray())); var manifest=new Manifest{Version=Json.Text(fields,"version",""),Hash=Json.Text(fields,"sha256",""),Size=Json.Number(fields,"size_bytes",0),Minimum=Json.Number(fields,"minimum_app_version_code",0)}; if(!VersionPattern.IsMatch(manifest.Version)||!Regex.IsMatch(manifest.Hash,"^[a-f0-9]{64}$")||manifest.Size<=0||manifest.Size>Limit||manifest.Minimum<1)throw new IOException("Invalid Windows UI update manifest."); return manifest; } }
        /// <summary>
        /// The tuple's flag is true only if this host meets the minimum and the version is newer.
        /// </summary>
        public object Check(string current){ var manifest=Latest(); return Tuple.Create(manifest.Version, manifest.Minimum<=HostVersion && Newer(manifest.Version,current)); }
        public Release Download(string current){
            lock(gate){
                var manifest=Latest();
                // Null tells the caller that nothing newer is available.
                if(!Newer(manifest.Version,current))return null;
                if(manifest.Minimum>HostVersion)throw new IOException("Install the latest ZaltaTia Windows app first.");
                string key=manifest.Version+"-"+manifest.Hash, folder=Path.Combine(root,key);
                // A folder already staged with a matching version is reused without downloading.
                if(Directory.Exists(folder)&&ReadVersion(folder)==manifest.Version)return new Release(folder,manifest.Version);
                // The work folder is deleted in the finally block whether or not the download
                // succeeds.
                Directory.CreateDirectory(root); string work=Path.Combine(root,"download-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
                try {
                    string archive=Path.Combine(work,"bundle.zip");
                    using(var output=File.Create(archive))Fetch("ui-"+key+".zip",output,manifest.Size);
                    // The hash is formatted as lowercase hex without dashes to match the
                    // manifest's form.
                    using(var input=File.OpenRead(archive))using(var sha=SHA256.Create()) if(input.Length!=manifest.Size||BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant()!=manifest.Hash)throw new IOException("Windows UI download checksum did not match.");
                    // The zip is stored as ui.pak inside content, where ReadVersion reads it back
                    // through WebAssets.
                    string content=Path.Combine(work,"content"); WebAssets.ValidateArchive(archive); Directory.CreateDirectory(content); File.Copy(archive,Path.Combine(content,"ui.pak"));
                    if(ReadVersion(content)!=manifest.Version)throw new IOException("Windows UI version did not match.");
                    // Directory.Move throws if the target folder already exists, for example one
                    // whose version did not match.
                    WebAssets.Close(); Directory.Move(content,folder); return new Release(folder,manifest.Version);
                } finally { Directory.Delete(work,true); }
            }
        }
        static string ReadSmallFile(string path){ if(new FileInfo(path).Length>4096)throw new IOException("Invalid UI metadata."); return File.ReadAllText(path); }
        static string ReadVersion(string folder){
            // index.html must be present, and no larger than 1 MiB, for a folder to count as a
            // release.
            using(var entry=WebAssets.Read(folder,"index.html",1048576))if(entry==null)throw new IOException("Windows UI entry point is missing.");
            string raw; using(var metadata=WebAssets.Read(folder,"version.json",4096)){ if(metadata==null)throw new IOException("Windows UI metadata is missing.");using(var reader=new StreamReader(metadata,Encoding.UTF8))raw=reader.ReadToEnd(); }
            var value=Json.Object(raw.TrimStart('\ufeff')); string version=Json.Text(value,"version",""); if(!VersionPattern.IsMatch(version))throw new IOException("Invalid Windows UI version.");return version;
        }
        /// <summary>
        /// Redirects are not followed and timeouts are 10 seconds. An unknown length of -1 passes
        /// this check, leaving Copy to enforce the limit.
        /// </summary>
        static void Fetch(string file,Stream output,long limit){ var request=(HttpWebRequest)WebRequest.Create(Feed+file); request.AllowAutoRedirect=false;request.Timeout=10000;request.ReadWriteTimeout=10000; request.Headers["Cache-Control"]="no-cache"; using(var response=(HttpWebResponse)request.GetResponse())using(var source=response.GetResponseStream()){ if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>limit)throw new IOException("Windows UI update is unavailable."); Copy(source,output,limit); } }
        /// <summary>
        /// Throws before writing the chunk that passes the byte limit, or once 90 seconds have
        /// passed in total.
        /// </summary>
        static long Copy(Stream input,Stream output,long limit){ var buffer=new byte[64*1024]; long total=0; int read; DateTime deadline=DateTime.UtcNow.AddSeconds(90); while((read=input.Read(buffer,0,buffer.Length))>0){ total+=read; if(total>limit||DateTime.UtcNow>deadline)throw new IOException("Windows UI exceeded its size or time limit."); output.Write(buffer,0,read); } return total; }
        internal sealed class Release { public readonly string Folder, Version; public Release(string folder,string version){Folder=folder;Version=version;} }
        sealed class Manifest { public string Version, Hash; public int Size, Minimum; }
    }
}
