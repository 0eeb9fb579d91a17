/*
 * Keeps the business rules for three kinds of worksheet as static helpers that work on in-memory
 * DataTables: sales (optionally tied to a delivery note), goods receipts and stock corrections.
 * Factory methods build each kind of item table with a fixed column set. The same rows are then
 * edited, re-priced, totalled and checked for unsaved changes by the other helpers. Sales rows
 * carry hidden price and discount columns, which a ColumnChanged handler keeps in step whenever
 * BRUTTO or the original price changes. Receipt rows are totalled by copying them into a common
 * source-table shape and passing that to LELTAR.Shared.BizonylatSorOsszevono. Other helpers build
 * DataView RowFilter strings, step through product searches, produce label text and decide what
 * happens when a tab is closed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LELTAR.Szamlazas;
using System.Data;
using System.Text.Json;
using System;

namespace LELTAR_WPF
{
    /// <summary>
    /// Every member is static and keeps no state of its own, except the weak table of DataTables
    /// that already have the discount handler attached. Callers own the DataTables and worksheet
    /// objects and pass them in on each call.
    /// </summary>
    internal static class MunkalapUzletiLogika
    {
        /// <summary>
        /// NyithatoUjMunkalap compares against this limit, so at most six worksheets can be open at
        /// once.
        /// </summary>
        internal const int MaximumNyitottMunkalapok = 6;
        /// <summary>
        /// Column names in the sales item table. All of them except "me" are hidden extras that
        /// BiztositEladasiMegjelenitesiOszlopokat adds when missing. "me" is also read from product
        /// rows and is used as the unit column of the receipt summary source table.
        /// </summary>
        internal const string EladasMertekegysegOszlop = "me";
        internal const string EladasEredetiBruttoEgysegarOszlop = "eredeti_brutto_egysegar";
        internal const string EladasKedvezmenySzazalekOszlop = "kedvezmeny_szazalek";
        internal const string EladasKedvezmenyEgysegOsszegOszlop = "kedvezmeny_egysegosszeg";
        internal const string EladasKedvezmenyEgyediOszlop = "kedvezmeny_egyedi";
        internal const string EladasFizetettOsszegOszlop = "fizetett_osszeg";
        internal const string EladasHitelMennyisegOszlop = "hitel_mennyiseg";

        /// <summary>
        /// Display column names of the goods receipt item table built by
        /// LetrehozBevetelezesTetelTablat. Other members look these columns up by name, so renaming
        /// one changes the user-visible header as well.
        /// </summary>
        internal const string BevetelezesCikkszamOszlop = "Cikkszám";
        internal const string BevetelezesMertekegysegOszlop = "Mértékegység";
        internal const string BevetelezesKorabbiNettoBeszerzesiArOszlop = "Korábbi nettó beszerzési ár";
        internal const string BevetelezesRegiBruttoEladasiArOszlop = "Régi bruttó eladási ár";
        internal const string BevetelezesUjBruttoEladasiArOszlop = "Új bruttó eladási ár";

        /// <summary>
        /// Totals the receipt lines first and then adds the extra costs, read from the tuple as
        /// Item1 net, Item2 VAT and Item3 gross. If adatok is null, only the line totals over an
        /// empty table come back, which are zero sums. A decimal overflow in the additions throws
        /// OverflowException, which BevetelezesJarulekosKoltsegHiba relies on.
        /// </summary>
        internal static BevetelezesOsszegzes OsszesitBevetelezest(BevetelezesiMunkalapAdatok adatok)
        {
            var osszegzes = OsszesitBevetelezesiTeteleket(adatok?.TetelTabla);
            if (adatok == null) return osszegzes;

            var koltseg = LELTAR.Shared.BevetelezesJarulekosKoltsegKezelo.Osszesit(adatok.JarulekosKoltsegek);
            osszegzes.NettoOsszesen += koltseg.Item1;
            osszegzes.AfaOsszesen += koltseg.Item2;
            osszegzes.BruttoOsszesen += koltseg.Item3;
            return osszegzes;
        }

        /// <summary>
        /// Returns the first error found, or an empty string when there is none. The order is: the
        /// stored input error, then the validation of the extra costs, then a trial total that
        /// turns an overflow into a message. adatok must not be null, because it is dereferenced at
        /// once.
        /// </summary>
        internal static string BevetelezesJarulekosKoltsegHiba(BevetelezesiMunkalapAdatok adatok)
        {
            if (!string.IsNullOrEmpty(adatok.JarulekosKoltsegBeviteliHiba)) return adatok.JarulekosKoltsegBeviteliHiba;
            var hiba = LELTAR.Shared.BevetelezesJarulekosKoltsegKezelo.Ellenoriz(adatok.JarulekosKoltsegek);
            if (!string.IsNullOrEmpty(hiba)) return hiba;
            try { OsszesitBevetelezest(adatok); }
            catch (OverflowException) { return "A járulékos költség vagy a végösszeg túl nagy."; }
            return "";
        }

        /// <summary>
        /// Kept as a second entry point; it only delegates to FrissitBevetelezesiSorErtekeket, so
        /// both names recompute the same set of columns.
        /// </summary>
        internal static void FrissitBevetelezesiBruttoAr(DataRow tetelSor)
        {
            FrissitBevetelezesiSorErtekeket(tetelSor);
        }

        /// <summary>
        /// Recomputes the gross unit price and the three line value columns of one receipt row from
        /// its quantity, net purchase price, VAT percentage and FAD flag. When a valid NAV source
        /// is attached, that source overrides the three line values.
        /// </summary>
        internal static void FrissitBevetelezesiSorErtekeket(DataRow tetelSor)
        {
            if (tetelSor == null || tetelSor.Table == null)
            {
                return;
            }

            var tetelTabla = tetelSor.Table;
            // A NAV source that is stored but no longer valid is removed first. Otherwise a stale
            // attachment would stay on the row even though the override further down ignores it.
            if (LELTAR.Shared.BevetelezesNavForras.Olvas(tetelSor) != null
                && LELTAR.Shared.BevetelezesNavForras.Ervenyes(tetelSor) == null)
            {
                LELTAR.Shared.BevetelezesNavForras.Ir(tetelSor, null);
            }

            // Without these three columns no price can be computed or written, so the row is left
            // as it is.
            if (!tetelTabla.Columns.Contains("Nettó beszerzési ár")
                || !tetelTabla.Columns.Contains("Bruttó beszerzési ár")
                || !tetelTabla.Columns.Contains("Áfa"))
            {
                return;
            }

            // If the net price or the VAT is missing or cannot be parsed, every derived column is
            // cleared rather than left holding an old value.
            if (!TryDecimal(tetelSor, "Nettó beszerzési ár", out decimal nettoBeszerzesiAr)
                || !TryDecimal(tetelSor, "Áfa", out decimal afaSzazalek))
            {
                BeallitDbNull(tetelSor, "Bruttó beszerzési ár");
                BeallitDbNull(tetelSor, "Nettó érték");
                BeallitDbNull(tetelSor, "ÁFA érték");
                BeallitDbNull(tetelSor, "Bruttó érték");
                return;
            }

            bool fad = FadTetel(tetelSor);
            var bruttoBeszerzesiAr = SzamitasiLanc.BruttoEgysegar(nettoBeszerzesiAr, afaSzazalek, fad);
            tetelSor["Bruttó beszerzési ár"] = bruttoBeszerzesiAr;

            // The gross unit price is already written at this point, so a missing quantity clears
            // only the three line totals.
            if (!TryDecimal(tetelSor, "Mennyiség", out decimal mennyiseg))
            {
                BeallitDbNull(tetelSor, "Nettó érték");
                BeallitDbNull(tetelSor, "ÁFA érték");
                BeallitDbNull(tetelSor, "Bruttó érték");
                return;
            }

            // The line values come from the shared merger so that the row shows the same figures
            // the summary produces. The copies below are mutable so that the NAV override can
            // replace them.
            var (siettettNetto, siettettAfa, siettettBruttoSor) =
                LELTAR.Shared.BizonylatSorOsszevono.BeszerzesiSorErtekek(
                    mennyiseg, nettoBeszerzesiAr, afaSzazalek, fad);
            var nettoSor = siettettNetto;
            var afaSor = siettettAfa;
            var bruttoSor = siettettBruttoSor;

            // NAV-forrású sornál a NAV-ból kapott értékek érvényesek.
            var navForras = LELTAR.Shared.BevetelezesNavForras.Ervenyes(tetelSor);
            if (navForras != null)
            {
                nettoSor = navForras.Netto;
                afaSor = navForras.AfaOsszeg;
                bruttoSor = navForras.Brutto;
            }

            // These writes skip any value column missing from the table, while the earlier gross
            // unit price write was guarded by the column check.
            BeallitHaLetezik(tetelSor, "Nettó érték", nettoSor);
            BeallitHaLetezik(tetelSor, "ÁFA érték", afaSor);
            BeallitHaLetezik(tetelSor, "Bruttó érték", bruttoSor);
        }

        /// <summary>
        /// Converts the receipt item rows into the common summary source shape and totals them. A
        /// null table is treated as an empty one. Rows that are deleted, or whose quantity, net
        /// price or VAT cannot be parsed, are skipped, so they add nothing to the totals.
        /// </summary>
        internal static BevetelezesOsszegzes OsszesitBevetelezesiTeteleket(DataTable tetelTabla)
        {
            using var forras = LetrehozBevetelezesiOsszegzesForrast();
            var navForrasok = new List<LELTAR.Shared.BevetelezesNavForras>();
            foreach (DataRow sor in tetelTabla?.Rows ?? new DataTable().Rows)
            {
                // Deleted rows have to be tested first, because reading a field of a deleted row
                // through its current version throws.
                if (sor.RowState == DataRowState.Deleted
                    || !TryDecimal(sor, "Mennyiség", out decimal mennyiseg)
                    || !TryDecimal(sor, "Nettó beszerzési ár", out decimal nettoBeszerzesiAr)
                    || !TryDecimal(sor, "Áfa", out decimal afaSzazalek))
                {
                    continue;
                }

                bool fad = FadTetel(sor);
                var navForras = LELTAR.Shared.BevetelezesNavForras.Ervenyes(sor);
                // Only valid NAV sources are gathered; they go to the merger together with the
                // source rows so it can use their values.
                if (navForras != null) navForrasok.Add(navForras);
                // The values are positional and must follow the column order of
                // LetrehozBevetelezesiOsszegzesForrast. The id is a running number, so the first
                // kept row gets 1 and the next gets 2. A missing product id becomes 0, and the FAD
                // flag is stored as the text "FAD" or an empty string.
                forras.Rows.Add(forras.Rows.Count + 1,
                    sor.Table.Columns.Contains("termek_id") && !sor.IsNull("termek_id") ? sor["termek_id"] : 0,
                    sor.Table.Columns.Contains("Termék") ? sor["Termék"] : "",
                    sor.Table.Columns.Contains(BevetelezesMertekegysegOszlop) ? sor[BevetelezesMertekegysegOszlop] : "",
                    mennyiseg,
                    nettoBeszerzesiAr,
                    afaSzazalek,
                    fad ? "FAD" : "");
            }

            return OsszesitBevetelezesiForrast(forras, navForrasok);
        }

        /// <summary>
        /// Same totalling as OsszesitBevetelezesiTeteleket, but for imported rows. Quantity and net
        /// price are parsed by ExcelBevetelezesImportKezelo, and TryAfa returns both the percentage
        /// and the FAD flag. Null or unparsable rows are skipped, and no NAV sources take part.
        /// </summary>
        internal static BevetelezesOsszegzes OsszesitExcelBevetelezesiTeteleket(IEnumerable<ExcelBevetelezesSorModel> tetelek)
        {
            using var forras = LetrehozBevetelezesiOsszegzesForrast();
            foreach (var tetel in tetelek ?? Array.Empty<ExcelBevetelezesSorModel>())
            {
                if (tetel == null
                    || !ExcelBevetelezesImportKezelo.TryDecimal(tetel.Mennyiseg, out decimal mennyiseg)
                    || !ExcelBevetelezesImportKezelo.TryDecimal(tetel.NettoBeszerzesiAr, out decimal nettoBeszerzesiAr)
                    || !ExcelBevetelezesImportKezelo.TryAfa(tetel.Afa, out decimal afaSzazalek, out bool fad))
                {
                    continue;
                }

                // The Leltar-side name and unit take priority over the imported name when they are
                // present. A missing product id becomes 0.
                forras.Rows.Add(
                    forras.Rows.Count + 1,
                    tetel.TermekId ?? 0,
                    string.IsNullOrEmpty(tetel.LeltarTermekNev) ? tetel.TermekNev : tetel.LeltarTermekNev,
                    tetel.LeltarMertekegyseg ?? "",
                    mennyiseg,
                    nettoBeszerzesiAr,
                    afaSzazalek,
                    fad ? "FAD" : "");
            }

            return OsszesitBevetelezesiForrast(forras);
        }

        /// <summary>
        /// The column order here is part of a contract, because both totalling methods add rows
        /// positionally with Rows.Add(params object[]).
        /// </summary>
        private static DataTable LetrehozBevetelezesiOsszegzesForrast()
        {
            return new DataTable
            {
                Columns =
                {
                    { "tranzakcio_id", typeof(int) },
                    { "termek_id", typeof(int) },
                    { "termek_nev", typeof(string) },
                    { MunkalapUzletiLogika.EladasMertekegysegOszlop, typeof(string) },
                    { "keszletvaltozas", typeof(decimal) },
                    { "netto_beszerzesi_egysegar", typeof(decimal) },
                    { "afa", typeof(decimal) },
                    { "afa_jelleg", typeof(string) }
                }
            };
        }

        /// <summary>
        /// Sums the net, VAT and gross line amounts that BevetelezesiSorok returns. navForrasok
        /// defaults to null for callers that have no NAV data. With no source rows, each sum is 0.
        /// </summary>
        private static BevetelezesOsszegzes OsszesitBevetelezesiForrast(
            DataTable forras,
            IEnumerable<LELTAR.Shared.BevetelezesNavForras> navForrasok = null)
        {
            var sorok = LELTAR.Shared.BizonylatSorOsszevono.BevetelezesiSorok(
                forras.AsEnumerable(), 2, navForrasok);
            return new BevetelezesOsszegzes
            {
                NettoOsszesen = sorok.Sum(s => s.NettoSorosszeg),
                AfaOsszesen = sorok.Sum(s => s.AfaOsszeg),
                BruttoOsszesen = sorok.Sum(s => s.BruttoSorosszeg)
            };
        }

        /// <summary>
        /// A row counts as FAD only when the column exists, is not null and converts to true. Any
        /// missing piece means normal VAT.
        /// </summary>
        private static bool FadTetel(DataRow sor)
        {
            return sor != null
                && sor.Table != null
                && sor.Table.Columns.Contains("FAD")
                && !sor.IsNull("FAD")
                && Convert.ToBoolean(sor["FAD"]);
        }

        /// <summary>
        /// Parses the string form of the cell using the current culture. A missing column, a null
        /// cell or unparsable text returns false with ertek set to 0, so callers can treat every
        /// failure the same way.
        /// </summary>
        private static bool TryDecimal(DataRow sor, string oszlopNev, out decimal ertek)
        {
            ertek = 0;
            return sor != null
                && sor.Table != null
                && sor.Table.Columns.Contains(oszlopNev)
                && !sor.IsNull(oszlopNev)
                && decimal.TryParse(sor[oszlopNev].ToString(), out ertek);
        }

        /// <summary>
        /// Skips columns the table lacks. The row must be attached to a table, because sor.Table is
        /// dereferenced without a check.
        /// </summary>
        private static void BeallitDbNull(DataRow sor, string oszlopNev)
        {
            if (sor.Table.Columns.Contains(oszlopNev))
            {
                sor[oszlopNev] = DBNull.Value;
            }
        }

        private static void BeallitHaLetezik(DataRow sor, string oszlopNev, decimal ertek)
        {
            if (sor.Table.Columns.Contains(oszlopNev))
            {
                sor[oszlopNev] = ertek;
            }
        }

        /// <summary>
        /// A null collection can never take a new worksheet. With 5 open the result is true, and
        /// with 6 it is false.
        /// </summary>
        internal static bool NyithatoUjMunkalap<TMunkalap>(ICollection<TMunkalap> munkalapok)
        {
            return munkalapok != null && munkalapok.Count < MaximumNyitottMunkalapok;
        }

        /// <summary>
        /// Builds an empty sales item table. The VAT percentage, reverse-VAT flag, saved
        /// transaction id and note columns are added one by one, because each one needs a default
        /// value or a Hidden mapping. The worksheet gets a new GUID string as its identifier.
        /// </summary>
        internal static EladasiMunkalapAdatok LetrehozUjEladasiMunkalapAdatokat()
        {
            var tetelTabla = new DataTable
            {
                Columns =
                {
                    { "sorsz", typeof(int) },
                    { "nev", typeof(string) },
                    { "netto_be", typeof(decimal) },
                    { "brutto_be", typeof(decimal) },
                    { "NETTO", typeof(decimal) },
                    { "BRUTTO", typeof(decimal) },
                    { "mennyiség", typeof(decimal) }
                }
            };
            var afaOszlop = tetelTabla.Columns.Add("afa_szazalek", typeof(decimal));
            afaOszlop.DefaultValue = 0m;
            afaOszlop.ColumnMapping = MappingType.Hidden;
            var forditottAfaOszlop = tetelTabla.Columns.Add("forditott_afa", typeof(bool));
            forditottAfaOszlop.DefaultValue = false;
            forditottAfaOszlop.ColumnMapping = MappingType.Hidden;
            // A non-null mentett_tranzakcio_id is what marks a row as already saved (see
            // MentettTranzakcioSor), so new rows must start with it null.
            tetelTabla.Columns.Add("mentett_tranzakcio_id", typeof(int)).ColumnMapping = MappingType.Hidden;
            var megjegyzesOszlop = tetelTabla.Columns.Add("megjegyzes", typeof(string));
            megjegyzesOszlop.DefaultValue = "";
            megjegyzesOszlop.ColumnMapping = MappingType.Hidden;
            // Adding the display columns here also attaches the discount change handler to the new
            // table.
            BiztositEladasiMegjelenitesiOszlopokat(tetelTabla);

            return new EladasiMunkalapAdatok(
                tetelTabla,
                Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Safe to call repeatedly on the same table. Missing hidden columns are added, the
        /// ColumnChanged handler is attached once, and every row's original price and discount
        /// display is brought up to date.
        /// </summary>
        internal static void BiztositEladasiMegjelenitesiOszlopokat(DataTable tetelTabla)
        {
            if (tetelTabla == null) return;

            HozzaadRejtettOszlopotHaHianyzik(tetelTabla, EladasMertekegysegOszlop, typeof(string), "");
            HozzaadRejtettOszlopotHaHianyzik(tetelTabla, EladasEredetiBruttoEgysegarOszlop, typeof(decimal));
            HozzaadRejtettOszlopotHaHianyzik(tetelTabla, EladasKedvezmenySzazalekOszlop, typeof(decimal));
            HozzaadRejtettOszlopotHaHianyzik(tetelTabla, EladasKedvezmenyEgysegOsszegOszlop, typeof(decimal));
            HozzaadRejtettOszlopotHaHianyzik(tetelTabla, EladasKedvezmenyEgyediOszlop, typeof(bool), false);
            HozzaadRejtettOszlopotHaHianyzik(tetelTabla, EladasFizetettOsszegOszlop, typeof(decimal));
            // The credit quantity defaults to 0 so that SzallitolevelFizetettKulonbozet can
            // subtract it without a null check.
            HozzaadRejtettOszlopotHaHianyzik(tetelTabla, EladasHitelMennyisegOszlop, typeof(decimal), 0m);

            // The ConditionalWeakTable factory runs only the first time a table is seen, so later
            // calls do not attach EladasiArOszlopValtozott a second time. Because the keys are
            // weak, the table does not stay alive just for being in this table.
            EladasKedvezmenyFigyelok.GetValue(tetelTabla, tabla =>
            {
                tabla.ColumnChanged += EladasiArOszlopValtozott;
                return new object();
            });

            foreach (DataRow sor in tetelTabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted) continue;
                // Rows loaded without an original price take their current BRUTTO as the original.
                // That write raises ColumnChanged for the original-price column, so the handler
                // already refreshes the discount columns before the explicit call below.
                if (sor.IsNull(EladasEredetiBruttoEgysegarOszlop)
                    && tetelTabla.Columns.Contains("BRUTTO")
                    && !sor.IsNull("BRUTTO"))
                {
                    sor[EladasEredetiBruttoEgysegarOszlop] = sor["BRUTTO"];
                }
                FrissitEladasKedvezmenyMegjelenitest(sor);
            }
        }

        /// <summary>
        /// Leaves an existing column untouched, including its type and default. A null alapErtek
        /// means no default is set.
        /// </summary>
        private static void HozzaadRejtettOszlopotHaHianyzik(
            DataTable tabla, string oszlopNev, Type tipus, object alapErtek = null)
        {
            if (tabla.Columns.Contains(oszlopNev)) return;
            DataColumn oszlop = tabla.Columns.Add(oszlopNev, tipus);
            oszlop.ColumnMapping = MappingType.Hidden;
            if (alapErtek != null) oszlop.DefaultValue = alapErtek;
        }

        /// <summary>
        /// Reacts only to changes in BRUTTO or in the original price, compared ordinally. The
        /// discount columns that FrissitEladasKedvezmenyMegjelenitest writes are ignored here, so
        /// those writes do not start the handler again.
        /// </summary>
        private static void EladasiArOszlopValtozott(object sender, DataColumnChangeEventArgs e)
        {
            if (e?.Column == null) return;
            if (!string.Equals(e.Column.ColumnName, "BRUTTO", StringComparison.Ordinal)
                && !string.Equals(e.Column.ColumnName, EladasEredetiBruttoEgysegarOszlop, StringComparison.Ordinal))
                return;
            FrissitEladasKedvezmenyMegjelenitest(e.Row);
        }

        /// <summary>
        /// Writes the discount amount and percentage shown for one sales row, using its original
        /// and actual gross unit prices. Whenever a column or value is missing, no discount
        /// applies, or a value cannot be converted, both discount columns are cleared instead.
        /// </summary>
        internal static void FrissitEladasKedvezmenyMegjelenitest(DataRow sor)
        {
            if (sor == null || sor.RowState == DataRowState.Deleted || sor.Table == null) return;
            if (!sor.Table.Columns.Contains("BRUTTO")
                || !sor.Table.Columns.Contains(EladasEredetiBruttoEgysegarOszlop)
                || !sor.Table.Columns.Contains(EladasKedvezmenySzazalekOszlop)
                || !sor.Table.Columns.Contains(EladasKedvezmenyEgysegOsszegOszlop)
                || sor.IsNull("BRUTTO")
                || sor.IsNull(EladasEredetiBruttoEgysegarOszlop))
            {
                UritEladasKedvezmenyMegjelenitest(sor);
                return;
            }

            try
            {
                decimal eredeti = Convert.ToDecimal(sor[EladasEredetiBruttoEgysegarOszlop]);
                decimal tenyleges = Convert.ToDecimal(sor["BRUTTO"]);
                // A null result from the calculation (no positive original price, or no price
                // reduction) is shown as no discount rather than as a zero or negative discount.
                var kedvezmeny = EladasiKedvezmenyMegjelenitese(eredeti, tenyleges);
                if (kedvezmeny == null)
                {
                    UritEladasKedvezmenyMegjelenitest(sor);
                    return;
                }

                sor[EladasKedvezmenyEgysegOsszegOszlop] = kedvezmeny.Value.EgysegOsszeg;
                sor[EladasKedvezmenySzazalekOszlop] = kedvezmeny.Value.Szazalek;
            }
            catch (FormatException)
            {
                UritEladasKedvezmenyMegjelenitest(sor);
            }
            catch (InvalidCastException)
            {
                UritEladasKedvezmenyMegjelenitest(sor);
            }
            catch (OverflowException)
            {
                UritEladasKedvezmenyMegjelenitest(sor);
            }
        }

        /// <summary>
        /// Returns null when the original price is not positive or the actual price is not below
        /// it. For an original of 1000 and an actual price of 900, the amount is 100 and the
        /// percentage is 100 / 1000 × 100 = 10, and each value passes through HivatalosErtek.
        /// </summary>
        internal static (decimal EgysegOsszeg, decimal Szazalek)? EladasiKedvezmenyMegjelenitese(
            decimal eredeti, decimal tenyleges)
        {
            if (eredeti <= 0 || tenyleges >= eredeti) return null;

            decimal egysegOsszeg = LELTAR.Shared.PenzugyiErtekKezelo.HivatalosErtek(eredeti - tenyleges);
            // Checked again after HivatalosErtek, because the rounded difference of a very small
            // reduction can come out as zero.
            if (egysegOsszeg <= 0) return null;

            return (egysegOsszeg,
                LELTAR.Shared.PenzugyiErtekKezelo.HivatalosErtek(egysegOsszeg / eredeti * 100m));
        }

        /// <summary>
        /// Clears both discount columns, skipping any that are missing. Deleted rows are not
        /// touched, because writing to them throws.
        /// </summary>
        private static void UritEladasKedvezmenyMegjelenitest(DataRow sor)
        {
            if (sor?.Table == null || sor.RowState == DataRowState.Deleted) return;
            if (sor.Table.Columns.Contains(EladasKedvezmenySzazalekOszlop))
                sor[EladasKedvezmenySzazalekOszlop] = DBNull.Value;
            if (sor.Table.Columns.Contains(EladasKedvezmenyEgysegOsszegOszlop))
                sor[EladasKedvezmenyEgysegOsszegOszlop] = DBNull.Value;
        }

        /// <summary>
        /// Adds the pickup date and payment status columns used by delivery-note worksheets, if
        /// they are missing. Unlike the sales display columns, these are not given a Hidden mapping
        /// or a default.
        /// </summary>
        internal static void BiztositSzallitolevelMegjelenitesiOszlopokat(DataTable tetelTabla)
        {
            if (tetelTabla == null) return;

            if (!tetelTabla.Columns.Contains("elvitel_datum"))
                tetelTabla.Columns.Add("elvitel_datum", typeof(DateTime));
            if (!tetelTabla.Columns.Contains("fizetettség"))
                tetelTabla.Columns.Add("fizetettség", typeof(string));
        }

        /// <summary>
        /// Collects the delivery note ids that are open on any sales worksheet, without duplicates.
        /// Worksheets with no note id, or null entries, are skipped.
        /// </summary>
        internal static List<int> KeszitNyitottSzallitolevelAzonositokat(
            IEnumerable<EladasiMunkalapAdatok> munkalapok)
        {
            if (munkalapok == null) return new List<int>();

            return munkalapok
                .Where(eladasiAdatok => eladasiAdatok != null && eladasiAdatok.SzallitolevelId.HasValue)
                .Select(eladasiAdatok => eladasiAdatok.SzallitolevelId.Value)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Wraps sales data in a worksheet tab. The title falls back to "Vevő" when no partner name
        /// is set, and a tab tied to a delivery note starts with "Szállítólevél" as its document
        /// type.
        /// </summary>
        internal static MunkalapAllapot LetrehozEladasMunkalapot(EladasiMunkalapAdatok eladasiAdatok, int szinIndex)
        {
            if (eladasiAdatok == null) return null;

            return new MunkalapAllapot
            {
                Tipus = MunkalapTipus.Eladas,
                Cim = string.IsNullOrWhiteSpace(eladasiAdatok.PartnerNev) ? "Vevő" : eladasiAdatok.PartnerNev,
                SzinIndex = szinIndex,
                EladasiBizonylatTipus = eladasiAdatok.SzallitolevelId.HasValue ? "Szállítólevél" : "",
                EladasiAdatok = eladasiAdatok
            };
        }

        /// <summary>
        /// Starts a new, empty receipt worksheet on a fresh item table from
        /// LetrehozBevetelezesTetelTablat.
        /// </summary>
        internal static MunkalapAllapot LetrehozBevetelezesMunkalapot(int szinIndex)
        {
            return LetrehozBevetelezesMunkalapot(
                new BevetelezesiMunkalapAdatok(LetrehozBevetelezesTetelTablat()), szinIndex);
        }

        /// <summary>
        /// The title is picked in this order: document number, then stored receipt id with a #
        /// sign, then the plain word. A closed receipt that is reopened for correction gets the
        /// LEZÁRT suffix.
        /// </summary>
        internal static MunkalapAllapot LetrehozBevetelezesMunkalapot(
            BevetelezesiMunkalapAdatok bevetelezesiAdatok, int szinIndex)
        {
            if (bevetelezesiAdatok == null) return null;

            return new MunkalapAllapot
            {
                Tipus = MunkalapTipus.Bevetelezes,
                Cim = (!string.IsNullOrWhiteSpace(bevetelezesiAdatok.Bizonylatszam)
                        ? $"Bevételezés {bevetelezesiAdatok.Bizonylatszam}"
                        : bevetelezesiAdatok.BevetelezesId.HasValue
                            ? $"Bevételezés #{bevetelezesiAdatok.BevetelezesId.Value}"
                            : "Bevételezés") +
                    (bevetelezesiAdatok.Lezart ? " · LEZÁRT – JAVÍTÁS" : ""),
                SzinIndex = szinIndex,
                BevetelezesiAdatok = bevetelezesiAdatok
            };
        }


        /// <summary>
        /// Stores the amounts and options that the delivery-note closing panel shows, and marks the
        /// panel as open. A null document type is stored as an empty string.
        /// </summary>
        internal static void NyitSzallitolevelBizonylatLezarast(
            MunkalapAllapot munkalap,
            string bizonylatTipus,
            decimal bizonylatiVegosszeg,
            decimal rendezettOsszeg,
            decimal rendezetlenOsszeg,
            bool fizetesiModValaszthato)
        {
            if (munkalap == null) return;
            munkalap.SzallitolevelBizonylatTipus = bizonylatTipus ?? "";
            munkalap.SzallitolevelBizonylatiVegosszeg = bizonylatiVegosszeg;
            munkalap.SzallitolevelRendezettOsszeg = rendezettOsszeg;
            munkalap.SzallitolevelRendezetlenOsszeg = rendezetlenOsszeg;
            munkalap.SzallitolevelFizetesiModValaszthato = fizetesiModValaszthato;
            munkalap.SzallitolevelBizonylatLezarasNyitva = true;
        }

        /// <summary>
        /// Closes the panel and resets the stored type and amounts. It resets the same fields as
        /// EladasTetelValtozasUjrarajzolastIgenyel.
        /// </summary>
        internal static void MegszakitSzallitolevelBizonylatLezarast(MunkalapAllapot munkalap)
        {
            if (munkalap == null) return;
            munkalap.SzallitolevelBizonylatLezarasNyitva = false;
            munkalap.SzallitolevelBizonylatTipus = "";
            munkalap.SzallitolevelBizonylatiVegosszeg = 0;
            munkalap.SzallitolevelRendezettOsszeg = 0;
            munkalap.SzallitolevelRendezetlenOsszeg = 0;
        }

        /// <summary>
        /// When the type is switched to "Nyugta", reverse VAT is removed from unsaved rows first,
        /// because KellForditottAfa only applies reverse VAT to "Számla" and "Szállítólevél". The
        /// title is refreshed afterwards, because it depends on the type.
        /// </summary>
        internal static void AllitEladasiBizonylatTipust(MunkalapAllapot munkalap, string mod)
        {
            if (munkalap == null) return;
            munkalap.EladasiBizonylatTipus = mod ?? "";
            if (string.Equals(munkalap.EladasiBizonylatTipus, "Nyugta", StringComparison.Ordinal))
                VisszaallitNormalAfaMindenUjSoron(munkalap.EladasiAdatok?.TetelTabla);
            FrissitEladasMunkalapCimet(munkalap);
        }

        /// <summary>
        /// A receipt-type ("Nyugta") sale always shows the generic "Vevő" title, even when a
        /// partner is selected. Other types show the partner name when one is set.
        /// </summary>
        internal static void FrissitEladasMunkalapCimet(MunkalapAllapot munkalap)
        {
            if (munkalap == null) return;

            string partnerNev = munkalap.EladasiAdatok?.PartnerNev ?? "";
            munkalap.Cim = munkalap.EladasiBizonylatTipus == "Nyugta" || string.IsNullOrWhiteSpace(partnerNev)
                ? "Vevő"
                : partnerNev;
        }

        /// <summary>
        /// True when the table has at least one row that is not deleted. A null table or one with
        /// only deleted rows gives false.
        /// </summary>
        internal static bool VanNemToroltTetel(DataTable tetelTabla)
        {
            return tetelTabla != null
                && tetelTabla.Rows.Cast<DataRow>().Any(sor => sor.RowState != DataRowState.Deleted);
        }

        internal static bool VanMentetlenMunkalapTartalom(IEnumerable<MunkalapAllapot> munkalapok)
        {
            return munkalapok?.Any(MunkalapTartalmazMentetlenAdatot) == true;
        }

        /// <summary>
        /// Ignores content entirely: any open worksheet, or a visible stock-correction editor,
        /// means the surfaces must be closed before the database is swapped.
        /// </summary>
        internal static bool AdatbazisCserehezLezarandoMunkafeluletekVannak(
            IEnumerable<MunkalapAllapot> munkalapok,
            bool keszletkorrekcioSzerkesztesLatszik)
        {
            return keszletkorrekcioSzerkesztesLatszik || munkalapok?.Any() == true;
        }

        /// <summary>
        /// Looks at both the sales and the receipt tables of every worksheet. Null worksheets or
        /// tables simply count as empty.
        /// </summary>
        internal static bool VanTeteltTartalmazoMunkalap(IEnumerable<MunkalapAllapot> munkalapok)
        {
            return munkalapok?.Any(munkalap =>
                VanNemToroltTetel(munkalap?.EladasiAdatok?.TetelTabla)
                || VanNemToroltTetel(munkalap?.BevetelezesiAdatok?.TetelTabla)) == true;
        }

        /// <summary>
        /// An unsaved sales price flag takes priority. A sale tied to a delivery note is compared
        /// against its saved state, while a plain sale counts as unsaved as soon as it has any row.
        /// Receipts use their own change tracking.
        /// </summary>
        internal static bool MunkalapTartalmazMentetlenAdatot(MunkalapAllapot munkalap)
        {
            if (munkalap?.MentetlenEladasiAr == true) return true;

            if (munkalap?.EladasiAdatok != null)
            {
                var eladasiAdatok = munkalap.EladasiAdatok;
                return eladasiAdatok.SzallitolevelId.HasValue
                    ? VanMentetlenSzallitolevelValtozas(eladasiAdatok)
                    : VanNemToroltTetel(eladasiAdatok.TetelTabla);
            }

            return munkalap?.BevetelezesiAdatok != null && VanMentetlenBevetelezesValtozas(munkalap.BevetelezesiAdatok);
        }

        /// <summary>
        /// Returns true on the first kind of difference found: new rows to save, queued deletions
        /// or modifications of saved rows, a changed general discount, another partner, or
        /// different note text. Null and empty note text are treated as equal.
        /// </summary>
        internal static bool VanMentetlenSzallitolevelValtozas(EladasiMunkalapAdatok eladasiAdatok)
        {
            if (eladasiAdatok?.SzallitolevelId == null) return false;

            if (SzallitolevelMentesKezelo.UjMentendoSorok(eladasiAdatok).Count > 0
                || eladasiAdatok.TorlendoMentettSzallitolevelTetelAzonositok.Count > 0
                || eladasiAdatok.ModositottMentettSzallitolevelTetelAzonositok.Count > 0)
                return true;

            // The general discount is compared only when a saved value exists. If
            // MentettAltalanosKedvezmenySzazalek is null, any current percentage is accepted.
            if (eladasiAdatok.MentettAltalanosKedvezmenySzazalek.HasValue
                && eladasiAdatok.MentettAltalanosKedvezmenySzazalek.Value != eladasiAdatok.AltalanosKedvezmenySzazalek)
                return true;

            if (eladasiAdatok.PartnerId != eladasiAdatok.MentettPartnerId)
                return true;

            return !string.Equals(eladasiAdatok.SzallitolevelMegjegyzes ?? "",
                eladasiAdatok.MentettSzallitolevelMegjegyzes ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks the item table for pending DataRow changes, checks for stored input errors, and
        /// compares the cost and total values and the header fields with their saved copies. A null
        /// receipt has no changes.
        /// </summary>
        internal static bool VanMentetlenBevetelezesValtozas(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
        {
            if (bevetelezesiAdatok == null)
            {
                return false;
            }

            // GetChanges returns null only when no row has been added, modified or deleted since
            // the last AcceptChanges. Any other result counts as a change.
            if (bevetelezesiAdatok.TetelTabla?.GetChanges() != null
                || !string.IsNullOrEmpty(bevetelezesiAdatok.JarulekosKoltsegBeviteliHiba)
                || !string.IsNullOrEmpty(bevetelezesiAdatok.SzamlaVegosszegBeviteliHiba)
                || bevetelezesiAdatok.JarulekosKoltsegek != bevetelezesiAdatok.MentettJarulekosKoltsegek
                || bevetelezesiAdatok.SzamlaVegosszegek != bevetelezesiAdatok.MentettSzamlaVegosszegek)
            {
                return true;
            }

            return bevetelezesiAdatok.BeszallitoId != bevetelezesiAdatok.MentettBeszallitoId
                || bevetelezesiAdatok.AruBeerkezese != bevetelezesiAdatok.MentettAruBeerkezese
                || bevetelezesiAdatok.SzamlaKelte != bevetelezesiAdatok.MentettSzamlaKelte
                || !string.Equals(bevetelezesiAdatok.Szamlaszam ?? "",
                    bevetelezesiAdatok.MentettSzamlaszam ?? "", StringComparison.Ordinal)
                || ExcelImportAllapotValtozott(bevetelezesiAdatok);
        }

        /// <summary>
        /// Compares the current import state, serialized to JSON, with the saved JSON using ordinal
        /// comparison. A serialization failure is counted as a change so that data is not dropped
        /// quietly. A null state compares as null, so it matches only a saved JSON that is also
        /// null.
        /// </summary>
        private static bool ExcelImportAllapotValtozott(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
        {
            string aktualisJson = null;
            try
            {
                if (bevetelezesiAdatok.ExcelImportAllapot != null)
                    aktualisJson = ExcelBevetelezesImportAllapotSzerializalo.Szerializal(
                        bevetelezesiAdatok.ExcelImportAllapot);
            }
            catch
            {
                return true;
            }

            return !string.Equals(aktualisJson,
                bevetelezesiAdatok.MentettExcelImportAllapotJson, StringComparison.Ordinal);
        }

        /// <summary>
        /// An empty string means the receipt may be recorded. The four header fields are required
        /// only once the receipt has at least one row that is not deleted.
        /// </summary>
        internal static string BevetelezesBezarasiHibaUzenet(MunkalapAllapot munkalap)
        {
            BevetelezesiMunkalapAdatok adatok = munkalap?.BevetelezesiAdatok;
            if (adatok == null || !VanNemToroltTetel(adatok.TetelTabla)) return "";
            if (adatok.BeszallitoId.HasValue && adatok.AruBeerkezese.HasValue
                && adatok.SzamlaKelte.HasValue
                && !string.IsNullOrWhiteSpace(adatok.Szamlaszam)) return "";
            return
                "Rögzítés előtt ki kell tölteni:\r\n\r\n" +
                "- a beszállítót,\r\n" +
                "- az áru beérkezésének dátumát,\r\n" +
                "- a számla keltét,\r\n" +
                "- a számlaszámot.";
        }

        /// <summary>
        /// True for a receipt that is already stored under an id, even if it has no rows, and for
        /// any receipt that has rows.
        /// </summary>
        internal static bool BevetelezesRogziteseSzukseges(MunkalapAllapot munkalap)
        {
            BevetelezesiMunkalapAdatok adatok = munkalap?.BevetelezesiAdatok;
            return adatok != null && (adatok.BevetelezesId.HasValue || VanNemToroltTetel(adatok.TetelTabla));
        }

        /// <summary>
        /// Any change to a sales row invalidates the amounts shown on an open closing panel. The
        /// panel is closed and reset here, and true tells the caller to redraw. When the panel was
        /// not open, nothing changes and the result is false.
        /// </summary>
        internal static bool EladasTetelValtozasUjrarajzolastIgenyel(MunkalapAllapot munkalap)
        {
            if (munkalap?.SzallitolevelBizonylatLezarasNyitva != true) return false;
            munkalap.SzallitolevelBizonylatLezarasNyitva = false;
            munkalap.SzallitolevelBizonylatTipus = "";
            munkalap.SzallitolevelBizonylatiVegosszeg = 0;
            munkalap.SzallitolevelRendezettOsszeg = 0;
            munkalap.SzallitolevelRendezetlenOsszeg = 0;
            return true;
        }

        /// <summary>
        /// Any value other than exactly "Számla", including null, is shown as "Nyugta".
        /// </summary>
        internal static string SzallitolevelBizonylatTipusFelirat(MunkalapAllapot munkalap)
        {
            return munkalap?.SzallitolevelBizonylatTipus == "Számla" ? "Számla" : "Nyugta";
        }

        /// <summary>
        /// Total of all live rows. szerkesztes lets a caller pass the quantity and price being
        /// edited for one row, so the total can be previewed before the row is updated.
        /// </summary>
        internal static decimal EladasBizonylatiVegosszeg(
            EladasiMunkalapAdatok eladasiAdatok,
            (DataRow tetelSor, decimal mennyiseg, decimal brutto)? szerkesztes = null)
        {
            return EladasTetelOsszeg(eladasiAdatok, false, szerkesztes);
        }

        /// <summary>
        /// Like EladasBizonylatiVegosszeg, but counts only rows added in this session, meaning rows
        /// with no saved transaction id.
        /// </summary>
        internal static decimal SzallitolevelMostFelvittTetelOsszeg(
            EladasiMunkalapAdatok eladasiAdatok,
            (DataRow tetelSor, decimal mennyiseg, decimal brutto)? szerkesztes = null)
        {
            return EladasTetelOsszeg(eladasiAdatok, true, szerkesztes);
        }

        /// <summary>
        /// The open debt on the delivery note plus the value of the rows added now. A null
        /// worksheet gives 0.
        /// </summary>
        internal static decimal SzallitolevelTartozasAktualisFelvitellel(
            EladasiMunkalapAdatok eladasiAdatok,
            (DataRow tetelSor, decimal mennyiseg, decimal brutto)? szerkesztes = null)
        {
            if (eladasiAdatok == null) return 0;
            return eladasiAdatok.SzallitolevelAktualisTartozas
                   + SzallitolevelMostFelvittTetelOsszeg(eladasiAdatok, szerkesztes);
        }

        /// <summary>
        /// Sums EladasiSorBrutto over rows that are not deleted and have both a quantity and a
        /// BRUTTO. The row in szerkesztes is matched by reference and its cell values are replaced
        /// by the edited ones. If either required column is missing, the result is 0.
        /// </summary>
        private static decimal EladasTetelOsszeg(
            EladasiMunkalapAdatok eladasiAdatok,
            bool csakAktualisMegnyitasbanFelvitt,
            (DataRow tetelSor, decimal mennyiseg, decimal brutto)? szerkesztes)
        {
            DataTable tetelTabla = eladasiAdatok?.TetelTabla;
            if (tetelTabla == null || !tetelTabla.Columns.Contains("mennyiség") || !tetelTabla.Columns.Contains("BRUTTO"))
                return 0;

            decimal osszeg = 0;
            foreach (DataRow sor in tetelTabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted) continue;
                if (csakAktualisMegnyitasbanFelvitt && MentettTranzakcioSor(sor)) continue;
                if (sor.IsNull("mennyiség") || sor.IsNull("BRUTTO")) continue;

                bool erintett = szerkesztes.HasValue && ReferenceEquals(sor, szerkesztes.Value.tetelSor);
                decimal mennyiseg = erintett
                    ? szerkesztes.Value.mennyiseg
                    : Convert.ToDecimal(sor["mennyiség"]);
                decimal brutto = erintett
                    ? szerkesztes.Value.brutto
                    : Convert.ToDecimal(sor["BRUTTO"]);
                osszeg += LELTAR.Shared.BizonylatSorOsszevono.EladasiSorBrutto(mennyiseg, brutto);
            }

            return osszeg;
        }

        internal static string BizonylatiVegosszegFelirat(decimal vegosszeg)
        {
            return $"Bizonylat végösszege: {LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(vegosszeg)} Ft";
        }

        /// <summary>
        /// The amount is computed by KiszamitFizetendoOsszeget for the payment mode key: "keszpenz"
        /// when keszpenzes is true, otherwise "bankkartya". The payment wording also mentions
        /// transfer for a "Számla" document.
        /// </summary>
        internal static string FizetendoOsszegFelirat(decimal bizonylatiVegosszeg, string bizonylatTipus, bool keszpenzes = false)
        {
            decimal fizetendo = LELTAR.Shared.FizetesiOsszegKezelo.KiszamitFizetendoOsszeget(
                bizonylatiVegosszeg,
                keszpenzes ? "keszpenz" : "bankkartya");
            string fizetesiMod = keszpenzes ? "készpénzzel" : (string.Equals(bizonylatTipus, "Számla", StringComparison.Ordinal) ? "bankkártyával/átutalással" : "bankkártyával");
            return $"Fizetendő {fizetesiMod}: {LELTAR.Shared.FizetesiOsszegKezelo.FormazFizetendoOsszeget(fizetendo)} Ft";
        }

        /// <summary>
        /// kerekitesAlapja is the amount before KiszamitFizetendoOsszeget applies the given payment
        /// mode. The label combines that mode's display name with the amount to pay.
        /// </summary>
        internal static string FizetesiModGombFelirat(string fizetesiMod, decimal kerekitesAlapja)
        {
            decimal fizetendo = LELTAR.Shared.FizetesiOsszegKezelo.KiszamitFizetendoOsszeget(kerekitesAlapja, fizetesiMod);
            return $"{LELTAR.Shared.FizetesiOsszegKezelo.FizetesiModFelirat(fizetesiMod)} – fizetendő: {LELTAR.Shared.FizetesiOsszegKezelo.FormazFizetendoOsszeget(fizetendo)} Ft";
        }

        /// <summary>
        /// Builds a multi-line label: the document total, an earlier-settled line only when that
        /// amount is non-zero, and then the amount still to settle. A null worksheet gives just a
        /// zero-total line.
        /// </summary>
        internal static string SzallitolevelLezarasiOsszegFelirat(MunkalapAllapot munkalap)
        {
            if (munkalap == null) return BizonylatiVegosszegFelirat(0);

            string felirat = BizonylatiVegosszegFelirat(munkalap.SzallitolevelBizonylatiVegosszeg);
            if (munkalap.SzallitolevelRendezettOsszeg != 0)
            {
                felirat += $"\r\nKorábban rendezve: {LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(munkalap.SzallitolevelRendezettOsszeg)} Ft";
            }

            return felirat + $"\r\nRendezendő összeg: {LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(munkalap.SzallitolevelRendezetlenOsszeg)} Ft";
        }

        /// <summary>
        /// With nothing outstanding, the button issues the document ("Nyugta" when the type is
        /// null). Otherwise it shows the cash payment label for the outstanding amount.
        /// </summary>
        internal static string SzallitolevelAlapertelmezettLezaroGombFelirat(MunkalapAllapot munkalap, string bizonylatTipus)
        {
            decimal rendezetlen = munkalap?.SzallitolevelRendezetlenOsszeg ?? 0;
            return rendezetlen == 0
                ? $"{bizonylatTipus ?? "Nyugta"} kiállítása"
                : FizetesiModGombFelirat("keszpenz", rendezetlen);
        }

        /// <summary>
        /// Each pair maps a display text to the payment mode key used by
        /// LELTAR.Shared.FizetesiOsszegKezelo. Invoices offer transfer as a third option, while
        /// receipts below offer only cash and card.
        /// </summary>
        internal static List<KeyValuePair<string, string>> SzamlaFizetesiModok()
        {
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Készpénz", "keszpenz"),
                new KeyValuePair<string, string>("Bankkártya", "bankkartya"),
                new KeyValuePair<string, string>("Átutalás", "atutalas")
            };
        }

        internal static List<KeyValuePair<string, string>> NyugtaFizetesiModok()
        {
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Készpénz", "keszpenz"),
                new KeyValuePair<string, string>("Bankkártya", "bankkartya")
            };
        }

        /// <summary>
        /// A receipt that is already stored is handled as a deletion, which always asks for
        /// confirmation. An unstored one asks for confirmation only when a row or any header field
        /// has been filled in. A null input returns a fresh decision with none of these properties
        /// set.
        /// </summary>
        internal static MunkalapLezarasiDontes KeszitBevetelezesElvetesiDontest(
            BevetelezesiMunkalapAdatok bevetelezesiAdatok)
        {
            var dontes = new MunkalapLezarasiDontes();
            if (bevetelezesiAdatok == null) return dontes;

            dontes.Folytathato = true;
            dontes.MegerositesCim = "Elvetés";

            // The early return replaces the decision built so far with the separate deletion
            // decision, so the title set above does not apply to stored receipts.
            if (bevetelezesiAdatok.BevetelezesId.HasValue)
                return KeszitFelretettBevetelezesTorlesiDontest();

            bool adatVagyTetelMegadva = VanNemToroltTetel(bevetelezesiAdatok.TetelTabla)
                || bevetelezesiAdatok.BevetelezesId.HasValue
                || bevetelezesiAdatok.BeszallitoId.HasValue
                || bevetelezesiAdatok.AruBeerkezese.HasValue
                || bevetelezesiAdatok.SzamlaKelte.HasValue
                || !string.IsNullOrWhiteSpace(bevetelezesiAdatok.Szamlaszam);

            if (adatVagyTetelMegadva)
            {
                dontes.MegerositesSzukseges = true;
                dontes.MegerositesUzenet =
                    "A bevételezés még nincs rögzítve.\r\n\r\nElveted az összes megadott adatát és tételét?";
            }

            return dontes;
        }

        internal static MunkalapLezarasiDontes KeszitFelretettBevetelezesTorlesiDontest()
        {
            return new MunkalapLezarasiDontes
            {
                Folytathato = true,
                MegerositesSzukseges = true,
                MegerositesCim = "Bevételezés törlése",
                MegerositesUzenet =
                    "A félretett bevételezés az adatbázisból is törlődik.\r\n\r\n" +
                    "Törlöd a fejlécét és az összes tételét?"
            };
        }

        /// <summary>
        /// Discarding a sale and closing a sales tab both ask for confirmation only when there are
        /// rows that are not deleted. They differ in title and message text.
        /// </summary>
        internal static MunkalapLezarasiDontes KeszitMunkalapLezarasiDontest(
            EladasiMunkalapAdatok eladasiAdatok,
            MunkalapLezarasiMuvelet muvelet)
        {
            var dontes = new MunkalapLezarasiDontes();
            if (eladasiAdatok == null) return dontes;

            dontes.Folytathato = true;
            if (muvelet == MunkalapLezarasiMuvelet.EladasElvetese)
            {
                dontes.MegerositesCim = "Eladás elvetése";
                if (VanNemToroltTetel(eladasiAdatok.TetelTabla))
                {
                    dontes.MegerositesSzukseges = true;
                    dontes.MegerositesUzenet =
                        "Az eladás még nincs rögzítve.\r\n\r\nElveted az összes tételét?";
                }
                return dontes;
            }

            if (VanNemToroltTetel(eladasiAdatok.TetelTabla))
            {
                dontes.MegerositesSzukseges = true;
                dontes.MegerositesUzenet =
                    "A munkalap tételei még nincsenek rögzítve.\r\n\r\nBezárod a munkalapot mentés nélkül?";
            }

            return dontes;
        }

        /// <summary>
        /// Removes the worksheet and picks its neighbour to show next: the one now at the same
        /// index, or the last one if the closed worksheet was at the end. With tabs at 0, 1 and 2,
        /// closing tab 2 selects the new index 1. Returns false only when the worksheet is not in
        /// the list.
        /// </summary>
        internal static bool ZarMunkalapot(
            IList<MunkalapAllapot> munkalapok,
            MunkalapAllapot munkalap,
            out MunkalapAllapot kovetkezoMunkalap)
        {
            kovetkezoMunkalap = null;
            if (munkalapok == null || munkalap == null) return false;

            int index = munkalapok.IndexOf(munkalap);
            if (index < 0) return false;

            munkalapok.RemoveAt(index);
            if (munkalapok.Count == 0) return true;

            int kovetkezoIndex = Math.Min(index, munkalapok.Count - 1);
            kovetkezoMunkalap = munkalapok[kovetkezoIndex];
            return true;
        }

        /// <summary>
        /// A sale can be closed when it has at least one row. A "Számla" also needs a selected
        /// partner, while other types do not.
        /// </summary>
        internal static bool EladasLezarasEngedelyezett(
            string eladasMod,
            EladasiMunkalapAdatok eladasiAdatok)
        {
            bool vanTetel = VanNemToroltTetel(eladasiAdatok?.TetelTabla);
            bool partnerKivalasztva = eladasMod != "Számla" || eladasiAdatok?.PartnerId != null;
            return vanTetel && partnerKivalasztva;
        }

        /// <summary>
        /// Reads the partner's discount from the same column name the sales table uses. Missing,
        /// deleted or detached rows, failed conversions and values outside 0..100 all give 0, so
        /// 120 becomes 0.
        /// </summary>
        internal static decimal PartnerKedvezmenySzazalek(DataRow partnerSor)
        {
            if (partnerSor == null
                || partnerSor.RowState == DataRowState.Deleted
                || partnerSor.RowState == DataRowState.Detached
                || partnerSor.Table == null
                || !partnerSor.Table.Columns.Contains(EladasKedvezmenySzazalekOszlop)
                || partnerSor.IsNull(EladasKedvezmenySzazalekOszlop))
                return 0m;

            try
            {
                decimal szazalek = Convert.ToDecimal(partnerSor[EladasKedvezmenySzazalekOszlop]);
                return szazalek < 0m || szazalek > 100m ? 0m : szazalek;
            }
            catch (FormatException)
            {
                return 0m;
            }
            catch (InvalidCastException)
            {
                return 0m;
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }

        internal static bool ErvenyesKedvezmenySzazalek(decimal szazalek)
        {
            return szazalek >= 0m && szazalek <= 100m;
        }

        /// <summary>
        /// Example: an original of 1000 at 15% gives 1000 × 15 / 100 = 150, passed through
        /// HivatalosErtek.
        /// </summary>
        internal static decimal KedvezmenyEgysegOsszeg(decimal eredetiBrutto, decimal kedvezmenySzazalek)
        {
            return LELTAR.Shared.PenzugyiErtekKezelo.HivatalosErtek(eredetiBrutto * kedvezmenySzazalek / 100m);
        }

        /// <summary>
        /// An invalid percentage or a non-positive price returns the original price unchanged,
        /// apart from HivatalosErtek rounding. Otherwise the rounded discount amount is subtracted,
        /// so 1000 at 15% gives 1000 − 150 = 850.
        /// </summary>
        internal static decimal KedvezmenyesBruttoEgysegar(decimal eredetiBrutto, decimal kedvezmenySzazalek)
        {
            if (!ErvenyesKedvezmenySzazalek(kedvezmenySzazalek) || eredetiBrutto <= 0m)
                return LELTAR.Shared.PenzugyiErtekKezelo.HivatalosErtek(eredetiBrutto);
            return KedvezmenyesArKedvezmenyOsszegbol(
                eredetiBrutto, KedvezmenyEgysegOsszeg(eredetiBrutto, kedvezmenySzazalek));
        }

        internal static decimal KedvezmenyesArKedvezmenyOsszegbol(
            decimal eredetiBrutto, decimal kedvezmenyEgysegOsszeg)
        {
            return LELTAR.Shared.PenzugyiErtekKezelo.HivatalosErtek(
                eredetiBrutto - kedvezmenyEgysegOsszeg);
        }

        /// <summary>
        /// Rows flagged as individually discounted have a manually set price.
        /// AlkalmazAltalanosKedvezmenyt leaves them alone.
        /// </summary>
        internal static bool EgyediKedvezmenyuSor(DataRow sor)
        {
            return sor?.Table != null
                && sor.RowState != DataRowState.Deleted
                && sor.RowState != DataRowState.Detached
                && sor.Table.Columns.Contains(EladasKedvezmenyEgyediOszlop)
                && !sor.IsNull(EladasKedvezmenyEgyediOszlop)
                && Convert.ToBoolean(sor[EladasKedvezmenyEgyediOszlop]);
        }

        /// <summary>
        /// Prefers the stored original price and falls back to the current BRUTTO. Returns null for
        /// rows that are deleted or detached, or that have neither value.
        /// </summary>
        internal static decimal? SorEredetiBruttoEgysegar(DataRow sor)
        {
            if (sor?.Table == null
                || sor.RowState == DataRowState.Deleted
                || sor.RowState == DataRowState.Detached)
                return null;

            if (sor.Table.Columns.Contains(EladasEredetiBruttoEgysegarOszlop)
                && !sor.IsNull(EladasEredetiBruttoEgysegarOszlop))
                return Convert.ToDecimal(sor[EladasEredetiBruttoEgysegarOszlop]);
            if (sor.Table.Columns.Contains("BRUTTO") && !sor.IsNull("BRUTTO"))
                return Convert.ToDecimal(sor["BRUTTO"]);
            return null;
        }

        /// <summary>
        /// Sets a manually chosen gross unit price. If the new price differs from what the general
        /// discount would give for the row's original price, the row is flagged as individually
        /// discounted so that later general-discount changes skip it. Setting it back to the
        /// expected price clears the flag.
        /// </summary>
        internal static void BeallitTetelTenylegesArat(
            EladasiMunkalapAdatok eladasiAdatok, DataRow sor, decimal ujBrutto)
        {
            if (sor?.Table == null
                || sor.RowState == DataRowState.Deleted
                || sor.RowState == DataRowState.Detached)
                return;

            decimal kedvezmenySzazalek = eladasiAdatok?.AltalanosKedvezmenySzazalek ?? 0m;
            decimal eredeti = SorEredetiBruttoEgysegar(sor) ?? ujBrutto;
            decimal varhatosTenyleges = KedvezmenyesBruttoEgysegar(eredeti, kedvezmenySzazalek);
            bool egyedi = LELTAR.Shared.PenzugyiErtekKezelo.HivatalosErtek(ujBrutto) != varhatosTenyleges;

            // Cells are written only when the value really changes. This avoids needless
            // ColumnChanged events and avoids recording a saved row as modified when nothing
            // changed.
            bool bruttoValtozott = sor.IsNull("BRUTTO") || Convert.ToDecimal(sor["BRUTTO"]) != ujBrutto;
            bool egyediValtozott = EgyediKedvezmenyuSor(sor) != egyedi;
            if (bruttoValtozott) sor["BRUTTO"] = ujBrutto;
            if (sor.Table.Columns.Contains(EladasKedvezmenyEgyediOszlop) && egyediValtozott)
                sor[EladasKedvezmenyEgyediOszlop] = egyedi;
            FrissitEladasNettoErteket(sor);
            FrissitEladasKedvezmenyMegjelenitest(sor);
            // Only a real change in price or flag queues a saved delivery-note row for update.
            if (bruttoValtozott || egyediValtozott) JelolMentettTetelModositast(eladasiAdatok, sor);
        }

        /// <summary>
        /// Stores the new general percentage and re-prices every row that is not individually
        /// discounted from its original price. Returns how many rows changed. An invalid percentage
        /// changes nothing. A valid one is stored even when the table is missing, in which case the
        /// result is 0.
        /// </summary>
        internal static int AlkalmazAltalanosKedvezmenyt(EladasiMunkalapAdatok eladasiAdatok, decimal ujSzazalek)
        {
            if (eladasiAdatok == null || !ErvenyesKedvezmenySzazalek(ujSzazalek)) return 0;
            eladasiAdatok.AltalanosKedvezmenySzazalek = ujSzazalek;
            DataTable tabla = eladasiAdatok.TetelTabla;
            if (tabla == null || !tabla.Columns.Contains("BRUTTO")) return 0;
            BiztositEladasiMegjelenitesiOszlopokat(tabla);
            int modositott = 0;
            foreach (DataRow sor in tabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted || EgyediKedvezmenyuSor(sor)) continue;
                decimal? eredeti = SorEredetiBruttoEgysegar(sor);
                if (eredeti == null) continue;
                decimal ujBrutto = KedvezmenyesBruttoEgysegar(eredeti.Value, ujSzazalek);
                // Rows already at the target price are skipped, so they are neither counted nor
                // queued for saving.
                if (!sor.IsNull("BRUTTO") && Convert.ToDecimal(sor["BRUTTO"]) == ujBrutto) continue;
                sor["BRUTTO"] = ujBrutto;
                FrissitEladasNettoErteket(sor);
                FrissitEladasKedvezmenyMegjelenitest(sor);
                JelolMentettTetelModositast(eladasiAdatok, sor);
                modositott++;
            }
            return modositott;
        }

        /// <summary>
        /// The partner's discount replaces the general discount. A missing or invalid partner value
        /// gives 0%, which resets the prices to their originals.
        /// </summary>
        internal static int AlkalmazPartnerKedvezmenyt(EladasiMunkalapAdatok eladasiAdatok, DataRow partnerSor)
        {
            return AlkalmazAltalanosKedvezmenyt(eladasiAdatok, PartnerKedvezmenySzazalek(partnerSor));
        }

        /// <summary>
        /// Only saved rows with a positive transaction id are queued. On a delivery-note worksheet
        /// the open debt is recomputed at once, because the row's price may affect it.
        /// </summary>
        internal static void JelolMentettTetelModositast(EladasiMunkalapAdatok eladasiAdatok, DataRow sor)
        {
            if (eladasiAdatok == null || !TryMentettSzallitolevelTetelAzonosito(sor, out int azonosito)) return;
            eladasiAdatok.ModositottMentettSzallitolevelTetelAzonositok.Add(azonosito);
            if (eladasiAdatok.SzallitolevelId.HasValue)
                eladasiAdatok.SzallitolevelAktualisTartozas = SzallitolevelAktualisTartozasMunkalapon(eladasiAdatok);
        }

        /// <summary>
        /// Derives the net unit price from BRUTTO and the row's VAT percentage, passing "FAD" for
        /// reverse-VAT rows. If any required column or value is missing, nothing is written.
        /// </summary>
        private static void FrissitEladasNettoErteket(DataRow sor)
        {
            if (sor?.Table == null || !sor.Table.Columns.Contains("NETTO") || !sor.Table.Columns.Contains("BRUTTO")
                || sor.IsNull("BRUTTO") || !sor.Table.Columns.Contains("afa_szazalek") || sor.IsNull("afa_szazalek")) return;
            decimal szazalek = Convert.ToDecimal(sor["afa_szazalek"]);
            string fad = LELTAR.Shared.AfaJellegKezelo.MunkalapForditottAfa(sor) ? "FAD" : "";
            sor["NETTO"] = LELTAR.Shared.AfaJellegKezelo.NettoEgysegarFelszamitottArbol(
                Convert.ToDecimal(sor["BRUTTO"]), szazalek, fad);
        }

        /// <summary>
        /// Payments made later plus the amounts already paid on saved rows. adatok must not be
        /// null. Without the paid-amount column, only the later payments count.
        /// </summary>
        internal static decimal SzallitolevelRendezettOsszegMunkalapon(
            EladasiMunkalapAdatok adatok)
        {
            DataTable tabla = adatok.TetelTabla;
            decimal rendezett = adatok.SzallitolevelUtolagosBefizetesOsszeg;
            if (tabla?.Columns.Contains(EladasFizetettOsszegOszlop) != true)
                return rendezett;

            return rendezett + tabla.AsEnumerable()
                .Where(sor => sor.RowState != DataRowState.Deleted && MentettTranzakcioSor(sor))
                .Sum(sor => sor.Field<decimal?>(EladasFizetettOsszegOszlop) ?? 0m);
        }

        /// <summary>
        /// For each saved row with a paid amount, compares what the row's non-credit quantity is
        /// worth with what was paid. Example: quantity 3, credit quantity 1, unit price 1000 and
        /// paid 1500 means 2 units are due, and if that is 2000 the row adds +500. A positive sum
        /// means more is due, and a negative one means change is owed.
        /// </summary>
        internal static decimal SzallitolevelFizetettKulonbozet(
            EladasiMunkalapAdatok eladasiAdatok,
            (DataRow tetelSor, decimal mennyiseg, decimal brutto)? szerkesztes = null)
        {
            DataTable tabla = eladasiAdatok?.TetelTabla;
            if (tabla == null || !tabla.Columns.Contains(EladasFizetettOsszegOszlop) || !tabla.Columns.Contains("mennyiség") || !tabla.Columns.Contains("BRUTTO"))
                return 0;

            decimal kulonbozet = 0;
            foreach (DataRow sor in tabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted
                    || !MentettTranzakcioSor(sor)
                    || sor.IsNull(EladasFizetettOsszegOszlop)
                    || sor.IsNull("mennyiség")
                    || sor.IsNull("BRUTTO"))
                    continue;

                decimal hitelMennyiseg = sor.Table.Columns.Contains(EladasHitelMennyisegOszlop)
                                         && !sor.IsNull(EladasHitelMennyisegOszlop)
                    ? Convert.ToDecimal(sor[EladasHitelMennyisegOszlop])
                    : 0m;
                bool erintett = szerkesztes.HasValue && ReferenceEquals(sor, szerkesztes.Value.tetelSor);
                decimal mennyiseg = erintett ? szerkesztes.Value.mennyiseg : Convert.ToDecimal(sor["mennyiség"]);
                decimal brutto = erintett ? szerkesztes.Value.brutto : Convert.ToDecimal(sor["BRUTTO"]);
                decimal kifizetettMennyiseg = mennyiseg - hitelMennyiseg;
                // Clamped, so a credit quantity above the row quantity cannot create a negative
                // amount due.
                if (kifizetettMennyiseg < 0) kifizetettMennyiseg = 0;
                decimal kifizetnivalo = LELTAR.Shared.PenzugyiErtekKezelo.HivatalosSorOsszeg(
                    kifizetettMennyiseg, brutto);
                decimal fizetett = Convert.ToDecimal(sor[EladasFizetettOsszegOszlop]);
                kulonbozet += kifizetnivalo - fizetett;
            }

            return LELTAR.Shared.PenzugyiErtekKezelo.HivatalosErtek(kulonbozet);
        }

        /// <summary>
        /// A zero difference gives an empty label. A negative one is shown as a positive refund
        /// amount.
        /// </summary>
        internal static string SzallitolevelFizetettKulonbozetFelirat(decimal kulonbozet)
        {
            if (kulonbozet > 0)
            {
                return $"Még fizetendő: {LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(kulonbozet)} Ft";
            }

            if (kulonbozet < 0)
            {
                return $"Visszajár: {LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(-kulonbozet)} Ft";
            }

            return "";
        }

        internal static string PartnerKedvezmenyFelirat(DataRow partnerSor)
        {
            if (partnerSor == null)
                return "Partnerkedvezmény: –";

            return $"Partnerkedvezmény: {LELTAR.Shared.KijelzesiFormatumKezelo.FormazDecimalisErteket(PartnerKedvezmenySzazalek(partnerSor))}%";
        }

        internal static string AltalanosKedvezmenySzoveg(EladasiMunkalapAdatok eladasiAdatok)
        {
            return LELTAR.Shared.KijelzesiFormatumKezelo.FormazDecimalisErteket(
                eladasiAdatok?.AltalanosKedvezmenySzazalek ?? 0m);
        }

        /// <summary>
        /// Turns the supplier table into sorted choice items. Without the id or name column the
        /// list is empty. Deleted rows and rows with a null or blank name are left out.
        /// </summary>
        internal static List<BeveteliForrasValasztekElem> KeszitBeveteliForrasValasztekot(DataTable beszallitokTabla)
        {
            if (beszallitokTabla == null
                || !beszallitokTabla.Columns.Contains("beszallito_id")
                || !beszallitokTabla.Columns.Contains("beszallito_nev"))
            {
                return new List<BeveteliForrasValasztekElem>();
            }

            return beszallitokTabla.Rows
                .Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted
                              && !sor.IsNull("beszallito_id")
                              && !sor.IsNull("beszallito_nev")
                              && !string.IsNullOrWhiteSpace(sor["beszallito_nev"].ToString()))
                .Select(sor => new BeveteliForrasValasztekElem
                {
                    Id = Convert.ToInt32(sor["beszallito_id"]),
                    Nev = LELTAR.Shared.BeszallitoNevKezelo.ForrasTeljesNeve(sor).Trim(),
                    RovidNev = LELTAR.Shared.BeszallitoNevKezelo.ForrasRovidNeve(sor)
                })
                .OrderBy(forras => forras.MegjelenitettNev)
                .ToList();
        }

        /// <summary>
        /// A null choice clears the supplier id and sets the title back to "Bevételezés".
        /// </summary>
        internal static void BeallitBeveteliForrast(
            MunkalapAllapot munkalap,
            BeveteliForrasValasztekElem ujForras)
        {
            if (munkalap?.BevetelezesiAdatok == null)
            {
                return;
            }

            munkalap.BevetelezesiAdatok.BeszallitoId = ujForras?.Id;
            munkalap.Cim = ujForras?.Nev ?? "Bevételezés";
        }

        /// <summary>
        /// With no partner, the display data only offers the select button text. With a partner,
        /// the name falls back to "Név nélküli partner" when it is blank.
        /// </summary>
        internal static PartnerMegjelenitesiAdatok KeszitPartnerMegjelenitesiAdatokat(DataRow partnerSor)
        {
            if (partnerSor == null)
            {
                return new PartnerMegjelenitesiAdatok
                {
                    VanPartner = false,
                    KivalasztoGombSzoveg = "Partner kiválasztása..."
                };
            }

            string partnerNev = PartnerMezo(partnerSor, "nev");
            return new PartnerMegjelenitesiAdatok
            {
                VanPartner = true,
                Nev = string.IsNullOrWhiteSpace(partnerNev) ? "Név nélküli partner" : partnerNev,
                Cim = KeszitPartnerCimet(partnerSor),
                Adoszam = PartnerMezo(partnerSor, "adoszam"),
                KivalasztoGombSzoveg = "Partner módosítása"
            };
        }

        /// <summary>
        /// Always returns a trimmed string. Missing tables, columns and nulls all give an empty
        /// string.
        /// </summary>
        internal static string PartnerMezo(DataRow partnerSor, string oszlopNev)
        {
            if (partnerSor == null
                || partnerSor.Table == null
                || !partnerSor.Table.Columns.Contains(oszlopNev)
                || partnerSor.IsNull(oszlopNev))
            {
                return "";
            }

            return partnerSor[oszlopNev]?.ToString()?.Trim() ?? "";
        }

        /// <summary>
        /// Joins country, postal code with city, and street with ", ", leaving out empty parts. The
        /// country is omitted when it is "Magyarország" or "Hungary", ignoring case. Example:
        /// country "A", postal code "1111", city "B", street "C 1" gives "A, 1111 B, C 1".
        /// </summary>
        internal static string KeszitPartnerCimet(DataRow partnerSor)
        {
            string orszag = PartnerMezo(partnerSor, "orszag");
            string irsz = PartnerMezo(partnerSor, "irsz");
            string varos = PartnerMezo(partnerSor, "varos");
            string utcaHazszam = PartnerMezo(partnerSor, "cim");
            var reszek = new List<string>();

            if (!string.IsNullOrWhiteSpace(orszag)
                && !string.Equals(orszag, "Magyarország", StringComparison.CurrentCultureIgnoreCase)
                && !string.Equals(orszag, "Hungary", StringComparison.CurrentCultureIgnoreCase))
            {
                reszek.Add(orszag);
            }

            string iranyitoszamEsVaros = string.Join(" ", new[] { irsz, varos }
                .Where(resz => !string.IsNullOrWhiteSpace(resz)));

            if (!string.IsNullOrWhiteSpace(iranyitoszamEsVaros))
            {
                reszek.Add(iranyitoszamEsVaros);
            }

            if (!string.IsNullOrWhiteSpace(utcaHazszam))
            {
                reszek.Add(utcaHazszam);
            }

            return string.Join(", ", reszek);
        }

        /// <summary>
        /// Returns new items with trimmed names instead of changing the inputs. Null or nameless
        /// items are dropped, and the result is sorted by display name ignoring case in the current
        /// culture.
        /// </summary>
        internal static List<BeveteliForrasValasztekElem> RendezBeveteliForrasokat(
            IEnumerable<BeveteliForrasValasztekElem> forrasok)
        {
            return (forrasok ?? Enumerable.Empty<BeveteliForrasValasztekElem>())
                .Where(forras => forras != null && !string.IsNullOrWhiteSpace(forras.Nev))
                .Select(forras => new BeveteliForrasValasztekElem
                {
                    Id = forras.Id,
                    Nev = forras.Nev.Trim(),
                    RovidNev = forras.RovidNev
                })
                .OrderBy(forras => forras.MegjelenitettNev, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A null id finds nothing. Otherwise the first item with a matching Id is returned, or
        /// null.
        /// </summary>
        internal static BeveteliForrasValasztekElem KeresBeveteliForrast(
            IEnumerable<BeveteliForrasValasztekElem> forrasok,
            int? forrasId)
        {
            if (!forrasId.HasValue)
            {
                return null;
            }

            return (forrasok ?? Enumerable.Empty<BeveteliForrasValasztekElem>())
                .FirstOrDefault(forras => forras.Id == forrasId.Value);
        }

        /// <summary>
        /// Partners are matched on the "sorszam" column, which is where AlkalmazPartnerValasztast
        /// also reads the partner id from.
        /// </summary>
        internal static DataRow KeresPartnert(DataTable partnerTabla, int? partnerId)
        {
            if (!partnerId.HasValue || partnerTabla == null || !partnerTabla.Columns.Contains("sorszam"))
                return null;
            return partnerTabla.Rows.Cast<DataRow>().FirstOrDefault(sor =>
                sor.RowState != DataRowState.Deleted && !sor.IsNull("sorszam")
                && Convert.ToInt32(sor["sorszam"]) == partnerId.Value);
        }

        /// <summary>
        /// Filters and sorts the partner picker. Inactive partners are hidden, but a null "aktiv"
        /// counts as active. Search text is first matched as a prefix of the name sort value, tax
        /// number or city. If that leaves the view empty, the same text is matched anywhere in
        /// those fields.
        /// </summary>
        internal static void FrissitPartnerKeresest(
            DataView partnerKeresesView,
            DataTable partnerTabla,
            string keresettSzoveg)
        {
            if (partnerKeresesView == null || partnerTabla == null) return;
            // Called before the filter is built. The filter refers to the
            // "partner_nev_rendezesi_ertek" column, and the same call provides the sort string at
            // the end.
            if (partnerTabla.Columns.Contains("nev"))
                TablaKeresesKezelo.PartnerNevRendezes(partnerTabla, ListSortDirection.Ascending);

            var szurok = new List<string>();
            if (partnerTabla.Columns.Contains("aktiv"))
                szurok.Add("([aktiv] = true OR [aktiv] IS NULL)");

            string szoveg = keresettSzoveg?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(szoveg))
            {
                // The text goes through PartnerNevKezdete and is then escaped for RowFilter, so
                // quotes and wildcard characters typed by the user are matched literally.
                string mintaBelul = KeszitRowFilterMintat(TablaKeresesKezelo.PartnerNevKezdete(szoveg));
                var belulFeltetelek = new List<string>();
                var reszletFeltetelek = new List<string>();
                foreach (string oszlop in new[] { "nev", "adoszam", "varos" })
                {
                    if (!partnerTabla.Columns.Contains(oszlop)) continue;
                    string oszlopNev = oszlop == "nev" ? "partner_nev_rendezesi_ertek" : oszlop;
                    string kifejezes = $"Convert([{oszlopNev}], 'System.String')";
                    belulFeltetelek.Add($"{kifejezes} LIKE '{mintaBelul}%'");
                    reszletFeltetelek.Add($"{kifejezes} LIKE '%{mintaBelul}%'");
                }

                if (belulFeltetelek.Count > 0)
                {
                    var belul = new List<string>(szurok) { "(" + string.Join(" OR ", belulFeltetelek) + ")" };
                    partnerKeresesView.RowFilter = string.Join(" AND ", belul);
                    // Reading Count applies the prefix filter, so the substring filter is used
                    // only when the prefix match finds nothing.
                    if (partnerKeresesView.Count == 0)
                    {
                        var reszlet = new List<string>(szurok) { "(" + string.Join(" OR ", reszletFeltetelek) + ")" };
                        partnerKeresesView.RowFilter = string.Join(" AND ", reszlet);
                    }
                }
                else
                {
                    partnerKeresesView.RowFilter = string.Join(" AND ", szurok);
                }
            }
            else
            {
                partnerKeresesView.RowFilter = string.Join(" AND ", szurok);
            }

            partnerKeresesView.Sort = partnerTabla.Columns.Contains("nev")
                ? TablaKeresesKezelo.PartnerNevRendezes(partnerTabla, ListSortDirection.Ascending)
                : "";
        }

        /// <summary>
        /// Builds the product filter. Inactive and, on request, non-stock-managed products are
        /// hidden, treating nulls as true. Search text matches any of several text columns as a
        /// substring, or the product ids found by article number. The text matches are ORed
        /// together and then ANDed with the base filters.
        /// </summary>
        internal static void FrissitTermekKeresest(
            DataView termekKeresesView,
            DataTable termekTabla,
            string keresettSzoveg,
            bool csakKeszletkezelt = false,
            IEnumerable<int> tovabbiCikkszamTalalatok = null,
            IReadOnlyCollection<int> elokeszitettCikkszamTalalatok = null)
        {
            if (termekKeresesView == null || termekTabla == null) return;

            var szurok = new List<string>();
            if (termekTabla.Columns.Contains("aktiv"))
                szurok.Add("([aktiv] = true OR [aktiv] IS NULL)");
            if (csakKeszletkezelt && termekTabla.Columns.Contains("keszletkezelt"))
                szurok.Add("([keszletkezelt] = true OR [keszletkezelt] IS NULL)");

            string szoveg = keresettSzoveg?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(szoveg))
            {
                string minta = KeszitRowFilterMintat(szoveg);
                var feltetelek = new List<string>();
                foreach (string oszlop in new[] { "nev", "sajat_vonalkod", "regi_id", "azonosito", "logikai_termek" })
                {
                    if (termekTabla.Columns.Contains(oszlop))
                        feltetelek.Add($"Convert([{oszlop}], 'System.String') LIKE '%{minta}%'");
                }

                // Article-number hits that a caller has already computed are used as they are.
                // Otherwise they are looked up in the table's DataSet. Extra hits are merged in
                // without duplicates.
                IReadOnlyCollection<int> cikkszamTalalatok = elokeszitettCikkszamTalalatok
                    ?? LELTAR.Shared.TermekCikkszamKezelo.KeresTermekAzonositokat(
                        termekTabla.DataSet, szoveg, false);
                if (tovabbiCikkszamTalalatok != null)
                {
                    cikkszamTalalatok = cikkszamTalalatok
                        .Concat(tovabbiCikkszamTalalatok)
                        .Distinct()
                        .ToArray();
                }
                if (cikkszamTalalatok.Count > 0 && termekTabla.Columns.Contains("azonosito"))
                {
                    // The ids are sorted, so the same set of hits always gives the same filter
                    // string.
                    string azonositok = string.Join(", ",
                        cikkszamTalalatok.OrderBy(id => id));
                    feltetelek.Add($"[azonosito] IN ({azonositok})");
                }

                if (feltetelek.Count > 0)
                    szurok.Add("(" + string.Join(" OR ", feltetelek) + ")");
            }

            termekKeresesView.RowFilter = string.Join(" AND ", szurok);
            termekKeresesView.Sort = termekTabla.Columns.Contains("nev") ? "nev ASC" : "";
        }

        /// <summary>
        /// Runs the search steps to the end and returns the first real hit, or null.
        /// </summary>
        internal static DataRowView KeresTermekKeresesiTalalatot(
            DataView termekKeresesView,
            string oszlopNev,
            string keresettSzoveg,
            DataSet adatbazis = null)
        {
            return TermekKeresesiLepesek(
                    termekKeresesView, oszlopNev, keresettSzoveg, adatbazis)
                .FirstOrDefault(sor => sor != null);
        }

        /// <summary>
        /// Enumerates the search one step at a time and yields null for each step that does not
        /// finish it, so a caller can spread the work out. A prefix match is returned at once.
        /// Otherwise the first substring match is returned after the last row. Columns other than
        /// "nev" and "cikkszamok" go to the generic prefix search.
        /// </summary>
        internal static IEnumerable<DataRowView> TermekKeresesiLepesek(
            DataView termekKeresesView,
            string oszlopNev,
            string keresettSzoveg,
            DataSet adatbazis = null)
        {
            string keresett = keresettSzoveg?.Trim() ?? "";
            if (termekKeresesView == null
                || string.IsNullOrWhiteSpace(keresett)
                || string.IsNullOrWhiteSpace(oszlopNev)
                || termekKeresesView.Table == null)
                yield break;

            if (!termekKeresesView.Table.Columns.Contains(oszlopNev)) yield break;
            if (!TermekKeresesiOszlop(oszlopNev))
            {
                foreach (DataRowView sor in TablaKeresesKezelo.KezdoTalalatKeresesiLepesek(
                    termekKeresesView, oszlopNev, keresett))
                    yield return sor;
                yield break;
            }

            bool cikkszamKereses = string.Equals(oszlopNev, "cikkszamok", StringComparison.Ordinal);
            var cikkszamElotagTalalatok = new HashSet<int>();
            var cikkszamReszletTalalatok = new HashSet<int>();
            // For article numbers, the product ids matching as a prefix and then anywhere are
            // collected first, with one null step per id looked up. Rows are matched by these ids
            // instead of by text.
            if (cikkszamKereses)
            {
                foreach (int? azonosito in LELTAR.Shared.TermekCikkszamKezelo
                    .BejarCikkszamKeresesiLepeseket(adatbazis, keresett, true))
                {
                    if (azonosito.HasValue) cikkszamElotagTalalatok.Add(azonosito.Value);
                    yield return null;
                }
                foreach (int? azonosito in LELTAR.Shared.TermekCikkszamKezelo
                    .BejarCikkszamKeresesiLepeseket(adatbazis, keresett, false))
                {
                    if (azonosito.HasValue) cikkszamReszletTalalatok.Add(azonosito.Value);
                    yield return null;
                }
            }

            DataRowView reszletTalalat = null;
            foreach (DataRowView sor in termekKeresesView)
            {
                // Deleted or detached rows still take up a step, so the number of steps follows
                // the view's row count.
                if (sor?.Row == null
                    || sor.Row.RowState == DataRowState.Deleted
                    || sor.Row.RowState == DataRowState.Detached)
                {
                    yield return null;
                    continue;
                }

                string ertek = cikkszamKereses ? "" : TermekKeresesiErtek(sor, oszlopNev);
                if (cikkszamKereses
                    ? CikkszamTalalat(sor, cikkszamElotagTalalatok)
                    : ertek.StartsWith(keresett, StringComparison.CurrentCultureIgnoreCase))
                {
                    yield return sor;
                    yield break;
                }

                // Only the first substring match is remembered. A later prefix match still wins,
                // because it ends the enumeration at once.
                if (reszletTalalat == null && (cikkszamKereses
                    ? CikkszamTalalat(sor, cikkszamReszletTalalatok)
                    : ertek.IndexOf(keresett, StringComparison.CurrentCultureIgnoreCase) >= 0))
                {
                    reszletTalalat = sor;
                }
                yield return null;
            }

            if (reszletTalalat != null) yield return reszletTalalat;
        }

        /// <summary>
        /// An empty set, a missing "azonosito" column or a null id never matches.
        /// </summary>
        private static bool CikkszamTalalat(
            DataRowView sor,
            ISet<int> termekAzonositok)
        {
            return termekAzonositok.Count > 0
                && sor.Row.Table.Columns.Contains("azonosito")
                && !sor.Row.IsNull("azonosito")
                && termekAzonositok.Contains(Convert.ToInt32(sor["azonosito"]));
        }

        private static bool TermekKeresesiOszlop(string oszlopNev)
        {
            return string.Equals(oszlopNev, "nev", StringComparison.Ordinal)
                || string.Equals(oszlopNev, "cikkszamok", StringComparison.Ordinal);
        }

        private static string TermekKeresesiErtek(DataRowView sor, string oszlopNev)
        {
            return sor.Row.IsNull(oszlopNev)
                ? ""
                : Convert.ToString(sor[oszlopNev])?.Trim() ?? "";
        }

        /// <summary>
        /// Puts the chosen partner on the sales worksheet: id, name, title, and then the partner's
        /// discount as the general discount, which re-prices rows that are not individually
        /// discounted. Returns false with a message when no row is chosen or the worksheet has no
        /// sales data.
        /// </summary>
        internal static bool AlkalmazPartnerValasztast(
            MunkalapAllapot munkalap,
            DataRowView partnerSor,
            out string hibaUzenet)
        {
            hibaUzenet = "";
            if (partnerSor == null)
            {
                hibaUzenet = "Válassz ki egy partnert a táblázatból.";
                return false;
            }

            if (munkalap?.EladasiAdatok == null)
            {
                hibaUzenet = "Az eladási munkalap adatai nem érhetők el.";
                return false;
            }

            int partnerId = Convert.ToInt32(partnerSor["sorszam"]);
            string partnerNev = partnerSor["nev"]?.ToString()?.Trim() ?? "";

            munkalap.EladasiAdatok.PartnerId = partnerId;
            munkalap.EladasiAdatok.PartnerNev = partnerNev;
            FrissitEladasMunkalapCimet(munkalap);
            AlkalmazPartnerKedvezmenyt(munkalap.EladasiAdatok, partnerSor.Row);
            return true;
        }

        /// <summary>
        /// Escapes text for use inside a quoted LIKE pattern in a DataView RowFilter. The single
        /// quote is doubled and brackets and the wildcards % and * are wrapped in brackets. So
        /// "a'b" becomes "a''b" and "50%" becomes "50[%]". szoveg must not be null, because its
        /// Length is read first.
        /// </summary>
        internal static string KeszitRowFilterMintat(string szoveg)
        {
            var sb = new System.Text.StringBuilder(szoveg.Length);
            foreach (char k in szoveg)
            {
                switch (k)
                {
                    case '\'': sb.Append("''"); break;
                    case '[': sb.Append("[[]"); break;
                    case ']': sb.Append("[]]"); break;
                    case '%': sb.Append("[%]"); break;
                    case '*': sb.Append("[*]"); break;
                    default: sb.Append(k); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Product ids come from VonalkodKezelo and each one is looked up by primary key in the
        /// "leltar" table. Rows.Find needs that table to have a primary key. Ids without a live row
        /// are dropped.
        /// </summary>
        internal static List<DataRow> KeresTermekeketVonalkodAlapjan(DataSet adatbazis, string vonalkod)
        {
            var talalatok = new List<DataRow>();
            if (adatbazis == null || string.IsNullOrWhiteSpace(vonalkod)) return talalatok;

            DataTable termekTabla = adatbazis.Tables["leltar"];
            if (termekTabla == null) return talalatok;

            foreach (int azonosito in LELTAR.Shared.VonalkodKezelo.KeresTermekIds(adatbazis, vonalkod))
            {
                DataRow sor = termekTabla.Rows.Find(azonosito);
                if (sor != null && sor.RowState != DataRowState.Deleted)
                    talalatok.Add(sor);
            }

            return talalatok;
        }

        internal static bool ErvenyesMennyisegBeviteliSzoveg(string szoveg)
        {
            return szoveg != null && BeviteliPontossag.ErvenyesReszlegesBevitel(szoveg, BeviteliMezoosztaly.Mennyiseg);
        }

        /// <summary>
        /// Works out the text the box will contain once ujSzoveg replaces the current selection, so
        /// input can be checked before it is accepted. Selection values are clamped to the text.
        /// With "12.5", start 2, length 1 and "7", the result is "1275".
        /// </summary>
        internal static string LeendoSzoveg(TextBox mezo, string ujSzoveg)
        {
            if (mezo == null) return ujSzoveg ?? "";

            string eredeti = mezo.Text ?? "";
            int mutatohely = Math.Max(0, Math.Min(mezo.SelectionStart, eredeti.Length));
            int kijeloltHossz = Math.Max(0, Math.Min(mezo.SelectionLength, eredeti.Length - mutatohely));
            return eredeti.Remove(mutatohely, kijeloltHossz).Insert(mutatohely, ujSzoveg ?? "");
        }

        /// <summary>
        /// Accepts a comma or a dot as decimal separator and parses with the invariant culture. It
        /// rejects values with more decimals than the quantity field allows and returns the value
        /// without trailing zeros, so "1,50" becomes "1.5".
        /// </summary>
        internal static bool TryNormalizalMennyisegBevitelt(
            string szoveg,
            out string normalizaltErtek,
            out string hibaUzenet)
        {
            normalizaltErtek = "";
            hibaUzenet = "";
            string normalizalt = (szoveg ?? "").Replace(',', '.');
            if (!decimal.TryParse(normalizalt,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal ertek))
            {
                hibaUzenet = "Hibás számformátum.";
                return false;
            }

            if (!BeviteliPontossag.ErvenyesTizedesszam(normalizalt, BeviteliMezoosztaly.Mennyiseg))
            {
                hibaUzenet = BeviteliPontossag.TulSokTizedesUzenet(BeviteliMezoosztaly.Mennyiseg);
                return false;
            }

            normalizaltErtek = ertek.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// A non-null mentett_tranzakcio_id marks a row that is already stored in the database.
        /// Rows without it were added in this session.
        /// </summary>
        internal static bool MentettTranzakcioSor(DataRow sor)
        {
            return sor != null
                && sor.Table != null
                && sor.Table.Columns.Contains("mentett_tranzakcio_id")
                && !sor.IsNull("mentett_tranzakcio_id");
        }

        /// <summary>
        /// Only a positive id counts. A non-numeric or overflowing value returns false instead of
        /// throwing.
        /// </summary>
        internal static bool TryMentettSzallitolevelTetelAzonosito(DataRow sor, out int tetelAzonosito)
        {
            tetelAzonosito = 0;
            if (!MentettTranzakcioSor(sor)) return false;

            try
            {
                tetelAzonosito = Convert.ToInt32(sor["mentett_tranzakcio_id"]);
                return tetelAzonosito > 0;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (InvalidCastException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// The row must belong to this worksheet's table and still be live. A saved row's id is
        /// queued for deletion first, and if that id cannot be read the row is not deleted. Delete
        /// removes an added row outright and marks other rows as Deleted. The open debt is then
        /// recomputed for delivery-note worksheets.
        /// </summary>
        internal static bool TorolNyitottEladasTetelt(EladasiMunkalapAdatok eladasiAdatok, DataRow tetelSor)
        {
            if (eladasiAdatok?.TetelTabla == null || tetelSor == null
                || !ReferenceEquals(tetelSor.Table, eladasiAdatok.TetelTabla)
                || tetelSor.RowState == DataRowState.Deleted
                || tetelSor.RowState == DataRowState.Detached)
                return false;

            if (MentettTranzakcioSor(tetelSor))
            {
                if (!TryMentettSzallitolevelTetelAzonosito(tetelSor, out int tetelAzonosito))
                    return false;
                eladasiAdatok.TorlendoMentettSzallitolevelTetelAzonositok.Add(tetelAzonosito);
            }

            tetelSor.Delete();
            if (eladasiAdatok.SzallitolevelId.HasValue)
            {
                eladasiAdatok.SzallitolevelAktualisTartozas =
                    SzallitolevelAktualisTartozasMunkalapon(eladasiAdatok);
            }
            return true;
        }

        /// <summary>
        /// Adds up the row totals of saved rows whose payment status is "Hitel", ignoring case,
        /// skipping rows whose values do not convert. Later payments are subtracted and the result
        /// is floored at zero. Row totals of 1000 and 300 with 1500 paid later give 0.
        /// </summary>
        internal static decimal SzallitolevelAktualisTartozasMunkalapon(
            EladasiMunkalapAdatok eladasiAdatok)
        {
            DataTable tabla = eladasiAdatok?.TetelTabla;
            if (tabla == null || !tabla.Columns.Contains("fizetettség") || !tabla.Columns.Contains("mennyiség") || !tabla.Columns.Contains("BRUTTO"))
                return 0;

            decimal hitelesAdatbazisTartozas = 0;
            foreach (DataRow sor in tabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted
                    || !MentettTranzakcioSor(sor)
                    || sor.IsNull("fizetettség")
                    || !string.Equals(sor["fizetettség"].ToString(), "Hitel", StringComparison.OrdinalIgnoreCase)
                    || sor.IsNull("mennyiség")
                    || sor.IsNull("BRUTTO"))
                    continue;

                try
                {
                    hitelesAdatbazisTartozas += LELTAR.Shared.PenzugyiErtekKezelo.HivatalosSorOsszeg(
                        Convert.ToDecimal(sor["mennyiség"]), Convert.ToDecimal(sor["BRUTTO"]));
                }
                catch (FormatException) { }
                catch (InvalidCastException) { }
                catch (OverflowException) { }
            }

            return Math.Max(0, hitelesAdatbazisTartozas - eladasiAdatok.SzallitolevelUtolagosBefizetesOsszeg);
        }

        /// <summary>
        /// Adds one unit of a product as a new sales row. The original price is the product's "ar",
        /// and the current price has the general discount applied. The purchase net and gross are
        /// filled only when the product has a "netto" value. A missing VAT rate or sale price stops
        /// the add with a message.
        /// </summary>
        internal static MunkalapSorHozzaadasEredmeny HozzaadTermeketMunkalaphoz(
            EladasiMunkalapAdatok eladasiAdatok,
            DataRow termek)
        {
            var eredmeny = new MunkalapSorHozzaadasEredmeny();
            if (eladasiAdatok?.TetelTabla == null || termek == null) return eredmeny;

            // Makes sure the hidden columns written below exist, even when the table was not
            // created by LetrehozUjEladasiMunkalapAdatokat.
            BiztositEladasiMegjelenitesiOszlopokat(eladasiAdatok.TetelTabla);

            string termekNev = termek.Table.Columns.Contains("nev") && !termek.IsNull("nev")
                ? termek["nev"].ToString()
                : "";

            if (!LELTAR.Shared.AfaKezelo.TryAfaSzazalek(termek, out decimal afaSzazalek))
            {
                eredmeny.HibaUzenet = $"A(z) „{termekNev}” termék áfakulcsa hibás vagy hiányzik.";
                return eredmeny;
            }

            if (!TryDecimalErtek(termek, "ar", out decimal eladasiBrutto))
            {
                eredmeny.HibaUzenet = $"A(z) „{termekNev}” termék eladási ára hibás vagy hiányzik.";
                return eredmeny;
            }

            decimal? nettoAr = null;
            decimal? bruttoAr = null;
            if (TryDecimalErtek(termek, "netto", out decimal termekNettoAr))
            {
                nettoAr = termekNettoAr;
                bruttoAr = SzamitasiLanc.BruttoEgysegar(termekNettoAr, afaSzazalek, false);
            }

            DataRow ujSor = eladasiAdatok.TetelTabla.NewRow();
            ujSor["sorsz"] = termek["azonosito"];
            ujSor["nev"] = termek["nev"];
            ujSor["netto_be"] = nettoAr.HasValue ? (object)nettoAr.Value : DBNull.Value;
            ujSor[EladasMertekegysegOszlop] = termek.Table.Columns.Contains(EladasMertekegysegOszlop) && !termek.IsNull(EladasMertekegysegOszlop)
                ? termek[EladasMertekegysegOszlop].ToString()
                : "";
            decimal kedvezmenyesBrutto = KedvezmenyesBruttoEgysegar(
                eladasiBrutto, eladasiAdatok.AltalanosKedvezmenySzazalek);
            ujSor[EladasEredetiBruttoEgysegarOszlop] = eladasiBrutto;
            ujSor["BRUTTO"] = kedvezmenyesBrutto;
            ujSor[EladasKedvezmenyEgyediOszlop] = false;
            ujSor["mennyiség"] = 1m;
            ujSor["afa_szazalek"] = afaSzazalek;
            ujSor["forditott_afa"] = false;
            // New rows always start with normal VAT, so the net value is derived with an empty
            // VAT-type code. FrissitAutomatikusForditottAfa may switch the row later.
            decimal nettoEladasiAr = LELTAR.Shared.AfaJellegKezelo.NettoEgysegarFelszamitottArbol(
                kedvezmenyesBrutto, afaSzazalek, "");
            ujSor["NETTO"] = nettoEladasiAr;
            ujSor["brutto_be"] = bruttoAr.HasValue ? (object)bruttoAr.Value : DBNull.Value;
            eladasiAdatok.TetelTabla.Rows.Add(ujSor);

            eredmeny.Sikeres = true;
            eredmeny.UjSor = ujSor;
            return eredmeny;
        }

        /// <summary>
        /// Switches a row between normal and reverse VAT by recalculating its prices. Reverse VAT
        /// replaces BRUTTO with its net value, and switching back grosses it up at the row's VAT
        /// rate. Returns true when the row already has the requested type, and false when the row
        /// or its data are not usable.
        /// </summary>
        internal static bool BeallitForditottAfa(DataRow sor, bool forditott)
        {
            if (sor == null || sor.RowState == DataRowState.Deleted || sor.RowState == DataRowState.Detached
                || sor.Table == null || !sor.Table.Columns.Contains("forditott_afa")
                || !sor.Table.Columns.Contains("afa_szazalek") || !sor.Table.Columns.Contains("BRUTTO")
                || sor.IsNull("BRUTTO") || sor.IsNull("afa_szazalek"))
                return false;

            // A már elmentett tétel áfajellege nem módosítható.
            if (MentettTranzakcioSor(sor)) return false;

            if (LELTAR.Shared.AfaJellegKezelo.MunkalapForditottAfa(sor) == forditott)
                return true;

            decimal szazalek = Convert.ToDecimal(sor["afa_szazalek"]);
            decimal biztositottBrutto = Convert.ToDecimal(sor["BRUTTO"]);
            decimal ujBrutto = forditott
                ? LELTAR.Shared.AfaJellegKezelo.NettoEgysegarFelszamitottArbol(biztositottBrutto, szazalek, "")
                : LELTAR.Szamlazas.SzamitasiLanc.BruttoEgysegar(biztositottBrutto, szazalek, false);

            // The original price is converted too, so that discounts stay relative to the same VAT
            // basis. Going back to normal VAT uses eredeti × (1 + rate / 100): 1000 at 27% gives
            // 1270 before HivatalosErtek.
            decimal? ujEredeti = null;
            if (sor.Table.Columns.Contains(EladasEredetiBruttoEgysegarOszlop)
                && !sor.IsNull(EladasEredetiBruttoEgysegarOszlop))
            {
                decimal eredeti = Convert.ToDecimal(sor[EladasEredetiBruttoEgysegarOszlop]);
                ujEredeti = forditott
                    ? LELTAR.Shared.AfaJellegKezelo.NettoEgysegarFelszamitottArbol(eredeti, szazalek, "")
                    : LELTAR.Shared.PenzugyiErtekKezelo.HivatalosErtek(eredeti * (1m + szazalek / 100m));
            }

            string fad = forditott ? "FAD" : "";
            sor["forditott_afa"] = forditott;
            if (ujEredeti.HasValue) sor[EladasEredetiBruttoEgysegarOszlop] = ujEredeti.Value;
            sor["BRUTTO"] = ujBrutto;
            sor["NETTO"] = LELTAR.Shared.AfaJellegKezelo.NettoEgysegarFelszamitottArbol(
                ujBrutto, szazalek, fad);
            return true;
        }

        /// <summary>
        /// A conversion failure of the "fad" value counts as not reverse VAT.
        /// </summary>
        internal static bool TermekForditottAfaKoru(DataRow termek)
        {
            if (termek == null || termek.RowState == DataRowState.Deleted
                || termek.Table == null || !termek.Table.Columns.Contains("fad")
                || termek.IsNull("fad"))
                return false;
            try { return Convert.ToBoolean(termek["fad"]); } catch { return false; }
        }

        /// <summary>
        /// Reverse VAT is needed only on "Számla" or "Szállítólevél" documents, for a product
        /// flagged "fad", sold to a partner that AfaJellegKezelo accepts as a valid domestic
        /// reverse-VAT buyer. A null product or partner gives false.
        /// </summary>
        internal static bool KellForditottAfa(DataRow termek, DataRow partner, string bizonylatTipus)
        {
            return (string.Equals(bizonylatTipus, "Számla", StringComparison.Ordinal)
                    || string.Equals(bizonylatTipus, "Szállítólevél", StringComparison.Ordinal))
                && TermekForditottAfaKoru(termek)
                && LELTAR.Shared.AfaJellegKezelo.ErvenyesBelfoldiForditottAfaVevo(partner, out _);
        }

        /// <summary>
        /// Sets each unsaved row's VAT type from its product, the partner and the document type.
        /// Saved rows keep their VAT type. A row whose product cannot be found gets normal VAT,
        /// because KellForditottAfa returns false for a null product.
        /// </summary>
        internal static void FrissitAutomatikusForditottAfa(
            DataTable tetelTabla, DataTable termekTabla, DataRow partner, string bizonylatTipus)
        {
            if (tetelTabla == null || termekTabla == null
                || !tetelTabla.Columns.Contains("sorsz") || !termekTabla.Columns.Contains("azonosito"))
                return;

            foreach (DataRow sor in tetelTabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted || sor.RowState == DataRowState.Detached
                    || MentettTranzakcioSor(sor) || sor.IsNull("sorsz"))
                    continue;
                int termekId;
                try { termekId = Convert.ToInt32(sor["sorsz"]); } catch { continue; }

                DataRow termek = null;
                // Rows.Find throws on a table without a primary key, so it is tried only when one
                // exists. A linear scan on "azonosito" is the fallback.
                if (termekTabla.PrimaryKey != null && termekTabla.PrimaryKey.Length > 0)
                    termek = termekTabla.Rows.Find(termekId);
                if (termek == null || termek.RowState == DataRowState.Deleted)
                {
                    termek = termekTabla.Rows.Cast<DataRow>().FirstOrDefault(termekSor =>
                        termekSor.RowState != DataRowState.Deleted && !termekSor.IsNull("azonosito")
                        && Convert.ToInt32(termekSor["azonosito"]) == termekId);
                }

                bool kell = KellForditottAfa(termek, partner, bizonylatTipus);
                BeallitForditottAfa(sor, kell);
            }
        }

        /// <summary>
        /// Turns off reverse VAT on every unsaved row that has it.
        /// </summary>
        internal static void VisszaallitNormalAfaMindenUjSoron(DataTable tetelTabla)
        {
            if (tetelTabla == null) return;
            foreach (DataRow sor in tetelTabla.Rows)
            {
                if (sor.RowState == DataRowState.Deleted) continue;
                if (LELTAR.Shared.AfaJellegKezelo.MunkalapForditottAfa(sor) && !MentettTranzakcioSor(sor))
                    BeallitForditottAfa(sor, false);
            }
        }

        /// <summary>
        /// Unlike TryDecimal, this uses Convert.ToDecimal on the raw cell, so numeric cells are
        /// taken as they are. Any conversion error gives false with ertek set to 0.
        /// </summary>
        private static bool TryDecimalErtek(DataRow sor, string oszlopNev, out decimal ertek)
        {
            ertek = 0m;
            if (sor == null || sor.Table == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
                return false;

            try
            {
                ertek = Convert.ToDecimal(sor[oszlopNev]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the goods receipt item table, including the package and NAV source columns added
        /// by the shared helpers.
        /// </summary>
        internal static DataTable LetrehozBevetelezesTetelTablat()
        {
            var tabla = new DataTable
            {
                Columns =
                {
                    { "termek_id", typeof(int) },
                    { "Termék", typeof(string) },
                    { "Mennyiség", typeof(decimal) },
                    { "Nettó beszerzési ár", typeof(decimal) },
                    { "Bruttó beszerzési ár", typeof(decimal) },
                    { "Áfa", typeof(decimal) },
                    { "Nettó érték", typeof(decimal) },
                    { "ÁFA érték", typeof(decimal) },
                    { "Bruttó érték", typeof(decimal) }
                }
            };

            // FAD cannot be null and starts false, so FadTetel and the summary always find a real
            // value.
            DataColumn fadOszlop = tabla.Columns.Add("FAD", typeof(bool));
            fadOszlop.DefaultValue = false;
            fadOszlop.AllowDBNull = false;
            tabla.Columns.Add(BevetelezesCikkszamOszlop, typeof(string));
            tabla.Columns.Add(BevetelezesMertekegysegOszlop, typeof(string));
            tabla.Columns.Add(BevetelezesKorabbiNettoBeszerzesiArOszlop, typeof(decimal));
            tabla.Columns.Add(BevetelezesRegiBruttoEladasiArOszlop, typeof(decimal));
            tabla.Columns.Add(BevetelezesUjBruttoEladasiArOszlop, typeof(decimal));
            LELTAR.Shared.BevetelezesCsomagAdatok.BiztositOszlopokat(tabla);
            LELTAR.Shared.BevetelezesNavForras.BiztositOszlop(tabla);
            // Drops a row's NAV source when a column that affects its values is given a different
            // value. ColumnChanging fires before the new value is stored, so e.Row[e.Column] still
            // holds the old value for the comparison. Assigning an equal value keeps the source.
            tabla.ColumnChanging += (_, e) =>
            {
                if (e.Column.ColumnName is "termek_id" or "Mennyiség"
                    or BevetelezesMertekegysegOszlop
                    or "Nettó beszerzési ár" or "Áfa" or "FAD"
                    or "csomag_mennyiseg" or "csomag_darabszam"
                    or "csomag_azonosito" or "csomag_netto_egysegar"
                    && LELTAR.Shared.BevetelezesNavForras.Olvas(e.Row)
                        != null
                    && !object.Equals(e.Row[e.Column], e.ProposedValue))
                    LELTAR.Shared.BevetelezesNavForras.Ir(e.Row, null);
            };
            return tabla;
        }

        /// <summary>
        /// Copies a product's article numbers and unit onto a receipt row. When the product has an
        /// id and a DataSet, the article list comes from TermekCikkszamKezelo. Otherwise the
        /// product's own "cikkszamok" cell is used, or an empty string.
        /// </summary>
        internal static void FrissitBevetelezesiTetelTorzsLeiroAdatokat(DataRow tetelSor, DataRow termek)
        {
            if (tetelSor?.Table == null || termek?.Table == null) return;

            DataSet adatbazis = termek.Table.DataSet;
            int? termekId = termek.Table.Columns.Contains("azonosito") && !termek.IsNull("azonosito")
                ? Convert.ToInt32(termek["azonosito"])
                : (int?)null;
            string cikkszamok = termekId.HasValue && adatbazis != null
                ? LELTAR.Shared.TermekCikkszamKezelo.EredetiCikkszamListaSzoveg(
                    adatbazis, termekId.Value)
                : (termek.Table.Columns.Contains("cikkszamok") && !termek.IsNull("cikkszamok")
                    ? Convert.ToString(termek["cikkszamok"]) ?? ""
                    : "");

            if (tetelSor.Table.Columns.Contains(BevetelezesCikkszamOszlop))
                tetelSor[BevetelezesCikkszamOszlop] = cikkszamok;
            if (tetelSor.Table.Columns.Contains(BevetelezesMertekegysegOszlop))
                tetelSor[BevetelezesMertekegysegOszlop] = termek.Table.Columns.Contains("me") && !termek.IsNull("me")
                    ? Convert.ToString(termek["me"]) ?? ""
                    : "";
        }

        /// <summary>
        /// Stores the earlier net purchase price and the old gross sale price on a receipt row.
        /// Passing a receipt id looks up the net price through BeszerzesiArCacheKezelo, leaving
        /// that receipt out. Without an id, the product's "netto" is used. Missing values become
        /// DBNull.
        /// </summary>
        internal static void KitoltBevetelezesiTetelArPillanatkepet(
            DataRow tetelSor, DataRow termek, int? kihagyandoBevetelezesId = null,
            bool ujEladasiArElotoltese = true)
        {
            if (tetelSor?.Table == null || termek?.Table == null
                || !termek.Table.Columns.Contains("azonosito") || termek.IsNull("azonosito"))
                return;

            int termekId = Convert.ToInt32(termek["azonosito"]);
            decimal? korabbiNettoBeszerzesiAr = kihagyandoBevetelezesId.HasValue
                ? KorabbiBevetelezesiNettoEgysegar(
                    termek.Table.DataSet, termekId, kihagyandoBevetelezesId)
                : (termek.Table.Columns.Contains("netto") && !termek.IsNull("netto")
                    ? Convert.ToDecimal(termek["netto"])
                    : (decimal?)null);
            decimal? regiBruttoAr = termek.Table.Columns.Contains("ar") && !termek.IsNull("ar")
                ? Convert.ToDecimal(termek["ar"])
                : (decimal?)null;

            if (tetelSor.Table.Columns.Contains(BevetelezesKorabbiNettoBeszerzesiArOszlop))
                tetelSor[BevetelezesKorabbiNettoBeszerzesiArOszlop] = korabbiNettoBeszerzesiAr.HasValue
                    ? korabbiNettoBeszerzesiAr.Value
                    : DBNull.Value;

            if (tetelSor.Table.Columns.Contains(BevetelezesRegiBruttoEladasiArOszlop))
                tetelSor[BevetelezesRegiBruttoEladasiArOszlop] = regiBruttoAr.HasValue
                    ? regiBruttoAr.Value
                    : DBNull.Value;

            // The new sale price is prefilled from the old one only when it is still empty and
            // prefilling was requested, so a price the user already entered is kept.
            if (ujEladasiArElotoltese
                && tetelSor.Table.Columns.Contains(BevetelezesUjBruttoEladasiArOszlop)
                && tetelSor.IsNull(BevetelezesUjBruttoEladasiArOszlop))
                tetelSor[BevetelezesUjBruttoEladasiArOszlop] = regiBruttoAr.HasValue
                    ? regiBruttoAr.Value
                    : DBNull.Value;
        }

        internal static decimal? KorabbiBevetelezesiNettoEgysegar(
            DataSet adatbazis, int termekId, int? kihagyandoBevetelezesId = null)
        {
            return LELTAR.Shared.BeszerzesiArCacheKezelo
                .KeresLegutobbiErvenyesNettoEgysegar(
                    adatbazis, termekId, kihagyandoBevetelezesId);
        }

        internal static DataTable LetrehozKeszletkorrekcioTetelTablat()
        {
            return new DataTable
            {
                Columns =
                {
                    { "termek_id", typeof(int) },
                    { "Termék", typeof(string) },
                    { "Nyilvántartott készlet", typeof(decimal) },
                    { "Számolt készlet", typeof(decimal) },
                    { "Eltérés", typeof(decimal) },
                    { "ME", typeof(string) }
                }
            };
        }

        /// <summary>
        /// Eltérés is counted minus recorded, so 8 counted against 10 recorded gives −2. Nothing is
        /// written while either value is null.
        /// </summary>
        internal static void FrissitKeszletkorrekcioEltetest(DataRow tetelSor)
        {
            if (tetelSor == null || tetelSor.Table == null ||
                tetelSor.IsNull("Nyilvántartott készlet") || tetelSor.IsNull("Számolt készlet"))
                return;

            tetelSor["Eltérés"] = Convert.ToDecimal(tetelSor["Számolt készlet"])
                                - Convert.ToDecimal(tetelSor["Nyilvántartott készlet"]);
        }

        /// <summary>
        /// Adds a stock-correction row for a stock-managed product that is not in the table yet.
        /// The counted stock starts equal to the recorded stock, so the difference starts at 0.
        /// Duplicate or non-stock-managed products are refused with a message.
        /// </summary>
        internal static bool HozzaadKeszletkorrekcioTetelt(
            DataTable tetelTabla, DataRow termek, out string hibaUzenet)
        {
            hibaUzenet = "";
            if (tetelTabla == null || termek == null || termek.Table == null
                || !termek.Table.Columns.Contains("azonosito"))
                return false;

            int termekId = Convert.ToInt32(termek["azonosito"]);
            if (!LELTAR.Shared.TermekKeszletkezelesKezelo.Keszletkezelt(termek))
            {
                hibaUzenet = "Nem készletkezelt tételhez készletkorrekció nem rögzíthető.";
                return false;
            }
            if (tetelTabla.Rows.Cast<DataRow>().Any(sor =>
                sor.RowState != DataRowState.Deleted
                && !sor.IsNull("termek_id")
                && Convert.ToInt32(sor["termek_id"]) == termekId))
            {
                hibaUzenet = "Ez a termék már szerepel ebben a készletkorrekcióban.";
                return false;
            }

            decimal nyilvantartottKeszlet = termek.IsNull("mennyi")
                ? 0m
                : Convert.ToDecimal(termek["mennyi"]);
            string termekNev = termek.IsNull("nev")
                ? $"Termék #{termekId}"
                : termek["nev"]?.ToString()?.Trim() ?? $"Termék #{termekId}";
            string me = termek.Table.Columns.Contains(MunkalapUzletiLogika.EladasMertekegysegOszlop)
                        && !termek.IsNull(MunkalapUzletiLogika.EladasMertekegysegOszlop)
                ? termek[MunkalapUzletiLogika.EladasMertekegysegOszlop]?.ToString()?.Trim() ?? ""
                : "";

            DataRow ujSor = tetelTabla.NewRow();
            ujSor["termek_id"] = termekId;
            ujSor["Termék"] = termekNev;
            ujSor["Nyilvántartott készlet"] = nyilvantartottKeszlet;
            ujSor["Számolt készlet"] = nyilvantartottKeszlet;
            ujSor["Eltérés"] = 0m;
            ujSor["ME"] = me;
            tetelTabla.Rows.Add(ujSor);
            return true;
        }

        /// <summary>
        /// A missing or invalid VAT rate becomes 0 instead of an error.
        /// </summary>
        internal static decimal TermekAfaSzazalek(DataRow termek)
        {
            return LELTAR.Shared.AfaKezelo.TryAfaSzazalek(termek, out decimal szazalek) ? szazalek : 0m;
        }

        /// <summary>
        /// Routes a picked product to its target. Stock correction adds a row at once, and a
        /// receipt adds a row after checking stock management. A NAV receipt does nothing. A sale
        /// returns the product for the caller to add, because sales rows are added by
        /// HozzaadTermeketMunkalaphoz. Muvelet reports which of these happened.
        /// </summary>
        internal static TermekHozzaadasEredmeny TermekHozzaadasa(
            MunkalapAllapot celMunkalap,
            bool keszletkorrekciohoz,
            DataTable keszletkorrekcioTetelTabla,
            DataRow termek)
        {
            var eredmeny = new TermekHozzaadasEredmeny();
            if (termek == null) return eredmeny;

            if (keszletkorrekciohoz)
            {
                bool hozzaadva = HozzaadKeszletkorrekcioTetelt(
                    keszletkorrekcioTetelTabla, termek, out string hibaUzenet);
                eredmeny.Muvelet = hozzaadva
                    ? TermekHozzaadasMuvelet.KeszletkorrekcioTetelHozzaadva
                    : TermekHozzaadasMuvelet.Nincs;
                eredmeny.HibaUzenet = hibaUzenet ?? "";
                return eredmeny;
            }

            if (celMunkalap == null) return eredmeny;

            if (celMunkalap.Tipus == MunkalapTipus.Bevetelezes)
            {
                if (celMunkalap.BevetelezesiAdatok == null) return eredmeny;
                if (!LELTAR.Shared.TermekKeszletkezelesKezelo.Keszletkezelt(termek))
                {
                    eredmeny.HibaUzenet = "Nem készletkezelt tétel nem vételezhető be.";
                    return eredmeny;
                }

                DataRow bevetelezesiTetel = HozzaadBevetelezesiTetelt(
                    celMunkalap.BevetelezesiAdatok.TetelTabla, termek);
                if (bevetelezesiTetel == null)
                {
                    eredmeny.HibaUzenet = "A bevételezési tétel nem hozható létre.";
                    return eredmeny;
                }

                eredmeny.Muvelet = TermekHozzaadasMuvelet.BevetelezesiTetelHozzaadva;
            }
            else if (celMunkalap.Tipus == MunkalapTipus.NavBevetelezes)
            {
                return eredmeny;
            }
            else
            {
                eredmeny.Muvelet = TermekHozzaadasMuvelet.EladasiTetelTovabbitando;
                eredmeny.EladasraTovabbitandoTermek = termek;
            }

            return eredmeny;
        }

        /// <summary>
        /// Creates the row and adds it to the table only when creation succeeded. The result is
        /// null when nothing was added.
        /// </summary>
        internal static DataRow HozzaadBevetelezesiTetelt(DataTable tetelTabla, DataRow termek)
        {
            DataRow ujTetel = KeszitBevetelezesiTetelt(tetelTabla, termek);
            if (ujTetel != null)
                tetelTabla.Rows.Add(ujTetel);
            return ujTetel;
        }

        /// <summary>
        /// Builds a receipt row without adding it to the table. It has quantity 1, the product's
        /// FAD flag and VAT rate, and empty purchase prices and values, so the user must enter the
        /// net price before any total is computed.
        /// </summary>
        internal static DataRow KeszitBevetelezesiTetelt(
            DataTable tetelTabla, DataRow termek, int? kihagyandoBevetelezesId = null,
            bool ujEladasiArElotoltese = true)
        {
            if (tetelTabla == null || termek == null || termek.Table == null || !termek.Table.Columns.Contains("azonosito")) return null;

            int termekId = Convert.ToInt32(termek["azonosito"]);
            string termekNev = termek.Table.Columns.Contains("nev") && !termek.IsNull("nev")
                ? termek["nev"]?.ToString()?.Trim()
                : "";

            DataRow ujSor = tetelTabla.NewRow();
            ujSor["termek_id"] = termekId;
            ujSor["Termék"] = string.IsNullOrWhiteSpace(termekNev) ? $"Termék #{termekId}" : termekNev;
            ujSor["Mennyiség"] = 1m;
            ujSor["FAD"] = TermekForditottAfaKoru(termek);
            ujSor["Áfa"] = TermekAfaSzazalek(termek);
            ujSor["Nettó beszerzési ár"] = DBNull.Value;
            ujSor["Bruttó beszerzési ár"] = DBNull.Value;
            ujSor["Nettó érték"] = DBNull.Value;
            ujSor["ÁFA érték"] = DBNull.Value;
            ujSor["Bruttó érték"] = DBNull.Value;
            FrissitBevetelezesiTetelTorzsLeiroAdatokat(ujSor, termek);
            KitoltBevetelezesiTetelArPillanatkepet(
                ujSor, termek, kihagyandoBevetelezesId, ujEladasiArElotoltese);

            return ujSor;
        }

        /// <summary>
        /// Keys are the sales tables that already have EladasiArOszlopValtozott attached. The value
        /// is only a placeholder object, and an entry goes away when its table is collected.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataTable, object>
            EladasKedvezmenyFigyelok = new System.Runtime.CompilerServices.ConditionalWeakTable<DataTable, object>();
    }
}
