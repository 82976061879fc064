namespace AnrufPilot.Windows;

/// <summary>
/// The licence page's buttons run the bodies kept in LicenseScope; the page hands it its token box.
/// </summary>
internal sealed partial class MainForm
{
    private LicenseScope? licenseScopeValue;
    private LicenseScope licenseScope => licenseScopeValue ??= new LicenseScope { owner = this };
    private void ActivateLicenseCode() => licenseScope.ActivateFromBox();
    private void ActivateLicenseFile() => licenseScope.ImportLicenseFile();
}
