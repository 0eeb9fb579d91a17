/*
 * Supports carrying data from a NAV incoming invoice into a receipt worksheet. The state fields
 * below are shared across the partial class. The helpers cut a serialized worksheet down to its
 * header values and make an independent copy of a product correction. They also build the active
 * takeover state from the selected receipt and the first-level link, show or hide the takeover
 * error banner, and compute the invoice totals. Those totals fall back to the worksheet's saved
 * totals only when the supplier and invoice number match. Package conversion is handed to
 * NavBevetelezesAdatatveteliKezelo after a package rule has been looked up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LELTAR.NAV;

namespace LELTAR_WPF;

partial class NavBejovoSzamlakNezet
{
    private NavBejovoSzamlakNezet.NavAtveteliAllapot ellenorzottNavAtvetel;
    private int arazasiFokuszKeres;
    private bool tomegesEgyeztetesFut;
    private bool tomegesSajatMentes;
    private long tomegesBemenetVerzio;
    private DispatcherTimer tomegesEgyeztetesIdozito;
    private DataSet tomegesKovetettAdatbazis;
    private long tomegesReszletRevizio;
    private bool tomegesMentesreVar;
    private DispatcherTimer automatikusJavitasMentesIdozito;
    private NavBejovoSzamlakNezet.TermekJavitas automatikusanMentendoJavitas;
    private DataSet automatikusMentesAdatbazis;
    private bool automatikusMentesVisszatoltesbol;
    private bool automatikusJavitasMentesFut;
    private string automatikusJavitasMentesHiba;
    private BevetelezesKerekitesJovahagyas elutasitottAutomatikusJovahagyas;
    private INotifyPropertyChanged halasztottBevetelezesiTetelNezet;
    private bool teljesTetelfrissitesFuggoben;
    private readonly Action<DataSet> forrasKapcsolatMentese;
    private readonly Action<DataSet> ujForrasMentese;
    private CancellationTokenSource forrasAdozoKereses;
    private (object Szamlak, object Forrasok, NavBejovoTarolo Tarolo, long Revizio)? szamlaJelolesBemenet;
    private (NavBejovoSzamlaListaSor Sor, LELTAR.NAV.NavBejovoSzamla Szamla) kivalasztottSzamlaJelolese;
    private int szamlaBesorolasVerzio;
    private bool forrasSzuroFrissites;
    private NavParositasSzuro aktivParositasSzuro;
    private (NavBevetelezesParositasTarolo Tarolo, int BevetelezesId, string SzamlaKulcs)? kovetettKeziKapcsolat;
    private readonly string listaNezetBeallitasFajlUt;
    private NavKategoriaFenyudvarAdorner kategoriaFenyudvar;
    private (DataRow, string)? elavultNavPiszkozat;
    private string navPiszkozatHiba;
    private string navPiszkozatMentesiHiba;
    private bool parosTetelKijeloles;
    private readonly string koltsegGyoker;
    private readonly Action<DataSet, bool> partnerMentes;
    private NavKoltsegTarolo koltsegTarolo;
    private NavKoltsegAllapot koltsegAllapot;
    private (object Szamlak, string Azonossag, long? Revizio)? koltsegJelolesBemenet;
    private readonly Action<DataSet> koltsegPotlasMentese;
    private Action<IEnumerable<BevetelezesTetelElem>> frissitDijMezoket;
    private readonly Action mentestKovetoFrissites;
    private bool masodikSzintEllenorzesEgyezik;
    private int? munkalapBevetelezesId;
    private string munkalapNavKulcs;
    private GridLength attekintoFoMagassag;
    private GridLength attekintoTetelMagassag;
    private Action munkalapBezarasa;
    private string nezetHatokor;
    private bool nezetMentesHatra;
    private bool reszletKijelolesVisszaallitas;
    private bool korabbiArparSorrendBeallitva;
    private readonly Func<string> adatbazisKulcsLekero;
    private readonly string kapcsolatokGyokere;
    private NavBevetelezesParositasTarolo parositasTarolo;
    private NavBevetelezesKapcsolatok kapcsolatok;
    private bool bevetelezesFrissites;
    private bool bizonylatKijelolesSzinkron;
    private int? varoBevetelezesId;
    /// <summary>
    /// Used as the supplier id when saved worksheet totals are matched in NavSzamlaVegosszegek.
    /// </summary>
    private int? bevetelezesTetelForras;
    private DataGridSorKozepreGorgeto datumGorgeto;
    private bool tetelSorrendFrissitesVar;
    private bool bevetelezesiTetelKeziRendezes;
    private (DataSet, int?) tetelRendezesForras;
    private object kapcsolatiJelolesSzamlasorok;
    private (object, string, int)? parositasOsszesitesBemenet;
    private const string BevetelezesiMennyisegOszlop = "Mennyiség";
    private bool szerkesztesRogzitese;
    private bool bizonylatValtasMentese;
    private const string BevetelezesiNettoArOszlop = "Nettó beszerzési ár";
    private const string BevetelezesiUjArOszlop = "Új bruttó eladási ár";
    private NavBejovoSzamlakNezet.NyitottSorSzerkeszto nyitottSorSzerkeszto;
    private (BevetelezesTetelElem Elem, NavBejovoSzamlakNezet.SorBevitel Bevitel, string[][] Cikkszamok)? osszezartSorBevitel;
    private NavBejovoSzamlakNezet.ArraVaroMentes arraVaroMentes;
    private NavBejovoSzamlakNezet.TermekJavitas termekJavitas;
    private NavBevetelezesKapcsolat tetelkotesEllenorzesLink;
    private bool termekJavitasMenteseFut;
    private NavBevetelezesParositasTarolo ugyletTarolo;
    private NavBevetelezesKapcsolatok ugyletAllapot;
    private int ugyletOlvasas;
    private CancellationTokenSource ugyletOlvasasMegszakitas;
    private string ugyletHiba;
    private NavBejovoSzamlakNezet.VonalkodSorvalasztas vonalkodSorvalasztas;
    private System.Windows.Controls.TextBlock vonalkodHozzarendelesUzenet;
    private System.Windows.Controls.WrapPanel vonalkodTermekMuveletek;
    private readonly Func<DataSet> forras;
    private readonly Action<DataSet> mentes;
    private readonly Func<LELTAR.NAV.NavSzamlaKivonat, LELTAR.NAV.NavKornyezet, CancellationToken, Task<LELTAR.NAV.NavBejovoSzamla>> reszletLekero;
    private DataSet adatbazis;
    /// <summary>
    /// The loaded NAV invoice. AktivNavAtvetel returns null while this is null, and the instance
    /// NavSzamlaVegosszegek overload reads its totals and document number.
    /// </summary>
    private LELTAR.NAV.NavBejovoSzamla szamla;
    /// <summary>
    /// Keyed by NAV line number and read through NavTetelKedvezmenye; it may be null.
    /// </summary>
    private IReadOnlyDictionary<int, (decimal?, decimal?)> szamlaKedvezmenyek;
    private CancellationTokenSource keres;
    private bool bezarva;
    private bool frissites;
    private NavBejovoTarolo tarolo;
    private bool hatterFut;

    /// <summary>
    /// Only these five names count, and the match is exact and case-sensitive, so every other
    /// property key is dropped by NavFejlecErtekek.
    /// </summary>
    private static bool NavFejlecMezo(string nev) =>
        nev is "Szamlaszam" or "SzamlaKelte" or "BeszallitoId" or "SzamlaVegosszegek" or "JarulekosKoltsegek";

    /// <summary>
    /// Builds a new dictionary from the entries whose key passes NavFejlecMezo; an input with no
    /// header keys gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, JsonElement> NavFejlecErtekek(Dictionary<string, JsonElement> adatok) =>
        adatok.Where(p => NavFejlecMezo(p.Key)).ToDictionary(p => p.Key, p => p.Value);

    /// <summary>
    /// Records the worksheet's properties as name/JsonElement pairs through the serializer, then
    /// keeps only the header subset.
    /// </summary>
    private static Dictionary<string, JsonElement> RogzitNavFejlecet(BevetelezesiMunkalapAdatok adatok) =>
        NavFejlecErtekek(MunkalapPiszkozatSzerializalo.RogzitTulajdonsagokat(adatok));

    /// <summary>
    /// Yields null both when no discount map is loaded and when the line number has no entry, so
    /// the caller cannot tell these cases apart.
    /// </summary>
    private (decimal?, decimal?)? NavTetelKedvezmenye(int sorszam) =>
        szamlaKedvezmenyek?.GetValueOrDefault(sorszam);

    /// <summary>
    /// Produces a correction whose row table and row maps can be changed without touching the
    /// original's table or maps.
    /// </summary>
    private static NavBejovoSzamlakNezet.TermekJavitas MasolJavitast(NavBejovoSzamlakNezet.TermekJavitas eredeti)
    {
        DataTable eredetiTabla = eredeti.Adatok.TetelTabla;
        // Clone copies only the schema. ImportRow then adds each row with its values, so the copy
        // owns new DataRow objects in the original order.
        DataTable tabla = eredetiTabla.Clone();
        foreach (DataRow sor in eredetiTabla.Rows)
            tabla.ImportRow(sor);

        var adatok = new BevetelezesiMunkalapAdatok(tabla);
        // The properties are carried over by a record/restore round trip through the serializer.
        // The draft key and both cost values are then copied directly from the original.
        MunkalapPiszkozatSzerializalo.VisszaallitTulajdonsagokat(
            adatok, MunkalapPiszkozatSzerializalo.RogzitTulajdonsagokat(eredeti.Adatok));
        adatok.PiszkozatKulcs = eredeti.Adatok.PiszkozatKulcs;
        adatok.JarulekosKoltsegek = eredeti.Adatok.JarulekosKoltsegek;
        adatok.MentettJarulekosKoltsegek = eredeti.Adatok.MentettJarulekosKoltsegek;

        var masolat = new NavBejovoSzamlakNezet.TermekJavitas(
            eredeti.NavKulcs, eredeti.Szamla, adatok, eredeti.ForrasUjjlenyomat);

        // A sorhivatkozások a másolt táblában ugyanazon a pozíción lévő sorra mutatnak.
        DataRow MasoltSor(DataRow sor) => tabla.Rows[eredetiTabla.Rows.IndexOf(sor)];

        // Each stored row is translated by position. For example, the original's row at index 3
        // becomes the copy's row at index 3. A row that is no longer in the original table has
        // index -1, and the row lookup then throws.
        foreach (var (sorszam, sor) in eredeti.Potlasok)
            masolat.Potlasok.Add(sorszam, MasoltSor(sor));
        foreach (var (sorszam, sor) in eredeti.AtvaltottSorok)
            masolat.AtvaltottSorok.Add(sorszam, MasoltSor(sor));
        foreach (var (sorszam, sor) in eredeti.ToroltSorok)
            masolat.ToroltSorok.Add(sorszam, MasoltSor(sor));
        // Code and barcode entries are added as they are, without the row remapping that the three
        // row maps need.
        foreach (var (sorszam, kodok) in eredeti.HozzaadottKodok)
            masolat.HozzaadottKodok.Add(sorszam, kodok);
        foreach (var (sorszam, vonalkodok) in eredeti.HozzaadottVonalkodok)
            masolat.HozzaadottVonalkodok.Add(sorszam, vonalkodok);
        // UnionWith fills the copy's line sets with every line number from the original's sets.
        masolat.KihagyottNavSorok.UnionWith(eredeti.KihagyottNavSorok);
        masolat.KezzelJavitottPotlasok.UnionWith(eredeti.KezzelJavitottPotlasok);
        return masolat;
    }

    /// <summary>
    /// Requires a first-level link, a selected receipt list row and a loaded invoice. If any of
    /// these is missing the result is null. Otherwise the state bundles the dataset, the receipt
    /// id, the receipt document's modified value, the link's NAV invoice key and the invoice.
    /// </summary>
    private NavBejovoSzamlakNezet.NavAtveteliAllapot AktivNavAtvetel()
    {
        NavBevetelezesKapcsolat elsoSzint = AktivElsoSzint();
        NavBevetelezesListaSor sor = bevetelezesLista.SelectedItem as NavBevetelezesListaSor;
        return elsoSzint is not null && sor is not null && szamla is not null
            ? new NavBejovoSzamlakNezet.NavAtveteliAllapot(
                adatbazis, sor.BevetelezesId, sor.Bizonylat.Modositva, elsoSzint.NavSzamlaKulcs, szamla)
            : null;
    }

    private void MutatNavAdatatveteliHibat(string hiba)
    {
        // A null or empty message clears the text and collapses the banner. Any other message is
        // shown after the fixed prefix sentence.
        navAdatatvetelHiba.Text = string.IsNullOrEmpty(hiba) ? "" : "NAV-adatok ellenőrzése szükséges. " + hiba;
        navAdatatvetelHiba.Visibility = string.IsNullOrEmpty(hiba)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Supplies the currently loaded invoice and the receipt item source id to the static overload.
    /// </summary>
    private LELTAR.Shared.BevetelezesSzamlaVegosszegek NavSzamlaVegosszegek(BevetelezesiMunkalapAdatok adatok)
        => NavSzamlaVegosszegek(adatok, szamla, bevetelezesTetelForras);

    internal static LELTAR.Shared.BevetelezesSzamlaVegosszegek NavSzamlaVegosszegek(
        BevetelezesiMunkalapAdatok adatok,
        LELTAR.NAV.NavBejovoSzamla szamla,
        int? forrasId)
    {
        // Starts from the net, VAT and gross totals of the invoice as completed by
        // BizonylatOsszesito; a net or gross value may still come out null.
        LELTAR.Szamlazas.ReszlegesBizonylatOsszegek osszegek =
            LELTAR.Szamlazas.BizonylatOsszesito.KiegeszitForrasOsszegeket(
                szamla.NettoOsszeg, szamla.AfaOsszeg, szamla.BruttoOsszeg, false);

        // A korábban mentett végösszeg csak ugyanannál a beszállítónál és számlaszámnál tölthető vissza.
        bool ugyanazon = adatok.MentettBeszallitoId == forrasId
                         && string.Equals(adatok.MentettSzamlaszam?.Trim(), szamla.Bizonylatszam?.Trim(),
                             StringComparison.OrdinalIgnoreCase);
        // Each of net and gross falls back to its saved value independently, and only if the
        // computed value is null and the invoice matches. Otherwise it stays null.
        return new(
            osszegek.Netto ?? (ugyanazon ? adatok.MentettSzamlaVegosszegek.Netto : null),
            osszegek.Brutto ?? (ugyanazon ? adatok.MentettSzamlaVegosszegek.Brutto : null));
    }

    /// <summary>
    /// Builds the package rule key from the NAV line and the product row, looks up the rule, and
    /// passes it to the handler together with the line's discount.
    /// </summary>
    private NavCsomagAtvaltas AtveteliCsomagvaltas(NavBejovoTetelSor nav, System.Data.DataRow sor, System.Data.DataRow termek,
        (decimal? Arany, decimal? Osszeg)? kedvezmeny) =>
        NavBevetelezesAdatatveteliKezelo.AtveteliCsomagvaltas(
            nav.Tetel, sor, KeresCsomagSzabalyt(CsomagSzabalyKulcs(nav, termek)), kedvezmeny);
}
