/*
 * Checks whether an invoice's entered net and gross totals match the totals computed from the
 * worksheet items plus additional costs, and returns a verdict, a message and, where needed, an
 * approval record. Ellenoriz first rejects additional-cost errors, total input errors and invalid
 * totals. It then builds the check rows with Sorok and compares the exact sums. If they differ, it
 * tries the rounding variants built from those rows and, as a last resort, an FAD-deviation search
 * to explain the difference. When the verdict depends on an approval record, the difference is
 * accepted only if the caller's stored KerekitesJovahagyas matches the newly built one through
 * Egyezik.
 */
using System;
using System.Data;
using System.Linq;

namespace LELTAR_WPF;
/// <summary>
/// Engedelyezett is the verdict and Uzenet the message to show. Jovahagyas carries the approval
/// record the stored approval is compared with, and stays null when no approval applies.
/// </summary>
internal sealed record BevetelezesSzamlaEllenorzes(bool Engedelyezett, string Uzenet, BevetelezesKerekitesJovahagyas Jovahagyas = null);

/// <summary>A hiányos vagy eltérő végösszegeket munkalap-állapottól elkülönülten értékeli.</summary>
internal static class BevetelezesSzamlaEllenorzo
{
    internal static BevetelezesSzamlaEllenorzes Ellenoriz(BevetelezesiMunkalapAdatok adatok, DataTable termekTabla = null)
    {
        // ── Járulékos költségek validálása ──────────────
        var jarulekErr = MunkalapUzletiLogika.BevetelezesJarulekosKoltsegHiba(adatok);
        if (!string.IsNullOrEmpty(jarulekErr))
            return new BevetelezesSzamlaEllenorzes(false, jarulekErr);

        if (!string.IsNullOrEmpty(adatok.SzamlaVegosszegBeviteliHiba))
            return new BevetelezesSzamlaEllenorzes(false, adatok.SzamlaVegosszegBeviteliHiba);

        // NAV-checked totals take precedence over the entered ones. If neither is present, an
        // all-null pair stands for two missing totals.
        var kulso = adatok.NavKihagyassalEllenorzottVegosszegek ?? adatok.SzamlaVegosszegek
            ?? new LELTAR.Shared.BevetelezesSzamlaVegosszegek(null, null);
        // True when at least one total is missing, including when both are.
        var egyike = kulso.Netto is null || kulso.Brutto is null;
        // True only if there is at least one non-deleted item and every non-deleted item has a
        // valid NAV source. An empty table gives false, so negative totals are then rejected.
        var elojelesNav = adatok.TetelTabla.Rows.Cast<DataRow>().Any(r => r.RowState != DataRowState.Deleted)
            && adatok.TetelTabla.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted)
                .All(r => LELTAR.Shared.BevetelezesNavForras.Ervenyes(r) is not null);
        // A null total passes. A present total fails if it is negative while elojelesNav is false,
        // or if its G29 invariant text (12.50 becomes "12.5") breaks the net-price decimal rule.
        bool ervenytelen(decimal? ertek) => ertek.HasValue
            && ((ertek < decimal.Zero && !elojelesNav)
                || !LELTAR.Szamlazas.BeviteliPontossag.ErvenyesTizedesszam(ertek.Value.ToString("G29", System.Globalization.CultureInfo.InvariantCulture), LELTAR.Szamlazas.BeviteliMezoosztaly.Nettoar));
        if (ervenytelen(kulso.Netto) || ervenytelen(kulso.Brutto))
            return new BevetelezesSzamlaEllenorzes(false, "A megadott számla-végösszegek nemnegatív, legfeljebb két tizedesjegyű összegek lehetnek.");
        try
        {
            var sorok = Sorok(adatok, termekTabla);
            // When an Excel import is in progress, the imported rows are summed instead of the
            // item table.
            var osszesen = adatok.ExcelImportAllapot == null
                ? MunkalapUzletiLogika.OsszesitBevetelezesiTeteleket(adatok.TetelTabla)
                : MunkalapUzletiLogika.OsszesitExcelBevetelezesiTeteleket(adatok.ExcelImportAllapot.Sorok);

            var jarulek = LELTAR.Shared.BevetelezesJarulekosKoltsegKezelo.Osszesit(adatok.JarulekosKoltsegek);
            // Item1 of the additional-cost summary is added to the net total and Item3 to the
            // gross total.
            var szamitottNetto = osszesen.NettoOsszesen + jarulek.Item1;
            var szamitottBrutto = osszesen.BruttoOsszesen + jarulek.Item3;

            // Local helper that builds an approval from the totals, the rows and the given
            // procedure name. The result is accepted only if a stored approval exists and matches
            // it; a null stored approval gives false.
            BevetelezesSzamlaEllenorzes KeziJovahagyas(string eljaras, string uzenet)
            {
                var keziJovahagyas = new BevetelezesKerekitesJovahagyas(kulso, sorok.ToArray(), eljaras);
                return new BevetelezesSzamlaEllenorzes(adatok.KerekitesJovahagyas?.Egyezik(keziJovahagyas) ?? false,
                    uzenet, keziJovahagyas);
            }

            // A null total never equals a decimal here, so a missing total always falls through to
            // the checks below.
            if (kulso.Netto == szamitottNetto && kulso.Brutto == szamitottBrutto)
                return new BevetelezesSzamlaEllenorzes(true, "A számla nettó és bruttó végösszege egyezik a tételek és járulékos költségek összegével.");

            // Difference is invoice minus computed: an invoice net of 1000 against a computed 998
            // reports a net difference of 2 Ft.
            var altalanos = "Eltérés (számla − számított): nettó "
                    + (kulso.Netto is decimal n ? Penz(n - szamitottNetto) : "nincs megadva")
                    + "; bruttó " + (kulso.Brutto is decimal b ? Penz(b - szamitottBrutto) : "nincs megadva") + ".";
            // At least one total is missing and every total that is given matches exactly, so only
            // a manual confirmation is required.
            if (egyike && (kulso.Netto is null || kulso.Netto == szamitottNetto)
                && (kulso.Brutto is null || kulso.Brutto == szamitottBrutto))
                return KeziJovahagyas("Kézi ellenőrzés hiányzó végösszeg mellett",
                    "A számla szerinti végösszegek megadása nem kötelező. Teljes gépi egyeztetés helyett jelöld, hogy a számlát ellenőrizted.");
            // Picks the first rounding variant that matches every total that is given; a missing
            // total matches any variant.
            var valtozatok = LELTAR.Szamlazas.BeszerzesiKerekitesEllenorzo.Valtozatok(sorok);
            var eljaras = valtozatok.FirstOrDefault(v => (kulso.Netto is null || v.Netto == kulso.Netto)
                && (kulso.Brutto is null || v.Brutto == kulso.Brutto))?.Eljaras;
            // If no variants come back, Min throws InvalidOperationException, and the catch below
            // turns that into the data-error message.
            var hatar = "Vizsgált kerekítések tartománya: nettó " + Penz(valtozatok.Min(v => v.Netto)) + " – "
                + Penz(valtozatok.Max(v => v.Netto)) + "; bruttó " + Penz(valtozatok.Min(v => v.Brutto)) + " – "
                + Penz(valtozatok.Max(v => v.Brutto)) + ".";
            if (eljaras is null)
            {
                // With a total missing there is nothing for the FAD search to test against, so the
                // result is rejected at once.
                if (egyike) return new BevetelezesSzamlaEllenorzes(false, altalanos
                    + "\nA megadott összeg nem vezethető le a vizsgált kerekítésekből. Javítsd vagy töröld a megadott ellenőrző összeget.");
                // Both totals are non-null here, because egyike is false on this path.
                var vizsgalat = LELTAR.Szamlazas.BeszerzesiFadElteresVizsgalo.Vizsgal(sorok,
                    kulso.Netto!.Value, kulso.Brutto!.Value);
                // Item positions are shown 1-based, together with the row identifier from Sorok.
                var fadTitle = vizsgalat.Talalat is null ? ""
                    : "\nLehetséges FAD-eltérés: " + string.Join(", ", vizsgalat.Talalat.SorIndexek.Select(i => (i + 1) + ". tétel (#" + sorok[i].Azonosito + ")"))
                    + "; együttes ÁFA-hatás " + Penz(vizsgalat.Talalat.AfaHatas) + ". Az ebből adódó bruttó tartomány "
                    + Penz(vizsgalat.Talalat.BruttoAlsoHatar) + " – " + Penz(vizsgalat.Talalat.BruttoFelsoHatar)
                    + ". Ez csak lehetséges magyarázat, nem bizonyíték; ellenőrizd a besorolást és a beszállító számláját.";
                if (vizsgalat.KeresesKorlatozott)
                    fadTitle += "\nA többtételes FAD-keresés elérte az erőforráskorlátot; nem teljes körű.";
                return new BevetelezesSzamlaEllenorzes(false, altalanos + "\n" + hatar + "\nA két végösszeg együtt nem vezethető le a vizsgált kerekítésekből. Ellenőrizd a számlát és a tételeket, az ÁFA/FAD-besorolást is." + fadTitle);
            }
            var jovahagyas = new BevetelezesKerekitesJovahagyas(kulso, sorok.ToArray(), eljaras);
            // Approval is required if a total is missing, an Excel import is active, there are no
            // live items, or any live item lacks a NAV source. Otherwise a derivable rounding is
            // accepted without approval.
            var adFelulir = egyike || adatok.ExcelImportAllapot != null || !adatok.TetelTabla.Rows.Cast<DataRow>().Any(r => r.RowState != DataRowState.Deleted)
                || adatok.TetelTabla.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted).Any(r => LELTAR.Shared.BevetelezesNavForras.Ervenyes(r) is null);
            return new BevetelezesSzamlaEllenorzes(!adFelulir || (adatok.KerekitesJovahagyas != null
                && adatok.KerekitesJovahagyas.Egyezik(jovahagyas)),
                altalanos + "\n" + hatar + "\nLevezethető eljárás: " + eljaras
                + "\nAz egyező kerekítési minta nem igazolja a számla helyességét. Csak ellenőrzés után fogadd el az eltérést.", jovahagyas);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or InvalidOperationException or OverflowException)
        {
            // Parse, cast and overflow errors from Sorok or the summing, and an empty Min/Max, all
            // end up as this one message.
            return new BevetelezesSzamlaEllenorzes(false,
                "A végösszegek ellenőrzéséhez javítsd a hiányos vagy túl nagy tételadatokat.");
        }
    }

    /// <summary>
    /// Builds the check rows in a fixed order: product items, from the table or the Excel import,
    /// flagged true; then additional-cost document rows; then NAV-filled fees, both flagged false.
    /// Row indexes in the FAD result refer to this order.
    /// </summary>
    private static System.Collections.Generic.List<LELTAR.Szamlazas.BeszerzesiEllenorzoSor> Sorok(
        BevetelezesiMunkalapAdatok adatok, DataTable termekek)
    {
        var sorok = new System.Collections.Generic.List<LELTAR.Szamlazas.BeszerzesiEllenorzoSor>();
        if (adatok.ExcelImportAllapot == null)
            foreach (DataRow sor in adatok.TetelTabla.Rows)
            {
                // Deleted rows are skipped because reading their fields throws
                // DeletedRowInaccessibleException.
                if (sor.RowState == DataRowState.Deleted)
                    continue;
                var afa = Convert.ToDecimal(sor["Áfa"]);
                var fad = Convert.ToBoolean(sor["FAD"]);
                // An FAD item entered with 0% VAT takes the product master's rate; an FAD item
                // with a nonzero rate keeps its own.
                if (fad && afa == 0M)
                    afa = TorzsAfa(termekek, Convert.ToInt32(sor["termek_id"]), afa);
                sorok.Add(new LELTAR.Szamlazas.BeszerzesiEllenorzoSor(Convert.ToDecimal(sor["Mennyiség"]),
                    Convert.ToDecimal(sor["Nettó beszerzési ár"]), afa, fad,
                    Convert.ToString(sor["termek_id"]), true));
            }

        else
            foreach (var sor in adatok.ExcelImportAllapot.Sorok)
            {
                // Any unparsable Excel field throws FormatException, which Ellenoriz catches.
                if (!ExcelBevetelezesImportKezelo.TryDecimal(sor.Mennyiseg, out var menny)
                    || !ExcelBevetelezesImportKezelo.TryDecimal(sor.NettoBeszerzesiAr, out var netto)
                    || !ExcelBevetelezesImportKezelo.TryAfa(sor.Afa, out var afa, out var fad))
                    throw new FormatException();
                // For Excel rows, every FAD item with a product id consults the import database's
                // "leltar" table, whatever its parsed rate.
                if (fad && sor.TermekId != null)
                    afa = TorzsAfa(adatok.ExcelImportAllapot.Adatbazis?.Tables["leltar"], sor.TermekId.Value, afa);
                sorok.Add(new LELTAR.Szamlazas.BeszerzesiEllenorzoSor(menny, netto, afa, fad, sor.TermekId?.ToString() ?? "", true));
            }
        foreach (var tetel in LELTAR.Shared.BevetelezesJarulekosKoltsegKezelo.BizonylatiSorok(adatok.JarulekosKoltsegek, 2))
            sorok.Add(new LELTAR.Szamlazas.BeszerzesiEllenorzoSor(1M, tetel.NettoEgysegar, tetel.Afa, false, tetel.TermekNev, false));
        foreach (var nav in adatok.JarulekosKoltsegek.NavPotoltDijak)
            sorok.Add(new LELTAR.Szamlazas.BeszerzesiEllenorzoSor(1M, nav.Netto, nav.AfaSzazalek, false, nav.Nev, false));
        return sorok;
    }

    private static string Penz(decimal ertek) =>
        LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(ertek) + " Ft";

    /// <summary>
    /// Finds the product by primary key and returns its master VAT rate only if the row exists, the
    /// rate parses and the flag comes back false. In every other case, including a null table, it
    /// returns alap.
    /// </summary>
    private static decimal TorzsAfa(DataTable termekek, int id, decimal alap)
    {
        var sor = termekek?.Rows.Find(id);
        return sor != null && ExcelBevetelezesImportKezelo.TryAfa(Convert.ToString(sor["afa"]), out var afa, out var hiba) && !hiba ? afa : alap;
    }
}
