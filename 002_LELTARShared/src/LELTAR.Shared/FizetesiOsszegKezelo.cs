/*
 * Exposes the payment amount rules from this shared assembly. Every method passes its arguments
 * unchanged to the method of the same name in LELTAR.Szamlazas.FizetesiSzabalyok and returns that
 * result. Rounding, validation and labels are therefore all decided there.
 */
namespace LELTAR.Shared
{
    /// <summary>A fizetendő összeg számítása és formázása a számlázási fizetési szabályok szerint.</summary>
    public static class FizetesiOsszegKezelo
    {
        /// <summary>
        /// Payment method key strings, provided next to the methods that take a fizetesiMod
        /// argument.
        /// </summary>
        public const string Keszpenz = "keszpenz";
        public const string Bankkartya = "bankkartya";
        public const string Atutalas = "atutalas";
        /// <summary>
        /// A custom .NET numeric format with group separators, at least one integer digit and up to
        /// 28 optional decimal places. Trailing zeros are dropped, so 1234.50 renders as 1,234.5
        /// under the invariant culture.
        /// </summary>
        public const string FizetendoOsszegFormatum = "#,0.############################";

        public static decimal KerekitesiEgyseg(string fizetesiMod)
        {
            return LELTAR.Szamlazas.FizetesiSzabalyok.KerekitesiEgyseg(fizetesiMod);
        }

        public static decimal KiszamitFizetendoOsszeget(decimal bizonylatiOsszeg, string fizetesiMod)
        {
            return LELTAR.Szamlazas.FizetesiSzabalyok.KiszamitFizetendoOsszeget(bizonylatiOsszeg, fizetesiMod);
        }

        /// <summary>
        /// Takes the modified full gross total and the amount already paid. How the two combine
        /// into the new payable amount is decided by FizetesiSzabalyok.
        /// </summary>
        public static decimal KiszamitKorrekcioFizetendoOsszeget(decimal modositottTeljesBrutto, decimal korabbanFizetettOsszeg, string fizetesiMod)
        {
            return LELTAR.Szamlazas.FizetesiSzabalyok.KiszamitKorrekcioFizetendoOsszeget(modositottTeljesBrutto, korabbanFizetettOsszeg, fizetesiMod);
        }

        public static string FormazFizetendoOsszeget(decimal fizetendoOsszeg)
        {
            return LELTAR.Szamlazas.FizetesiSzabalyok.FormazFizetendoOsszeget(fizetendoOsszeg);
        }

        /// <summary>
        /// Same as the overload above, but the caller supplies the culture or format provider used
        /// for the output.
        /// </summary>
        public static string FormazFizetendoOsszeget(decimal fizetendoOsszeg, System.IFormatProvider formatProvider)
        {
            return LELTAR.Szamlazas.FizetesiSzabalyok.FormazFizetendoOsszeget(fizetendoOsszeg, formatProvider);
        }

        public static string FizetesiModFelirat(string fizetesiMod)
        {
            return LELTAR.Szamlazas.FizetesiSzabalyok.FizetesiModFelirat(fizetesiMod);
        }
    }
}
