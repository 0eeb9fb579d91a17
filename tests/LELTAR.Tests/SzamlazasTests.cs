using LELTAR.Szamlazas;

namespace LELTAR.Tests;

public class SzamlazasTests
{
    [Theory]
    [InlineData(1002, "keszpenz", 1000)]
    [InlineData(1003, "keszpenz", 1005)]
    [InlineData(1002.5, "bankkartya", 1003)]
    public void FizetendoOsszeg_a_fizetesi_mod_kerekitesevel(decimal brutto, string mod, decimal vart)
        => Assert.Equal(vart, FizetesiSzabalyok.KiszamitFizetendoOsszeget(brutto, mod));

    [Fact]
    public void Ismeretlen_fizetesi_mod_hiba()
        => Assert.Throws<ArgumentException>(() => FizetesiSzabalyok.KerekitesiEgyseg("csekk"));
}
