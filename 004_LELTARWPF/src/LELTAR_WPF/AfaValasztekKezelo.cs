using System.Text.Json;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Az ÁFA-legördülők közös választéka („0%”, „5%”, „18%”, „27%”, igény szerint „FAD”) és
/// a tárolt ÁFA-értékek ugyanilyen feliratra hozása.
/// </summary>
internal static class AfaValasztekKezelo
{
    private static readonly decimal[] Kulcsok = { 0m, 5m, 18m, 27m };

    /// <summary>
    /// The settings file sits in the shared data folder.
    /// </summary>
    private static string FajlUt => Path.Combine(LeltarKozosUtvonalak.BarangoloAdatKonyvtarUt, "afa.json");

    private sealed class AfaBeallitasok
    {
        public bool ForditottAfa { get; set; }
    }

    /// <summary>Az ÁFA-beállítás: be van-e kapcsolva a fordított adózás (FAD); JSON-fájlban, a többi beállítás mellett.</summary>
    internal static bool ForditottAfaBekapcsolva
    {
        get
        {
            try
            {
                // A missing, unreadable or malformed file, or JSON null, all read as reverse
                // charge switched off.
                return File.Exists(FajlUt)
                    && JsonSerializer.Deserialize<AfaBeallitasok>(File.ReadAllText(FajlUt))?.ForditottAfa == true;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        // Every set rewrites the whole file, and it holds only this flag.
        set => AtomiFajlIro.Ir(FajlUt,
            JsonSerializer.SerializeToUtf8Bytes(new AfaBeallitasok { ForditottAfa = value }, new JsonSerializerOptions { WriteIndented = true }),
            allowOverwrite: true);
    }

    /// <summary>
    /// A választható feliratok; „FAD” csak akkor, ha a hívó kéri és az ÁFA-beállításokban be van kapcsolva;
    /// a jelenlegi, listán kívüli érték is bekerül, hogy ne vesszen el.
    /// </summary>
    internal static IReadOnlyList<string> Valasztek(string? aktualis = null, bool forditottAfaIs = false)
    {
        var lista = Kulcsok.Select(kulcs => AfaJellegKezelo.AfaFelirat(kulcs, AfaJellegKezelo.Normal)).ToList();
        // FAD is offered only when both the caller asks for it and the stored setting is on.
        if (forditottAfaIs && ForditottAfaBekapcsolva)
        {
            lista.Add(AfaJellegKezelo.Forditott);
        }

        string normalizalt = Normalizal(aktualis);
        // A current value outside the list is appended so it stays selectable; a blank value adds
        // nothing, and Contains prevents duplicates.
        if (normalizalt.Length > 0 && !lista.Contains(normalizalt))
        {
            lista.Add(normalizalt);
        }

        return lista;
    }

    /// <summary>„27”, „27 %”, „27,0” → „27%”; fordított adózás → „FAD”; értelmezhetetlen érték változatlanul.</summary>
    internal static string Normalizal(string? ertek)
    {
        if (string.IsNullOrWhiteSpace(ertek))
        {
            return "";
        }

        // FAD matches case-insensitively after trimming and is always returned in its canonical
        // form.
        if (string.Equals(ertek.Trim(), AfaJellegKezelo.Forditott, StringComparison.OrdinalIgnoreCase))
        {
            return AfaJellegKezelo.Forditott;
        }

        return AfaKezelo.TryAfaSzazalek(ertek, out decimal afa)
            ? AfaJellegKezelo.AfaFelirat(afa, AfaJellegKezelo.Normal)
            : ertek.Trim();
    }

    /// <summary>Egész ÁFA-százalék kiolvasása a feliratból; „FAD” és tört kulcs nem az.</summary>
    internal static bool TryParseSzazalek(string? felirat, out int szazalek)
    {
        szazalek = 0;
        // "27%" gives 27; a fractional rate such as 5.5 fails; a value above int.MaxValue fails
        // instead of overflowing the cast.
        if (!AfaKezelo.TryAfaSzazalek(felirat, out decimal afa) || afa != decimal.Truncate(afa) || afa > int.MaxValue)
        {
            return false;
        }

        szazalek = (int)afa;
        return true;
    }
}
