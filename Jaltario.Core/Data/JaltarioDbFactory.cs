/*
 * Opens encrypted SQLite contexts on one file and readies that file at start-up. Create hands out
 * a new JaltarioDb on each call, and the caller disposes it. EnsureCreated, run before other use,
 * either builds the schema from the model and seeds it, or passes an existing file to Upgrade.
 * Upgrade runs the missing steps in one transaction and then stamps the version.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Jaltario.Core.Domain;

namespace Jaltario.Core.Data;

public class JaltarioDbFactory
{
    private readonly string _password;

    public JaltarioDbFactory(string dbPath, string password)
    {
        _password = password;
        DbPath = dbPath;
    }

    public string DbPath { get; }

    public JaltarioDb Create()
    {
        // ForeignKeys makes SQLite enforce the Restrict constraints the model declares. Password
        // is the file's encryption key, so a wrong one fails on the first real read.
        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = DbPath,
            Password = _password,
            ForeignKeys = true,
            Pooling = true
        }.ToString();
        var options = new DbContextOptionsBuilder<JaltarioDb>().UseSqlite(cs).Options;
        return new JaltarioDb(options);
    }

    /// <summary>Creates the schema once; on an existing file it brings an older schema forward instead, since EnsureCreated cannot alter a table.</summary>
    public void EnsureCreated()
    {
        var dir = Path.GetDirectoryName(DbPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        using var db = Create();
        // True only when the file was just built from the current model. Such a file is stamped
        // with the current version directly and given its default expense categories. False means
        // the file already existed.
        if (db.Database.EnsureCreated())
        {
            db.Settings.Add(new Setting { Key = "SchemaVersion", Value = JaltarioDb.SchemaVersion.ToString() });
            foreach (var name in new[]
            {
                "إيجار", "كهرباء وماء", "قرطاسية", "صيانة",
                "رواتب موظفين", "أخرى"
            })
                db.ExpenseCategories.Add(new ExpenseCategory { Name = name });
            db.SaveChanges();
        }
        else
        {
            Upgrade(db);
        }
    }

    /// <summary>A version is only stamped once every change with it has landed, so a crash mid-upgrade leaves the file on the old version and the next start retries the whole upgrade.</summary>
    private static void Upgrade(JaltarioDb db)
    {
        var stored = db.Settings.Find("SchemaVersion");
        // A missing or unparsable setting counts as version 1.
        var version = stored is not null && int.TryParse(stored.Value, out var v) ? v : 1;

        if (version > JaltarioDb.SchemaVersion)
            throw new InvalidOperationException("قاعدة البيانات من إصدار أحدث من هذا البرنامج. حدّث البرنامج أولاً.");
        if (version == JaltarioDb.SchemaVersion)
            return;

        // The ALTER statements and the version stamp share this transaction, so all of them land
        // or none do. For example, a file at version 1 gets the new columns, table and index, and
        // then Value "2", in one commit.
        using var tx = db.Database.BeginTransaction();

        if (version < 2)
        {
            db.Database.ExecuteSqlRaw("""
                ALTER TABLE "Subjects" ADD COLUMN "IsMonthly" INTEGER NOT NULL DEFAULT 0;
                ALTER TABLE "Enrollments" ADD COLUMN "IsMonthly" INTEGER NOT NULL DEFAULT 0;
                CREATE TABLE "MonthlyCharges" (
                    "Id" INTEGER NOT NULL CONSTRAINT "PK_MonthlyCharges" PRIMARY KEY AUTOINCREMENT,
                    "EnrollmentId" INTEGER NOT NULL,
                    "Month" TEXT NOT NULL,
                    "Amount" INTEGER NOT NULL,
                    CONSTRAINT "FK_MonthlyCharges_Enrollments_EnrollmentId" FOREIGN KEY ("EnrollmentId") REFERENCES "Enrollments" ("Id") ON DELETE RESTRICT
                );
                CREATE UNIQUE INDEX "IX_MonthlyCharges_EnrollmentId_Month" ON "MonthlyCharges" ("EnrollmentId", "Month");
                """);
        }

        if (stored is null)
            db.Settings.Add(new Setting { Key = "SchemaVersion", Value = JaltarioDb.SchemaVersion.ToString() });
        else
            stored.Value = JaltarioDb.SchemaVersion.ToString();
        db.SaveChanges();
        tx.Commit();
    }
}
