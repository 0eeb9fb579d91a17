/*
 * Holds per-product stock data as read-only snapshots. The constructors copy the given lists into
 * read-only arrays and replace null lists and strings with empty ones, so later changes to the
 * caller's lists do not show here.
 */
namespace LELTAR.Shared;

public sealed class FifoKeszletAdatok
{
    public FifoKeszletAdatok(IReadOnlyList<FifoKeszletTermekAdat> termekek)
    {
        // A null product list gives an empty collection rather than an exception.
        Termekek = Array.AsReadOnly((termekek ?? Array.Empty<FifoKeszletTermekAdat>()).ToArray());
    }

    public IReadOnlyList<FifoKeszletTermekAdat> Termekek { get; }
}

public sealed class FifoKeszletTermekAdat
{
    public FifoKeszletTermekAdat(int termekId,
                                 string nev,
                                 string cikkszam,
                                 string me,
                                 decimal? nyilvantartottMennyiseg,
                                 IReadOnlyList<FifoKeszletMozgas> mozgasok,
                                 IReadOnlyList<string> adathianyok)
    {
        TermekId = termekId;
        Nev = nev ?? "";
        Cikkszam = cikkszam ?? "";
        Me = me ?? "";
        // The recorded quantity keeps null, unlike the text fields, so a missing quantity stays
        // distinct from zero.
        NyilvantartottMennyiseg = nyilvantartottMennyiseg;
        Mozgasok = Array.AsReadOnly((mozgasok ?? Array.Empty<FifoKeszletMozgas>()).ToArray());
        Adathianyok = Array.AsReadOnly((adathianyok ?? Array.Empty<string>()).ToArray());
    }

    public int TermekId { get; }
    public string Nev { get; }
    public string Cikkszam { get; }
    public string Me { get; }
    public decimal? NyilvantartottMennyiseg { get; }
    public IReadOnlyList<FifoKeszletMozgas> Mozgasok { get; }
    public IReadOnlyList<string> Adathianyok { get; }
}
