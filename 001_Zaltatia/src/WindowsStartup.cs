/*
 * Reads and writes the per-user Run entry that launches the app with --windows-startup. It also
 * stores the user's choice as StartupEnabled under the app's own key.
 */
using Microsoft.Win32;

namespace Zaltatia {
    /// <summary>Controls launch with Windows using standard per-user preference and startup keys.</summary>
    static class WindowsStartup {
        const string Preference = @"Software\ZaltaTia";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "ZaltaTia";
        /// <summary>
        /// Either value name in the Run key counts as enabled.
        /// </summary>
        public static bool Enabled { get { using(var key=Registry.CurrentUser.OpenSubKey(RunKey)) return key!=null&&(key.GetValue(Name) is string || key.GetValue("ZaltaTia Test") is string); } }
        /// <summary>
        /// A missing key, or a key without StartupEnabled, defaults to enabled.
        /// </summary>
        public static void Install(string executable) { using(var key=Registry.CurrentUser.OpenSubKey(Preference) ?? Registry.CurrentUser.OpenSubKey(@"Software\ZaltaTiaTest")) SetEnabled(key==null || (int)key.GetValue("StartupEnabled",1)!=0,executable); }
        public static void SetEnabled(bool enabled,string executable) {
            // The second value name is always removed, so only Name remains when enabled.
            using(var key=Registry.CurrentUser.CreateSubKey(RunKey)) { if(enabled) key.SetValue(Name,"\""+executable+"\" --windows-startup"); else key.DeleteValue(Name,false); key.DeleteValue("ZaltaTia Test",false); }
            using(var key=Registry.CurrentUser.CreateSubKey(Preference)) key.SetValue("StartupEnabled",enabled?1:0);
        }
    }
}
