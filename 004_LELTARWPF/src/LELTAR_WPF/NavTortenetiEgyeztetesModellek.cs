using System.Data;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// A NAV-történeti lekérdezés dátumidőszaka és az érintett számlák azonosítói.
    /// </summary>
    internal sealed class NavTortenetiIdoszak
    {
        internal NavTortenetiIdoszak(DateTime datumTol, DateTime datumIg, IReadOnlyList<int> szamlaIdk)
        {
            // Only the date part is kept, so a time of day passed in is dropped and both bounds
            // sit at midnight.
            DatumTol = datumTol.Date;
            DatumIg = datumIg.Date;
            // A null list becomes an empty one, so readers can enumerate without a null check.
            SzamlaIdk = szamlaIdk ?? Array.Empty<int>();
        }

        internal DateTime DatumTol { get; }
        internal DateTime DatumIg { get; }
        internal IReadOnlyList<int> SzamlaIdk { get; }
    }

    /// <summary>
    /// Egy NAV-történeti egyeztetés eredménye: a megtalált és az ellenőrizendő tételek száma.
    /// </summary>
    internal sealed class NavTortenetiEgyeztetesEredmeny
    {
        internal int Megtalalt { get; set; }
        internal int Ellenorizendo { get; set; }
    }

    /// <summary>
    /// Egy időszak eredményeinek helyi alkalmazása: a számlálók és az érintett NAV-sorok.
    /// </summary>
    internal sealed class NavTortenetiIdoszakAlkalmazas
    {
        internal int Megtalalt { get; set; }
        internal int Ellenorizendo { get; set; }
        /// <summary>
        /// The list is created once and cannot be replaced; callers add rows to it.
        /// </summary>
        internal List<DataRow> ErintettNavSorok { get; } = new();
    }

    /// <summary>
    /// Közvetlen NAV-számlalekérdezés eredménye: a találat vagy a hibaüzenet.
    /// </summary>
    internal sealed class NavTortenetiKozvetlenLekerdezesEredmeny
    {
        internal NavTortenetiKozvetlenLekerdezesEredmeny(NavSzamlaKivonat? talalat, string hiba)
        {
            Talalat = talalat;
            // A null message is stored as an empty string, so Hiba is never null.
            Hiba = hiba ?? "";
        }

        internal NavSzamlaKivonat? Talalat { get; }
        internal string Hiba { get; }
    }

    /// <summary>
    /// A NAV-feldolgozás DONE állapotának igazolása, az üzenettel és a státuszválasz XML-jével.
    /// </summary>
    internal sealed class NavTortenetiDoneIgazolas
    {
        internal NavTortenetiDoneIgazolas(bool done, string uzenet, string statuszValaszXml)
        {
            Done = done;
            // Null texts are stored as empty strings, so neither property is ever null.
            Uzenet = uzenet ?? "";
            StatuszValaszXml = statuszValaszXml ?? "";
        }

        internal bool Done { get; }
        internal string Uzenet { get; }
        internal string StatuszValaszXml { get; }
    }
}
