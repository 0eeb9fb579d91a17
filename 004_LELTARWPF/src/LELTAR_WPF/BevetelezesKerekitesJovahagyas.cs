namespace LELTAR_WPF;

/// <summary>
/// A végösszeg-eltérés kézi jóváhagyása: a jóváhagyáskor látott számla-végösszegek, tételsorok és
/// kerekítési eljárás. Csak ugyanarra az állapotra érvényes (<see cref="Egyezik"/>).
/// </summary>
internal sealed class BevetelezesKerekitesJovahagyas
{
    internal BevetelezesKerekitesJovahagyas(
        LELTAR.Shared.BevetelezesSzamlaVegosszegek vegosszegek,
        LELTAR.Szamlazas.BeszerzesiEllenorzoSor[] sorok,
        string eljaras)
    {
        Vegosszegek = vegosszegek;
        Sorok = sorok ?? Array.Empty<LELTAR.Szamlazas.BeszerzesiEllenorzoSor>();
        Eljaras = eljaras ?? "";
    }

    internal LELTAR.Shared.BevetelezesSzamlaVegosszegek Vegosszegek { get; }
    internal LELTAR.Szamlazas.BeszerzesiEllenorzoSor[] Sorok { get; }
    internal string Eljaras { get; }

    internal bool Egyezik(BevetelezesKerekitesJovahagyas? masik)
    {
        return masik is not null
            && Equals(Vegosszegek, masik.Vegosszegek)
            && Eljaras == masik.Eljaras
            && Sorok.SequenceEqual(masik.Sorok);
    }
}
