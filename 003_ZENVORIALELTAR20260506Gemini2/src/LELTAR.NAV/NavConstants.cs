/// <summary>
/// Holds fixed settings for the NAV online invoice service: a test base address and a live base
/// address for version 3 of the service, plus the software identity fields sent with requests. It
/// also defines the taxpayer-role enumeration with explicit values 0 to 4.
/// </summary>
internal static class NavConstants
{
    public const string ApiBaseUrl = "https://api-test.onlineszamla.nav.gov.hu/invoiceService/v3";
    public const string ApiBaseUrlEles = "https://api.onlineszamla.nav.gov.hu/invoiceService/v3";
    public const string SoftwareId = "NAVKAPUTEST0000000";
    public const string SoftwareName = "LELTAR NAV teszt";
    public const string SoftwareVersion = "1.0";
    public const string SoftwareDevName = "Kovacs Bela";
    public const string SoftwareDevContact = "fejleszto@mail.example";
}

namespace LELTAR.NAV
{
    public enum NavAdozoSzerep
    {
        SajatSzervezet = 0,
        EgyeniVallalkozo = 1,
        KepviseltSzervezet = 2,
        KepviseltMaganszemely = 3,
        KepviseltEgyeniVallalkozo = 4,
    }
}
