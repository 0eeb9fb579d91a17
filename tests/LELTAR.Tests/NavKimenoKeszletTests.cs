/*
 * Checks that outgoing NAV invoice lines reduce stock exactly once through
 * NavKimenoKeszletKezelo.Ment, keyed by source and line sequence number. Any conflicting line or
 * changed source must be rejected with stock left unchanged. Each test starts from two products:
 * one stock-managed with 10 units and one not stock-managed.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using LELTAR.Shared;

namespace LELTAR.Tests;

public sealed class NavKimenoKeszletTests : IDisposable
{
    private const string Xml = "<InvoiceData><invoiceNumber>K-2024-7</invoiceNumber></InvoiceData>";
    private static readonly DateTime Kelt = new(2024, 3, 1);
    private readonly TesztAdatbazis teszt = new();

    public void Dispose() => teszt.Dispose();

    private static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>
    /// The recorded hash always comes from the constant Xml, so passing altered text gives a source
    /// whose XML differs from its hash.
    /// </summary>
    private static NavKimenoKeszletForras Forras(string xml = Xml) =>
        new("ELES", "12345678", "K-2024-7", 0, "TX-1", Hash(Xml), xml, Kelt);

    /// <summary>
    /// Each line's hash depends only on its sequence number.
    /// </summary>
    private static NavKimenoKeszletTetel Tetel(int sorszam, int termekId, decimal mennyiseg = 2m, string me = "db") =>
        new(sorszam, termekId, mennyiseg, me, Hash("sor" + sorszam));

    private static DataSet KetTermekkel()
    {
        DataSet db = TesztAdatbazis.Uj();
        TesztAdatbazis.Termek(db, 1, 10m);
        TesztAdatbazis.Bevetelezes(db, 1, new DateTime(2024, 1, 10));
        TesztAdatbazis.Tranzakcio(db, 1, 1, "bevetelezes", 1, new DateTime(2024, 1, 10), 10m, 1000m);
        TesztAdatbazis.Termek(db, 2, 0m)["keszletkezelt"] = false;
        return db;
    }

    [Fact]
    public void Kimeno_NAV_szamla_sorai_egyszer_vonjak_le_a_keszletkezelt_termeket()
    {
        DataSet db = KetTermekkel();
        int mentesek = 0;

        Assert.Equal(2, NavKimenoKeszletKezelo.Ment(db, Forras(), [Tetel(1, 1), Tetel(2, 2)], () => mentesek++, Kelt));
        db = teszt.MentEsBetolt(db);
        Assert.Equal(1, NavKimenoKeszletKezelo.Ment(db, Forras(), [Tetel(1, 1), Tetel(3, 1, 1m)], () => mentesek++, Kelt));

        Assert.Equal(2, mentesek);
        // Stock-managed product: 10 − 2 − 1 = 7. The product that is not stock-managed stays at 0,
        // and all three lines load back in order.
        Assert.Equal(7m, db.Tables["leltar"]!.Rows.Find(1)!["mennyi"]);
        Assert.Equal(0m, db.Tables["leltar"]!.Rows.Find(2)!["mennyi"]);
        Assert.Equal([1, 2, 3], NavKimenoKeszletKezelo.Betolt(db, Forras()).Select(t => t.Sorszam));
        Assert.Null(KeszletInvariansKezelo.KeresHibat(db));
    }

    [Theory]
    [InlineData("mas_termek")]
    [InlineData("mas_egyseg")]
    [InlineData("negy_tizedes")]
    [InlineData("ismeretlen_termek")]
    [InlineData("modositott_xml")]
    [InlineData("valtozott_keszletkezeles")]
    public void Hibas_tetel_vagy_forras_elutasitva_es_a_keszlet_valtozatlan(string eset)
    {
        DataSet db = KetTermekkel();
        NavKimenoKeszletKezelo.Ment(db, Forras(), [Tetel(1, 1)], () => { }, Kelt);
        NavKimenoKeszletForras forras = eset == "modositott_xml" ? Forras(Xml.Replace("7", "8")) : Forras();
        NavKimenoKeszletTetel tetel = eset switch
        {
            "mas_termek" => Tetel(1, 2),
            "mas_egyseg" => Tetel(2, 1, me: "kg"),
            "negy_tizedes" => Tetel(2, 1, 1.2345m),
            "ismeretlen_termek" => Tetel(2, 99),
            "valtozott_keszletkezeles" => Tetel(2, 1) with { ElvartKeszletkezeles = false },
            _ => Tetel(2, 1)
        };

        // The rejected call must throw and leave stock at 8.
        Assert.Throws<InvalidOperationException>(() => NavKimenoKeszletKezelo.Ment(db, forras, [tetel], () => { }, Kelt));
        Assert.Equal(8m, db.Tables["leltar"]!.Rows.Find(1)!["mennyi"]);
    }
}
