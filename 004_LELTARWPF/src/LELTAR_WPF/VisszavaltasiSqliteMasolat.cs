/*
 * Checks and compares SQLite files through read-only connections. EllenorizSertetlenseget runs
 * integrity_check and turns SQLite errors into InvalidDataException. Azonos first compares raw
 * file hashes. If they differ, it makes SQLite backup copies of both files in temporary files
 * under root, compares those hashes, and deletes the temporary files in every case.
 */
using System.Data;
using System.IO;
using System.Security.Cryptography;
using LELTAR.Shared;
using Microsoft.Data.Sqlite;

namespace LELTAR_WPF;

/// <summary>A forrás SQLite fájlt csak olvasásra nyitjuk meg; forrásba nem írunk.</summary>
internal static class VisszavaltasiSqliteMasolat
{
    internal static void EllenorizSertetlenseget(string database)
    {
        try
        {
            // Pooling is off, so no pooled connection keeps the file open after disposal.
            var builder = new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            using var reader = command.ExecuteReader();
            var result = false;
            while (reader.Read()) { if (reader.GetString(0) != "ok") throw new InvalidDataException("A SQLite fizikai sértetlensége nem igazolható."); result = true; }
            if (!result) throw new InvalidDataException("Hiányzó SQLite sértetlenségi eredmény.");
        }
        catch (SqliteException ex) { throw new InvalidDataException("A SQLite-fájl sértetlenségi ellenőrzése sikertelen.", ex); }
    }

    internal static bool Azonos(string source, string backup, string root)
    {
        if (VisszavaltasiFajlok.Hash(source) == VisszavaltasiFajlok.Hash(backup)) return true;
        Directory.CreateDirectory(root);
        // Each temporary file gets its own GUID and a dot prefix, so the two copies never collide.
        var sourceTemp = Path.Combine(root, ".ellenorzes-" + Guid.NewGuid().ToString("N") + ".db");
        var backupTemp = Path.Combine(root, ".ellenorzes-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            Masol(source, sourceTemp); Masol(backup, backupTemp);
            return VisszavaltasiFajlok.Hash(sourceTemp) == VisszavaltasiFajlok.Hash(backupTemp);
        }
        finally { if (File.Exists(sourceTemp)) File.Delete(sourceTemp); if (File.Exists(backupTemp)) File.Delete(backupTemp); }
    }

    /// <summary>
    /// Copies a whole database through the SQLite online backup API into a newly created
    /// destination, reading the source read-only.
    /// </summary>
    static void Masol(string source, string destination)
    {
        var sourceBuilder = new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        var destBuilder = new SqliteConnectionStringBuilder { DataSource = destination, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
        using var src = new SqliteConnection(sourceBuilder.ToString());
        using var dst = new SqliteConnection(destBuilder.ToString());
        src.Open();
        dst.Open();
        src.BackupDatabase(dst);
    }
}
