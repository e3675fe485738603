using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Zaltatia.Tests {
    using Process = System.Diagnostics.Process;

    public class AppTests {
        [Fact]
        public void SelfTestPasses() {
            using (var app = new App()) {
                var run = app.Run(Path.Combine(App.AppFolder, "ZaltaTia.exe"), "--self-test", false);
                string output = run.StandardOutput.ReadToEnd(); run.WaitForExit();
                Assert.Equal(0, run.ExitCode);
                Assert.Equal(2, output.Split('\n').Count(line => line.StartsWith("PASS:")));
            }
        }

        [Fact]
        public void StartsOnBundledUiAndAnswersTheBridge() {
            using (var app = new App()) {
                var sleeper = Process.Start("sleep", "3");
                app.Start("--restart-from " + sleeper.Id);
                Assert.True(sleeper.HasExited);
                Assert.Contains("\"version\":\"1.0.10\"", app.Call(1, "getInfo"));
                Assert.Contains("\"error\":\"This device capability is not supported on Windows\"", app.Call(2, "nope"));
                Assert.Contains("\"result\"", app.Call(3, "getInfo"));
            }
        }

        [Fact]
        public void InstallerUpdateOpensTheInstalledApp() {
            using (var app = new App()) {
                string installed = Directory.CreateDirectory(Path.Combine(app.Data, "Programs", "ZaltaTia")).FullName;
                foreach (var file in Directory.GetFiles(App.AppFolder)) File.Copy(file, Path.Combine(installed, Path.GetFileName(file)));
                app.Start("--update 999999", App.Setup);
                Assert.Contains("\"version\":\"1.0.10\"", app.Call(1, "getInfo"));
            }
        }

        [Fact]
        public void SiteAllowsOnlyItsOwnPages() {
            Assert.True(AppSite.DesktopTest.Allows(new Uri(App.Bundled + "sales")));
            Assert.True(AppSite.DesktopTest.Allows(new Uri("https://zaltatia.example/test")));
            Assert.False(AppSite.DesktopTest.Allows(new Uri("https://zaltatia.example/testing")));
            Assert.False(AppSite.DesktopTest.Allows(new Uri("http://zaltatia.example/test/")));
            Assert.True(AppSite.Website.Allows(new Uri("https://zaltatia.example/pos")));
            Assert.False(AppSite.Website.Allows(new Uri("https://zaltatia.example.evil/")));
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.Same(AppSite.DesktopTest, AppSite.Load(root));
            Assert.Throws<IOException>(() => AppSite.Save(root, "nope"));
            AppSite.Save(root, "website");
            Assert.Same(AppSite.Website, AppSite.Load(root));
            Directory.Delete(root, true);
        }

        [Fact]
        public void ServesTheBundledUi() {
            using (var app = new App().Start()) {
                app.Navigate(App.Bundled + "version.json", "200 application/json");
                app.Navigate(App.Bundled + "sales/today", "200 text/html");
                app.Navigate(App.Bundled + "missing.js", "404");
                app.Navigate(App.Bundled + "a%5Cb.js", "403");
            }
        }

        [Fact]
        public void ChoosesTheWebsite() {
            using (var server = new Server()) using (var app = new App()) {
                server.Put("/", "<title>ZaltaTia website</title>");
                app.Settings["ZALTATIA_ORIGIN"] = server.Origin;
                app.Start();
                string sites = app.Call(1, "getAppSites");
                Assert.Contains("\"selected\":\"desktop-test\"", sites);
                Assert.Contains("{\"id\":\"website\",\"label\":\"127.0.0.1:", sites);
                Assert.Contains("Unknown website.", app.Call(2, "setAppSite", "{\"id\":\"nope\"}"));
                app.Send("{\"id\":3,\"method\":\"setAppSite\",\"data\":{\"id\":\"website\"}}");
                app.Expect(line => line == "navigated " + server.Origin + "/ 200 text/html");
                Assert.Contains("\"selected\":\"website\"", app.Call(4, "getAppSites"));
                Assert.Contains("only available to the bundled UI", app.Call(5, "sql", "{\"action\":\"info\"}"));
                Assert.Contains("browser download for app packages", app.Call(6, "downloadApk", "{\"token\":\"t\"}"));
                Assert.True(Directory.Exists(Path.Combine(app.Data, "ZaltaTia", "sites", "website", "WebView2")));
                app.Send("{\"id\":7,\"method\":\"chooseWebsite\",\"data\":{}}");
                Process.Start("xdotool", "search --sync --name \"App Settings\"").WaitForExit();
                Process.Start("xdotool", "key Up Return").WaitForExit();
                app.Expect(line => line.StartsWith("navigated " + server.Origin + "/test/ 200"));
            }
        }

        [Fact]
        public void UpdatesTheWebUi() {
            using (var server = new Server()) using (var app = new App()) {
                byte[] pak = App.Zip("index.html", "<title>ZaltaTia 1.0.1</title>", "version.json", "{\"version\":\"1.0.1\"}", "new.js", "1");
                string hash = App.Sha256(pak), wrong = new string('0', 64);
                Func<string,int,string> manifest = (sha, minimum) => "{\"version\":\"1.0.1\",\"sha256\":\"" + sha + "\",\"size_bytes\":" + pak.Length + ",\"minimum_app_version_code\":" + minimum + "}";
                server.Files["/feed/ui-1.0.1-" + hash + ".zip"] = server.Files["/feed/ui-1.0.1-" + wrong + ".zip"] = pak;
                app.Settings["ZALTATIA_UI_FEED"] = server.Origin + "/feed/";
                app.Start();
                server.Put("/feed/manifest.json", manifest(wrong, 1));
                Assert.Contains("\"Item1\":\"1.0.1\",\"Item2\":true", app.Call(1, "webUiCheck"));
                Assert.Contains("checksum did not match", app.Call(2, "webUiStage"));
                server.Put("/feed/manifest.json", manifest(hash, 13));
                Assert.Contains("Install the latest ZaltaTia Windows app first.", app.Call(3, "webUiStage"));
                server.Put("/feed/manifest.json", manifest(hash, 1));
                Assert.Contains("{\"version\":\"1.0.1\"}", app.Call(4, "webUiStage"));
                Assert.Contains("\"updated\":true", app.Call(5, "webUiApply", "{\"version\":\"1.0.1\"}"));
                app.Navigate(App.Bundled + "new.js", "200");
                app.Expect(line => line.StartsWith("navigated " + App.Bundled + "?ui-update-failed=1 200"), 60);
                app.Navigate(App.Bundled + "new.js", "404");
                app.Call(6, "webUiStage"); app.Call(7, "webUiApply", "{\"version\":\"1.0.1\"}");
                app.Call(8, "webUiReady", "{\"version\":\"1.0.1\"}");
                app.Stop();
                using (var again = new App(app.Home).Start()) again.Navigate(App.Bundled + "new.js", "200");
            }
        }

        [Fact]
        public void UpdatesTheWindowsApp() {
            using (var server = new Server()) using (var app = new App()) {
                app.Settings["ZALTATIA_ORIGIN"] = server.Origin;
                string installed = Path.Combine(app.Data, "Programs", "ZaltaTia");
                Directory.CreateDirectory(installed);
                foreach (var file in Directory.GetFiles(App.AppFolder)) File.Copy(file, Path.Combine(installed, Path.GetFileName(file)));
                app.Start();
                server.Put("/downloads/windows/manifest.json", "<!doctype html><html>ZaltaTia</html>");
                Assert.Contains("website", app.Call(1, "windowsAppUpdate"));
                byte[] setup = File.ReadAllBytes(App.Setup);
                Func<int,string> manifest = code => "{\"application_id\":\"lk.zaltatia.windows\",\"version\":\"1.0.11\",\"version_code\":" + code
                    + ",\"filename\":\"ZaltaTia-Setup-1.0.11.exe\",\"sha256\":\"" + App.Sha256(setup) + "\",\"size_bytes\":" + setup.Length + "}";
                server.Put("/downloads/windows/manifest.json", manifest(12));
                Assert.Contains("Windows app is up to date.", app.Call(2, "windowsAppUpdate"));
                server.Put("/downloads/windows/manifest.json", manifest(13));
                server.Files["/downloads/windows/ZaltaTia-Setup-1.0.11.exe"] = setup;
                app.Send("{\"id\":3,\"method\":\"windowsAppUpdate\",\"data\":{}}");
                app.Expect(line => line.StartsWith("navigated " + server.Origin + "/test/ 200"));
                Assert.Equal(setup, File.ReadAllBytes(Path.Combine(app.Data, "ZaltaTia", "updates", "ZaltaTia-Setup-1.0.11.exe")));
            }
        }

        [Fact]
        public void DownloadsAppPackages() {
            using (var server = new Server()) using (var app = new App()) {
                byte[] apk = Encoding.UTF8.GetBytes("apk"), exe = Encoding.UTF8.GetBytes("exe");
                server.Files["/api/v1/sms-gateway/android-apk"] = apk; server.Files["/api/v1/sms-gateway/windows-app"] = exe;
                app.Settings["ZALTATIA_ORIGIN"] = server.Origin;
                app.Start();
                Assert.Contains("Sign in before downloading", app.Call(1, "downloadApk", "{\"token\":\"\"}"));
                Assert.Contains("Download changed.", app.Call(2, "downloadApk", "{\"token\":\"t\",\"sha256\":\"" + new string('0', 64) + "\"}"));
                Assert.Empty(Directory.GetFiles(app.Downloads));
                Assert.Contains("\"ok\":true", app.Call(3, "downloadApk", "{\"token\":\"t\",\"sha256\":\"" + App.Sha256(apk) + "\"}"));
                Assert.Contains("\"ok\":true", app.Call(4, "downloadWindowsApp", "{\"token\":\"t\"}"));
                Assert.Equal(apk, File.ReadAllBytes(Path.Combine(app.Downloads, "ZaltaTia-Android.apk")));
                Assert.Equal(exe, File.ReadAllBytes(Path.Combine(app.Downloads, "ZaltaTia-Setup.exe")));
                Assert.All(server.Authorizations, value => Assert.Equal("Bearer t", value));
            }
        }

        [Fact]
        public void KeepsSqlData() {
            using (var app = new App().Start()) {
                Func<string,string> batch = sql => "{\"action\":\"batch\",\"statements\":[{\"sql\":\"" + sql + "\",\"params\":[\"sale\"]}]}";
                app.Call(1, "sql", "{\"action\":\"batch\",\"statements\":[{\"sql\":\"CREATE TABLE sales(name TEXT)\"}]}");
                app.Call(2, "sql", "{\"action\":\"begin\"}"); app.Call(3, "sql", batch("INSERT INTO sales VALUES(?)")); app.Call(4, "sql", "{\"action\":\"commit\"}");
                app.Call(5, "sql", "{\"action\":\"begin\"}"); app.Call(6, "sql", batch("INSERT INTO sales VALUES(?)")); app.Call(7, "sql", "{\"action\":\"rollback\"}");
                Assert.Contains("Unsupported native statement", app.Call(8, "sql", "{\"action\":\"batch\",\"statements\":[{\"sql\":\"PRAGMA user_version=1\"}]}"));
                Assert.Contains("\"capacityBytes\":", app.Call(9, "sql", "{\"action\":\"info\"}"));
                app.Call(10, "sql", "{\"action\":\"begin\"}");
                Assert.Contains("constraint failed", app.Call(11, "sql", batch("INSERT OR ROLLBACK INTO sales(rowid,name) VALUES(1,?)")));
                Assert.Contains("\"result\"", app.Call(12, "sql", "{\"action\":\"rollback\"}"));
                Assert.Contains("\"result\"", app.Call(13, "sql", "{\"action\":\"begin\"}"));
                app.Stop();
                using (var again = new App(app.Home).Start())
                    Assert.Contains("{\"rows\":[{\"n\":1}]}", again.Call(1, "sql", batch("SELECT COUNT(*) AS n FROM sales WHERE name=?")));
            }
        }

        [Fact]
        public void ControlsTheWindow() {
            using (var app = new App().Start()) {
                Assert.Contains("\"fullscreen\":true", app.Call(1, "windowGetState"));
                app.Send("{\"id\":2,\"method\":\"windowToggleFullscreen\",\"data\":{}}");
                app.Expect(line => line.StartsWith("script window.dispatchEvent(new CustomEvent('zaltatiaDesktop:windowStateChanged'") && line.Contains("\"fullscreen\":false"));
                Assert.Contains("\"fullscreen\":false", app.Call(3, "windowToggleMaximize"));
                Assert.Contains("\"result\"", app.Call(4, "windowResize", "{\"edge\":\"bottom-right\"}"));
                Assert.Contains("Invalid window edge.", app.Call(5, "windowResize", "{\"edge\":\"middle\"}"));
                Assert.Contains("\"result\"", app.Call(6, "windowMinimize"));
            }
        }

        [Fact]
        public void ServesDeviceCalls() {
            using (var app = new App()) {
                string bin = Directory.CreateDirectory(Path.Combine(app.Home, "bin")).FullName, opened = Path.Combine(app.Home, "opened");
                File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
                Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
                app.Settings["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
                app.Start();
                Assert.Contains("\"ok\":true", app.Call(1, "saveFile", "{\"fileName\":\"report.csv\",\"base64\":\"YSxi\"}"));
                Assert.Equal("a,b", File.ReadAllText(Path.Combine(app.Downloads, "report.csv")));
                Assert.Contains("{\"enabled\":false}", app.Call(2, "setWindowsStartup", "{\"enabled\":false}"));
                Assert.Contains("{\"enabled\":true}", app.Call(3, "setWindowsStartup", "{\"enabled\":true}"));
                Assert.Contains("{\"enabled\":true}", app.Call(4, "getWindowsStartup"));
                Assert.Contains("Invalid mobile number", app.Call(5, "openWhatsApp", "{\"phone\":\"12345\"}"));
                app.Call(6, "openWhatsApp", "{\"phone\":\"+94 77 123 4567\",\"text\":\"Hi there\"}");
                app.Send("navigate https://elsewhere.example/page");
                app.Send("open https://elsewhere.example/window");
                Assert.Contains("\"result\"", app.Call(7, "getInfo"));
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(new[] { "https://elsewhere.example/page", "https://elsewhere.example/window", "https://wa.me/94771234567?text=Hi%20there" }, File.ReadAllLines(opened).OrderBy(line => line, StringComparer.Ordinal));
            }
        }
    }
}
