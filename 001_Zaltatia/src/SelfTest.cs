/*
 * Runs an offline check of the app's helpers and returns 0 when every check passes, or 1 after
 * writing the exception to standard error. It builds web assets in a fresh per-run folder, then
 * checks window corner clipping, then update filename rules and manifest parsing, and finally a
 * SQLite round trip through two successive NativeStore instances on the same file. Each check
 * throws on failure, so the first failing check skips the rest. The finally block deletes the
 * database and its -wal and -shm side files.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace Zaltatia{
static class SelfTest{
public static int Run(){string folder=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,".self-test",Guid.NewGuid().ToString("N"));string database=Path.Combine(folder,"test.sqlite3");try{WebAssets.RunSelfTest(Path.Combine(folder,"assets"));
// For each of three DPI values and three sizes, the four corners must be clipped, the four edge
// midpoints kept, and points one pixel past an edge excluded. For example, at 640x480, (0,0) must
// be outside the region while (320,0) is inside.
foreach(int dpi in new int[]{96,144,192}){Size[] sizes={new Size(360,480),new Size(640,480),new Size(1280,850)};foreach(Size s in sizes){using(Region r=AppWindow.CreateWindowCornerRegion(s,dpi)){
if(r==null||r.IsVisible(0,0)||r.IsVisible(s.Width-1,0)||r.IsVisible(0,s.Height-1)||r.IsVisible(s.Width-1,s.Height-1)||!r.IsVisible(s.Width/2,0)||!r.IsVisible(0,s.Height/2)||!r.IsVisible(s.Width-1,s.Height/2)||!r.IsVisible(s.Width/2,s.Height-1)||r.IsVisible(-1,s.Height/2)||r.IsVisible(s.Width,s.Height/2)||r.IsVisible(s.Width/2,s.Height))throw new Exception("Rounded window bounds failed at "+s+" / "+dpi+" DPI");
}}}
// The valid call must not throw. Each bad name below, a parent-directory path, a URL and a
// different file, must make Validate throw IOException; any other outcome fails the run.
NativeAppUpdates.Validate("lk.zaltatia.windows","1.0.10",5,"ZaltaTia-Setup-1.0.10.exe",new string('a',64),1024);string[] badNames={"../ZaltaTia-Setup-1.0.10.exe","https://evil.test/app.exe","other.exe"};
foreach(string bad in badNames){bool rejected=false;try{NativeAppUpdates.Validate("lk.zaltatia.windows","1.0.10",5,bad,new string('a',64),1024);}catch(IOException){rejected=true;}if(!rejected)throw new Exception("Unsafe installer path accepted");}
string manifest="{\"application_id\":\"lk.zaltatia.windows\",\"version\":\"1.0.10\",\"version_code\":6,\"filename\":\"ZaltaTia-Setup-1.0.10.exe\",\"sha256\":\""+new string('a',64)+"\",\"size_bytes\":1024}";
// The same manifest is parsed with no prefix, with a byte order mark, and with whitespace before a
// byte order mark, and each must give version_code 6.
foreach(string prefix in new string[]{"","\uFEFF"," \r\n\uFEFF"}){var parsed=NativeAppUpdates.ParseManifest(Encoding.UTF8.GetBytes(prefix+manifest));if(Json.Number(parsed,"version_code",0)!=6)throw new Exception("Valid update manifest rejected");}
string[] badResponses={"<!doctype html><html>ZaltaTia</html>","",".","null","[]","{broken json"};
// Only an IOException whose message mentions "website" counts as handled. Any other exception type
// reaches the outer catch and fails the run.
foreach(string bad in badResponses){bool handled=false;try{NativeAppUpdates.ParseManifest(Encoding.UTF8.GetBytes(bad));}catch(IOException ex){handled=ex.Message.Contains("website");}
if(!handled)throw new Exception("Missing or malformed update response was not handled");}
Console.WriteLine("PASS: update JSON/BOM, missing HTML feed, malformed responses, filename policy and window clipping; no network or window opened.");
// The first insert is rolled back, so the count query that follows must report n as 0. The same
// insert is then committed.
using(NativeStore s=new NativeStore(database)){s.Run(Json.Object("{\"action\":\"batch\",\"statements\":[{\"sql\":\"CREATE TABLE test(id INTEGER PRIMARY KEY,value TEXT)\"}]}"));s.Run(Json.Object("{\"action\":\"begin\"}"));s.Run(Json.Object("{\"action\":\"batch\",\"statements\":[{\"sql\":\"INSERT INTO test VALUES(?,?)\",\"params\":[1,\"සිංහල 585\"]}]}"));s.Run(Json.Object("{\"action\":\"rollback\"}"));
if(!Json.Encode(s.Run(Json.Object("{\"action\":\"batch\",\"statements\":[{\"sql\":\"SELECT COUNT(*) AS n FROM test\"}]}"))).Contains("\"n\":0"))throw new Exception("Rollback failed");
s.Run(Json.Object("{\"action\":\"begin\"}"));s.Run(Json.Object("{\"action\":\"batch\",\"statements\":[{\"sql\":\"INSERT INTO test VALUES(?,?)\",\"params\":[1,\"සිංහල 585\"]}]}"));s.Run(Json.Object("{\"action\":\"commit\"}"));}
// A new store opened on the same file must read back the committed Sinhala text, so the commit
// outlives the first connection and the bound Unicode parameter is kept.
using(NativeStore s=new NativeStore(database)){if(!Json.Encode(s.Run(Json.Object("{\"action\":\"batch\",\"statements\":[{\"sql\":\"SELECT value FROM test WHERE id=?\",\"params\":[1]}]}"))).Contains("සිංහල 585"))throw new Exception("Durable Unicode data failed");}
Console.WriteLine("PASS: native Windows SQLite rollback, durable commit and Unicode parameter binding; no real print/SMS sent.");return 0;}catch(Exception e){Console.Error.WriteLine(e.ToString());return 1;}finally{foreach(string p in new string[]{database,database+"-wal",database+"-shm"})if(File.Exists(p))File.Delete(p);}}}
}
