/*
 * Pins NAV request rules with fixed inputs so the expected results never change: the timestamp,
 * signature and password hash of a built QueryTaxpayerRequest, exchange-token decoding, and one
 * tax-number check that three separate entry points must all apply.
 */
using System.Xml.Linq;
using LELTAR.NAV;

namespace LELTAR.Tests;

/// <summary>A NAV-kliens szabályai: kérésaláírás és jelszóhash, cseretoken-visszafejtés, hibás adószám elutasítása.</summary>
public sealed class NavSzabalyTests
{
    /// <summary>
    /// The fixed request id and UTC time both feed the request signature, so the expected hashes
    /// stay constant.
    /// </summary>
    private const string KeresId = "LELTAR20261210120000000abcdef";
    private static readonly DateTime Idopont = new(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);

    private static NavSettings Beallitas() => new()
    {
        TaxNumber = "12345678",
        TechnicalUser = "tesztuser01",
        Password = "Jelszo123!",
        SigningKey = "ce-8f5e-215119fa7dd621DLMRHRLH2S",
        ExchangeKey = "1234567890ABCDEF",
    };

    // Elvárt értékek független számítással (Python hashlib.sha3_512 / sha512).
    [Theory]
    [InlineData(null,
        "B8E22A8A160C80630FC70FD4EBD3F8E191AAB03CC852BA928A8C3D4FF520AC9A06A2F78BFE82A4B664C2357C541145355073325BB781CD176E1726914C618D4B")]
    [InlineData("4317798460962869BC67F07C48EA7E4A3AFA301513CEB87B8EB94ECF92BC220A89C480F87F0860E85E29A3B6C0463D4F29712C5AD48104A6486CE839DC2F24CB",
        "C80058CBDDD3BD1FE670773C495E8C368F549D941909B9EBF4765D964AD2A1C99A2C54C3BDA47AA4FC00C6A30B40DA7E4A6232F175125E7BE36A2DE94D4ED88E")]
    public void A_keres_alairasa_es_jelszohash_a_NAV_v3_szabaly_szerint(string? reszAlairas, string vartAlairas)
    {
        NavSettings beallitas = Beallitas();
        // With no partial signature and with a given one, the request signatures must differ. The
        // password hash is the same in both rows.
        RequestAuth auth = NavKeresHitelesitesKeszito.Keszit(Idopont, KeresId, beallitas, reszAlairas);
        XDocument keres = NavKeresXmlKeszito.KeszitAlapot("QueryTaxpayerRequest", auth, beallitas,
            () => beallitas.TaxNumber, api => new XElement(api + "software"), true,
            NavKeresXmlKeszito.QueryTaxpayerTorzs("87654321"));

        // Finds each element by local name, ignoring namespaces. Single fails if the element is
        // missing or appears twice.
        string Ertek(string nev) => keres.Descendants().Single(e => e.Name.LocalName == nev).Value;
        // The timestamp is written in UTC with milliseconds and a Z suffix.
        Assert.Equal("2026-12-10T12:00:00.000Z", Ertek("timestamp"));
        Assert.Equal(vartAlairas, Ertek("requestSignature"));
        Assert.Equal(
            "A4284D97A863813ADDC2C81DFAA4098DAAAF6F91FC546710FC9D2916405FF0CAF5DEB7E7F9220F1E5C43CE506AE8616284D1048C63E8BF34834BDC2F1DDD68F4",
            Ertek("passwordHash"));
        Assert.Equal("http://schemas.nav.gov.hu/OSA/3.0/api", keres.Root!.Name.NamespaceName);
    }

    [Fact]
    public void A_cseretoken_AES_ECB_visszafejtese_a_cserekulccsal()
    {
        // openssl enc -aes-128-ecb -K hex("1234567890ABCDEF") -nosalt | base64
        const string kodolt = "sxNYM1qjMj4vJIbhmoEtvev7Po50Zfbh8DuT7b8mQAQyR6cBQvKrFmFoRBbgoG0G";

        // Decoding with the 16-character exchange key must give back the plain token text.
        Assert.Equal("a1b2c3d4-e5f6-7890-abcd-ef1234567890",
            NavKriptografia.DecodeExchangeToken(kodolt, Beallitas().ExchangeKey));
    }

    /// <summary>
    /// Each value breaks the eight-digit base form or the 8-1-2 full form: too few or too many
    /// digits, a letter, incomplete suffixes, slash separators, or an empty string.
    /// </summary>
    [Theory]
    [InlineData("1234567")]
    [InlineData("123456789")]
    [InlineData("1234567A")]
    [InlineData("12345678-1")]
    [InlineData("12345678-1-1")]
    [InlineData("12345678/1/12")]
    [InlineData("")]
    public void A_hibas_adoszamot_a_kliens_elutasitja(string adoszam)
    {
        // The credential store, the incoming-invoice query builder and the taxpayer query helper
        // must each reject the value.
        Assert.Throws<ArgumentException>(() => NavHitelesitesiFajlTarolo.EllenorizAdoszamTorzsszamot(adoszam));
        Assert.Throws<ArgumentException>(() =>
            NavKeresXmlKeszito.KeszitBejovoSzamlaszamLekerdezest("SZ-2026/001", adoszam, null));
        Assert.Throws<ArgumentException>(() => NavTesztBekuldo.AdoszamTorzsszamLekerdezeshez(adoszam));
    }
}
