/*
 * Keeps the one local issuer record in a DataSet table with fixed row id 1. BiztositTablat creates
 * the table if it is missing, and Ir expects that table to exist. Olvas reads the row into
 * KozosCegAdatok and rejects incomplete or inconsistent data. Ir checks the input, requires the
 * tax base and revision to match the stored row, then rewrites every column and increments the
 * revision.
 */
using System.Data;
using System.Text.RegularExpressions;

namespace LELTAR.Shared;

/// <summary>
/// A LELTÁR számítógép-helyi saját adatbázisa: csak azt a kibocsátót
/// tárolja, akinek a gépén a szoftver fut.
/// </summary>
public static class LeltarKibocsatoAdatbazis {
    public const string TablaNev = "kibocsato";
    public const int SorId = 1;

    /// <summary>
    /// Ir's ItemArray depends on this order: id, then these columns, then revizio.
    /// </summary>
    static readonly string[] SzovegOszlopok = ["adotorzs", "nev", "adoszam", "iranyitoszam", "varos", "cim", "bankszamla", "orszag", "telefon", "email", "kozos_ceg_id"];

    internal static void BiztositTablat(DataSet adatbazis) {
        // Calling it again leaves an existing table unchanged.
        if (adatbazis.Tables.Contains(TablaNev)) return;
        var tabla = new DataTable(TablaNev);
        tabla.PrimaryKey = [tabla.Columns.Add("id", typeof(int))];
        foreach (string oszlop in SzovegOszlopok) tabla.Columns.Add(oszlop, typeof(string));
        tabla.Columns.Add("revizio", typeof(int));
        adatbazis.Tables.Add(tabla);
    }

    /// <summary>
    /// Returns "" for anything that is not a valid tax number; callers treat an empty result as
    /// invalid. For example, "12345678" returns "12345678".
    /// </summary>
    public static string Adotorzs(string adoszam) {
        Match illeszkedes = Regex.Match(adoszam?.Trim() ?? "", @"\A([0-9]{8})(?:-[1-5]-[0-9]{2})?\z");
        return illeszkedes.Success ? illeszkedes.Groups[1].Value : "";
    }

    public static KozosCegAdatok Olvas(DataSet adatbazis) {
        DataTable tabla = adatbazis?.Tables[TablaNev];
        // Null means no issuer has been saved yet.
        if (tabla is null || tabla.Rows.Count == 0) return null;
        // More than one row, or a single row whose id is not 1, counts as damage.
        if (tabla.Rows.Count != 1 || tabla.Rows.Find(SorId) is not { } sor) throw new InvalidDataException("Pontosan egy rögzített kibocsátó tartozhat egy LELTÁR-adatbázishoz.");
        string Szoveg(string nev) => sor.Field<string>(nev) ?? "";
        // An unparsable kozos_ceg_id becomes Guid.Empty. A missing revizio becomes 0, which the
        // check below rejects.
        var adat = new KozosCegAdatok(
            Guid.TryParse(Szoveg("kozos_ceg_id"), out Guid cegId) ? cegId : Guid.Empty,
            Szoveg("nev"), Szoveg("adoszam"), Szoveg("iranyitoszam"), Szoveg("varos"), Szoveg("cim"),
            Szoveg("bankszamla"), Szoveg("orszag"), Szoveg("telefon"), Szoveg("email"), sor.Field<int?>("revizio") ?? 0);
        string adotorzs = Adotorzs(adat.Adoszam);
        // The stored adotorzs column must equal the base recomputed from adoszam.
        if (adotorzs.Length == 0 || adotorzs != Szoveg("adotorzs") || adat.Revizio < 1 || string.IsNullOrWhiteSpace(adat.Nev) || string.IsNullOrWhiteSpace(adat.Iranyitoszam) || string.IsNullOrWhiteSpace(adat.Varos) || string.IsNullOrWhiteSpace(adat.Cim))
            throw new InvalidDataException("A helyi kibocsátó adatai hiányosak vagy sérültek.");
        return adat;
    }

    public static void Ir(DataSet adatbazis, KozosCegAdatok adat) {
        ArgumentNullException.ThrowIfNull(adat);
        // Reading first also validates the existing row, so a damaged row throws before any write.
        KozosCegAdatok regi = Olvas(adatbazis);
        string adotorzs = Adotorzs(adat.Adoszam);
        if (adotorzs.Length == 0 || string.IsNullOrWhiteSpace(adat.Nev) || string.IsNullOrWhiteSpace(adat.Iranyitoszam) || string.IsNullOrWhiteSpace(adat.Varos) || string.IsNullOrWhiteSpace(adat.Cim))
            throw new ArgumentException("Érvényes adószám, cégnév és cím megadása szükséges.");
        if (regi is not null && Adotorzs(regi.Adoszam) != adotorzs) throw new InvalidOperationException("A LELTÁR-adatbázis adótörzsszáma már rögzített.");
        // A first save must carry 0; later saves must carry the stored revision. For example,
        // stored 2 and adat.Revizio 2 writes 3.
        if ((regi?.Revizio ?? 0) != adat.Revizio) throw new InvalidOperationException("A helyi cégadatok megváltoztak. Nyisd meg újra az adatlapot.");
        DataTable tabla = adatbazis.Tables[TablaNev];
        // A new row is attached to the table only when none existed before.
        DataRow sor = tabla.Rows.Find(SorId) ?? tabla.NewRow();
        sor.ItemArray = [SorId, adotorzs, adat.Nev.Trim(), adat.Adoszam.Trim(), adat.Iranyitoszam.Trim(), adat.Varos.Trim(), adat.Cim.Trim(), adat.Bankszamla?.Trim() ?? "", adat.Orszag?.Trim() ?? "", adat.Telefon?.Trim() ?? "", adat.Email?.Trim() ?? "", adat.Azonosito == Guid.Empty ? "" : adat.Azonosito.ToString("N"), checked((int)(adat.Revizio + 1))];
        if (regi is null) tabla.Rows.Add(sor);
    }
}
