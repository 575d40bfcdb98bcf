namespace Jaltario.Core.Accounting;

/// <summary>A rule an amount has to satisfy was broken, so nothing is written for it.</summary>
public class AccountingException : Exception
{
    /// <summary>
    /// Carries a message meant for the user.
    /// </summary>
    public AccountingException(string message) : base(message) { }
}
