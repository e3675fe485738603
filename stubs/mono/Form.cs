// Stand-in for two Windows Forms 4.7 members that Mono lacks, compiled into ZaltaTia.exe only on builds without
// Windows. Inside namespace Zaltatia this class shadows System.Windows.Forms.Form, so AppWindow stays unchanged.
namespace Zaltatia {
    class Form : System.Windows.Forms.Form {
        /// <summary>The DPI of the form's Graphics.</summary>
        public new int DeviceDpi { get { using (var graphics = CreateGraphics()) return (int)graphics.DpiX; } }
#pragma warning disable 67
        /// <summary>Never raised: Mono does not follow a window across monitors of different DPI.</summary>
        public new event System.EventHandler DpiChanged;
#pragma warning restore 67
    }
}
