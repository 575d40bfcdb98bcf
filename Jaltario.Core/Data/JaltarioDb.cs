/*
 * Entity Framework Core context over the program's tables, with one DbSet per domain class and the
 * model rules that become the schema when the factory builds a fresh file. The factory also reads
 * SchemaVersion to decide whether an existing file needs upgrading.
 */
using Microsoft.EntityFrameworkCore;
using Jaltario.Core.Domain;

namespace Jaltario.Core.Data;

public class JaltarioDb : DbContext
{
    /// <summary>
    /// Compared with the stored SchemaVersion setting on every start. Raising it needs a matching
    /// step in the factory's Upgrade, because the file is stamped with this number once the steps
    /// run.
    /// </summary>
    public const int SchemaVersion = 2;

    public JaltarioDb(DbContextOptions<JaltarioDb> options) : base(options) { }

    public DbSet<Student> Students => Set<Student>();
    public DbSet<Teacher> Teachers => Set<Teacher>();
    public DbSet<Subject> Subjects => Set<Subject>();
    public DbSet<Enrollment> Enrollments => Set<Enrollment>();
    public DbSet<Installment> Installments => Set<Installment>();
    public DbSet<MonthlyCharge> MonthlyCharges => Set<MonthlyCharge>();
    public DbSet<Receipt> Receipts => Set<Receipt>();
    public DbSet<ReceiptLine> ReceiptLines => Set<ReceiptLine>();
    public DbSet<Refund> Refunds => Set<Refund>();
    public DbSet<TeacherTransaction> TeacherTransactions => Set<TeacherTransaction>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<User> Users => Set<User>();
    public DbSet<AuditEntry> AuditLog => Set<AuditEntry>();
    public DbSet<Setting> Settings => Set<Setting>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Setting has no Id, so Key is the primary key. That allows one row per key and lets Find
        // look a setting up by name.
        b.Entity<Setting>().HasKey(s => s.Key);

        b.Entity<User>().HasIndex(u => u.Username).IsUnique();
        // A second receipt with an existing Number fails at SaveChanges.
        b.Entity<Receipt>().HasIndex(r => r.Number).IsUnique();
        b.Entity<Receipt>().HasIndex(r => r.Date);
        b.Entity<TeacherTransaction>().HasIndex(t => new { t.TeacherId, t.Date });
        b.Entity<Expense>().HasIndex(e => e.Date);
        b.Entity<Enrollment>().HasIndex(e => new { e.StudentId, e.Status });

        // Two charges for one month must be impossible, so a retried create still bills once.
        b.Entity<MonthlyCharge>().HasIndex(c => new { c.EnrollmentId, c.Month }).IsUnique();

        // Nothing is ever deleted from this database, so a cascade from a parent row is only ever a way to lose a child.
        foreach (var fk in b.Model.GetEntityTypes().SelectMany(t => t.GetForeignKeys()))
            fk.DeleteBehavior = DeleteBehavior.Restrict;
    }
}
