using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zaltatia.Tests {
    using Process = System.Diagnostics.Process;

    /// <summary>
    /// ZaltaTia.exe under Mono with HOME in a temporary folder, spoken to as the page is: messages on standard input,
    /// answers read from standard output. A restarted app inherits both, so the conversation carries on with it.
    /// </summary>
    sealed class App : IDisposable {
        static readonly string Root = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(value => value.Key == "Programs").Value;
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        public static readonly string AppFolder = Path.Combine(Root, "001_Zaltatia", "bin", Configuration, "net48");
        public static readonly string Setup = Path.Combine(Root, "002_Zaltatia", "bin", Configuration, "net48", "ZaltaTia-Setup.exe");
        public const string Bundled = "https://zaltatia.example/test/";
        public readonly string Home;
        public readonly Dictionary<string,string> Settings = new Dictionary<string,string>();
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly List<string> seen = new List<string>();
        Process process;

        public App(string home = null) { Home = home ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zaltatia-" + Guid.NewGuid().ToString("N"))).FullName; }
        public string Data { get { return Path.Combine(Home, ".local", "share"); } }
        public string Downloads { get { return Path.Combine(Home, "Downloads", "ZaltaTia"); } }

        public Process Run(string exe, string arguments, bool redirectInput = true) {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = redirectInput, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Data;
            foreach (var setting in Settings) info.EnvironmentVariables[setting.Key] = setting.Value;
            return Process.Start(info);
        }
        /// <summary>Starts ZaltaTia.exe and waits for its first page.</summary>
        public App Start(string arguments = "", string exe = null) {
            process = Run(exe ?? Path.Combine(AppFolder, "ZaltaTia.exe"), arguments);
            var output = process.StandardOutput;
            new Thread(() => { string line; while ((line = output.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            Expect(line => line.StartsWith("navigated "));
            return this;
        }
        public void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }
        public string Expect(Func<string,bool> match, int seconds = 30) {
            var until = DateTime.UtcNow.AddSeconds(seconds); string line;
            while (lines.TryTake(out line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds))) { seen.Add(line); if (match(line)) return line; }
            throw new TimeoutException("Expected line not seen. Output:\n" + string.Join("\n", seen));
        }
        /// <summary>Posts a bridge call and returns the answer's line.</summary>
        public string Call(int id, string method, string data = "{}", int seconds = 30) {
            Send("{\"id\":" + id + ",\"method\":\"" + method + "\",\"data\":" + data + "}");
            return Expect(line => line.StartsWith("message {\"id\":" + id + ","), seconds);
        }
        public void Navigate(string url, string expected) { Send("navigate " + url); Expect(line => line.StartsWith("navigated " + url + " " + expected)); }
        /// <summary>Closes the window (a restarted one too) and waits for standard output to end.</summary>
        public void Stop() {
            if (process == null) return;
            try { Send("{\"id\":0,\"method\":\"windowClose\",\"data\":{}}"); } catch (IOException) { }
            string line; var until = DateTime.UtcNow.AddSeconds(15);
            while (!lines.IsCompleted && DateTime.UtcNow < until) lines.TryTake(out line, 500);
            if (!process.WaitForExit(2000)) process.Kill();
            process = null;
            lines.Dispose();
        }
        public void Dispose() { Stop(); try { Directory.Delete(Home, true); } catch (IOException) { } }

        public static string Sha256(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        public static byte[] Zip(params string[] nameThenText) {
            using (var memory = new MemoryStream()) {
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                    for (int i = 0; i < nameThenText.Length; i += 2) using (var writer = new StreamWriter(archive.CreateEntry(nameThenText[i]).Open())) writer.Write(nameThenText[i + 1]);
                return memory.ToArray();
            }
        }
    }

    /// <summary>A static HTTP server on 127.0.0.1 over the paths in Files.</summary>
    sealed class Server : IDisposable {
        readonly HttpListener listener = new HttpListener();
        public readonly string Origin;
        public readonly ConcurrentDictionary<string,byte[]> Files = new ConcurrentDictionary<string,byte[]>();
        public readonly ConcurrentQueue<string> Authorizations = new ConcurrentQueue<string>();
        public Server() {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Origin = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Origin + "/"); listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }
        public void Put(string path, string text) { Files[path] = Encoding.UTF8.GetBytes(text); }
        void Serve() {
            while (true) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                byte[] body; string path = context.Request.Url.AbsolutePath;
                if (context.Request.Headers["Authorization"] != null) Authorizations.Enqueue(context.Request.Headers["Authorization"]);
                context.Response.StatusCode = Files.TryGetValue(path, out body) ? 200 : 404;
                context.Response.ContentType = path.EndsWith("/") || path.EndsWith(".html") ? "text/html" : "application/octet-stream";
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
        public void Dispose() { listener.Close(); }
    }
}
