namespace Jaltario.Core.Licensing;

/// <summary>Where the license state is kept.</summary>
public interface ILicenseStore
{
    /// <summary>
    /// Returns whatever state was last saved.
    /// </summary>
    LicenseState Load();
    void Save(LicenseState state);
}
