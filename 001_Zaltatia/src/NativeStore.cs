/*
 * Runs JSON-shaped storage requests against one SQLite database opened through the winsqlite3
 * native library. Run dispatches on the request's action: info reports drive usage, begin, commit
 * and rollback drive one explicit transaction, and batch runs parameterized statements, returning
 * each statement's rows as column-name dictionaries. Every SQL call goes through Execute, which
 * prepares, binds, steps and finalizes one statement. The gate lock serializes Run and Dispose, so
 * the handle and the transaction flag are never touched concurrently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Zaltatia {
 /// <summary>Native SQLite store on a single connection with explicit transactions and statement batches.</summary>
 internal sealed class NativeStore : IDisposable {
  /// <summary>
  /// Native connection handle; Dispose sets it back to zero, after which Run refuses requests.
  /// </summary>
  IntPtr db;
  readonly string filePath;
  readonly object gate=new object();
  /// <summary>
  /// True between a begin request and the matching commit or rollback, so a second begin is
  /// rejected.
  /// </summary>
  bool active;
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_open_v2(byte[] file,out IntPtr db,int flags,IntPtr vfs);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_close_v2(IntPtr db);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_prepare_v2(IntPtr db,byte[] sql,int length,out IntPtr statement,IntPtr tail);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_step(IntPtr statement);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_finalize(IntPtr statement);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_bind_null(IntPtr statement,int index);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_bind_int64(IntPtr statement,int index,long value);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_bind_double(IntPtr statement,int index,double value);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_bind_text(IntPtr statement,int index,byte[] value,int length,IntPtr destroy);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_column_count(IntPtr statement);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_column_type(IntPtr statement,int col);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern long sqlite3_column_int64(IntPtr statement,int col);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern double sqlite3_column_double(IntPtr statement,int col);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern IntPtr sqlite3_column_text(IntPtr statement,int col);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_column_bytes(IntPtr statement,int col);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern IntPtr sqlite3_column_name(IntPtr statement,int col);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern IntPtr sqlite3_errmsg(IntPtr db);
  [DllImport("winsqlite3",CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_get_autocommit(IntPtr db);
  /// <summary>
  /// Appends a NUL terminator so native code can read the text as a C string; callers that pass an
  /// explicit length subtract one for it.
  /// </summary>
  static byte[] Utf8(string value){ return Encoding.UTF8.GetBytes(value+"\0"); }
  static string Text(IntPtr ptr,int length=-1){ if(ptr==IntPtr.Zero)return "";
   // A negative length means the length is unknown, so it scans forward to the first zero byte.
   if(length<0)for(length=0;Marshal.ReadByte(ptr,length)!=0;length++) {}
   byte[] bytes=new byte[length]; Marshal.Copy(ptr,bytes,0,length); return Encoding.UTF8.GetString(bytes); }
  /// <summary>
  /// The directory is created before the open call so that the create flag can make the file; the
  /// flags are read-write, create and full-mutex.
  /// </summary>
  public NativeStore(string file){ filePath=file; Directory.CreateDirectory(Path.GetDirectoryName(file)); Check(sqlite3_open_v2(Utf8(file),out db,0x00000002|0x00000004|0x00010000,IntPtr.Zero));
   Execute("PRAGMA journal_mode=WAL",new object[0]); Execute("PRAGMA synchronous=FULL",new object[0]); Execute("PRAGMA busy_timeout=15000",new object[0]); }
  public object Run(Dictionary<string,object> request){ lock(gate){ if(db==IntPtr.Zero)throw new IOException("Native database is closed");
   string action=Json.Text(request,"action",""); var results=new List<object>();
   // Used bytes are the drive's total size minus its available free space, for the drive that
   // holds the database file.
   if(action=="info"){ var drive=new DriveInfo(Path.GetPathRoot(filePath)); return new{info=new{storageBytes=drive.TotalSize-drive.AvailableFreeSpace,capacityBytes=drive.TotalSize}};}
   // BEGIN IMMEDIATE takes the write lock at the start instead of at the first write.
   if(action=="begin"){ if(active) throw new IOException("A native transaction is already active"); Execute("BEGIN IMMEDIATE",new object[0]); active=true; }
   else if(action=="commit"){ if(!active) throw new IOException("No active native transaction"); Execute("COMMIT",new object[0]); active=false; }
   // A failed statement may already have made SQLite roll the transaction back by itself.
   else if(action=="rollback"){ if(active&&sqlite3_get_autocommit(db)==0) Execute("ROLLBACK",new object[0]); active=false; }
   else if(action=="batch"){ var statements=Json.Array(request,"statements"); if(statements.Length>32768) throw new IOException("SQLite batch is too large");
    foreach(Dictionary<string,object> statement in statements){ string sql=Json.Text(statement,"sql","").Trim();
     if(Regex.IsMatch(sql,"^(ATTACH|DETACH|VACUUM|PRAGMA|BEGIN|COMMIT|END|ROLLBACK)\\b",RegexOptions.IgnoreCase)) throw new IOException("Unsupported native statement");
     // Results keep request order; if a statement throws, the earlier results are dropped and any
     // open transaction stays open for the caller to roll back.
     results.Add(new{rows=Execute(sql,Json.Array(statement,"params"))}); }
   } else throw new IOException("Unknown native storage operation"); return new{results=results}; } }
  /// <summary>
  /// A length of -1 makes SQLite read up to the terminator, and because the tail pointer is not
  /// used, only the first statement in the text is compiled.
  /// </summary>
  List<Dictionary<string,object>> Execute(string sql,object[] args){ IntPtr statement; Check(sqlite3_prepare_v2(db,Utf8(sql),-1,out statement,IntPtr.Zero));
   try{ for(int i=0;i<args.Length;i++){ object arg=args[i]; int result;
     // Parameters bind 1-based by position. Anything that is not null or numeric binds as
     // invariant-culture text, so true binds as "True".
     if(arg==null) result=sqlite3_bind_null(statement,i+1);
     else if(arg is int||arg is long) result=sqlite3_bind_int64(statement,i+1,Convert.ToInt64(arg));
     else if(arg is decimal||arg is float||arg is double) result=sqlite3_bind_double(statement,i+1,Convert.ToDouble(arg));
     else { byte[] value=Utf8(Convert.ToString(arg,CultureInfo.InvariantCulture)); result=sqlite3_bind_text(statement,i+1,value,value.Length-1,new IntPtr(-1)); }
     Check(result); }
    // 100 is SQLITE_ROW and 101 is SQLITE_DONE.
    var rows=new List<Dictionary<string,object>>(); int step; while((step=sqlite3_step(statement))==100){ var row=new Dictionary<string,object>();
     for(int i=0;i<sqlite3_column_count(statement);i++){ int type=sqlite3_column_type(statement,i); object value=null;
      // Type 1 is integer, 2 is float and 5 is null; text and blob columns are both decoded as
      // UTF-8 from their byte counts.
      if(type==1)value=sqlite3_column_int64(statement,i); else if(type==2)value=sqlite3_column_double(statement,i); else if(type!=5)value=Text(sqlite3_column_text(statement,i),sqlite3_column_bytes(statement,i));
      // Columns with the same name overwrite one another, so the last one wins.
      row[Text(sqlite3_column_name(statement,i))]=value; } rows.Add(row); }
    if(step!=101){ throw new IOException("SQLite: "+Text(sqlite3_errmsg(db))); } return rows; }
   finally{ sqlite3_finalize(statement); } }
  void Check(int result){ if(result!=0) throw new IOException("SQLite: "+Text(sqlite3_errmsg(db))); }
  /// <summary>
  /// Rolls back only if SQLite still reports an open transaction; repeated calls do nothing once
  /// the handle is zero.
  /// </summary>
  public void Dispose(){ lock(gate) if(db!=IntPtr.Zero){if(active&&sqlite3_get_autocommit(db)==0)Execute("ROLLBACK",new object[0]); active=false;sqlite3_close_v2(db);db=IntPtr.Zero;} }
 }
}
