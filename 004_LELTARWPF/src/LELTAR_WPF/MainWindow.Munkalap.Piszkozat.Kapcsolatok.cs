/*
 * Collects the distinct draft keys linked to one source: the open key, plus each stored draft row
 * that decodes and whose state names the same source id and a matching type. The keys are returned
 * as an ordinally sorted array.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    internal static class MunkalapPiszkozatKapcsolatKezelo
    {
        internal static string[] KulcsokForrashoz(
            DataSet adatbazis,
            string tipus,
            int? forrasId,
            string nyitottKulcs)
        {
            HashSet<string> kulcsok = new(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(nyitottKulcs))
            {
                kulcsok.Add(nyitottKulcs);
            }

            // With no source id or an empty type, the result is only the open key, or an empty
            // array if that key is blank.
            if (forrasId != null && !string.IsNullOrEmpty(tipus))
            {
                foreach (DataRow sor in MunkalapPiszkozatSorKezelo.Olvas(adatbazis))
                {
                    try
                    {
                        MunkalapPiszkozatSzerializalo.Allapot allapot = MunkalapPiszkozatSzerializalo.Olvas(
                            new MunkalapPiszkozat((string)sor["kulcs"], (string)sor["tipus"], (string)sor["allapot_json"]));
                        // A Bevetelezes request also matches BevetelezesAr and
                        // NavBevetelezesJavitas drafts. Rows that throw while decoding are
                        // silently skipped.
                        if (allapot.ForrasId == forrasId
                            && (allapot.Tipus == tipus
                                || (tipus == "Bevetelezes"
                                    && (allapot.Tipus == "BevetelezesAr"
                                        || allapot.Tipus == "NavBevetelezesJavitas"))))
                        {
                            kulcsok.Add(allapot.Kulcs);
                        }
                    }
                    catch (Exception ex) when (ex is InvalidOperationException
                        || ex is ArgumentException
                        || ex is System.Text.Json.JsonException)
                    {
                    }
                }
            }

            string[] eredmeny = new string[kulcsok.Count];
            kulcsok.CopyTo(eredmeny);
            // An ordinal sort keeps the output order independent of the set's iteration order.
            Array.Sort(eredmeny, StringComparer.Ordinal);
            return eredmeny;
        }
    }
}
