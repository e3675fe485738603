using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Zaltatia {
    /// <summary>
    /// Receipt printers saved per website, either network (raw ESC/POS over TCP) or usb (a Windows queue on a USB
    /// port, raw through the spooler), and A4 pages printed on a Windows queue.
    /// </summary>
    sealed class NativePrinters {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PrinterInfo2 {
            public string ServerName, PrinterName, ShareName, PortName, DriverName, Comment, Location;
            public IntPtr DevMode;
            public string SepFile, PrintProcessor, Datatype, Parameters;
            public IntPtr SecurityDescriptor;
            public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePpm;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        sealed class DocInfo1 { public string DocName, OutputFile, Datatype; }
        [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool EnumPrinters(int flags, string name, int level, IntPtr buffer, int size, out int needed, out int returned);
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)] static extern int StartDocPrinter(IntPtr printer, int level, DocInfo1 info);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndDocPrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr printer);
        const string Unavailable = "The selected A4 printer is unavailable in Windows.";
        readonly string file;
        readonly object gate = new object();
        public NativePrinters(string profileRoot) { file = Path.Combine(profileRoot, "printers.json"); }

        sealed class Queue {
            public string Name, Port; public uint Status, Attributes;
            // Paused, error and offline status, or the queue set to work offline.
            public bool Ready { get { return (Status & (0x1 | 0x2 | 0x80)) == 0 && (Attributes & 0x400) == 0; } }
            public object View() { return new { name = Name, port = Port, ready = Ready, status = Status }; }
        }
        /// <summary>Local and connected queues with their ports and spooler status.</summary>
        static List<Queue> Queues() {
            int needed, returned, flags = 2 | 4;
            EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out needed, out returned);
            var queues = new List<Queue>();
            if (needed == 0) return queues;
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try {
                if (!EnumPrinters(flags, null, 2, buffer, needed, out needed, out returned)) throw new IOException("Windows printers could not be listed.");
                for (int i = 0; i < returned; i++) {
                    var info = (PrinterInfo2)Marshal.PtrToStructure(buffer + i * Marshal.SizeOf(typeof(PrinterInfo2)), typeof(PrinterInfo2));
                    queues.Add(new Queue { Name = info.PrinterName, Port = info.PortName ?? "", Status = info.Status, Attributes = info.Attributes });
                }
                return queues;
            } finally { Marshal.FreeHGlobal(buffer); }
        }
        List<Dictionary<string,object>> Saved() {
            return File.Exists(file) ? Json.Array(Json.Object(File.ReadAllText(file)), "printers").Cast<Dictionary<string,object>>().ToList() : new List<Dictionary<string,object>>();
        }
        Dictionary<string,object> Find(List<Dictionary<string,object>> printers, string id) {
            var printer = printers.FirstOrDefault(value => Json.Text(value, "id", "") == id);
            if (printer == null) throw new IOException("Printer not found.");
            return printer;
        }
        public object Run(string method, Dictionary<string,object> input) {
            lock (gate) {
                if (method == "listUsbDevices") return new { devices = Queues().Where(queue => queue.Port.StartsWith("USB", StringComparison.OrdinalIgnoreCase)).Select(queue => queue.View()).ToArray() };
                var printers = Saved();
                if (method == "listPrinters") return new { printers, queues = Queues().Select(queue => queue.View()).ToArray() };
                if (method == "addPrinter") { var printer = Added(input); printers.Add(printer); File.WriteAllText(file, Json.Encode(new { printers })); return printer; }
                var chosen = Find(printers, Json.Text(input, "id", ""));
                if (method == "removePrinter") { printers.Remove(chosen); File.WriteAllText(file, Json.Encode(new { printers })); return new { removed = true }; }
                bool network = Json.Text(chosen, "kind", "") == "network";
                if (method == "connectPrinter") return network ? Status(Json.Text(chosen, "address", "")) : QueueStatus(Json.Text(chosen, "queue", ""));
                if (method == "printRaw") {
                    byte[] bytes = Convert.FromBase64String(Json.Text(input, "base64", ""));
                    if (bytes.Length == 0 || bytes.Length > 16 * 1024 * 1024) throw new IOException("Receipt is empty or too large.");
                    if (network) using (var client = Connect(Json.Text(chosen, "address", ""))) client.GetStream().Write(bytes, 0, bytes.Length);
                    else Spool(Json.Text(chosen, "queue", ""), bytes);
                    return new { printed = true, bytes = bytes.Length };
                }
                throw new IOException("Unknown printer action.");
            }
        }
        static Dictionary<string,object> Added(Dictionary<string,object> input) {
            string name = Json.Text(input, "name", "").Trim(), kind = Json.Text(input, "kind", "");
            if (name.Length == 0 || name.Length > 80) throw new IOException("Enter a printer name.");
            var printer = new Dictionary<string,object> { { "id", Guid.NewGuid().ToString("N") }, { "name", name }, { "kind", kind } };
            if (kind == "network") { string address = Json.Text(input, "address", "").Trim(); Endpoint(address); printer["address"] = address; }
            else if (kind == "usb") {
                string queue = Json.Text(input, "queue", "").Trim();
                if (queue.Length == 0) throw new IOException("Choose the printer's Windows queue.");
                printer["queue"] = queue;
            } else throw new IOException("Unknown printer kind.");
            return printer;
        }
        /// <summary>host or host:port; raw printing listens on port 9100 unless told otherwise.</summary>
        static Tuple<string,int> Endpoint(string address) {
            var match = Regex.Match(address, @"^([A-Za-z0-9.\-]{1,253})(?::(\d{1,5}))?$");
            int port = match.Success && match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 9100;
            if (!match.Success || Uri.CheckHostName(match.Groups[1].Value) == UriHostNameType.Unknown || port < 1 || port > 65535)
                throw new IOException("Enter the printer address as host or host:port.");
            return Tuple.Create(match.Groups[1].Value, port);
        }
        static TcpClient Connect(string address) {
            var endpoint = Endpoint(address);
            var client = new TcpClient { SendTimeout = 5000, ReceiveTimeout = 5000 };
            bool connected;
            try { connected = client.ConnectAsync(endpoint.Item1, endpoint.Item2).Wait(5000); } catch (AggregateException) { connected = false; }
            if (!connected) { client.Close(); throw new IOException("Printer not connected at " + address + "."); }
            return client;
        }
        /// <summary>Asks the printer's real-time status (DLE EOT 1); bit 3 of the answer means offline.</summary>
        static object Status(string address) {
            using (var client = Connect(address)) {
                var stream = client.GetStream();
                stream.Write(new byte[] { 0x10, 0x04, 0x01 }, 0, 3);
                int status = stream.ReadByte();
                if (status < 0) throw new IOException("The printer did not answer.");
                return new { connected = true, ready = (status & 0x08) == 0, status };
            }
        }
        static object QueueStatus(string name) {
            var queue = Queues().FirstOrDefault(value => value.Name == name);
            if (queue == null) throw new IOException("The printer's Windows queue is not installed.");
            return new { connected = true, ready = queue.Ready, status = queue.Status };
        }
        static void Spool(string queue, byte[] bytes) {
            IntPtr printer;
            if (!OpenPrinter(queue, out printer, IntPtr.Zero)) throw new IOException("The printer's Windows queue is not installed.");
            try {
                if (StartDocPrinter(printer, 1, new DocInfo1 { DocName = "ZaltaTia receipt", Datatype = "RAW" }) == 0) throw new IOException("Windows could not start the print job.");
                int written; bool sent = WritePrinter(printer, bytes, bytes.Length, out written);
                if (!EndDocPrinter(printer) || !sent || written != bytes.Length) throw new IOException("Windows could not send the print job.");
            } finally { ClosePrinter(printer); }
        }
        public static bool IsQueueReady(string queue) { return Queues().Any(value => value.Name == queue && value.Ready); }
        static PageSettings A4(string queue) {
            if (!IsQueueReady(queue)) throw new IOException(Unavailable);
            var settings = new PrinterSettings { PrinterName = queue };
            var paper = settings.PaperSizes.Cast<PaperSize>().FirstOrDefault(value => value.Kind == PaperKind.A4 || value.PaperName == "A4") ?? new PaperSize("A4", 827, 1169);
            return new PageSettings(settings) { PaperSize = paper, Margins = new Margins(0, 0, 0, 0) };
        }
        static double Millimetres(float hundredthsOfInch) { return Math.Round(hundredthsOfInch * 0.254, 2); }
        /// <summary>In hundredths of an inch; a driver that reports no printable area gives the paper less its hard margins.</summary>
        static RectangleF Printable(PageSettings page) {
            var area = page.PrintableArea;
            return area.Width > 0 && area.Height > 0 ? area : new RectangleF(page.HardMarginX, page.HardMarginY,
                page.PaperSize.Width - 2 * page.HardMarginX, page.PaperSize.Height - 2 * page.HardMarginY);
        }
        /// <summary>The printable rectangle of an A4 page on the queue, in millimetres.</summary>
        public static object GetA4PrintableArea(string queue) {
            var area = Printable(A4(queue));
            return new { left = Millimetres(area.X), top = Millimetres(area.Y), width = Millimetres(area.Width), height = Millimetres(area.Height) };
        }
        /// <summary>Prints each base64 page image on its own A4 page, scaled to the printable area.</summary>
        public static object PrintA4Pages(Dictionary<string,object> input) {
            var page = A4(Json.Text(input, "windowsPrinter", ""));
            var pages = Json.Array(input, "pages");
            if (pages.Length == 0 || pages.Length > 500) throw new IOException("Nothing to print.");
            var images = pages.Select(value => Image.FromStream(new MemoryStream(Convert.FromBase64String(Convert.ToString(value))))).ToList();
            try {
                using (var document = new PrintDocument { PrinterSettings = page.PrinterSettings, DefaultPageSettings = page, DocumentName = "ZaltaTia A4", PrintController = new StandardPrintController() }) {
                    int next = 0;
                    document.PrintPage += delegate(object sender, PrintPageEventArgs e) {
                        var area = Printable(e.PageSettings);
                        e.Graphics.DrawImage(images[next], 0, 0, area.Width, area.Height);
                        e.HasMorePages = ++next < images.Count;
                    };
                    document.Print();
                }
                return new { printed = true, pages = images.Count };
            } finally { foreach (var image in images) image.Dispose(); }
        }
    }
}
