using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Zaltatia.Tests {
    using Process = System.Diagnostics.Process;

    /// <summary>Printing through the queues that stubs/cups-queues.sh adds.</summary>
    public class PrinterTests {
        const string Unavailable = "The selected A4 printer is unavailable in Windows.";
        static string Id(string answer) { return Regex.Match(answer, "\"id\":\"([0-9a-f]{32})\"").Groups[1].Value; }
        static void Cups(string command, string queue) { Process.Start(command, queue).WaitForExit(); }
        static Task<byte[]> Receive(TcpListener listener) {
            return Task.Run(() => { using (var job = listener.AcceptTcpClient()) using (var bytes = new MemoryStream()) { job.GetStream().CopyTo(bytes); return bytes.ToArray(); } });
        }

        [Fact]
        public void SavesPrintersPerSite() {
            using (var app = new App().Start()) {
                string id = Id(app.Call(1, "addPrinter", "{\"name\":\"Front\",\"kind\":\"network\",\"address\":\"127.0.0.1:9100\"}"));
                Assert.Contains("Enter a printer name.", app.Call(2, "addPrinter", "{\"name\":\" \",\"kind\":\"network\",\"address\":\"127.0.0.1\"}"));
                Assert.Contains("Unknown printer kind.", app.Call(3, "addPrinter", "{\"name\":\"x\",\"kind\":\"serial\"}"));
                Assert.Contains("Enter the printer address", app.Call(4, "addPrinter", "{\"name\":\"x\",\"kind\":\"network\",\"address\":\"bad host:70000\"}"));
                string list = app.Call(5, "listPrinters");
                Assert.Contains("{\"id\":\"" + id + "\",\"name\":\"Front\"", list);
                Assert.Contains("{\"name\":\"ZaltaTia-A4\"", list);
                Assert.True(File.Exists(Path.Combine(app.Data, "ZaltaTia", "sites", "desktop-test", "printers.json")));
                Assert.Contains("\"removed\":true", app.Call(6, "removePrinter", "{\"id\":\"" + id + "\"}"));
                Assert.Contains("Printer not found.", app.Call(7, "removePrinter", "{\"id\":\"" + id + "\"}"));
            }
        }

        [Fact]
        public void PrintsToANetworkPrinter() {
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            var status = Task.Run(() => { using (var client = listener.AcceptTcpClient()) { var ask = new byte[3]; client.GetStream().Read(ask, 0, 3); client.GetStream().WriteByte(0x12); return ask; } });
            using (var app = new App().Start()) {
                string id = Id(app.Call(1, "addPrinter", "{\"name\":\"Bar\",\"kind\":\"network\",\"address\":\"127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "\"}"));
                Assert.Contains("{\"connected\":true,\"ready\":true,\"status\":18}", app.Call(2, "connectPrinter", "{\"id\":\"" + id + "\"}"));
                Assert.Equal(new byte[] { 0x10, 0x04, 0x01 }, status.Result);
                var job = Receive(listener);
                Assert.Contains("\"bytes\":4", app.Call(3, "printRaw", "{\"id\":\"" + id + "\",\"base64\":\"G0AA/w==\"}"));
                Assert.Equal(new byte[] { 0x1b, 0x40, 0x00, 0xff }, job.Result);
                listener.Stop();
                Assert.Contains("Printer not connected", app.Call(4, "connectPrinter", "{\"id\":\"" + id + "\"}"));
            }
        }

        [Fact]
        public void PrintsRawThroughAWindowsQueue() {
            var listener = new TcpListener(IPAddress.Loopback, 9101); listener.Start();
            try {
                var job = Receive(listener);
                using (var app = new App().Start()) {
                    string devices = app.Call(1, "listUsbDevices");
                    Assert.Contains("{\"name\":\"ZaltaTia-USB\",\"port\":\"usb://", devices);
                    Assert.DoesNotContain("ZaltaTia-Raw", devices);
                    string id = Id(app.Call(2, "addPrinter", "{\"name\":\"Counter\",\"kind\":\"usb\",\"queue\":\"ZaltaTia-Raw\"}"));
                    Assert.Contains("\"ready\":true", app.Call(3, "connectPrinter", "{\"id\":\"" + id + "\"}"));
                    Assert.Contains("\"bytes\":4", app.Call(4, "printRaw", "{\"id\":\"" + id + "\",\"base64\":\"G0AA/w==\"}"));
                    Assert.True(job.Wait(30000));
                    Assert.Equal(new byte[] { 0x1b, 0x40, 0x00, 0xff }, job.Result);
                    Cups("cupsdisable", "ZaltaTia-Raw");
                    try { Assert.Contains("\"ready\":false", app.Call(5, "connectPrinter", "{\"id\":\"" + id + "\"}")); } finally { Cups("cupsenable", "ZaltaTia-Raw"); }
                }
            } finally { listener.Stop(); }
        }

        [Fact]
        public void PrintsA4Pages() {
            const string spool = "/var/spool/cups-pdf/zaltatia";
            var before = Directory.GetFiles(spool, "*.pdf");
            string page;
            using (var image = new Bitmap(21, 30)) using (var png = new MemoryStream()) { image.Save(png, ImageFormat.Png); page = Convert.ToBase64String(png.ToArray()); }
            using (var app = new App().Start()) {
                Assert.Matches("\"width\":2(09|10)[.0-9]*,\"height\":29[67][.0-9]*", app.Call(1, "getA4PrintableArea", "{\"windowsPrinter\":\"ZaltaTia-A4\"}"));
                Assert.Contains("\"pages\":2", app.Call(2, "printA4Pages", "{\"windowsPrinter\":\"ZaltaTia-A4\",\"pages\":[\"" + page + "\",\"" + page + "\"]}"));
                Assert.Contains(Unavailable, app.Call(3, "printA4Pages", "{\"windowsPrinter\":\"Nope\",\"pages\":[\"" + page + "\"]}"));
                Cups("cupsdisable", "ZaltaTia-A4");
                try { Assert.Contains(Unavailable, app.Call(4, "getA4PrintableArea", "{\"windowsPrinter\":\"ZaltaTia-A4\"}")); } finally { Cups("cupsenable", "ZaltaTia-A4"); }
            }
            string pdf = null;
            for (int i = 0; i < 60 && pdf == null; i++) { Thread.Sleep(500); pdf = Directory.GetFiles(spool, "*.pdf").Except(before).FirstOrDefault(); }
            Assert.NotNull(pdf);
            Thread.Sleep(1000);
            var info = Process.Start(new System.Diagnostics.ProcessStartInfo("pdfinfo", pdf) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Matches(@"Pages:\s+2\n", info.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void PrintsHtml() {
            using (var app = new App().Start()) {
                app.Send("{\"id\":1,\"method\":\"printHtml\",\"data\":{\"html\":\"<title>Invoice</title>\",\"paperSize\":\"A4\",\"windowsPrinter\":\"ZaltaTia-A4\"}}");
                app.Expect(line => line == "print ZaltaTia-A4 8.268x11.693in Invoice");
                app.Expect(line => line == "message {\"id\":1,\"result\":{\"printed\":true}}");
                app.Send("{\"id\":2,\"method\":\"printHtml\",\"data\":{\"html\":\"<title>Receipt</title>\"}}");
                app.Expect(line => line == "print dialog Browser Receipt");
                Assert.Contains("Print document is empty or too large", app.Call(3, "printHtml", "{\"html\":\"\"}"));
                Cups("cupsdisable", "ZaltaTia-A4");
                try { Assert.Contains(Unavailable, app.Call(4, "printHtml", "{\"html\":\"<p>x</p>\",\"paperSize\":\"A4\",\"windowsPrinter\":\"ZaltaTia-A4\"}")); } finally { Cups("cupsenable", "ZaltaTia-A4"); }
            }
        }
    }
}
