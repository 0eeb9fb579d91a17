using System;
using System.Globalization;
using System.Security.Cryptography;

namespace LELTAR.NAV
{
    /// <summary>Egyedi, UTC-alapú NAV requestId előállítása és visszafejtése.</summary>
    public static class NavRequestIdKezelo
    {
        /// <summary>A hívó által megadott előtag után időbélyeget és véletlen hexa zárványt tartalmazó azonosítót ad vissza.</summary>
        public static string Letrehoz(string prefix,DateTime idopontUtc)
        {
            EllenorizPrefixet(prefix);
            // The timestamp is always 17 characters and the hex tail 6, so an id is 23 characters
            // longer than its prefix; IdopontUtc relies on that fixed offset.
            return prefix+idopontUtc.ToString("yyyyMMddHHmmssfff")+RandomNumberGenerator.GetHexString(6,lowercase:true);
        }
        /// <summary>Kiveszi a 17 karakteres időbélyeget, és UTC-ként, ezredmásodperc pontosan adja vissza.</summary>
        public static DateTime IdopontUtc(string prefix,string requestId)
        {
            EllenorizPrefixet(prefix);
            var erteke=(requestId??"").Trim();
            if(!erteke.StartsWith(prefix,StringComparison.Ordinal)||erteke.Length<prefix.Length+17)
                throw new InvalidOperationException("A helyi NAV requestId formátuma nem alkalmas időablakos helyreállításra: "+erteke+".");
            // AssumeUniversal alone would shift the value to local time; AdjustToUniversal keeps
            // the digits as written and marks the result as UTC.
            if(!DateTime.TryParseExact(erteke.Substring(prefix.Length,17),"yyyyMMddHHmmssfff",
                    CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out var idopont))
                throw new InvalidOperationException("A NAV requestId időpontja nem értelmezhető: "+erteke+".");
            return idopont;
        }
        static void EllenorizPrefixet(string prefix)
        {
            if(string.IsNullOrWhiteSpace(prefix))throw new ArgumentException("A NAV-kérésazonosító előtagját a hívónak meg kell adnia.",nameof(prefix));
        }
    }
}
