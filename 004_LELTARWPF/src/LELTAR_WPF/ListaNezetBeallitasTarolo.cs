/*
 * Loads and saves list view settings as indented JSON in a file under the shared settings
 * directory. A missing, unreadable or malformed file, or one that deserializes to null, yields a
 * fresh default object. Saving writes a uniquely named temporary file beside the target and then
 * moves it over the target, so the target is replaced in one step.
 */
using System.IO;
using System.Text.Json;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal static class ListaNezetBeallitasTarolo
{
    private static readonly string FajlUt = Path.Combine(
        LeltarKozosUtvonalak.KozosBeallitasKonyvtarUt,
        "lista_nezetek.json");

    internal static ListaNezetBeallitasok Betolt()
        => BetoltFajlbol(FajlUt);

    internal static ListaNezetBeallitasok BetoltFajlbol(string fajlUt)
    {
        // A null path falls back to the default file, so callers can pass null to mean the shared
        // location.
        fajlUt ??= FajlUt;
        try
        {
            return File.Exists(fajlUt)
                ? JsonSerializer.Deserialize<ListaNezetBeallitasok>(File.ReadAllText(fajlUt))
                    ?? new ListaNezetBeallitasok()
                : new ListaNezetBeallitasok();
        }
        catch
        {
            // Every read or parse error ends here, so callers cannot tell a damaged file from a
            // missing one.
            return new ListaNezetBeallitasok();
        }
    }

    internal static void Ment(ListaNezetBeallitasok beallitasok)
        => MentFajlba(FajlUt, beallitasok);

    internal static void MentFajlba(string fajlUt, ListaNezetBeallitasok beallitasok)
    {
        fajlUt ??= FajlUt;
        if (beallitasok == null)
            throw new ArgumentNullException(nameof(beallitasok));

        Directory.CreateDirectory(Path.GetDirectoryName(fajlUt)!);
        // The GUID suffix keeps two saves to the same path from writing the same temporary file.
        string ideiglenes = fajlUt + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(ideiglenes, JsonSerializer.Serialize(
                beallitasok, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(ideiglenes, fajlUt, true);
        }
        finally
        {
            // A temporary file is still present here only if the write or the move failed, so a
            // partial file is not left behind.
            if (File.Exists(ideiglenes))
                File.Delete(ideiglenes);
        }
    }
}
