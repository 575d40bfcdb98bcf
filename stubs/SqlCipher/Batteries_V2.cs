// STAND-IN: replaces the SQLCipher bundle (SQLitePCLRaw.bundle_e_sqlcipher), which no registry here
// serves. Microsoft.Data.Sqlite calls SQLitePCL.Batteries_V2.Init() by name; this one points
// SQLitePCLRaw's plain sqlite3 provider at the system's SQLCipher library: sqlcipher.dll on Windows
// (beside the program or on PATH), else libsqlcipher.so.0 (Debian's libsqlcipher0), so "Password="
// keys the file and sqlcipher_export works as with the real bundle.
using System;
using System.Runtime.InteropServices;

namespace SQLitePCL;

/// <summary>Loads SQLCipher in place of SQLite for every connection of this process.</summary>
public static class Batteries_V2
{
    private static readonly object Gate = new();
    private static bool _done;

    /// <summary>Sets the provider once; later calls do nothing.</summary>
    public static void Init()
    {
        lock (Gate)
        {
            if (_done)
                return;
            NativeLibrary.SetDllImportResolver(typeof(SQLite3Provider_sqlite3).Assembly,
                (_, _, _) => NativeLibrary.Load(
                    OperatingSystem.IsWindows() ? "sqlcipher.dll" : "libsqlcipher.so.0"));
            raw.SetProvider(new SQLite3Provider_sqlite3());
            _done = true;
        }
    }
}
