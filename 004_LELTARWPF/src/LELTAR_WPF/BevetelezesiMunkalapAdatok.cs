/*
 * Holds the state of the goods-receipt worksheet being continued: the item table, the header
 * fields, autosave status, invoice totals and incidental costs. The Mentett* properties keep the
 * last saved values so they can be compared with the current ones. Setters for autosave status,
 * invoice totals and incidental costs change state only when the value differs, and only then
 * raise their change event.
 */
namespace LELTAR_WPF;

// A folytatott bevételezés ablakhoz betöltött munkalap, az eredeti maradványok és megjelenítési mezőértékek.
internal sealed class BevetelezesiMunkalapAdatok
{
    internal string? PiszkozatKulcs { get; set; }
    internal System.Data.DataTable TetelTabla { get; }
    internal string Bizonylatszam { get; set; } = "";
    internal int? BevetelezesId { get; set; }
    internal int? BeszallitoId { get; set; }
    internal DateTime? AruBeerkezese { get; set; }
    internal DateTime? SzamlaKelte { get; set; }
    internal string Szamlaszam { get; set; } = "";
    /// <summary>
    /// Initial status text, shown until the first call to BeallitAutomatikusMentesAllapot.
    /// </summary>
    internal string AutomatikusMentesAllapot { get; private set; } =
        "Automatikus mentés: 5 másodpercenként";
    internal string AutomatikusMentesHiba { get; private set; } = "";
    internal DateTime? Letrehozva { get; set; }
    internal DateTime? Modositva { get; set; }
    internal bool Lezart { get; set; }
    internal DateTime? Lezarva { get; set; }
    internal ExcelBevetelezesImportAllapot? ExcelImportAllapot { get; set; }
    internal int[] BontottUjNavTermekek { get; set; } = Array.Empty<int>();
    internal LELTAR.Shared.BevetelezesNavForras[] BontottNavKodForrasok { get; set; } = Array.Empty<LELTAR.Shared.BevetelezesNavForras>();
    internal event EventHandler? AutomatikusMentesAllapotValtozott;

    internal void BeallitAutomatikusMentesAllapotot(string allapot, string hiba = "")
    {
        // Does nothing when both texts are already equal, so listeners are not notified without a
        // change.
        if (AutomatikusMentesAllapot == allapot && AutomatikusMentesHiba == hiba)
        {
            return;
        }

        AutomatikusMentesAllapot = allapot;
        // A null error text is stored as an empty string.
        AutomatikusMentesHiba = hiba ?? "";
        AutomatikusMentesAllapotValtozott?.Invoke(this, EventArgs.Empty);
    }

    private LELTAR.Shared.BevetelezesSzamlaVegosszegek szamlaVegosszegek =
        new(null, null);

    internal event EventHandler? SzamlaVegosszegekValtoztak;
    internal LELTAR.Shared.BevetelezesSzamlaVegosszegek SzamlaVegosszegek
    {
        get => szamlaVegosszegek;
        set
        {
            if (szamlaVegosszegek == value)
            {
                return;
            }

            // A null assignment is replaced by totals with both parts null, so the getter never
            // returns null.
            szamlaVegosszegek = value ?? new LELTAR.Shared.BevetelezesSzamlaVegosszegek(null, null);
            KerekitesJovahagyas = null; // Bármilyen számlaérték-változás érvényteleníti a kézi jóváhagyást.
            SzamlaVegosszegekValtoztak?.Invoke(this, EventArgs.Empty);
        }
    }

    internal string SzamlaVegosszegBeviteliHiba { get; set; } = "";
    internal BevetelezesKerekitesJovahagyas? KerekitesJovahagyas { get; set; }
    internal LELTAR.Shared.BevetelezesSzamlaVegosszegek? NavKihagyassalEllenorzottVegosszegek { get; set; }
    internal string[]? SzamlaVegosszegHibasBevitel { get; set; }
    internal LELTAR.Shared.BevetelezesSzamlaVegosszegek MentettSzamlaVegosszegek { get; set; } =
        new(null, null);

    private LELTAR.Shared.BevetelezesJarulekosKoltsegek jarulekosKoltsegek =
        new();
    private string jarulekosKoltsegBeviteliHiba = "";

    internal event EventHandler? JarulekosKoltsegekValtoztak;
    internal LELTAR.Shared.BevetelezesJarulekosKoltsegek JarulekosKoltsegek
    {
        get => jarulekosKoltsegek;
        set
        {
            // The static Equals also handles a null on either side before the type's own equality
            // is used.
            if (Equals(jarulekosKoltsegek, value))
            {
                return;
            }

            // A null assignment is replaced by an empty cost object, so the getter never returns
            // null.
            jarulekosKoltsegek = value ?? new();
            JarulekosKoltsegekValtoztak?.Invoke(this, EventArgs.Empty);
        }
    }

    internal string JarulekosKoltsegBeviteliHiba
    {
        get => jarulekosKoltsegBeviteliHiba;
        set
        {
            // Null counts as an empty string when compared. A real change raises the same event as
            // a cost change, so one subscriber reacts to both.
            if (jarulekosKoltsegBeviteliHiba == (value ?? ""))
            {
                return;
            }

            jarulekosKoltsegBeviteliHiba = value ?? "";
            JarulekosKoltsegekValtoztak?.Invoke(this, EventArgs.Empty);
        }
    }

    internal LELTAR.Shared.BevetelezesJarulekosKoltsegek MentettJarulekosKoltsegek { get; set; } =
        new();
    internal int? MentettBeszallitoId { get; set; }
    internal DateTime? MentettAruBeerkezese { get; set; }
    internal DateTime? MentettSzamlaKelte { get; set; }
    internal string MentettSzamlaszam { get; set; } = "";
    internal string? MentettExcelImportAllapotJson { get; set; }

    /// <summary>
    /// The item table can be set only here; the property has no setter.
    /// </summary>
    internal BevetelezesiMunkalapAdatok(System.Data.DataTable tetelTabla)
    {
        TetelTabla = tetelTabla;
    }
}
