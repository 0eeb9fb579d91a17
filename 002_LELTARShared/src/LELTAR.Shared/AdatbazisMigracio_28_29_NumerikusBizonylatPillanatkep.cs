/*
 * Migrates a SQLite database from schema 28 to 29 inside the caller's connection and transaction.
 * It adds nullable total columns to the header tables and creates a line-item table filled from
 * the "tranzakciok" rows of receipts, invoices and closed delivery notes and goods receipts. It
 * then backfills the totals. Vegrehajt runs the steps in a fixed order: schema changes, building
 * the items in memory, writing them, per-document totals, header VAT and payable amounts, and
 * finally logging where stored gross totals differ from the recomputed ones. Amounts are stored as
 * invariant-culture text, and money values are rounded through the four-decimal away-from-zero
 * helper.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

public sealed class AdatbazisMigracio_28_29_NumerikusBizonylatPillanatkep : IAdatbazisMigracio
{
    /// <summary>
    /// Scale used by RegiHivatalosErtek for every rounded line amount, VAT amount and receipt gross
    /// unit price.
    /// </summary>
    private const int RegiTizedesjegyek = 4;

    public int ForrasVerzio => 28;
    public int CelVerzio => 29;

    /// <summary>
    /// The order matters: the columns and tables must exist before anything is written, and the
    /// single item list is shared by the insert, the total backfill and the difference log, so all
    /// three work from the same figures.
    /// </summary>
    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        LetrehozOszlopokat(kapcsolat, tranzakcio);
        LetrehozTablakat(kapcsolat, tranzakcio);

        var tetelek = KeszitLezartBizonylatTeteleket(kapcsolat, tranzakcio);
        IrjaBizonylatTeteleket(kapcsolat, tranzakcio, tetelek);
        BackfillSzallitolevelEsBevetelezesVegosszegeket(kapcsolat, tranzakcio, tetelek);
        // Uses only the header tables' existing "netto_vegosszeg" and "brutto_vegosszeg" columns,
        // not the items built above, so it does not depend on the previous steps' data.
        BackfillFejlecAfaEsFizetendoOsszeget(kapcsolat, tranzakcio);
        NaplozEltereseket(kapcsolat, tranzakcio, tetelek);
    }

    // A migracioban befagyasztott, regi 4 tizedesjegyu kerekitesi eredmenyt utanozza.
    private static decimal RegiHivatalosErtek(decimal ertek)
    {
        // Midpoints round away from zero, e.g. 1.23455 becomes 1.2346 and -1.23455 becomes
        // -1.2346.
        return decimal.Round(ertek, RegiTizedesjegyek, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Rounds once after multiplying, e.g. 3 × 0.33335 = 1.00005 becomes 1.0001.
    /// </summary>
    private static decimal RegiSorOsszeg(decimal mennyiseg, decimal egysegar)
    {
        return RegiHivatalosErtek(mennyiseg * egysegar);
    }

    /// <summary>
    /// HozzaadOszlopot skips columns that already exist, so running this again does not fail;
    /// existing rows hold NULL until a backfill step sets them.
    /// </summary>
    private static void LetrehozOszlopokat(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        string[] fejlecek = ["nyugtak", "szamlak"];
        foreach (var tabla in fejlecek)
        {
            HozzaadOszlopot(kapcsolat, tranzakcio, tabla, "afa_vegosszeg", "TEXT NULL");
            HozzaadOszlopot(kapcsolat, tranzakcio, tabla, "fizetendo_osszeg", "TEXT NULL");
            HozzaadOszlopot(kapcsolat, tranzakcio, tabla, "szamitasi_szabaly_verzio", "INTEGER NULL");
        }

        string[] szallitoEsBevet = ["szallitolevelek", "bevetelezesek"];
        foreach (var tabla in szallitoEsBevet)
        {
            HozzaadOszlopot(kapcsolat, tranzakcio, tabla, "netto_vegosszeg", "TEXT NULL");
            HozzaadOszlopot(kapcsolat, tranzakcio, tabla, "afa_vegosszeg", "TEXT NULL");
            HozzaadOszlopot(kapcsolat, tranzakcio, tabla, "brutto_vegosszeg", "TEXT NULL");
            HozzaadOszlopot(kapcsolat, tranzakcio, tabla, "szamitasi_szabaly_verzio", "INTEGER NULL");
        }
    }

    private static void LetrehozTablakat(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        // Any "bizonylat_afa_osszesitok" table and its rows are removed for good within this
        // transaction.
        Futtat(kapcsolat, tranzakcio, "DROP TABLE IF EXISTS \"bizonylat_afa_osszesitok\";");

        // "__leltar_sorrend" is the integer primary key; IrjaBizonylatTeteleket fills it with 1,
        // 2, 3… in list order.
        Futtat(kapcsolat, tranzakcio,
            "CREATE TABLE IF NOT EXISTS \"bizonylat_tetelek\" (" +
            "\"__leltar_sorrend\" INTEGER NOT NULL PRIMARY KEY, \"bizonylat_tetel_id\" INTEGER, \"bizonylat_tipus\" TEXT, \"bizonylat_id\" INTEGER, " +
            "\"sorszam\" INTEGER, \"termek_id\" INTEGER, \"termek_nev\" TEXT, \"me\" TEXT, \"mennyiseg\" TEXT, " +
            "\"eredeti_brutto_egysegar\" TEXT, \"netto_egysegar\" TEXT, \"brutto_egysegar\" TEXT, \"afa\" TEXT, \"afa_jelleg\" TEXT, " +
            "\"netto_sorosszeg\" TEXT, \"afa_osszeg\" TEXT, \"brutto_sorosszeg\" TEXT, " +
            "\"arkulonbozet\" INTEGER, \"kedvezmeny_egyedi\" INTEGER, \"tetel_jelleg\" TEXT);");

        Futtat(kapcsolat, tranzakcio,
            "CREATE TABLE IF NOT EXISTS \"migracio_elteresek\" (" +
            "\"__leltar_sorrend\" INTEGER NOT NULL PRIMARY KEY, \"migracio_elteres_id\" INTEGER, \"rogzitve\" TEXT, \"sema_verzio\" INTEGER, " +
            "\"bizonylat_tipus\" TEXT, \"bizonylat_id\" INTEGER, \"mezo\" TEXT, \"tarolt_ertek\" TEXT, \"szamitott_ertek\" TEXT, " +
            "\"kulonbseg\" TEXT);");
    }

    /// <summary>
    /// One instance per grouping key: Mennyiseg is added up across merged transaction rows, Netto,
    /// AfaOsszeg and Brutto are set after grouping, and Sorszam is set after the final sort.
    /// </summary>
    private sealed class BizonylatTetel
    {
        internal string BizonylatTipus = "";
        internal int BizonylatId;
        internal long Sorrend;
        internal int Sorszam;
        internal int TermekId;
        internal string TermekNev = "";
        internal string Me = "";
        internal decimal Mennyiseg;
        internal decimal? EredetiBruttoEgysegar;
        internal decimal NettoEgysegar;
        internal decimal BruttoEgysegar;
        internal decimal Afa;
        internal string AfaJelleg = "";
        internal decimal Netto;
        internal decimal AfaOsszeg;
        internal decimal Brutto;
        internal bool Arkulonbozet;
        internal bool KedvezmenyEgyedi;
        internal string TetelJelleg = "EGYEB";
    }

    /// <summary>
    /// Reads every transaction row, keeps those linked to a receipt, an invoice, a closed delivery
    /// note or a closed goods receipt, merges rows with the same key into one item, computes the
    /// rounded line amounts, and returns the items sorted and numbered per document.
    /// </summary>
    private static List<BizonylatTetel> KeszitLezartBizonylatTeteleket(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        // Only delivery notes and goods receipts are filtered by "lezart"; receipt and invoice
        // rows are taken regardless.
        var lezartSzallitolevelek = LezartBizonylatok(kapcsolat, tranzakcio, "szallitolevelek", "szallitolevel_id");
        var lezartBevetelezesek = LezartBizonylatok(kapcsolat, tranzakcio, "bevetelezesek", "bevetelezes_id");
        var csoportok = new Dictionary<string, BizonylatTetel>(StringComparer.Ordinal);

        using (var parancs = kapcsolat.CreateCommand())
        {
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "SELECT \"tranzakcio_id\", \"kapcsolt_tipus\", \"kapcsolt_id\", \"bizonylat_sor_id\", \"termek_id\", " +
                "       \"termek_nev\", \"me\", \"mennyiseg\", \"keszletvaltozas\", \"netto_egysegar\", \"brutto_egysegar\", " +
                "       \"netto_beszerzesi_egysegar\", \"afa\", \"afa_jelleg\", \"eredeti_brutto_egysegar\", " +
                "       \"kedvezmeny_egyedi\", \"arkulonbozet\" " +
                "  FROM \"tranzakciok\";";
            using var olvasas = parancs.ExecuteReader();
            while (olvasas.Read())
            {
                // The link type is trimmed and lower-cased, e.g. " Szamla " becomes "szamla",
                // before being checked against the four accepted types.
                var kapcsolt = Szoveg(olvasas, 1).Trim().ToLowerInvariant();
                // A NULL document id becomes 0, and the long value is cast to int.
                var bizonylatId = (int)Egesz(olvasas, 2).GetValueOrDefault();
                if (kapcsolt is not ("nyugta" or "szamla" or "szallitolevel" or "bevetelezes")) continue;
                if (kapcsolt == "szallitolevel" && !lezartSzallitolevelek.Contains(bizonylatId)) continue;
                var bevetelezes = kapcsolt == "bevetelezes";
                if (bevetelezes && !lezartBevetelezesek.Contains(bizonylatId)) continue;

                var tranzakcioId = Egesz(olvasas, 0).GetValueOrDefault();
                var rowId = Egesz(olvasas, 3).GetValueOrDefault();
                // A positive "bizonylat_sor_id" gives the item's order within its document;
                // otherwise the transaction id is used.
                var sorrend = rowId > 0 ? rowId : tranzakcioId;
                var termekId = (int)Egesz(olvasas, 4).GetValueOrDefault();
                var termekNev = Szoveg(olvasas, 5);
                var me = Szoveg(olvasas, 6);
                // A missing or unparseable VAT rate is taken as 0.
                var afa = Decimalis(olvasas, 12) ?? decimal.Zero;
                var afaJelleg = Szoveg(olvasas, 13);
                var keszletvaltozas = Decimalis(olvasas, 8);
                // The nullable form is kept because TetelJelleg treats a NULL stock change
                // differently from a zero one.
                var keszletvaltozasErtek = keszletvaltozas ?? decimal.Zero;

                decimal mennyiseg;
                decimal nettoEgysegar;
                decimal bruttoEgysegar;
                string kulcs;
                bool arkulonbozet;
                if (bevetelezes)
                {
                    // For goods receipts, the quantity is the stock change itself rather than the
                    // stored "mennyiseg".
                    mennyiseg = keszletvaltozasErtek;
                    // Bevetelezesnel a beszerzesi netto egysegar az alap; forditott AFA eseten a brutto is ez.
                    var beszerzesiNetto = Decimalis(olvasas, 11) ?? decimal.Zero;
                    nettoEgysegar = beszerzesiNetto;
                    // Example: net 100 at a rate of 27 gives 100 × 1.27 = 127.0000; with
                    // reverse-charge "FAD" the gross price stays 100.
                    bruttoEgysegar = ForditottAfa(afaJelleg) ? beszerzesiNetto : RegiHivatalosErtek(beszerzesiNetto * (decimal.One + afa / 100m));
                    arkulonbozet = false;
                    // This key has no order value or gross price, so several rows of the same
                    // product at the same net price and VAT on one goods receipt merge into one
                    // item.
                    kulcs = string.Join("|", kapcsolt, Szam(bizonylatId), Szam(termekId), termekNev, me,
                        Szovegge(afa), afaJelleg, Szovegge(nettoEgysegar));
                }
                else
                {
                    // The stored quantity is preferred; without it the stock change is negated,
                    // e.g. a keszletvaltozas of -2 gives a quantity of 2.
                    mennyiseg = Decimalis(olvasas, 7) is decimal taroltMennyiseg ? taroltMennyiseg : -keszletvaltozasErtek;
                    nettoEgysegar = Decimalis(olvasas, 9) ?? decimal.Zero;
                    bruttoEgysegar = Decimalis(olvasas, 10) ?? decimal.Zero;
                    arkulonbozet = Egesz(olvasas, 16).GetValueOrDefault() != 0;
                    // Because the key includes sorrend and both unit prices, receipt, invoice and
                    // delivery-note rows merge only when they share the same line or transaction
                    // id and identical prices and flags.
                    kulcs = string.Join("|", kapcsolt, Szam(bizonylatId), Szam(sorrend), Szam(termekId), termekNev, me,
                        Szovegge(afa), afaJelleg, Szovegge(nettoEgysegar), Szovegge(bruttoEgysegar), arkulonbozet ? "AK" : "");
                }

                if (!csoportok.TryGetValue(kulcs, out var tetel))
                {
                    // The first row of a key sets the fixed fields. TetelJelleg is "EGYEB" when
                    // the stock change is NULL or unparseable, "SZOLGALTATAS" when it is zero, and
                    // "TERMEK" otherwise.
                    tetel = new BizonylatTetel
                    {
                        BizonylatTipus = kapcsolt,
                        BizonylatId = bizonylatId,
                        Sorrend = sorrend,
                        TermekId = termekId,
                        TermekNev = termekNev,
                        Me = me,
                        NettoEgysegar = nettoEgysegar,
                        BruttoEgysegar = bruttoEgysegar,
                        Afa = afa,
                        AfaJelleg = afaJelleg,
                        EredetiBruttoEgysegar = bevetelezes ? null : Decimalis(olvasas, 14),
                        KedvezmenyEgyedi = !bevetelezes && Egesz(olvasas, 15).GetValueOrDefault() != 0,
                        Arkulonbozet = arkulonbozet,
                        TetelJelleg = keszletvaltozas is null ? "EGYEB" : keszletvaltozasErtek == decimal.Zero ? "SZOLGALTATAS" : "TERMEK"
                    };
                    csoportok.Add(kulcs, tetel);
                }
                else if (sorrend < tetel.Sorrend)
                {
                    // A merged item keeps the smallest order value, so it sorts where its earliest
                    // row would.
                    tetel.Sorrend = sorrend;
                }
                // Quantities accumulate across merged rows, e.g. rows of 3 and 2 make 5.
                tetel.Mennyiseg += mennyiseg;
            }
        }

        var kesz = new List<BizonylatTetel>();
        foreach (var tetel in csoportok.Values)
        {
            // Goods-receipt items whose summed quantity is zero or below (e.g. +5 then -5) are
            // dropped; other types are kept whatever their quantity.
            if (string.Equals(tetel.BizonylatTipus, "bevetelezes", StringComparison.Ordinal) && tetel.Mennyiseg <= decimal.Zero)
                continue;
            // Amounts are computed from the summed quantity, not per row. Example: quantity 2, net
            // 10.5, gross 13.335 gives Netto 21.0000, Brutto 26.6700 and AfaOsszeg 5.6700.
            tetel.Netto = RegiSorOsszeg(tetel.Mennyiseg, tetel.NettoEgysegar);
            tetel.Brutto = RegiSorOsszeg(tetel.Mennyiseg, tetel.BruttoEgysegar);
            tetel.AfaOsszeg = RegiHivatalosErtek(tetel.Brutto - tetel.Netto);
            kesz.Add(tetel);
        }

        // Sorts by type (ordinal), then document id, order value, and product name (current
        // culture, case-insensitive). This order sets both the line numbers and the insert order.
        kesz = kesz
            .OrderBy(t => t.BizonylatTipus, StringComparer.Ordinal)
            .ThenBy(t => t.BizonylatId)
            .ThenBy(t => t.Sorrend)
            .ThenBy(t => t.TermekNev, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        string? aktualisBizonylat = null;
        var sorszam = 0;
        foreach (var tetel in kesz)
        {
            // The line number restarts whenever the type-and-id pair changes, e.g. three items of
            // invoice 7 get 1, 2, 3 and the next document starts again at 1.
            var bizonylatKulcs = tetel.BizonylatTipus + "|" + Szam(tetel.BizonylatId);
            if (!string.Equals(bizonylatKulcs, aktualisBizonylat, StringComparison.Ordinal))
            {
                aktualisBizonylat = bizonylatKulcs;
                sorszam = 0;
            }

            tetel.Sorszam = ++sorszam;
        }

        return kesz;
    }

    /// <summary>
    /// Only "FAD", after trimming and ignoring case, counts as reverse charge; null counts as not
    /// reverse charge.
    /// </summary>
    private static bool ForditottAfa(string? afaJelleg)
        => string.Equals((afaJelleg ?? "").Trim(), "FAD", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Collects the ids of rows whose "lezart" equals 1; a NULL id is added as 0.
    /// </summary>
    private static HashSet<int> LezartBizonylatok(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, string tablaNev, string idOszlop)
    {
        var eredmeny = new HashSet<int>();
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = "SELECT \"" + idOszlop + "\" FROM \"" + tablaNev + "\" WHERE \"lezart\" = 1;";
        using var olvasas = parancs.ExecuteReader();
        while (olvasas.Read()) eredmeny.Add((int)Egesz(olvasas, 0).GetValueOrDefault());
        return eredmeny;
    }

    /// <summary>
    /// Inserts one row per item in list order, with a running number from 1 used as both
    /// "__leltar_sorrend" and "bizonylat_tetel_id".
    /// </summary>
    private static void IrjaBizonylatTeteleket(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, List<BizonylatTetel> tetelek)
    {
        var sorrend = 1;
        foreach (var tetel in tetelek)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText =
                "INSERT INTO \"bizonylat_tetelek\" (\"__leltar_sorrend\", \"bizonylat_tetel_id\", \"bizonylat_tipus\", \"bizonylat_id\", \"sorszam\", \"termek_id\", " +
                "\"termek_nev\", \"me\", \"mennyiseg\", \"eredeti_brutto_egysegar\", \"netto_egysegar\", " +
                "\"brutto_egysegar\", \"afa\", \"afa_jelleg\", \"netto_sorosszeg\", \"afa_osszeg\", \"brutto_sorosszeg\", " +
                "\"arkulonbozet\", \"kedvezmeny_egyedi\", \"tetel_jelleg\") VALUES ($sorrend, $id, $tipus, $bizonylatId, $sorszam, " +
                "$termekId, $termekNev, $me, $mennyiseg, $eredetiAr, $nettoAr, $bruttoAr, $afa, $jelleg, $netto, " +
                "$afaOsszeg, $brutto, $ak, $kedv, $tetelJelleg);";
            parancs.Parameters.AddWithValue("$sorrend", sorrend);
            parancs.Parameters.AddWithValue("$id", sorrend);
            parancs.Parameters.AddWithValue("$tipus", tetel.BizonylatTipus);
            parancs.Parameters.AddWithValue("$bizonylatId", tetel.BizonylatId);
            parancs.Parameters.AddWithValue("$sorszam", tetel.Sorszam);
            parancs.Parameters.AddWithValue("$termekId", tetel.TermekId);
            parancs.Parameters.AddWithValue("$termekNev", tetel.TermekNev);
            parancs.Parameters.AddWithValue("$me", tetel.Me);
            parancs.Parameters.AddWithValue("$mennyiseg", Szovegge(tetel.Mennyiseg));
            // Goods-receipt items, and other items with a NULL or unparseable source value, get a
            // database NULL here.
            parancs.Parameters.AddWithValue("$eredetiAr", tetel.EredetiBruttoEgysegar.HasValue ? Szovegge(tetel.EredetiBruttoEgysegar.Value) : DBNull.Value);
            parancs.Parameters.AddWithValue("$nettoAr", Szovegge(tetel.NettoEgysegar));
            parancs.Parameters.AddWithValue("$bruttoAr", Szovegge(tetel.BruttoEgysegar));
            parancs.Parameters.AddWithValue("$afa", Szovegge(tetel.Afa));
            parancs.Parameters.AddWithValue("$jelleg", tetel.AfaJelleg ?? "");
            parancs.Parameters.AddWithValue("$netto", Szovegge(tetel.Netto));
            parancs.Parameters.AddWithValue("$afaOsszeg", Szovegge(tetel.AfaOsszeg));
            parancs.Parameters.AddWithValue("$brutto", Szovegge(tetel.Brutto));
            parancs.Parameters.AddWithValue("$ak", tetel.Arkulonbozet ? 1 : 0);
            parancs.Parameters.AddWithValue("$kedv", tetel.KedvezmenyEgyedi ? 1 : 0);
            parancs.Parameters.AddWithValue("$tetelJelleg", tetel.TetelJelleg);
            parancs.ExecuteNonQuery();
            sorrend++;
        }
    }

    /// <summary>
    /// For each delivery note and goods receipt that has at least one item, writes the sums of the
    /// item amounts. Documents without items keep NULL totals. The sums are not rounded again,
    /// since adding four-decimal values stays at four decimals.
    /// </summary>
    private static void BackfillSzallitolevelEsBevetelezesVegosszegeket(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, List<BizonylatTetel> tetelek)
    {
        var forrasok = new[]
        {
            new { Tabla = "szallitolevelek", Oszlop = "szallitolevel_id", Tipus = "szallitolevel" },
            new { Tabla = "bevetelezesek", Oszlop = "bevetelezes_id", Tipus = "bevetelezes" }
        };

        foreach (var forras in forrasok)
        {
            foreach (var csoport in tetelek.Where(t => string.Equals(t.BizonylatTipus, forras.Tipus, StringComparison.Ordinal)).GroupBy(t => t.BizonylatId))
            {
                using var parancs = kapcsolat.CreateCommand();
                parancs.Transaction = tranzakcio;
                parancs.CommandText =
                    "UPDATE \"" + forras.Tabla + "\" SET \"netto_vegosszeg\" = $netto, \"afa_vegosszeg\" = $afa, " +
                    "\"brutto_vegosszeg\" = $brutto WHERE \"" + forras.Oszlop + "\" = $id;";
                parancs.Parameters.AddWithValue("$netto", Szovegge(csoport.Sum(t => t.Netto)));
                parancs.Parameters.AddWithValue("$afa", Szovegge(csoport.Sum(t => t.AfaOsszeg)));
                parancs.Parameters.AddWithValue("$brutto", Szovegge(csoport.Sum(t => t.Brutto)));
                parancs.Parameters.AddWithValue("$id", csoport.Key);
                parancs.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// For receipts and invoices, VAT is derived from each row's stored header totals as gross
    /// minus net, and the payable amount comes from the gross total and the payment method.
    /// </summary>
    private static void BackfillFejlecAfaEsFizetendoOsszeget(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        string[] forrasok = ["nyugtak", "szamlak"];
        foreach (var tabla in forrasok)
        {
            var idOszlop = tabla == "nyugtak" ? "nyugta_id" : "szamla_id";
            // All rows are read and the reader is disposed before any UPDATE runs on the same
            // connection.
            var sorok = new List<(long Id, decimal Afa, decimal? Fizetendo)>();
            using (var parancs = kapcsolat.CreateCommand())
            {
                parancs.Transaction = tranzakcio;
                parancs.CommandText =
                    "SELECT \"" + idOszlop + "\", \"netto_vegosszeg\", \"brutto_vegosszeg\", \"fizetesi_mod\" FROM \"" + tabla + "\";";
                using var olvasas = parancs.ExecuteReader();
                while (olvasas.Read())
                {
                    var netto = Decimalis(olvasas, 1) ?? decimal.Zero;
                    var brutto = Decimalis(olvasas, 2) ?? decimal.Zero;
                    // A NULL id becomes 0, and NULL or unparseable totals count as 0, which gives
                    // a VAT of 0.
                    sorok.Add((Egesz(olvasas, 0) ?? 0, RegiHivatalosErtek(brutto - netto), FizetendoOsszeg(brutto, Szoveg(olvasas, 3))));
                }
            }

            foreach (var sor in sorok)
            {
                using var parancs = kapcsolat.CreateCommand();
                parancs.Transaction = tranzakcio;
                parancs.CommandText =
                    "UPDATE \"" + tabla + "\" SET \"afa_vegosszeg\" = $afa, \"fizetendo_osszeg\" = $fizetendo WHERE \"" + idOszlop + "\" = $id;";
                parancs.Parameters.AddWithValue("$afa", Szovegge(sor.Afa));
                parancs.Parameters.AddWithValue("$fizetendo", sor.Fizetendo.HasValue ? Szovegge(sor.Fizetendo.Value) : DBNull.Value);
                parancs.Parameters.AddWithValue("$id", sor.Id);
                parancs.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Cash rounds to the nearest 5, card or transfer to a whole unit, and any other method yields
    /// null. Examples: cash 1232.5 → 246.5 → 247 → 1235; cash 1232.4 → 1230; card 99.5 → 100.
    /// </summary>
    private static decimal? FizetendoOsszeg(decimal bizonylatiOsszeg, string? fizetesiMod)
    {
        var mod = (fizetesiMod ?? "").Trim();
        decimal kerekitesiEgyseg;
        if (string.Equals(mod, "keszpenz", StringComparison.OrdinalIgnoreCase)) kerekitesiEgyseg = 5m;
        else if (string.Equals(mod, "bankkartya", StringComparison.OrdinalIgnoreCase) || string.Equals(mod, "atutalas", StringComparison.OrdinalIgnoreCase)) kerekitesiEgyseg = 1m;
        else return null;
        return decimal.Round(bizonylatiOsszeg / kerekitesiEgyseg, 0, MidpointRounding.AwayFromZero) * kerekitesiEgyseg;
    }

    private static void NaplozEltereseket(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, List<BizonylatTetel> tetelek)
    {
        // Recomputed gross total per document, keyed by type and id like the numbering step, from
        // the items' Brutto values.
        var kepzett = tetelek
            .GroupBy(t => t.BizonylatTipus + "|" + Szam(t.BizonylatId))
            .ToDictionary(csoport => csoport.Key, csoport => csoport.Sum(t => t.Brutto), StringComparer.Ordinal);
        var sorrend = 1;
        // One local-time round-trip ("O") timestamp is shared by all difference rows written in
        // this run.
        var rogzitve = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);

        // Only receipts and invoices are compared; delivery-note and goods-receipt totals were
        // just written from the same items.
        var parok = new[]
        {
            new { Tabla = "nyugtak", Tipus = "nyugta", Oszlop = "nyugta_id" },
            new { Tabla = "szamlak", Tipus = "szamla", Oszlop = "szamla_id" }
        };
        foreach (var pár in parok)
        {
            var elteresek = new List<(int BizonylatId, decimal Tarolt, decimal Szamitott)>();
            using (var parancs = kapcsolat.CreateCommand())
            {
                parancs.Transaction = tranzakcio;
                parancs.CommandText = "SELECT \"" + pár.Oszlop + "\", \"brutto_vegosszeg\" FROM \"" + pár.Tabla + "\";";
                using var olvasas = parancs.ExecuteReader();
                while (olvasas.Read())
                {
                    var dokId = (int)Egesz(olvasas, 0).GetValueOrDefault();
                    var tarolt = Decimalis(olvasas, 1) ?? decimal.Zero;
                    // A document with no items gets a computed total of 0, so any nonzero stored
                    // total is logged.
                    var szamitott = kepzett.TryGetValue(pár.Tipus + "|" + Szam(dokId), out var osszeg) ? osszeg : decimal.Zero;
                    // Decimal equality ignores scale, so 127 and 127.0000 count as equal and are
                    // not logged.
                    if (tarolt != szamitott) elteresek.Add((dokId, tarolt, szamitott));
                }
            }

            foreach (var eltérés in elteresek)
            {
                using var írás = kapcsolat.CreateCommand();
                írás.Transaction = tranzakcio;
                írás.CommandText =
                    "INSERT INTO \"migracio_elteresek\" (\"__leltar_sorrend\", \"migracio_elteres_id\", \"rogzitve\", \"sema_verzio\", \"bizonylat_tipus\", \"bizonylat_id\", " +
                    "\"mezo\", \"tarolt_ertek\", \"szamitott_ertek\", \"kulonbseg\") VALUES ($sorrend, $id, $rogzitve, 29, $tipus, $bizonylatId, " +
                    "'brutto_vegosszeg', $tarolt, $szamitott, $kulonbseg);";
                írás.Parameters.AddWithValue("$sorrend", sorrend);
                írás.Parameters.AddWithValue("$id", sorrend);
                írás.Parameters.AddWithValue("$rogzitve", rogzitve);
                írás.Parameters.AddWithValue("$tipus", pár.Tipus);
                írás.Parameters.AddWithValue("$bizonylatId", eltérés.BizonylatId);
                írás.Parameters.AddWithValue("$tarolt", Szovegge(eltérés.Tarolt));
                írás.Parameters.AddWithValue("$szamitott", Szovegge(eltérés.Szamitott));
                // The difference is computed minus stored, e.g. stored 1270 and computed 1270.0001
                // give 0.0001.
                írás.Parameters.AddWithValue("$kulonbseg", Szovegge(eltérés.Szamitott - eltérés.Tarolt));
                írás.ExecuteNonQuery();
                // The running number continues across both tables rather than restarting per
                // table.
                sorrend++;
            }
        }
    }

    private static string Szam(long ertek) => ertek.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Decimal keeps its scale in text, so 127.0000 is written as "127.0000" with a dot separator.
    /// </summary>
    private static string Szovegge(decimal ertek) => ertek.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts the value to invariant text and parses it; NumberStyles.Any also accepts signs,
    /// thousands separators and exponents. Unparseable text returns null, which callers treat the
    /// same as NULL.
    /// </summary>
    private static decimal? Decimalis(SqliteDataReader olvasas, int index)
    {
        if (olvasas.IsDBNull(index)) return null;
        var szoveg = Convert.ToString(olvasas.GetValue(index), CultureInfo.InvariantCulture) ?? "";
        return decimal.TryParse(szoveg, NumberStyles.Any, CultureInfo.InvariantCulture, out var ertek) ? ertek : null;
    }

    /// <summary>
    /// NULL returns null; text that Convert.ToInt64 cannot parse throws, which stops the migration.
    /// </summary>
    private static long? Egesz(SqliteDataReader olvasas, int index)
    {
        return olvasas.IsDBNull(index) ? null : Convert.ToInt64(olvasas.GetValue(index), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// NULL returns an empty string, so callers never see null.
    /// </summary>
    private static string Szoveg(SqliteDataReader olvasas, int index)
    {
        return olvasas.IsDBNull(index) ? "" : Convert.ToString(olvasas.GetValue(index), CultureInfo.InvariantCulture) ?? "";
    }

    private static void Futtat(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, string parancsSzoveg)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = parancsSzoveg;
        parancs.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the column only when OszlopLetezik finds no column with that name, which keeps the step
    /// repeatable.
    /// </summary>
    private static void HozzaadOszlopot(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, string tablaNev, string oszlopNev, string tipusDefinicio)
    {
        if (OszlopLetezik(kapcsolat, tranzakcio, tablaNev, oszlopNev))
        {
            return;
        }

        Futtat(kapcsolat, tranzakcio, "ALTER TABLE \"" + tablaNev + "\" ADD COLUMN \"" + oszlopNev + "\" " + tipusDefinicio + ";");
    }

    private static bool OszlopLetezik(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, string tablaNev, string oszlopNev)
    {
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText = "SELECT 1 FROM pragma_table_info($tabla_nev) WHERE name = $oszlop_nev LIMIT 1;";
        parancs.Parameters.AddWithValue("$tabla_nev", tablaNev);
        parancs.Parameters.AddWithValue("$oszlop_nev", oszlopNev);
        return parancs.ExecuteScalar() != null;
    }
}
