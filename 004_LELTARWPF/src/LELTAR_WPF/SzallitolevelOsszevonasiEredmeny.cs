/*
 * Two types support merging and splitting delivery-note header rows. The result type is built only
 * through its static factories, which fix which flags, title and message the caller gets. The
 * history type is stored as JSON in one column of the surviving header: Rogzit builds it from the
 * headers and transactions being merged, and Olvas reads it back and checks it.
 * VisszaallitottFejlec and LegujabbAzonosito then use the parsed data to rebuild the original
 * headers. When a merged header is merged again, its stored originals are carried forward instead
 * of its current fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;

namespace LELTAR_WPF
{
    internal sealed class SzallitolevelOsszevonasiEredmeny
    {
        /// <summary>Sikeres lett-e az összevonás.</summary>
        public bool Sikeres { get; private set; } = false;
        /// <summary>Megszakította-e a felhasználó.</summary>
        public bool Megszakitva { get; private set; } = false;
        /// <summary>
        /// The success factories set this to true; Hiba sets it only when asked, and Megszakitas
        /// leaves it false.
        /// </summary>
        public bool FrissitesSzukseges { get; private set; }
        /// <summary>Üzenet a felhasználónak.</summary>
        public string Uzenet { get; private set; }
        /// <summary>Az üzenet dialógusablakának a címe.</summary>
        public string Cim { get; private set; }
        /// <summary>Az üzenet típusa.</summary>
        public SzallitolevelOsszevonasiUzenetTipus UzenetTipus { get; private set; }

        public static SzallitolevelOsszevonasiEredmeny Siker(int foSzallitolevelId)
        {
            return new SzallitolevelOsszevonasiEredmeny
            {
                Sikeres = true,
                FrissitesSzukseges = true,
                Uzenet = "Az összevonás elkészült.\r\n\r\n" +
                         $"Megmaradt szállítólevél: #{foSzallitolevelId}.",
                Cim = "Szállítólevelek összevonása",
                UzenetTipus = SzallitolevelOsszevonasiUzenetTipus.Informacio
            };
        }

        /// <summary>
        /// Only Megszakitva is set here, so Uzenet and Cim stay null and UzenetTipus keeps its
        /// default value.
        /// </summary>
        public static SzallitolevelOsszevonasiEredmeny Megszakitas()
        {
            return new SzallitolevelOsszevonasiEredmeny
            {
                Megszakitva = true
            };
        }

        internal static SzallitolevelOsszevonasiEredmeny SzetvalasztasiSiker()
        {
            return new SzallitolevelOsszevonasiEredmeny
            {
                Sikeres = true,
                FrissitesSzukseges = true,
                Cim = "Szállítólevél szétválasztása",
                Uzenet = "A szállítólevelek szétválasztása elkészült.",
                UzenetTipus = SzallitolevelOsszevonasiUzenetTipus.Informacio
            };
        }

        /// <summary>
        /// Sikeres stays false here, and the title is the merge title even when the error comes
        /// from a split.
        /// </summary>
        public static SzallitolevelOsszevonasiEredmeny Hiba(
            string uzenet,
            SzallitolevelOsszevonasiUzenetTipus uzenetTipus,
            bool frissitesSzukseges = false)
        {
            return new SzallitolevelOsszevonasiEredmeny
            {
                FrissitesSzukseges = frissitesSzukseges,
                Uzenet = uzenet,
                Cim = "Szállítólevelek összevonása",
                UzenetTipus = uzenetTipus
            };
        }
    }

    /// <summary>
    /// Az összevonás eredetét tartalmazza: melyik új fej melyik régi fej eredeti mezőit,
    /// és melyik tranzakció melyik régi fejhez tartozott.
    /// </summary>
    internal sealed class SzallitolevelOsszevonasElozmeny
    {
        /// <summary>
        /// Rogzit excludes this column from the stored fields, so a header's history JSON never
        /// ends up inside the next history.
        /// </summary>
        internal const string Oszlop = "osszevonas_elozmeny_json";

        public int Verzio { get; set; } = 1;
        /// <summary>Eredeti fej azonosítója → eredeti mezők.</summary>
        public Dictionary<int, Dictionary<string, JsonElement>> Fejlecek { get; set; } = new();
        /// <summary>Tranzakció azonosítója → annak a fejnek az azonosítója, amelyhez eredetileg tartozott.</summary>
        public Dictionary<int, int> TranzakcioForrasok { get; set; } = new();

        internal static SzallitolevelOsszevonasElozmeny Olvas(DataRow fejlec)
        {
            // Null means the header was never merged. This is not an error.
            if (!fejlec.Table.Columns.Contains(Oszlop) || fejlec.IsNull(Oszlop)) return null;
            var eredmeny = JsonSerializer.Deserialize<SzallitolevelOsszevonasElozmeny>(Convert.ToString(fejlec[Oszlop]));
            // The data is accepted only if the version is 1 and there are at least two headers.
            // Each key must be positive and equal its stored szallitolevel_id, and every
            // transaction must point to a stored header. For example, key 7 holding
            // szallitolevel_id 8 throws.
            if (eredmeny == null || eredmeny.Verzio != 1 || eredmeny.Fejlecek == null ||
                eredmeny.Fejlecek.Count < 2 || eredmeny.TranzakcioForrasok == null ||
                eredmeny.Fejlecek.Any(par => par.Key <= 0 || par.Value == null ||
                    !par.Value.TryGetValue("szallitolevel_id", out var id) || id.GetInt32() != par.Key) ||
                eredmeny.TranzakcioForrasok.Any(par => !eredmeny.Fejlecek.ContainsKey(par.Value)))
            {
                throw new InvalidOperationException("Az összevonás mentett eredetadata hibás vagy nem támogatott.");
            }
            return eredmeny;
        }

        internal static string Rogzit(
            IReadOnlyList<DataRow> fejlecek,
            IReadOnlyList<DataRow> tranzakciok)
        {
            var elozmeny = new SzallitolevelOsszevonasElozmeny();
            foreach (DataRow fejlec in fejlecek)
            {
                int id = Convert.ToInt32(fejlec["szallitolevel_id"]);
                var belso = Olvas(fejlec);
                if (belso == null)
                {
                    // Every other column is stored, and database-null cells become JSON null.
                    elozmeny.Fejlecek.Add(id, fejlec.Table.Columns.Cast<DataColumn>()
                        .Where(oszlop => oszlop.ColumnName != Oszlop)
                        .ToDictionary(oszlop => oszlop.ColumnName, oszlop =>
                            JsonSerializer.SerializeToElement(fejlec.IsNull(oszlop) ? null : fejlec[oszlop])));
                }
                else
                {
                    // Ismételt összevonáskor a korábban összevont fejek eredeti mezői megmaradnak.
                    foreach (var par in belso.Fejlecek) elozmeny.Fejlecek.Add(par.Key, par.Value);
                }
                // Transactions are linked to this header through kapcsolt_id. If a transaction id
                // appears twice, Add throws.
                foreach (DataRow tranzakcio in tranzakciok.Where(sor => Convert.ToInt32(sor["kapcsolt_id"]) == id))
                {
                    int tranzakcioId = Convert.ToInt32(tranzakcio["tranzakcio_id"]);
                    // For a header that was never merged, the source is the header itself. For a
                    // merged header, the recorded source is used. A transaction with no recorded
                    // source falls back to the newest original header.
                    int forras = belso == null ? id :
                        (belso.TranzakcioForrasok.TryGetValue(tranzakcioId, out int korabbiFej) ? korabbiFej :
                             belso.LegujabbAzonosito());
                    elozmeny.TranzakcioForrasok.Add(tranzakcioId, forras);
                }
            }
            return JsonSerializer.Serialize(elozmeny);
        }

        /// <summary>
        /// Headers are ordered by letrehozva, newest first, and ties go to the larger id. For
        /// example, if headers 3 and 5 have the same timestamp, the result is 5. Olvas guarantees
        /// at least two headers, so First does not fail on parsed data.
        /// </summary>
        internal int LegujabbAzonosito() => Fejlecek.OrderByDescending(par => par.Value["letrehozva"].GetDateTime())
            .ThenByDescending(par => par.Key).First().Key;

        internal DataRow VisszaallitottFejlec(DataTable tabla, int id)
        {
            var adat = Fejlecek[id];
            // The row is created from the table's schema but not added to it, so adding it is left
            // to the caller.
            var sor = tabla.NewRow();
            foreach (var par in adat)
            {
                var oszlop = tabla.Columns[par.Key];
                // A stored field that has no matching column, or that is the history column
                // itself, makes the whole restore fail.
                if (oszlop == null || par.Key == Oszlop) throw new InvalidOperationException("Az összevonási eredet nem illeszkedik az adatbázis sémájához.");
                // JSON null becomes DBNull. Any other value is converted to the column's own type.
                sor[oszlop] = par.Value.ValueKind == JsonValueKind.Null ? System.DBNull.Value :
                    JsonSerializer.Deserialize(par.Value.GetRawText(), oszlop.DataType)!;
            }
            return sor;
        }
    }
}
