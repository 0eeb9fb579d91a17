using System.Data;

namespace LELTAR.Shared;

/// <summary>
/// Egy bizonylat pillanatképeinek memóriabeli hatóköre.
///
/// A hívó a véglegesítő tranzakción belül hozza létre, és a tranzakció sikeres
/// véglegesítése után lezárja. Lezárás nélkül a Dispose visszaállítja a DataSetben
/// végzett pillanatkép-változásokat; minden SQL a meghívónál marad.
/// </summary>
public sealed class BizonylatPillanatkepScope : IDisposable
{
    /// <summary>
    /// Only these header columns are saved and restored; Dispose does not roll back a header column
    /// missing from this list.
    /// </summary>
    private static readonly string[] FejlecMezok =
    {
        "netto_vegosszeg", "afa_vegosszeg", "brutto_vegosszeg",
        "fizetendo_osszeg", "korrekcio_teljes_brutto",
        "korrekcio_korabban_fizetett", "szamitasi_szabaly_verzio"
    };

    private readonly DataSet adatbazis;
    private bool veglegesitve;
    private readonly List<DataRow> letrehozottTetelek = new();
    private readonly List<DataRow> toroltTetelek = new();
    private readonly List<FejlecAllapot> fejlecAllapotok = new();

    public BizonylatPillanatkepScope(DataSet adatbazis)
    {
        this.adatbazis = adatbazis;
    }

    /// <summary>
    /// Újraírás előtt a korábbi pillanatképet eltávolítja; sikertelen
    /// véglegesítéskor a Dispose visszaállítja.
    /// </summary>
    public void RogzitBizonylatot(DataRow? fejlecSor,
        string bizonylatTipus, int bizonylatId, string fizetesiMod,
        int? szabalyVerzio = null, decimal? jovahagyottBrutto = null,
        IEnumerable<BevetelezesNavForras>? navForrasok = null,
        BevetelezesJarulekosKoltsegek? munkalapKoltsegek = null)
    {
        // Version 2 is the default, and the same value is used for both the frozen items and the
        // header totals.
        int verzio = szabalyVerzio ?? 2;
        bool bevetelezes = string.Equals(bizonylatTipus, "bevetelezes",
            StringComparison.OrdinalIgnoreCase);

        // Ha a bizonylatnak már van befagyasztott pillanatképe, az újrazáráshoz
        // a most jóváhagyott bruttó végösszeget meg kell adni.
        if (BizonylatPillanatkepIro
                .BefagyasztottTetelek(adatbazis, bizonylatTipus, bizonylatId)
                .Any()
            && jovahagyottBrutto == null)
            throw new InvalidOperationException(
                "Újrazáráskor a most jóváhagyott bruttó végösszeget meg kell adni: "
                + "a fejlécben még az előző zárás összege áll, azzal összevetni félrevezető lenne. "
                + "Bizonylat: " + bizonylatTipus + "#" + bizonylatId + ".");

        // A listavisszakeresők a régi pillanatképet ne olvashassák az új véglegesítés
        // közben; a törlés csak DataRowState.Deleted jelölésű sor, amelyet hiba esetén
        // visszaállítunk, így hibás transaction.Commit semmit nem töröl.
        toroltTetelek.AddRange(BizonylatPillanatkepIro.TorolKorabbiTeteleket(
            adatbazis, bizonylatTipus, bizonylatId, bevetelezes));

        // New rows are tracked here so that Dispose can remove them if the hatókör is not
        // finalised.
        letrehozottTetelek.AddRange(BizonylatPillanatkepIro.BefagyasztTeteleket(
            adatbazis, bizonylatTipus, bizonylatId, verzio, navForrasok, munkalapKoltsegek));

        if (fejlecSor != null)
        {
            // The header values must be saved before RairFejlecOsszegeket overwrites them, or
            // Dispose would restore the new totals.
            fejlecAllapotok.Add(FejlecAllapot.Ment(fejlecSor));
            BizonylatPillanatkepIro.RairFejlecOsszegeket(adatbazis, fejlecSor, bizonylatTipus,
                bizonylatId, fizetesiMod, verzio, sorokbolSzamol: true, jovahagyottBrutto);
        }
    }

    /// <summary>
    /// A forrásláncból ellentétes pillanatképet rögzít a célbizonylathoz.
    /// </summary>
    public void RogzitEllentettBizonylatot(DataRow? fejlecSor,
        IReadOnlyList<BizonylatPillanatkepKulcs> lancForrasok,
        string celTipus, int celAzonosito, string fizetesiMod,
        int? szabalyVerzio = null)
    {
        // Previous NAV fees are never kept for a counter snapshot. RogzitBizonylatot keeps them
        // only for bevételezés.
        toroltTetelek.AddRange(BizonylatPillanatkepIro.TorolKorabbiTeteleket(
            adatbazis, celTipus, celAzonosito, navDijakatMegoriz: false));
        letrehozottTetelek.AddRange(BizonylatPillanatkepIro.BefagyasztEllentettTeteleket(
            adatbazis, lancForrasok, celTipus, celAzonosito));

        if (fejlecSor != null)
        {
            fejlecAllapotok.Add(FejlecAllapot.Ment(fejlecSor));
            // sorokbolSzamol is false here, so the header totals are not recomputed from the rows.
            BizonylatPillanatkepIro.RairFejlecOsszegeket(adatbazis, fejlecSor, celTipus,
                celAzonosito, fizetesiMod,
                szabalyVerzio ?? 2, sorokbolSzamol: false);
        }
    }

    /// <summary>
    /// A bizonylat fejlécére írja a pillanatkép összegeit; a korábbi értékeket
    /// visszaállításhoz megőrzi.
    /// </summary>
    public void RairFejlecet(DataRow? fejlecSor, string bizonylatTipus, int bizonylatId,
        string fizetesiMod)
    {
        if (fejlecSor == null)
            return;

        fejlecAllapotok.Add(FejlecAllapot.Ment(fejlecSor));
        // This path always uses rule version 2, whatever version the bizonylat was frozen with.
        BizonylatPillanatkepIro.RairFejlecOsszegeket(adatbazis, fejlecSor, bizonylatTipus,
            bizonylatId, fizetesiMod,
            2, sorokbolSzamol: true);
    }

    /// <summary>
    /// A hatókörben már rögzített fejlécre írja a korrekció fizetési adatait.
    /// </summary>
    public void RogzitKorrekcioFizetest(DataRow? fejlecSor,
        decimal teljesBrutto, decimal korabbanFizetett, string fizetesiMod)
    {
        bool kezeltFejlec = false;
        // The match is by reference to the same DataRow instance. A null fejlecSor never matches,
        // because only non-null rows are saved, so it throws.
        foreach (FejlecAllapot allapot in fejlecAllapotok)
        {
            if (allapot.Erinti(fejlecSor))
            {
                kezeltFejlec = true;
                break;
            }
        }
        if (!kezeltFejlec)
            throw new InvalidOperationException(
                "A korrekció fizetéséhez előbb rögzíteni kell a bizonylat pillanatképét.");

        // No extra state is saved here: the korrekcio_* columns are already in FejlecMezok, so the
        // earlier saved state restores them.
        BizonylatPillanatkepIro.RairKorrekcioFizetest(fejlecSor, teljesBrutto,
            korabbanFizetett, fizetesiMod);
    }

    /// <summary>
    /// A véglegesítő tranzakció Commit() sikere után jelöli lezártnak a hatókört,
    /// így a Dispose már nem vágja ki az új pillanatképet.
    /// </summary>
    public void Veglegesit()
    {
        // Call this only after Commit has succeeded. Once it is set, Dispose keeps every change in
        // the DataSet.
        veglegesitve = true;
    }

    public void Dispose()
    {
        if (veglegesitve)
            return;

        // Rows that are already detached are skipped, so a row removed elsewhere is not removed
        // twice.
        for (int i = letrehozottTetelek.Count - 1; i >= 0; i--)
        {
            DataRow? sor = letrehozottTetelek[i];
            if (sor?.Table != null
                && sor.RowState != DataRowState.Detached)
                sor.Table.Rows.Remove(sor);
        }
        letrehozottTetelek.Clear();

        // RejectChanges returns the row to its state at the last AcceptChanges, which also
        // discards any other edits made to that row.
        foreach (DataRow? sor in toroltTetelek)
        {
            if (sor?.Table != null && sor.RowState == DataRowState.Deleted)
                sor.RejectChanges();
        }
        toroltTetelek.Clear();

        // The restore runs in reverse order. When one header was saved several times, the earliest
        // saved values are written last and win.
        for (int i = fejlecAllapotok.Count - 1; i >= 0; i--)
            fejlecAllapotok[i].Visszaallit();
        fejlecAllapotok.Clear();
    }

    private sealed class FejlecAllapot
    {
        private DataRow? sor;
        private readonly Dictionary<string, object?> ertekek =
            new(StringComparer.Ordinal);

        internal bool Erinti(DataRow? fejlecSor)
        {
            return ReferenceEquals(sor, fejlecSor);
        }

        internal static FejlecAllapot Ment(DataRow fejlecSor)
        {
            var allapot = new FejlecAllapot { sor = fejlecSor };
            foreach (string nev in FejlecMezok)
            {
                // Columns the table does not have are neither saved nor restored.
                if (fejlecSor.Table?.Columns.Contains(nev) == true)
                    allapot.ertekek[nev] = fejlecSor[nev];
            }
            return allapot;
        }

        internal void Visszaallit()
        {
            // Rows that were removed from their table or marked deleted are left untouched.
            if (sor == null || sor.Table == null
                || sor.RowState == DataRowState.Deleted)
                return;
            foreach (KeyValuePair<string, object?> p in ertekek)
                sor[p.Key] = p.Value;
        }
    }
}
