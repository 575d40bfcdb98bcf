using Microsoft.Data.Sqlite;

namespace Jaltario.Core.Data;

/// <summary>Duplicates the live database, never copies its file: the file may be mid-write, and a snapshot taken that way is not one.</summary>
public static class DatabaseBackup
{
    public static void Export(string sourcePath, string sourcePassword, string destinationPath, string destinationPassword)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("الملف المصدر غير موجود.", sourcePath);

        // ATTACH opens an existing file rather than making a new one, so a leftover destination is
        // removed first; File.Delete does nothing when the file is missing.
        File.Delete(destinationPath);
        using (var src = Open(sourcePath, sourcePassword, SqliteOpenMode.ReadWriteCreate))
        using (var cmd = src.CreateCommand())
        {
            // sqlcipher_export copies the schema and the rows into the attached file, which is
            // encrypted with its own key.
            cmd.CommandText = "ATTACH DATABASE $path AS target KEY $key; " +
                              "SELECT sqlcipher_export('target'); " +
                              "DETACH DATABASE target;";
            cmd.Parameters.AddWithValue("$path", destinationPath);
            cmd.Parameters.AddWithValue("$key", destinationPassword);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>A wrong pass phrase makes the first real read fail, so this asks one question of tables this program always creates.</summary>
    public static bool IsValid(string path, string password)
    {
        if (!File.Exists(path))
            return false;
        try
        {
            using var conn = Open(path, password, SqliteOpenMode.ReadOnly);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name IN ('Users', 'Receipts', 'Enrollments')";
            // All three tables have to exist; a wrong key or a foreign file fails the read or
            // finds fewer.
            return Convert.ToInt32(cmd.ExecuteScalar()) == 3;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    private static SqliteConnection Open(string path, string password, SqliteOpenMode mode)
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Password = password,
            Mode = mode,
            Pooling = false
        }.ToString());
        conn.Open();
        return conn;
    }
}
