/*
 * Holds the rules checked before items are entered or a goods receipt is finalised.
 * BevetelezesFadEllenorzo compares the FAD flag of each item, or of each Excel import row, with
 * the flag on the product record, and builds one blocking message.
 * BevetelezesFejlecEllenorzesKezelo checks the header (receipt, supplier, invoice number and
 * dates) against the DataSet tables. Its result state says whether items may be added, data is
 * missing, an error occurred or another receipt uses the same invoice.
 * BevetelezesFelretetelEredmeny carries the outcome of setting a receipt aside.
 */
#nullable disable

using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;

namespace LELTAR_WPF
{
    /// <summary>
    /// A beszerzési forrás ÁFA-besorolását összeveti a helyi termékkarton FAD-jelölésével.
    /// </summary>
    internal static class BevetelezesFadEllenorzo
    {
        /// <summary>
        /// MunkalapHiba appends this text after the listed differences.
        /// </summary>
        internal const string Figyelmeztetes = "A termék besorolását a jogszabály határozza meg. A bejövő számla ellenőrizendő bizonylat, nem besorolási tekintély. " +
            "Ne tekintsd automatikusan helyesnek a beszállító FAD-besorolását, és ne igazítsd hozzá ellenőrzés nélkül a terméktörzset. " +
            "Ha a beszállító hibásan számlázott, kérj tőle módosítást. A véglegesítéshez a tétel és a terméktörzs FAD-jelölésének egyeznie kell.";

        internal static string TetelHiba(DataRow termek, bool fad)
        {
            if (termek == null || termek.RowState is DataRowState.Detached or DataRowState.Deleted) return null;
            // A missing column or a null value counts as non-FAD.
            bool termekFad = termek.Table.Columns.Contains("fad") && !termek.IsNull("fad") && Convert.ToBoolean(termek["fad"]);
            return termekFad == fad ? null :
                Convert.ToString(termek["nev"]) + " (#" + termek["azonosito"] + "): a tétel " +
                (fad ? "FAD" : "normál") + ", a terméktörzs " + (termekFad ? "FAD" : "normál") + ".";
        }

        /// <summary>
        /// Rows without a product id, or whose VAT text TryAfa cannot parse, produce no error; only
        /// the parsed FAD flag is compared.
        /// </summary>
        internal static string ExcelSorHiba(DataTable termekek, ExcelBevetelezesSorModel sor) =>
            sor != null && sor.TermekId.HasValue
                && ExcelBevetelezesImportKezelo.TryAfa(sor.Afa, out var afa, out var fad)
                    ? TetelHiba(termekek?.Rows.Find(sor.TermekId.Value), fad) : null;

        internal static string MunkalapHiba(BevetelezesiMunkalapAdatok adatok, DataTable termekek)
        {
            if (adatok == null || termekek == null) return null;
            // When an Excel import state exists, its rows are checked instead of the item table.
            // Item rows with no product or no FAD value are skipped, and identical messages, such
            // as the same product on two rows, appear once.
            string hibak = string.Join("\n",
                (adatok.ExcelImportAllapot != null
                    ? adatok.ExcelImportAllapot.Sorok.Select(s => ExcelSorHiba(termekek, s))
                    : adatok.TetelTabla.Rows.Cast<DataRow>()
                        .Where(r => r.RowState != DataRowState.Deleted && !r.IsNull("termek_id") && !r.IsNull("FAD"))
                        .Select(r => TetelHiba(termekek.Rows.Find(Convert.ToInt32(r["termek_id"])), Convert.ToBoolean(r["FAD"]))))
                .Where(h => !string.IsNullOrEmpty(h)).Distinct());
            return hibak.Length == 0 ? null :
                "Eltérő FAD-besorolás – a bevételezés nem véglegesíthető.\n" + hibak + '\n' + Figyelmeztetes;
        }
    }

    /// <summary>
    /// TetelFelviheto is true only in the Ervenyes state, and Utkozes covers both the set-aside and
    /// the closed conflict.
    /// </summary>
    internal sealed class BevetelezesFejlecEllenorzesEredmeny
    {
        internal BevetelezesFejlecAllapot Allapot { get; set; }
        internal string Uzenet { get; set; } = "";
        internal int? UtkozoBevetelezesId { get; set; }
        internal bool TetelFelviheto => Allapot == BevetelezesFejlecAllapot.Ervenyes;
        internal bool Hiba => Allapot == BevetelezesFejlecAllapot.Hiba;
        internal bool Utkozes => Allapot is BevetelezesFejlecAllapot.FelretettUtkozes or BevetelezesFejlecAllapot.LezartUtkozes;
    }

    internal static class BevetelezesFejlecEllenorzesKezelo
    {
        /// <summary>
        /// The checks run in a fixed order, and some stop early. Missing inputs, a missing table, a
        /// vanished receipt or supplier, a conflicting receipt and a future arrival date each
        /// return at once. A missing supplier, invoice number, arrival date or invoice date is
        /// instead collected and reported together in the Hianyos state.
        /// </summary>
        internal static BevetelezesFejlecEllenorzesEredmeny Ellenoriz(DataSet adatbazis, BevetelezesiMunkalapAdatok adatok)
        {
            if (adatbazis == null || adatok == null)
            {
                return Hibas("A bevételezési fejléc ellenőrzéséhez hiányoznak az adatok.");
            }

            DataTable bevetelezesekTabla = adatbazis.Tables["bevetelezesek"];
            DataTable beszallitokTabla = adatbazis.Tables["beszallitok"];
            if (bevetelezesekTabla == null || beszallitokTabla == null)
            {
                return Hibas("Hiányzik a bevételezési fejléc ellenőrzéséhez szükséges adatbázistábla.");
            }
            if (adatok.BevetelezesId.HasValue && KeresBevetelezest(bevetelezesekTabla, adatok.BevetelezesId.Value) == null)
            {
                return Hibas("A bevételezés már nem található.");
            }

            var hianyzo = new List<string>();
            if (!adatok.BeszallitoId.HasValue)
            {
                hianyzo.Add("a beszállítót");
            }
            else if (!BeszallitoLetezik(beszallitokTabla, adatok.BeszallitoId.Value))
            {
                return Hibas("A kiválasztott beszállító már nem található.");
            }

            string tisztitottSzamlaszam = TisztitSzamlaszam(adatok.Szamlaszam);
            if (string.IsNullOrWhiteSpace(tisztitottSzamlaszam))
            {
                hianyzo.Add("a számlaszámot");
            }

            // The duplicate check needs both supplier and invoice number. It runs before the date
            // checks, so a conflict is reported even while dates are still missing.
            if (adatok.BeszallitoId.HasValue && !string.IsNullOrWhiteSpace(tisztitottSzamlaszam))
            {
                BevetelezesFejlecEllenorzesEredmeny utkozes = KeresUtkozest(bevetelezesekTabla, adatok.BeszallitoId.Value, tisztitottSzamlaszam, adatok.BevetelezesId);
                if (utkozes != null)
                {
                    return utkozes;
                }
            }

            // DateTime.MinValue is treated as an unset date.
            if (!adatok.AruBeerkezese.HasValue || adatok.AruBeerkezese.Value == DateTime.MinValue)
            {
                hianyzo.Add("az áru beérkezésének dátumát");
            }
            else if (adatok.AruBeerkezese.Value.Date > DateTime.Today)
            {
                // Only the date part is compared, so any time on today's date is accepted.
                return Hibas("Az áru beérkezésének dátuma nem lehet jövőbeli.");
            }

            if (!adatok.SzamlaKelte.HasValue)
            {
                hianyzo.Add("a számla keltét");
            }

            if (hianyzo.Count > 0)
            {
                return new BevetelezesFejlecEllenorzesEredmeny
                {
                    Allapot = BevetelezesFejlecAllapot.Hianyos,
                    Uzenet = "Tétel felvitele előtt add meg " + Felsorolas(hianyzo) + "."
                };
            }

            return new BevetelezesFejlecEllenorzesEredmeny { Allapot = BevetelezesFejlecAllapot.Ervenyes };
        }

        internal static string TisztitSzamlaszam(string szamlaszam) => szamlaszam?.Trim() ?? "";

        /// <summary>
        /// Finds other receipts of the same supplier whose trimmed invoice number equals the given
        /// one, ignoring case, and excludes the receipt being edited; returns null when there is
        /// none.
        /// </summary>
        internal static BevetelezesFejlecEllenorzesEredmeny KeresUtkozest(
            DataTable bevetelezesekTabla,
            int beszallitoId,
            string tisztitottSzamlaszam,
            int? aktualisBevetelezesId)
        {
            var azonos = bevetelezesekTabla.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                              && !sor.IsNull("beszallito_id")
                              && Convert.ToInt32(sor["beszallito_id"]) == beszallitoId
                              && !sor.IsNull("szamla_szam")
                              && string.Equals(TisztitSzamlaszam(sor["szamla_szam"].ToString()), tisztitottSzamlaszam, StringComparison.OrdinalIgnoreCase)
                              && !AzAktualisBevetelezes(sor, aktualisBevetelezesId))
                .ToList();

            // A closed receipt takes precedence; otherwise the first remaining match, whatever its
            // state, is reported as set aside.
            DataRow lezart = azonos.FirstOrDefault(sor => !sor.IsNull("lezart") && Convert.ToBoolean(sor["lezart"]));
            if (lezart != null)
            {
                return new BevetelezesFejlecEllenorzesEredmeny
                {
                    Allapot = BevetelezesFejlecAllapot.LezartUtkozes,
                    UtkozoBevetelezesId = NullableBevetelezesId(lezart),
                    Uzenet = "Ehhez a beszállítóhoz ezzel a számlaszámmal már van lezárt bevételezés."
                };
            }

            DataRow felretett = azonos.FirstOrDefault();
            if (felretett != null)
            {
                return new BevetelezesFejlecEllenorzesEredmeny
                {
                    Allapot = BevetelezesFejlecAllapot.FelretettUtkozes,
                    UtkozoBevetelezesId = NullableBevetelezesId(felretett),
                    Uzenet = "Ehhez a beszállítóhoz ezzel a számlaszámmal már van félretett bevételezés. Azt kell folytatni."
                };
            }

            return null;
        }

        private static bool AzAktualisBevetelezes(DataRow sor, int? aktualisBevetelezesId)
        {
            // With no current id, nothing is excluded, so a new receipt conflicts with every
            // matching row.
            return aktualisBevetelezesId.HasValue
                   && !sor.IsNull("bevetelezes_id")
                   && Convert.ToInt32(sor["bevetelezes_id"]) == aktualisBevetelezesId.Value;
        }

        private static DataRow KeresBevetelezest(DataTable bevetelezesekTabla, int bevetelezesId)
        {
            return bevetelezesekTabla.Rows.Cast<DataRow>()
                .FirstOrDefault(sor => sor.RowState != DataRowState.Deleted
                                       && !sor.IsNull("bevetelezes_id")
                                       && Convert.ToInt32(sor["bevetelezes_id"]) == bevetelezesId);
        }

        private static bool BeszallitoLetezik(DataTable beszallitokTabla, int beszallitoId)
        {
            return beszallitokTabla.Rows.Cast<DataRow>()
                .Any(sor => sor.RowState != DataRowState.Deleted
                            && !sor.IsNull("beszallito_id")
                            && Convert.ToInt32(sor["beszallito_id"]) == beszallitoId);
        }

        private static int? NullableBevetelezesId(DataRow sor)
        {
            return sor != null && !sor.IsNull("bevetelezes_id") ? Convert.ToInt32(sor["bevetelezes_id"]) : (int?)null;
        }

        /// <summary>
        /// Joins the entries with commas and puts "és" before the last one. The three entries "a
        /// beszállítót", "a számlaszámot" and "a számla keltét" give "a beszállítót, a számlaszámot
        /// és a számla keltét".
        /// </summary>
        private static string Felsorolas(IReadOnlyList<string> elemek)
        {
            if (elemek == null || elemek.Count == 0)
            {
                return "a hiányzó fejlécadatokat";
            }
            if (elemek.Count == 1)
            {
                return elemek[0];
            }
            return string.Join(", ", elemek.Take(elemek.Count - 1)) + " és " + elemek[elemek.Count - 1];
        }

        /// <summary>
        /// Error results carry no conflicting receipt id.
        /// </summary>
        private static BevetelezesFejlecEllenorzesEredmeny Hibas(string uzenet)
        {
            return new BevetelezesFejlecEllenorzesEredmeny
            {
                Allapot = BevetelezesFejlecAllapot.Hiba,
                Uzenet = uzenet ?? ""
            };
        }
    }

    /// <summary>
    /// Outcome of setting a receipt aside; Cim defaults to the set-aside title and Uzenet to empty
    /// text.
    /// </summary>
    internal sealed class BevetelezesFelretetelEredmeny
    {
        internal bool Sikeres { get; set; }
        internal bool EladasiArValtozott { get; set; }
        internal bool Hiba { get; set; }
        internal string Uzenet { get; set; } = "";
        internal string Cim { get; set; } = "Bevételezés félretétele";
    }
}
