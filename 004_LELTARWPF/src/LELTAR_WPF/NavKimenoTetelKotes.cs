/*
 * Holds the editable state of one outgoing NAV invoice line while the user binds it to a local
 * product and quantity for stock settlement. TermeketValaszt, MennyisegSzoveg and Torol change the
 * row only while it is editable. Engedelyez locks or unlocks it from outside. BetoltMentettet and
 * RogzitettValasztastZarol mark it saved, and nothing here clears Mentett again, so editing ends
 * for good. TryValasztas validates the state into a selection keyed by the NAV line's Sorszam, and
 * every change raises one PropertyChanged so the computed flags and labels refresh together.
 */
namespace LELTAR_WPF;

using System.ComponentModel;

using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using System;
using System.Data;
using System.Globalization;

/// <summary>
/// Kimenő NAV-számlatétel helyi termék- és mennyiségválasztásának állapota
/// a készletelszámoláshoz.
/// </summary>
internal sealed class NavKimenoTetelKotes : INotifyPropertyChanged
{
    /// <summary>
    /// The NAV line supplies the default quantity and unit in TermeketValaszt and the line number
    /// in TryValasztas.
    /// </summary>
    private readonly NavBejovoTetel _forras;
    /// <summary>
    /// Raw user text, which is only validated and parsed in TryValasztas.
    /// </summary>
    private string _mennyiseg = "";
    private bool _engedelyezett = true;

    internal NavKimenoTetelKotes(NavBejovoTetel forras)
    {
        _forras = forras;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public int? TermekId { get; private set; }
    public string TermekNev { get; private set; } = "";
    public string Mertekegyseg { get; private set; } = "";
    public bool Mentett { get; private set; }
    /// <summary>
    /// Both the external lock and the saved state block editing, and every mutating guard below
    /// goes through this.
    /// </summary>
    public bool Szerkesztheto => _engedelyezett && !Mentett;
    public bool Torolheto => Szerkesztheto && TermekId.HasValue;
    public bool MennyisegSzerkesztheto => Szerkesztheto && TermekId.HasValue;
    public string TermekGombFelirat => TermekId.HasValue
        ? TermekNev
        : "Termék választása";

    public string Allapot
    {
        get
        {
            if (Mentett)
                return "Készlet elszámolva";
            if (TermekId is null)
                return "";
            return string.IsNullOrWhiteSpace(_mennyiseg)
                ? "Add meg a helyi mennyiséget."
                : "Még nincs mentve";
        }
    }

    public string MennyisegSzoveg
    {
        get => _mennyiseg;
        set
        {
            // Null is stored as empty. Unchanged text or a locked row is ignored, so no
            // notification fires.
            if (!Szerkesztheto || _mennyiseg == (value ?? ""))
                return;
            _mennyiseg = value ?? "";
            Valtozott();
        }
    }

    /// <summary>
    /// Zárolja vagy visszaengedélyezi a tétel szerkesztését.
    /// </summary>
    internal void Engedelyez(bool ertek)
    {
        if (_engedelyezett == ertek)
            return;
        _engedelyezett = ertek;
        Valtozott();
    }

    /// <summary>
    /// Beállítja a kiválasztott terméket. Ha a mértékegység változik, és a NAV-tétel
    /// mértékegysége megegyezik a termékével, a NAV-tétel pozitív mennyiségét veszi át,
    /// különben üresre állítja a mennyiséget.
    /// </summary>
    internal void TermeketValaszt(DataRow? termek)
    {
        // Calls on a locked row are ignored, as are detached or deleted rows.
        if (!Szerkesztheto || termek is null || termek.RowState is DataRowState.Detached or DataRowState.Deleted)
            return;

        var termekMe = Convert.ToString(termek["me"]);
        // This is computed before the fields are overwritten. It is true only when a product was
        // already chosen with the same unit text, and in that case the typed quantity is kept.
        bool azonosTermek = TermekId.HasValue && Mertekegyseg == termekMe;
        TermekId = Convert.ToInt32(termek["azonosito"]);
        TermekNev = Convert.ToString(termek["nev"])!;
        Mertekegyseg = termekMe!;
        // If the NAV line is 5 units and its unit key matches the product's, the quantity becomes
        // the formatted 5. A missing, zero or negative NAV quantity, an empty source key, or
        // differing keys leave the quantity empty for the user to type.
        if (!azonosTermek)
        {
            var forrasMe = NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(_forras.Mertekegyseg);
            var termekMeKulcs = NavSzamlaXmlKeszito.MennyisegiEgysegKulcsa(termekMe);
            _mennyiseg = forrasMe.Length > 0
                && forrasMe == termekMeKulcs
                && _forras.Mennyiseg is { } forrasMennyiseg && forrasMennyiseg > 0
                ? PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(forrasMennyiseg)
                : "";
        }
        Valtozott();
    }

    internal bool TryValasztas(out NavKimenoTermekValasztas? valasztas, out string? hiba)
    {
        valasztas = null;
        hiba = "";
        if (TermekId is null)
        {
            hiba = "Válassz terméket.";
            return false;
        }
        // Checks run in this order: product, quantity format, positivity, unit. hiba holds the
        // first failure, and a normalized quantity of 0 fails the positivity check.
        if (!MunkalapUzletiLogika.TryNormalizalMennyisegBevitelt(_mennyiseg, out var mennyisegKulcs, out hiba))
            return false;
        // The normalized key is parsed with the invariant culture.
        var mennyiseg = decimal.Parse(mennyisegKulcs, CultureInfo.InvariantCulture);
        if (mennyiseg <= 0)
        {
            hiba = "A helyi készletmennyiség legyen pozitív.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(Mertekegyseg))
        {
            hiba = "A választott termék mértékegysége hiányzik.";
            return false;
        }
        valasztas = new NavKimenoTermekValasztas(_forras.Sorszam, TermekId.Value, mennyiseg, Mertekegyseg);
        return true;
    }

    /// <summary>
    /// Clears product, unit and quantity, so Allapot becomes empty again. Ignored once the row is
    /// locked or saved.
    /// </summary>
    internal void Torol()
    {
        if (!Szerkesztheto)
            return;
        TermekId = null;
        TermekNev = Mertekegyseg = _mennyiseg = "";
        Valtozott();
    }

    internal void BetoltMentettet(NavKimenoMentettTetel mentett, string? termekNev)
    {
        TermekId = mentett.TermekId;
        // Without a name the label falls back to the id, so id 42 shows as #42.
        TermekNev = string.IsNullOrWhiteSpace(termekNev) ? "#" + mentett.TermekId : termekNev;
        Mertekegyseg = mentett.Mertekegyseg;
        _mennyiseg = PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(mentett.Mennyiseg);
        Mentett = true;
        Valtozott();
    }

    /// <summary>
    /// Marks the row saved with the recorded product, unit and quantity, after which Szerkesztheto
    /// stays false.
    /// </summary>
    internal void RogzitettValasztastZarol(NavKimenoTermekValasztas valasztas)
    {
        TermekId = valasztas.TermekId;
        Mertekegyseg = valasztas.Mertekegyseg;
        _mennyiseg = PenzugyiSzabalyok.FormazMennyisegetMegjelenitesre(valasztas.Mennyiseg);
        Mentett = true;
        Valtozott();
    }

    /// <summary>
    /// A null property name tells WPF bindings that every property changed, which also refreshes
    /// the derived ones.
    /// </summary>
    private void Valtozott() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
