/*
 * Tests the database file itself. A new file gets its seed rows and version stamp, an older schema
 * is upgraded, a newer one is refused, and a backup is an encrypted copy under its own key.
 */
using System.Text;
using System.Text.RegularExpressions;
using Jaltario.Core.Data;
using Jaltario.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace Jaltario.Core.Tests;

public class DatabaseTests
{
    [Fact]
    public void NewFileGetsSeedRowsAndSchemaVersion()
    {
        // Without a manager user the file holds only what creation seeds, such as the six expense
        // categories.
        using var t = new TestDb(withManager: false);
        using var db = t.Factory.Create();
        Assert.Equal(6, db.ExpenseCategories.Count());
        Assert.Equal(JaltarioDb.SchemaVersion.ToString(), db.Settings.Find("SchemaVersion")?.Value);
    }

    [Fact]
    public void OlderFileIsBroughtForwardAndNewerOneRefused()
    {
        using var t = new TestDb(withManager: false);
        var oldPath = t.Path + ".v1";
        var old = new JaltarioDbFactory(oldPath, "test-key");
        using (var db = old.Create())
        {
            // The version 1 schema: today's, less the monthly column and table, and no version stamp.
            var script = db.Database.GenerateCreateScript();
            // The current create script is split into statements at a semicolon followed by a
            // blank line. Statements naming MonthlyCharges are dropped, and the IsMonthly column
            // line is removed, giving the older layout with no version row.
            foreach (var statement in Regex.Split(script, @";\s*\n\s*\n").Where(s => s.Trim().Length > 0 && !s.Contains("MonthlyCharges")))
                db.Database.ExecuteSqlRaw(Regex.Replace(statement, @".*""IsMonthly"".*\n", ""));
        }

        // Opening the old file through EnsureCreated must upgrade it and stamp version 2.
        old.EnsureCreated();

        using (var db = old.Create())
        {
            Assert.Equal("2", db.Settings.Find("SchemaVersion")?.Value);
            db.Teachers.Add(new Teacher { Name = "مدرس" });
            db.SaveChanges();
            // Saving IsMonthly and reading MonthlyCharges prove the upgrade added the column and
            // the table.
            db.Subjects.Add(new Subject { Name = "مادة", TeacherId = db.Teachers.Single().Id, IsMonthly = true });
            db.SaveChanges();
            Assert.Empty(db.MonthlyCharges);
            // Stamping a version above the one this code upgrades to makes the next EnsureCreated
            // throw instead of touching the file.
            db.Settings.Find("SchemaVersion")!.Value = "3";
            db.SaveChanges();
        }
        Assert.Throws<InvalidOperationException>(old.EnsureCreated);
    }

    [Fact]
    public void BackupIsAnEncryptedCopyThatOpensOnlyWithItsOwnPassword()
    {
        using var t = new TestDb();
        var copy = t.Path + ".rbk";

        DatabaseBackup.Export(t.Path, "test-key", copy, "backup-key");

        Assert.True(DatabaseBackup.IsValid(copy, "backup-key"));
        // The source file's key must not open the copy; only the key given to Export does.
        Assert.False(DatabaseBackup.IsValid(copy, "test-key"));
        var header = File.ReadAllBytes(copy)[..16];
        // A plain SQLite file starts with this 16-byte header, so a different header shows the
        // copy is encrypted.
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(header));
        using var db = new JaltarioDbFactory(copy, "backup-key").Create();
        Assert.Equal("manager", db.Users.Single().Username);
    }
}
