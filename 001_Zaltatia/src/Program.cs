/*
 * Starts the desktop app. A self-test flag runs the tests and returns their code. A restart flag
 * first waits up to 30 seconds for the given process to exit. A named mutex then keeps one
 * instance per session before the main window runs.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Zaltatia {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            if(args.Contains("--self-test")) return SelfTest.Run();
            // An unknown process id makes GetProcessById throw ArgumentException, which is ignored
            // so startup goes on; a wait that times out exits with 1.
            int waitForProcess; if(args.Length==2 && args[0]=="--restart-from" && int.TryParse(args[1],out waitForProcess)) { try { if(!Process.GetProcessById(waitForProcess).WaitForExit(30000)) return 1; } catch(ArgumentException){} }
            bool created; using (var mutex = new Mutex(true, @"Local\ZaltaTiaTestNativeApp", out created)) {
                // A duplicate launch from Windows startup exits quietly, without the message box.
                if (!created) { if(!args.Contains("--windows-startup")) MessageBox.Show("ZaltaTia is already open. Return to its existing window.", "ZaltaTia"); return 0; }
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new AppWindow()); return 0;
            }
        }
    }
}
