/*
 * Compares the stock value computed from the movement history up to a moment with a reference
 * value from the product list, which is quantity times net purchase price. The first Vizsgal
 * overload builds the raw data, the historical input and the daily rows, then passes the last row
 * to the second overload, which does the comparison. When the history value is at most a tenth of
 * the reference, a note lists likely causes such as missing opening stock. Cancellation is
 * rethrown, and any other exception becomes a failure result built by Hibas.
 */
using System.Data;

namespace LELTAR.Shared;

public static class KeszletertekTortenetVizsgalo
{
    /// <summary>
    /// Snapshots the reference from the leltar table so it can be reused in later comparisons.
    /// </summary>
    public static IReadOnlyList<KeszletertekReferenciaTermek> RogzitReferenciat(DataSet adatbazis)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        return Referencia(FifoNyersTabla.Rogzit(
            adatbazis.Tables["leltar"] ?? throw new InvalidOperationException("Hiányzó terméktörzs."),
            "azonosito", "mennyi", "netto"));
    }
    private static IReadOnlyList<KeszletertekReferenciaTermek> Referencia(FifoNyersTabla tabla)
    {
        // The azonosito column must be int and the mennyi and netto columns decimal, otherwise the
        // source counts as incomplete.
        if (tabla == null || tabla.Tipus("azonosito") != typeof(int) ||
            tabla.Tipus("mennyi") != typeof(decimal) || tabla.Tipus("netto") != typeof(decimal))
            throw new InvalidOperationException("Hiányos a terméklista készlet- vagy beszerzésiár-forrása.");
        // Quantity and price are read as nullable, so a missing value stays null instead of
        // becoming 0.
        return Array.AsReadOnly(tabla.Sorok.Select(s => new KeszletertekReferenciaTermek(
            s.Field<int>("azonosito"), s.Field<decimal?>("mennyi"), s.Field<decimal?>("netto"))).ToArray());
    }

    public static KeszletertekTortenetVizsgalat Vizsgal(
        DataSet adatbazis, DateTime pillanat, CancellationToken cancellationToken = default,
        IReadOnlyList<KeszletertekReferenciaTermek>? referencia = null)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var nyers = FifoKeszletAdatKeszito.RogzitNyersAdatokat(adatbazis);
            var bemenet = NapiKeszletertekBemenetKeszito.KeszitTortenetiNyersAdatokbol(nyers, pillanat);
            // The daily rows start at a fixed date and run to pillanat; the last row is the one
            // for pillanat.
            var sorok = NapiKeszletertekTortenetiSzamito.SzamolPillanatig(bemenet, new DateTime(2023, 1, 1), pillanat, cancellationToken);
            return Vizsgal(nyers, bemenet, sorok[^1], cancellationToken, referencia);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return Hibas(pillanat, ex); }
    }

    public static KeszletertekTortenetVizsgalat Vizsgal(
        FifoKeszletNyersAdatok nyers, TortenetiKeszletBemenet bemenet, NapiKeszletertekSor maiSor,
        CancellationToken cancellationToken = default, IReadOnlyList<KeszletertekReferenciaTermek>? referencia = null)
    {
        var pillanat = bemenet.ForrasallapotEkkor;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The last row must belong to the same day and the same source state as the input, or
            // the comparison would mix two states.
            if (maiSor.Nap != pillanat.Date || maiSor.ForrasallapotEkkor != pillanat)
                throw new InvalidOperationException("Az összehasonlítás forrásállapota és időpontja eltér.");
            referencia ??= Referencia(nyers.Tabla("leltar"));

            decimal referenciaErtek = 0m;
            bool referenciaTeljes = true;
            foreach (var termek in referencia)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A null quantity or a null or negative price marks the reference as incomplete. A
                // quantity of zero or less is skipped without doing so. Each remaining product
                // adds the Netto part of BeszerzesiSorErtekek.
                if (termek.Mennyiseg == null) { referenciaTeljes = false; continue; }
                if (termek.Mennyiseg <= 0m) continue;
                if (termek.NettoEgysegar == null || termek.NettoEgysegar < 0m) { referenciaTeljes = false; continue; }
                referenciaErtek += BizonylatSorOsszevono.BeszerzesiSorErtekek(termek.Mennyiseg.Value, termek.NettoEgysegar.Value, 0m, false).Netto;
            }
            // Per product, the sum of stock effects, or null if any of its events has no effect
            // value.
            var mennyisegek = bemenet.Esemenyek.GroupBy(e => e.TermekId).ToDictionary(
                g => g.Key, g => g.All(e => e.Keszlethatas != null) ? (decimal?)g.Sum(e => e.Keszlethatas!.Value) : null);
            // Counts products whose listed quantity is null or differs from the movement sum. A
            // product with no events is compared with 0, and a null sum always counts as a
            // difference.
            int elteres = referencia.Count(t => t.Mennyiseg == null || t.Mennyiseg != (mennyisegek.TryGetValue(t.TermekId, out var db) ? db : 0m));
            bool ismert = referenciaErtek > 0m && maiSor.IsmertNettoErtek >= 0m;
            // For example, with a reference of 1,000,000 a history value of 80,000 is at most
            // 100,000 and triggers the note; 150,000 leaves the note empty.
            bool legfeljebbTizede = ismert && maiSor.IsmertNettoErtek <= referenciaErtek / 10m;
            string megjegyzes = "";
            if (legfeljebbTizede)
            {
                megjegyzes = "A mozgástörténetből számított mai ismert készletérték legfeljebb a terméklista készlete és nettó beszerzési ára szerinti ismert referenciaérték 10%-a. " +
                    "Nyitókészlet vagy más korábbi készletmozgás hiányozhat; az eltérő árak is okozhatnak eltérést. " +
                    $"Terméklista szerinti ismert referenciaérték: {Ft(referenciaErtek)}; történeti ismert érték: {Ft(maiSor.IsmertNettoErtek)}.";
                if (!referenciaTeljes || maiSor.NettoErtek == null) megjegyzes += " A teljes készletérték nem állapítható meg; az összevetés az ismert részértékekre vonatkozik.";
                if (elteres > 0) megjegyzes += $" A nyilvántartott mennyiség és a teljes mozgástörténet {elteres} terméknél eltér.";
                // Counts events with a nonzero effect, or a null one, dated before the fixed start
                // or after pillanat.
                int idokivul = bemenet.Esemenyek.Count(e => e.Keszlethatas != 0m && (e.Idopont < new DateTime(2023, 1, 1) || e.Idopont > pillanat));
                if (idokivul > 0) megjegyzes += $" {idokivul} mozgás a történeti számítás időhatárán kívül van; ez is okozhatja az eltérést.";
                megjegyzes += " Ellenőrizd az átvett nyitókészletet és a mozgástörténet teljességét. A vizsgálat nem módosított készletet.";
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The total reference value is reported only when every product could be valued,
            // otherwise null.
            return new KeszletertekTortenetVizsgalat(pillanat, ismert, legfeljebbTizede,
                referenciaErtek, maiSor.IsmertNettoErtek, referenciaTeljes ? referenciaErtek : null, maiSor.NettoErtek, elteres, megjegyzes);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return Hibas(pillanat, ex); }
        string Ft(decimal ertek) => PenzugyiErtekKezelo.FormazMegjelenitesre(ertek) + " Ft";
    }

    /// <summary>
    /// A failure result has both flags false, every value null, a difference count of 0, and a
    /// message that carries the exception text.
    /// </summary>
    private static KeszletertekTortenetVizsgalat Hibas(DateTime pillanat, Exception ex)
        => new(pillanat, false, false, null, null, null, null, 0,
            $"A nyitókészlet ellenőrzéséhez szükséges érték-összehasonlítás nem végezhető el: {ex.Message}");
}
