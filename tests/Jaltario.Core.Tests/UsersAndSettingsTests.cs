/*
 * Exercises user accounts, sign-in, the audit log and key-value settings through the service on a
 * fresh database, including a first run with no manager.
 */
using Jaltario.Core.Accounting;
using Jaltario.Core.Domain;
using Jaltario.Core.Services;

namespace Jaltario.Core.Tests;

public class UsersAndSettingsTests
{
    [Fact]
    public void FirstRunCreatesTheManagerWhoThenSignsIn()
    {
        using var t = new TestDb(withManager: false);
        Assert.False(t.Service.HasAnyUser());

        // The four-argument call creates the first user with no acting user; spaces around the
        // username and display name are trimmed.
        var user = t.Service.CreateUser("  admin ", " أحمد ", "pass", UserRole.Manager);

        Assert.True(t.Service.HasAnyUser());
        Assert.Equal(("admin", "أحمد"), (user.Username, user.DisplayName));
        Assert.Equal(user.Id, t.Service.Authenticate("admin", "pass")?.Id);
        var entry = Assert.Single(t.Service.GetAudit(10));
        // The single audit entry is this creation, and its user prints as the display name.
        Assert.Equal("أحمد", entry.User.ToString());
    }

    [Fact]
    public void SignInRefusesWrongPasswordUnknownUserAndStoppedAccount()
    {
        using var t = new TestDb();
        var clerk = t.Service.CreateUser("clerk", "محاسب", "one", UserRole.Accountant, t.Manager);

        Assert.Null(t.Service.Authenticate("clerk", "two"));
        Assert.Null(t.Service.Authenticate("nobody", "one"));
        // A stopped account is refused even with the right password and signs in again once
        // reactivated.
        t.Service.SetUserActive(clerk.Id, false, t.Manager);
        Assert.Null(t.Service.Authenticate("clerk", "one"));
        t.Service.SetUserActive(clerk.Id, true, t.Manager);
        Assert.NotNull(t.Service.Authenticate("clerk", "one"));
    }

    [Fact]
    public void CreateUserRefusesDuplicateAndBlankFields()
    {
        using var t = new TestDb();
        Assert.Throws<AccountingException>(() => t.Service.CreateUser("manager", "آخر", "x", UserRole.Accountant, t.Manager));
        Assert.Throws<AccountingException>(() => t.Service.CreateUser("new", " ", "x", UserRole.Accountant, t.Manager));
        Assert.Throws<AccountingException>(() => t.Service.CreateUser("new", "جديد", "", UserRole.Accountant, t.Manager));
        // After three refused creations, only the manager made by TestDb exists.
        Assert.Single(t.Service.GetUsers());
    }

    [Fact]
    public void ChangedPasswordReplacesTheOldOneAndTheAuditListsItFirst()
    {
        using var t = new TestDb();
        t.Service.ChangePassword(t.Manager.Id, "new-secret", t.Manager);

        Assert.Null(t.Service.Authenticate("manager", "secret"));
        Assert.NotNull(t.Service.Authenticate("manager", "new-secret"));
        var audit = t.Service.GetAudit(10);
        // Audit entries come newest first: the password change, then the manager's creation by
        // TestDb.
        Assert.Equal(["تغيير كلمة المرور", "إضافة مستخدم"], audit.Select(a => a.Action));
        Assert.Equal("المدير", audit[0].User.DisplayName);
    }

    [Fact]
    public void SettingsAreReadWithFallbackAndOverwritten()
    {
        using var t = new TestDb();
        // An absent key returns the fallback; the second SetSetting overwrites the first value.
        Assert.Equal("none", t.Service.GetSetting("InstituteName", "none"));
        t.Service.SetSetting("InstituteName", "معهد النور");
        t.Service.SetSetting("InstituteName", "معهد الفجر");
        Assert.Equal("معهد الفجر", t.Service.GetSetting("InstituteName", "none"));
        Assert.Equal("مدير", InstituteService.RoleName(UserRole.Manager));
    }
}
