// Stand-in for Syncfusion.Licensing (Syncfusion's licence check, served by no registry here). It is a
// licence check, so it accepts no key: every key is refused and nothing is registered.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey)
    {
        // Refused: no key is valid for this stand-in.
    }
}
