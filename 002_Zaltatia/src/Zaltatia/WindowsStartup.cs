using Microsoft.Win32;

namespace Zaltatia{
    internal static class WindowsStartup{
        const string
            Preference="Software\\ZaltaTia",
            RunKey="Software\\Microsoft\\Windows\\CurrentVersion\\Run",
            Name="ZaltaTia";
        public static bool Enabled
        { get { using(RegistryKey key=Registry.CurrentUser.OpenSubKey(RunKey)){ return key!=null&&(key.GetValue(Name) is string||key.GetValue("ZaltaTia Test") is string); } } }
        public static void Install(string executable)
        {
            using(RegistryKey preference=Registry.CurrentUser.OpenSubKey(Preference)??Registry.CurrentUser.OpenSubKey("Software\\ZaltaTiaTest"))
                SetEnabled(preference==null||(int)preference.GetValue("StartupEnabled",1)!=0,executable);
        }
        public static void SetEnabled(bool enabled,string executable)
        {
            using(RegistryKey key=Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if(enabled)key.SetValue(Name,"\""+executable+"\" --windows-startup");
                else key.DeleteValue(Name,false);
                key.DeleteValue("ZaltaTia Test",false);
            }
            using(RegistryKey preference=Registry.CurrentUser.CreateSubKey(Preference))preference.SetValue("StartupEnabled",enabled?1:0);
        }
    }
}
