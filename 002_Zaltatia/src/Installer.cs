using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

class Installer {
    [STAThread]
    static int Main(string[] args) {
        bool created;
        using (new System.Threading.Mutex(true, @"Local\ZaltaTiaSetup", out created)) {
            return created ? Install(args) : 0;
        }
    }

    static int Install(string[] args) {
        string installRoot = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZaltaTia"));
        string executable = Path.Combine(installRoot, "ZaltaTia.exe");
        string staging = Path.Combine(installRoot, ".setup-" + Guid.NewGuid().ToString("N"));
        bool repair = args.Length == 2 && args[0] == "--update";
        List<string> installed = new List<string>();
        Dictionary<string, string> backups = new Dictionary<string, string>();
        bool finished = false, rollbackFailed = false;
        string oldWeb = Path.Combine(installRoot, "web");
        string legacyWeb = Path.Combine(staging, "legacy-web");
        try {
            Application.EnableVisualStyles();
            if (repair) {
                int processId;
                if (!int.TryParse(args[1], out processId)) throw new IOException("Invalid update process.");
                try {
                    if (!Process.GetProcessById(processId).WaitForExit(30000))
                        throw new IOException("Close ZaltaTia, then retry the update.");
                } catch (ArgumentException) { }
            }
            if (Process.GetProcessesByName("ZALTATIA.Test").Length > 0 || Process.GetProcessesByName("ZaltaTia").Length > 0)
                throw new IOException("Close ZaltaTia before installing this update.");
            if (File.Exists(executable) && FileVersionInfo.GetVersionInfo(executable).FileVersion == "1.0.10.0") {
                if (repair) Open(executable);
                else MessageBox.Show("ZaltaTia 1.0.10 is already installed. Open ZaltaTia from your Desktop or Start menu.",
                    "ZaltaTia Setup");
                return 0;
            }
            if (!repair && MessageBox.Show("Install ZaltaTia 1.0.10 for this Windows account?", "ZaltaTia Setup",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK) return 0;
            Directory.CreateDirectory(staging);
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("zaltatia-payload.zip"))
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    string target = Path.GetFullPath(Path.Combine(staging, "new", entry.FullName));
                    if (!target.StartsWith(Path.Combine(staging, "new") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Invalid app package path");
                    if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
                    else {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (Stream source = entry.Open()) using (Stream destination = File.Create(target)) source.CopyTo(destination);
                    }
                }
            }
            string newRoot = Path.Combine(staging, "new");
            if (Path.GetDirectoryName(oldWeb)!=installRoot) throw new IOException("Invalid legacy UI path.");
            if (Directory.Exists(oldWeb)) Directory.Move(oldWeb,legacyWeb);
            foreach (string source in Directory.GetFiles(newRoot, "*", SearchOption.AllDirectories)) {
                string relative = source.Substring(newRoot.Length + 1);
                string destination = Path.Combine(installRoot, relative);
                if (File.Exists(destination)) {
                    string backup = Path.Combine(staging, "old", relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Copy(destination, backup);
                    backups[destination] = backup;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                installed.Add(destination);
                File.Copy(source, destination, true);
            }
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }) {
                object link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(Environment.GetFolderPath(folder), "ZaltaTia.lnk") });
                link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { executable });
                link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { installRoot });
                link.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "ZaltaTia" });
                link.GetType().InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { executable });
                link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            Zaltatia.WindowsStartup.Install(executable); finished = true;
            if (repair) Open(executable);
            else MessageBox.Show("ZaltaTia is installed. Open ZaltaTia from your Desktop or Start menu.",
                "ZaltaTia Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        } catch (Exception exception) {
            if (!finished) {
                installed.Reverse();
                foreach (string destination in installed) {
                    try { if (backups.ContainsKey(destination)) File.Copy(backups[destination], destination, true); else File.Delete(destination); }
                    catch { rollbackFailed = true; }
                }
                try { if(Directory.Exists(legacyWeb)) Directory.Move(legacyWeb,oldWeb); } catch { rollbackFailed = true; }
            }
            MessageBox.Show(exception.Message + (rollbackFailed ? "\nRecovery files retained at: " + staging : ""),
                "ZaltaTia Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        } finally {
            if (!rollbackFailed && Path.GetDirectoryName(staging) == installRoot && Path.GetFileName(staging).StartsWith(".setup-"))
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
        }
    }
    static void Open(string executable) {
        ProcessStartInfo info = new ProcessStartInfo(executable);
        info.UseShellExecute = true; Process.Start(info);
    }
}
