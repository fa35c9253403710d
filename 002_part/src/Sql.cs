/*
 * Wraps the SQLite C library in winsqlite3.dll through P/Invoke: a Sql object owns one connection
 * handle, and each St owns a prepared statement made from it. Nonzero return codes go through
 * Check, which throws with the connection's error message. Statements should be disposed before
 * the connection, because sqlite3_close returns SQLITE_BUSY while statements remain and Check
 * turns that into an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

sealed class Sql:IDisposable
{
    const string D="winsqlite3.dll";
    nint db;
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)]string p,out nint d,int flags,nint vfs);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_close(nint d);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern nint sqlite3_errmsg(nint d);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_exec(nint d,[MarshalAs(UnmanagedType.LPUTF8Str)]string s,nint cb,nint arg,nint err);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_prepare_v2(nint d,[MarshalAs(UnmanagedType.LPUTF8Str)]string s,int len,out nint st,nint tail);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_finalize(nint st);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_step(nint st);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_reset(nint st);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_clear_bindings(nint st);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_bind_null(nint st,int i);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_bind_int64(nint st,int i,long v);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_bind_double(nint st,int i,double v);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_bind_text(nint st,int i,[MarshalAs(UnmanagedType.LPUTF8Str)]string v,int len,nint destructor);
    [DllImport(D,CallingConvention=CallingConvention.Cdecl)] static extern nint sqlite3_column_text(nint st,int i);
    /// <summary>
    /// 0x06 is SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, so a missing file is created. A failed
    /// open can still return a handle, so Dispose releases it before rethrowing.
    /// </summary>
    public Sql(string path){try{Check(sqlite3_open_v2(path,out db,0x06,nint.Zero));}catch{Dispose();throw;}}
    void Check(int rc){if(rc!=0)throw new InvalidDataException("SQLite "+rc+": "+Marshal.PtrToStringUTF8(sqlite3_errmsg(db))); }
    public void Exec(string s)=>Check(sqlite3_exec(db,s,0,0,0));
    /// <summary>
    /// Length -1 reads to the terminator, and with no tail pointer only the first statement in s is
    /// compiled.
    /// </summary>
    public St Prepare(string s){Check(sqlite3_prepare_v2(db,s,-1,out nint c,0));return new(this,c);}
    public string Scalar(string s){using var c=Prepare(s);return c.Single();}
    public sealed class St:IDisposable
    {
        Sql sql;nint st;
        public St(Sql owner,nint ptr){sql=owner;st=ptr;}
        /// <summary>
        /// Value i binds to 1-based parameter i+1; only null, long, double and string are accepted,
        /// so an int throws. Destructor -1 is SQLITE_TRANSIENT, making SQLite copy the text. 101 is
        /// SQLITE_DONE. Reset and clear let the statement take the next row.
        /// </summary>
        public void Insert(params object?[] values){for(int i=0;i<values.Length;i++){int p=i+1;sql.Check(values[i] switch{null=>sqlite3_bind_null(st,p),long v=>sqlite3_bind_int64(st,p,v),double v=>sqlite3_bind_double(st,p,v),string v=>sqlite3_bind_text(st,p,v,-1,new(-1)),_=>throw new ArgumentException("SQL bind type")});}var code=sqlite3_step(st);if(code!=101)sql.Check(code);sql.Check(sqlite3_reset(st));sql.Check(sqlite3_clear_bindings(st));}
        /// <summary>
        /// Needs exactly one row (100 is SQLITE_ROW); a NULL column gives "". The text is copied
        /// before stepping again, which invalidates the pointer.
        /// </summary>
        public string Single(){int rc=sqlite3_step(st);if(rc!=100)throw new InvalidDataException("Expected SQL row: "+rc);var t=Marshal.PtrToStringUTF8(sqlite3_column_text(st,0))??"";if(sqlite3_step(st)!=101)throw new InvalidDataException("Expected one SQL row");return t;}
        /// <summary>
        /// Zeroing the handle makes a second Dispose do nothing.
        /// </summary>
        public void Dispose(){if(st!=nint.Zero){sqlite3_finalize(st);st=0;}} }
    public void Dispose(){if(db!=nint.Zero){Check(sqlite3_close(db));db=0;}}
}
