/*
 * Holds the comparison view's current catalogue result, an optional partial result, and bindings
 * from product keys to int ids. Each request gets a ticket made of the database generation and a
 * request counter. Only the newest ticket, for the current database and while the object is open,
 * may apply a result. Installing a new full result prunes bindings whose product did not stay
 * stable between the old and new lists.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace LELTAR_WPF.Lorritra;

internal sealed class LorritraOsszehasonlitasAllapot
{
    private readonly Dictionary<string, int> bindings = new(StringComparer.Ordinal);
    private long generation;
    private long request;
    private bool closed;

    internal LorritraLetoltesEredmeny? Eredmeny { get; private set; }
    internal LorritraLetoltesEredmeny? Reszleges { get; private set; }
    internal IReadOnlyDictionary<string, int> Kotesek => new ReadOnlyDictionary<string, int>(bindings);
    /// <summary>
    /// Each new ticket makes every earlier ticket invalid.
    /// </summary>
    internal LorritraKeresJegy InditKeres() => new(generation, ++request);
    internal bool Ervenyes(LorritraKeresJegy jegy) => !closed && jegy.Adatbazis == generation && jegy.Keres == request;

    internal bool Alkalmaz(LorritraKeresJegy jegy, LorritraLetoltesEredmeny eredmeny)
    {
        if (!Ervenyes(jegy))
            return false;
        // An incomplete result with a full one already shown is held aside, and the bindings stay
        // untouched.
        if (!eredmeny.LetoltesTeljes && Eredmeny is not null)
        {
            Reszleges = eredmeny;
            return true;
        }
        var previous = Eredmeny;
        Eredmeny = eredmeny;
        Reszleges = null;
        SzurKoteseket(previous);
        return true;
    }

    /// <summary>
    /// Raising both counters invalidates every ticket still outstanding.
    /// </summary>
    internal void AdatbazisValtott()
    {
        generation++;
        request++;
        Eredmeny = null;
        Reszleges = null;
        bindings.Clear();
    }

    internal void Bezar()
    {
        closed = true;
        AdatbazisValtott();
    }

    /// <summary>
    /// Throws unless the key belongs to a product in the current full result.
    /// </summary>
    internal void Kot(string kulcs, int id)
    {
        if (closed || Eredmeny is null || !Eredmeny.Termekek.Any(p => Kulcs(p) == kulcs))
            throw new InvalidOperationException("A LORRITRA-tétel már nem része az aktuális listának.");
        bindings[kulcs] = id;
    }

    internal void KotestBont(string kulcs) => bindings.Remove(kulcs);
    internal void KoteseketTorol() => bindings.Clear();

    internal void PrivatArakatTorol()
    {
        Eredmeny = LorritraKatalogusKapcsolat.PrivatArakNelkul(Eredmeny);
        Reszleges = LorritraKatalogusKapcsolat.PrivatArakNelkul(Reszleges);
    }

    /// <summary>
    /// Promotes the held partial result and prunes bindings the same way Alkalmaz does.
    /// </summary>
    internal void MutatReszlegest()
    {
        if (Reszleges is null)
            return;
        var previous = Eredmeny;
        Eredmeny = Reszleges;
        Reszleges = null;
        SzurKoteseket(previous);
    }

    /// <summary>
    /// For example, BelsoId 42 gives "42|" followed by the product URL's absolute form.
    /// </summary>
    internal static string Kulcs(LorritraTermek p) => p.BelsoId + "|" + p.TermekUrl.AbsoluteUri;

    /// <summary>
    /// A binding survives only if its product has a non-blank Cikkszam and no TermekAzonossag or
    /// Cikkszam conflict, and exists in both lists with equal trimmed code and name, ignoring case.
    /// With no previous list, every binding is dropped.
    /// </summary>
    private void SzurKoteseket(LorritraLetoltesEredmeny? previous)
    {
        var folytonos = Eredmeny!.Termekek
            .Where(p => !string.IsNullOrWhiteSpace(p.Cikkszam) && !Eredmeny.Utkozesek.Any(c =>
                c.Tipus is "TermekAzonossag" or "Cikkszam" &&
                c.Forrasok.Any(f => f.TermekUrl == p.TermekUrl)))
            .Select(Kulcs)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var key in bindings.Keys.ToArray())
        {
            var oldRow = previous?.Termekek.FirstOrDefault(p => Kulcs(p) == key);
            var newRow = Eredmeny.Termekek.FirstOrDefault(p => Kulcs(p) == key);
            var stable = folytonos.Contains(key) && oldRow is not null && newRow is not null &&
                         string.Equals(oldRow.Cikkszam?.Trim(), newRow.Cikkszam?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(oldRow.Nev.Trim(), newRow.Nev.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!stable)
                bindings.Remove(key);
        }
    }
}

/// <summary>
/// Generation of the database and sequence number of the request that a result belongs to.
/// </summary>
internal readonly record struct LorritraKeresJegy(long Adatbazis, long Keres);
