/*
 * Tests the file handover between the invoicing side and inventory. OfflineSzamlaAtadas writes and
 * reads movement and product-list files under Gyoker, OfflineSzamlaKeszletAtvetel books a movement
 * against stock and then calls a save callback, and OfflineSzallitolevelAtadas handles delivery
 * notes and their acknowledgements. Every movement here is bound to the issuer pair Hatokor and
 * Adotorzs. Corrections point to their original through MozgasLenyomat and a sequence number, and
 * they are refused if they arrive before it. Booking is checked for idempotence, stock and FIFO
 * value, and rollback when the save fails; files are checked against renaming, tampering and
 * rewriting with other content.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR.Tests;

public sealed class OfflineAtadasTests : IDisposable
{
    private const string Adotorzs = "12345678";
    private static readonly string Hatokor = new('a', 64);
    private static readonly DateTime Kelt = new(2024, 3, 1);
    private readonly TesztAdatbazis teszt = new();
    /// <summary>
    /// The handover root lies inside the test's own folder, so each test writes to separate files.
    /// </summary>
    private string Gyoker => Path.Combine(teszt.Mappa, "Szamlazo-atadas");

    public void Dispose() => teszt.Dispose();

    /// <summary>
    /// Ten units of product 1 received once; the FIFO test's 9 × 1000 net value rests on this
    /// receipt's cost.
    /// </summary>
    private static DataSet TizDarabKeszlettel()
    {
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 10m);
        TesztAdatbazis.Bevetelezes(db, 1, new DateTime(2024, 1, 10));
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, new DateTime(2024, 1, 10), 10m, 1000m);
        return db;
    }

    /// <summary>
    /// One movement with a single line of product 1; quantity, number and document type vary per
    /// test.
    /// </summary>
    private static OfflineSzamlaMozgas Szamla(decimal mennyiseg = 2m, string szam = "SZLA-2024-1",
        OfflineBizonylatTipus tipus = OfflineBizonylatTipus.Szamla) =>
        new(Hatokor, Adotorzs, szam, Kelt, [new OfflineMozgasTetel(1, 1, mennyiseg, "db")], tipus);

    private static OfflineSzamlaMozgas Korrekcio(OfflineSzamlaMozgas eredeti, OfflineBizonylatTipus tipus, int sorszam,
        string szam, params OfflineMozgasTetel[] tetelek)
    {
        // A correction takes its date from Kelt plus sorszam days and names its original by the
        // MozgasLenyomat hash and the sequence number.
        var mozgas = new OfflineSzamlaMozgas(Hatokor, Adotorzs, szam, Kelt.AddDays(sorszam), tetelek, tipus,
            KorrekcioSorszam: sorszam, EredetiMozgasSha256: OfflineSzamlaAtadas.MozgasLenyomat(eredeti));
        // Receipts (Nyugta) are referenced through the EredetiNyugta fields, and every other type
        // through the EredetiSzamla fields.
        return eredeti.Tipus == OfflineBizonylatTipus.Nyugta
            ? mozgas with { EredetiNyugtaszam = eredeti.Szamlaszam, EredetiNyugtaKelte = eredeti.SzamlaKelte }
            : mozgas with { EredetiSzamlaszam = eredeti.Szamlaszam, EredetiSzamlaKelte = eredeti.SzamlaKelte };
    }

    /// <summary>Úgy veszi át az átadófájlt, ahogy a program: beolvasás, könyvelés, mentés jelzése.</summary>
    private static int Atvesz(DataSet db, string fajl, out bool mentve)
    {
        // mentes is set only if Atvesz invokes the callback, so mentve tells whether the booking
        // reached the save step.
        bool mentes = false;
        int tetelek = OfflineSzamlaKeszletAtvetel.Atvesz(db, OfflineSzamlaAtadas.MozgasOlvas(fajl), Hatokor, Adotorzs, () => mentes = true);
        mentve = mentes;
        return tetelek;
    }

    [Fact]
    public void Szamlazo_szamlaja_fajlon_at_egyszer_vonja_le_a_keszletet()
    {
        DataSet db = TizDarabKeszlettel();
        OfflineSzamlaAtadas.MozgasIr(Szamla(), Gyoker);
        string fajl = Assert.Single(OfflineSzamlaAtadas.MozgasFajlok(Hatokor, Adotorzs, Gyoker));

        Assert.Equal(1, Atvesz(db, fajl, out bool mentve));
        Assert.True(mentve);
        // Taking the same file again books nothing and skips saving: 0 items, with mentve false.
        Assert.Equal(0, Atvesz(db, fajl, out bool ujraMentve));
        Assert.False(ujraMentve);

        DataSet visszatoltott = teszt.MentEsBetolt(db);
        // 10 − 2 = 8 units remain after the round trip, with one outgoing-stock item row.
        Assert.Equal(8m, visszatoltott.Tables["leltar"]!.Rows[0]["mennyi"]);
        Assert.Null(KeszletInvariansKezelo.KeresHibat(visszatoltott));
        Assert.Single(visszatoltott.Tables[NavKimenoKeszletKezelo.TetelTabla]!.Rows.Cast<DataRow>());
    }

    [Theory]
    [InlineData(OfflineBizonylatTipus.Szamla, OfflineBizonylatTipus.SzamlaVisszaru, OfflineBizonylatTipus.SzamlaSztorno)]
    [InlineData(OfflineBizonylatTipus.Nyugta, OfflineBizonylatTipus.NyugtaVisszaru, OfflineBizonylatTipus.NyugtaSztorno)]
    public void Visszaru_majd_tetel_nelkuli_sztorno_lezarja_a_korrekcios_lancot(
        OfflineBizonylatTipus tipus, OfflineBizonylatTipus visszaru, OfflineBizonylatTipus sztorno)
    {
        DataSet db = TizDarabKeszlettel();
        OfflineSzamlaMozgas eredeti = Szamla(tipus: tipus);
        OfflineSzamlaAtadas.MozgasIr(eredeti, Gyoker);
        // A return of the full 2 units as correction 1, then correction 2 as a storno with no
        // items.
        OfflineSzamlaAtadas.MozgasIr(Korrekcio(eredeti, visszaru, 1, "SZLA-2024-2",
            new OfflineMozgasTetel(1, 1, 2m, "db")), Gyoker);
        OfflineSzamlaAtadas.MozgasIr(Korrekcio(eredeti, sztorno, 2, "SZLA-2024-3"), Gyoker);
        var mentesek = new List<bool>();

        // The loop only succeeds if MozgasFajlok yields the original before its corrections,
        // because a correction taken first throws, as a later test shows.
        foreach (string fajl in OfflineSzamlaAtadas.MozgasFajlok(Hatokor, Adotorzs, Gyoker))
        {
            Atvesz(db, fajl, out bool mentve);
            mentesek.Add(mentve);
        }

        Assert.Equal([true, true, true], mentesek);
        // 10 − 2 + 2 = 10, so the item-less storno changes no stock; each of the three documents
        // still gets its own header row.
        Assert.Equal(10m, db.Tables["leltar"]!.Rows[0]["mennyi"]);
        Assert.Equal(3, db.Tables[NavKimenoKeszletKezelo.FejlecTabla]!.Rows.Count);
        // A further return after the storno is refused, so the storno closes the chain.
        var kesoiVisszaru = Korrekcio(eredeti, visszaru, 3, "SZLA-2024-4", new OfflineMozgasTetel(1, 1, 1m, "db"));
        Assert.Throws<InvalidOperationException>(() =>
            OfflineSzamlaKeszletAtvetel.Atvesz(db, kesoiVisszaru, Hatokor, Adotorzs, () => { }));
    }

    [Theory]
    [InlineData(OfflineBizonylatTipus.Szamla, OfflineBizonylatTipus.SzamlaVisszaru)]
    [InlineData(OfflineBizonylatTipus.Nyugta, OfflineBizonylatTipus.NyugtaVisszaru)]
    public void Atvett_visszaru_az_eredeti_eladas_FIFO_retegebe_kerul_vissza(OfflineBizonylatTipus tipus, OfflineBizonylatTipus visszaru)
    {
        DataSet db = TizDarabKeszlettel();
        OfflineSzamlaMozgas eredeti = Szamla(mennyiseg: 4m, tipus: tipus);
        OfflineSzamlaKeszletAtvetel.Atvesz(db, eredeti, Hatokor, Adotorzs, () => { });
        OfflineSzamlaKeszletAtvetel.Atvesz(db, Korrekcio(eredeti, visszaru, 1, "SZLA-2024-2",
            new OfflineMozgasTetel(1, 1, 3m, "db")), Hatokor, Adotorzs, () => { });

        // 4 sold and 3 returned leave 9 units; no data gaps and a net value of 9 × 1000 mean the
        // returned units are valued at the original receipt's cost.
        FifoKeszletJelentes jelentes = FifoKeszletJelentesKezelo.Szamol(FifoKeszletAdatKeszito.Keszit(teszt.MentEsBetolt(db)));

        Assert.Empty(jelentes.Termekek[0].Adathianyok);
        Assert.Equal(9m * 1000m, jelentes.NettoErtek);
    }

    [Fact]
    public void Korrekcio_az_eredeti_szamla_atvetele_elott_elutasitva_es_nem_modosit()
    {
        DataSet db = TizDarabKeszlettel();
        OfflineSzamlaMozgas visszaru = Korrekcio(Szamla(), OfflineBizonylatTipus.SzamlaVisszaru, 1, "SZLA-2024-2",
            new OfflineMozgasTetel(1, 1, 2m, "db"));

        var hiba = Assert.Throws<InvalidOperationException>(() =>
            OfflineSzamlaKeszletAtvetel.Atvesz(db, visszaru, Hatokor, Adotorzs, () => { }));

        // Nothing changes: stock stays 10 and only the receipt transaction exists.
        Assert.Equal("Először az eredeti SZÁMLÁZÓ-bizonylatot kell átvenni.", hiba.Message);
        Assert.Equal(10m, db.Tables["leltar"]!.Rows[0]["mennyi"]);
        Assert.Single(db.Tables["tranzakciok"]!.Rows.Cast<DataRow>());
    }

    [Fact]
    public void Sikertelen_mentes_utan_a_keszlet_es_a_szamlalok_visszaallnak()
    {
        DataSet db = TizDarabKeszlettel();
        // Accepting changes first makes a null GetChanges the baseline, so the final check shows
        // the failed booking left no pending edits.
        db.AcceptChanges();

        // The callback's IOException propagates out of Atvesz.
        Assert.Throws<IOException>(() =>
            OfflineSzamlaKeszletAtvetel.Atvesz(db, Szamla(), Hatokor, Adotorzs, () => throw new IOException("lemez")));

        Assert.Equal(10m, db.Tables["leltar"]!.Rows[0]["mennyi"]);
        Assert.Single(db.Tables["tranzakciok"]!.Rows.Cast<DataRow>());
        Assert.Empty(db.Tables[NavKimenoKeszletKezelo.FejlecTabla]!.Rows.Cast<DataRow>());
        Assert.Null(db.GetChanges());
    }

    [Fact]
    public void Masik_kibocsato_vagy_helyben_mar_kiallitott_szamla_nem_veheto_at()
    {
        DataSet db = TizDarabKeszlettel();
        // A tax number other than the movement's issuer is refused.
        Assert.Throws<InvalidOperationException>(() =>
            OfflineSzamlaKeszletAtvetel.Atvesz(db, Szamla(), Hatokor, "87654321", () => { }));

        // Once szamlak already holds number SZLA-2024-1 locally, the same movement is refused too.
        TesztAdatbazis.Sor(db, "szamlak", ("szamla_id", 1), ("bizonylatszam", "SZLA-2024-1"));
        Assert.Throws<InvalidOperationException>(() =>
            OfflineSzamlaKeszletAtvetel.Atvesz(db, Szamla(), Hatokor, Adotorzs, () => { }));
        Assert.Equal(10m, db.Tables["leltar"]!.Rows[0]["mennyi"]);
    }

    [Fact]
    public void Atadofajl_serult_atnevezett_vagy_eltero_tartalommal_ujrairt()
    {
        OfflineSzamlaAtadas.MozgasIr(Szamla(), Gyoker);
        string fajl = Assert.Single(OfflineSzamlaAtadas.MozgasFajlok(Hatokor, Adotorzs, Gyoker));

        // Writing the same number again with quantity 3 instead of 2 is refused.
        Assert.Throws<InvalidDataException>(() => OfflineSzamlaAtadas.MozgasIr(Szamla(mennyiseg: 3m), Gyoker));

        string atnevezett = Path.Combine(Path.GetDirectoryName(fajl)!, "masik.json");
        // The copy has the same content under another name, and reading it is refused.
        File.Copy(fajl, atnevezett);
        Assert.Throws<InvalidDataException>(() => OfflineSzamlaAtadas.MozgasOlvas(atnevezett));

        // Altering the stored Sha256 value makes the read fail.
        File.WriteAllText(fajl, File.ReadAllText(fajl).Replace("\"Sha256\":\"", "\"Sha256\":\"0"));
        Assert.Throws<InvalidDataException>(() => OfflineSzamlaAtadas.MozgasOlvas(fajl));
    }

    [Fact]
    public void Termektor_masolat_a_kibocsato_mappajabol_olvashato_vissza()
    {
        var termektor = new OfflineTermektor(Hatokor, Adotorzs, new DateTimeOffset(Kelt),
            [new OfflineTermek(1, "Termék 1", "db", 1270m, 27m)]);

        OfflineSzamlaAtadas.TermektorIr(termektor, Gyoker);

        // The list is found by tax number; another tax number yields null.
        Assert.Equal(termektor.Termekek, OfflineSzamlaAtadas.TermektorOlvas(Adotorzs, Gyoker)!.Termekek);
        Assert.Null(OfflineSzamlaAtadas.TermektorOlvas("87654321", Gyoker));
    }

    /// <summary>
    /// Fixed delivery-note id with one line of product 1; only the number and the quantity vary.
    /// </summary>
    private static OfflineSzallitolevel Szallitolevel(string bizonylatszam = "SZ-SL-2024-1", decimal mennyiseg = 2m) =>
        new(Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e"), Hatokor, Adotorzs, bizonylatszam, new DateTimeOffset(Kelt),
            new OfflineSzallitolevelPartner("Vevő Kft.", "11111111-2-42", "1111", "Budapest", "Fő utca 1.", false), "",
            false, [new OfflineSzallitolevelTetel(1, "Termék 1", "db", mennyiseg, 1270m, 27m, false, true)]);

    [Fact]
    public void Szallitolevel_atadasa_es_atvetelenek_visszaigazolasa()
    {
        OfflineSzallitolevel adat = Szallitolevel();
        OfflineSzallitolevelAtadas.Ir(adat, Gyoker);
        string fajl = Assert.Single(OfflineSzallitolevelAtadas.Fajlok(Hatokor, Adotorzs, Gyoker));
        OfflineSzallitolevel olvasott = OfflineSzallitolevelAtadas.Olvas(fajl);
        // The fingerprint is the same before writing and after reading.
        Assert.Equal(OfflineSzallitolevelAtadas.Lenyomat(adat), OfflineSzallitolevelAtadas.Lenyomat(olvasott));
        // No acknowledgement exists until AtvetelIr writes one.
        Assert.Null(OfflineSzallitolevelAtadas.AtvetelOlvas(olvasott, Gyoker));

        OfflineSzallitolevelAtadas.AtvetelIr(olvasott, 42, Gyoker);

        Assert.Equal(42, OfflineSzallitolevelAtadas.AtvetelOlvas(olvasott, Gyoker)!.LeltarSzallitolevelId);
        // An otherwise identical note with quantity 3 is refused when read against the stored
        // acknowledgement.
        Assert.Throws<InvalidDataException>(() => OfflineSzallitolevelAtadas.AtvetelOlvas(Szallitolevel(mennyiseg: 3m), Gyoker));
    }

    /// <summary>
    /// Each case is refused: a number differing from the accepted form, a zero quantity, and a
    /// quantity with four decimal places.
    /// </summary>
    [Theory]
    [InlineData("SL-2024-1", 2)]
    [InlineData("SZ-SL-2024-1", 0)]
    [InlineData("SZ-SL-2024-1", 1.2345)]
    public void Hibas_szallitolevel_nem_adhato_at(string bizonylatszam, decimal mennyiseg)
        => Assert.Throws<InvalidDataException>(() =>
            OfflineSzallitolevelAtadas.Ir(Szallitolevel(bizonylatszam, mennyiseg), Gyoker));
}
