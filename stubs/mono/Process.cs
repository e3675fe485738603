// Stand-in for the System.Diagnostics.Process members that ZaltaTia.exe and ZaltaTia-Setup.exe call, where Mono
// falls short of Windows: it cannot wait for a process that is not its own child (WaitForExit returns at once),
// and its shell execute hands no web address to xdg-open. Compiled into both programs only on builds without
// Windows; declared in the global namespace, it shadows System.Diagnostics.Process for their code.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

class Process {
    readonly System.Diagnostics.Process process;
    Process(System.Diagnostics.Process process) { this.process = process; }
    public int Id { get { return process.Id; } }
    public static Process GetCurrentProcess() { return new Process(System.Diagnostics.Process.GetCurrentProcess()); }
    public static Process GetProcessById(int processId) { return new Process(System.Diagnostics.Process.GetProcessById(processId)); }
    public static Process[] GetProcessesByName(string processName) { return System.Diagnostics.Process.GetProcessesByName(processName).Select(value => new Process(value)).ToArray(); }
    /// <summary>A web address opens through xdg-open; anything else starts as Mono starts it.</summary>
    public static Process Start(ProcessStartInfo startInfo) {
        Uri uri;
        if (startInfo.UseShellExecute && Uri.TryCreate(startInfo.FileName, UriKind.Absolute, out uri) && !uri.IsFile)
            startInfo = new ProcessStartInfo("xdg-open", "\"" + startInfo.FileName + "\"") { UseShellExecute = false };
        var started = System.Diagnostics.Process.Start(startInfo);
        return started == null ? null : new Process(started);
    }
    /// <summary>Polls HasExited, which Mono answers for any process.</summary>
    public bool WaitForExit(int milliseconds) {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!process.HasExited) {
            if (DateTime.UtcNow >= until) return false;
            Thread.Sleep(100);
        }
        return true;
    }
}
