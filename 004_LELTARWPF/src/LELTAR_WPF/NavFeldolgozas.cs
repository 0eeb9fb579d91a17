/*
 * Builds a SHA-256 fingerprint of the NAV invoice data and the database rows that matching one
 * receipt to one supplier depends on, so a change in any of them yields a different key. The
 * constructor groups rows from several tables once. Rogzit collects values for one receipt and
 * supplier, sorts each collection ordinally so row order cannot change the result, and hashes the
 * serialized list. Kulcs adds the invoice's current link on top of that fingerprint.
 */
using LELTAR.NAV;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace LELTAR_WPF;

internal sealed class NavAutomatikusFuggosegIndex
{
    private readonly DataSet db;
    private readonly ILookup<int, DataRow> pillanatkepek;
    private readonly ILookup<int, DataRow> tranzakciok;
    private readonly ILookup<int, DataRow> cikkszamok;
    private readonly ILookup<int, DataRow> vonalkodSorok;
    private readonly ILookup<int, DataRow> forrasSorok;
    private readonly ILookup<string, (int TermekId, string Vonalkod)> vonalkodok;
    private readonly ILookup<string, DataRow> kodTulajdonosok;
    /// <summary>
    /// Caches each row's hash per DataRow instance, so a row is hashed only once for the lifetime
    /// of this index.
    /// </summary>
    private readonly Dictionary<DataRow, string> sorKulcsok = new();

    internal NavAutomatikusFuggosegIndex(DataSet db)
    {
        this.db = db;
        pillanatkepek = Sorok("bizonylat_tetelek").Where(r => r.Field<string>("bizonylat_tipus") == "bevetelezes").ToLookup(r => r.Field<int>("bizonylat_id"));
        // Transactions with a null kapcsolt_id are grouped under 0.
        tranzakciok = Sorok("tranzakciok").Where(r => string.Equals(r.Field<string>("kapcsolt_tipus"), "bevetelezes", StringComparison.OrdinalIgnoreCase)).ToLookup(r => r.Field<int?>("kapcsolt_id") ?? 0);
        cikkszamok = Sorok("termek_cikkszamok").ToLookup(r => r.Field<int>("termek_id"));
        // Keys are trimmed and matched case-insensitively, and a null code becomes the
        // empty-string key.
        kodTulajdonosok = cikkszamok.SelectMany(g => g).ToLookup(r => r.Field<string>("eredeti_cikkszam")?.Trim() ?? "", StringComparer.OrdinalIgnoreCase);
        vonalkodok = NavBejovoVonalkodFelismero.OlvasVonalkodokat(db).ToLookup(r => r.Kod, StringComparer.OrdinalIgnoreCase);
        vonalkodSorok = Sorok("vonalkod").Where(r => !r.IsNull("sorsz")).ToLookup(r => r.Field<int>("sorsz"));
        forrasSorok = Sorok("beforr").Where(r => !r.IsNull("sorsz")).ToLookup(r => r.Field<int>("sorsz"));
    }

    internal string Kulcs(NavAutomatikusSzamla nav, int bevetelezesId, int forrasId, NavBevetelezesKapcsolatok kapcsolatok)
        => Rogzit(nav, bevetelezesId, forrasId, kapcsolatok).Kapcsolattal(kapcsolatok);

    /// <summary>
    /// Returns the invoice key plus a hash over the link identity, raw XML, parsed invoice,
    /// supplier, receipt rows and every product row reachable from them.
    /// </summary>
    internal NavAutomatikusBemenetiLenyomat Rogzit(NavAutomatikusSzamla nav, int bevetelezesId, int forrasId, NavBevetelezesKapcsolatok kapcsolatok)
    {
        var ertekek = new List<string>
        {
            kapcsolatok.Azonossag,
            nav.Kivonat.NyersXml,
            JsonSerializer.Serialize(nav.Szamla),
            forrasId.ToString()
        };
        string navKulcs = NavBejovoTarolo.SzamlaKulcs(nav.Kivonat);
        var forrasIdk = BeszerzesiForrasAdoszamKezelo.Keres(db, nav.Szamla.BeszallitoAzonositoAdoszam);
        // Sorted so the order of the tax-number lookup result cannot alter the hash.
        ertekek.Add(JsonSerializer.Serialize(forrasIdk.OrderBy(id => id)));
        // A supplier that is not found contributes "" through SorKulcs.
        ertekek.Add(SorKulcs(Sorok("beszallitok").FirstOrDefault(r => r.Field<int>("beszallito_id") == forrasId)));
        ertekek.Add(SorKulcs(db.Tables["bevetelezesek"].Rows.Find(bevetelezesId)));
        DataRow[] bevetelezesSorok = pillanatkepek[bevetelezesId].Concat(tranzakciok[bevetelezesId]).ToArray();
        ertekek.AddRange(bevetelezesSorok.Select(SorKulcs).OrderBy(k => k, StringComparer.Ordinal));

        // Null product ids become 0 and are dropped with every other non-positive id.
        var ids = bevetelezesSorok.Select(r => r.Field<int?>("termek_id") ?? 0).Where(id => id > 0).ToHashSet();
        var kodok = nav.Szamla.Tetelek
            .SelectMany(t => t.SajatKodok.Concat(t.TermekKodok.Where(k => k.Fajta is "OTHER" or "BARCODE" or "GTIN").Select(k => k.Ertek)))
            .Select(k => k?.Trim() ?? "")
            .Where(NavBejovoTetelSor.AzonositoKod)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // For items without a usable own code, the supplier code is sought as a prefix of the
        // displayed name. A name like "ABC123 Csavar" matches key "ABC123" because the next
        // character is a space, while "ABC1234" does not match.
        foreach (var tetel in nav.Szamla.Tetelek.Where(t => !t.SajatKodok.Any(NavBejovoTetelSor.AzonositoKod)))
        {
            string nev = NavBejovoTetelSor.NevetMegjelenit(tetel.Nev).TrimStart();
            foreach (var g in kodTulajdonosok.Where(g => NavBejovoTetelSor.AzonositoKod(g.Key) && g.Any(r => r.Field<int?>("beszallito_id") is null || r.Field<int?>("beszallito_id") == forrasId) && nev.StartsWith(g.Key, StringComparison.OrdinalIgnoreCase) && (nev.Length == g.Key.Length || char.IsWhiteSpace(nev[g.Key.Length]) || nev[g.Key.Length] == ':')))
                kodok.Add(g.Key);
        }
        foreach (string kod in kodok)
        {
            // Only code owners for this supplier, or rows with no supplier, add products.
            foreach (var r in kodTulajdonosok[kod].Where(r => r.Field<int?>("beszallito_id") is null || r.Field<int?>("beszallito_id") == forrasId))
                ids.Add(r.Field<int>("termek_id"));
            foreach (var v in vonalkodok[kod]) ids.Add(v.TermekId);
        }
        // Ids are sorted so the set's enumeration order cannot change the hash.
        foreach (int id in ids.OrderBy(id => id))
        {
            ertekek.Add(id.ToString());
            ertekek.Add(SorKulcs(db.Tables["leltar"].Rows.Find(id)));
            ertekek.AddRange(cikkszamok[id].Where(r => r.Field<int?>("beszallito_id") is null || r.Field<int?>("beszallito_id") == forrasId).Concat(vonalkodSorok[id]).Concat(forrasSorok[id]).Select(SorKulcs).OrderBy(k => k, StringComparer.Ordinal));
        }
        // Only package rules for this supplier and for products already collected enter the hash.
        ertekek.Add(JsonSerializer.Serialize(kapcsolatok.CsomagSzabalyok.Where(s => s.Kulcs.ForrasId == forrasId && ids.Contains(s.Kulcs.TermekId))));
        return new NavAutomatikusBemenetiLenyomat(navKulcs, Hash(JsonSerializer.Serialize(ertekek)));
    }

    /// <summary>
    /// Detached and deleted rows are skipped everywhere.
    /// </summary>
    private IEnumerable<DataRow> Sorok(string nev) => db.Tables[nev].AsEnumerable().Where(r => r.RowState is not (DataRowState.Detached or DataRowState.Deleted));
    private string SorKulcs(DataRow? sor)
    {
        // Missing, detached or deleted rows all hash as "", which makes them indistinguishable
        // from each other.
        if (sor is null || sor.RowState is DataRowState.Detached or DataRowState.Deleted) return "";
        if (!sorKulcsok.TryGetValue(sor, out string? ertek))
            sorKulcsok[sor] = ertek = Hash(JsonSerializer.Serialize(sor.Table.Columns.Cast<DataColumn>().Where(c => sor.Table.TableName != "leltar" || c.ColumnName != "cikkszamok").Select(c => sor.IsNull(c) ? null : sor[c]).ToArray()));
        return ertek;
    }
    /// <summary>
    /// Yields 64 uppercase hex characters.
    /// </summary>
    private static string Hash(string ertek) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(ertek)));
}

internal sealed record NavAutomatikusBemenetiLenyomat(string NavKulcs, string Adatok)
{
    /// <summary>
    /// Appends the first link for this invoice key. When there is none, FirstOrDefault gives null
    /// and the suffix becomes "null".
    /// </summary>
    internal string Kapcsolattal(NavBevetelezesKapcsolatok kapcsolatok)
        => $"{Adatok}:{JsonSerializer.Serialize(kapcsolatok.Kapcsolatok.FirstOrDefault(k => k.NavSzamlaKulcs == NavKulcs))}";
}
internal sealed record NavAutomatikusElakadtPar(int BevetelezesId, int ForrasId, string Bemenet, string Oka);
