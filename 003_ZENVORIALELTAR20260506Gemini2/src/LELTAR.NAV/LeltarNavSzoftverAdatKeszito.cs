/*
 * Returns the NAV software-identification data from fixed values. Only the developer tax number
 * differs between calls.
 */
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR.NAV
{
    internal static class LeltarNavSzoftverAdatKeszito
    {
        internal static NavSzoftverAdatok Keszit(string fejlesztoAdoszam)
            => new NavSzoftverAdatok(
                "NAVKAPUTEST0000000",
                "LELTAR NAV teszt",
                "LOCAL_SOFTWARE",
                "1.0",
                "Minta Fejleszto",
                "fejleszto@mail.example",
                "HU",
                fejlesztoAdoszam);
    }
}
