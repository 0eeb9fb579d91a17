using System.Data;

namespace LELTAR.Shared;

/// <summary>
/// Kis, bejárat-független DataRow-pillanatkép. A visszaállítási
/// szolgáltatások hibaúton így nem hagynak részleges módosítást a
/// munkatáblákban.
/// </summary>
public sealed class DataRowAllapotPillanatkep
{
    public DataRow? Sor { get; set; }
    public DataTable? Tabla { get; set; }
    public int Sorszam { get; set; }

    public DataRowState SorAllapot { get; set; }
    public object?[]? Ertekek { get; set; }
}

public static class DataRowAllapotKezelo
{
    public static DataRowAllapotPillanatkep? Rogzit(DataRow? sor)
    {
        if (sor == null) return null;
        // A deleted row's current values cannot be read. A detached row has no position to
        // restore.
        if (sor.RowState is DataRowState.Deleted or DataRowState.Detached)
            throw new InvalidOperationException("Törölt vagy leválasztott DataRow állapota nem rögzíthető.");

        var tabla = sor.Table;
        return new DataRowAllapotPillanatkep
        {
            Sor = sor,
            Tabla = tabla,
            Sorszam = tabla == null ? -1 : tabla.Rows.IndexOf(sor),
            SorAllapot = sor.RowState,
            Ertekek = (object?[]?)sor.ItemArray.Clone()
        };
    }

    public static KulcsosDataRowAllapotPillanatkep RogzitKulcsosSort(DataTable tabla, object? kulcs)
    {
        if (tabla == null) throw new ArgumentNullException(nameof(tabla));

        // Find requires a primary key. A missing row gives a null SorAllapot with Letezett false.
        var sor = tabla.Rows.Find(kulcs);
        return new KulcsosDataRowAllapotPillanatkep
        {
            Tabla = tabla,
            Kulcs = kulcs,
            Letezett = sor != null,
            SorAllapot = Rogzit(sor)
        };
    }

    public static void Visszaallit(DataRowAllapotPillanatkep? pillanatkep)
    {
        if (pillanatkep?.Sor == null) return;
        var sor = pillanatkep.Sor;

        // A row detached since capture can only be reinserted if it was Added at capture.
        if (sor.RowState == DataRowState.Detached)
        {
            VisszaillesztLevallasElottiAllapotban(pillanatkep);
            return;
        }

        // RejectChanges returns an unchanged row to its original values and undoes an edit or a
        // deletion.
        if (pillanatkep.SorAllapot == DataRowState.Unchanged)
        {
            sor.RejectChanges();
            return;
        }

        // A deleted row must be undeleted first, because ItemArray cannot be written on a deleted
        // row.
        if (sor.RowState == DataRowState.Deleted)
            sor.RejectChanges();

        sor.ItemArray = (object?[])pillanatkep.Ertekek!.Clone();
    }

    /// <summary>Egy kulcs alapján rögzített sorállapot visszaállítása.
    /// A sort kulcs alapján keresi vissza; ha a rögzítéskor nem létezett, a közben létrejött sort eltávolítja,
    /// ha pedig a kulcshoz azóta másik sor tartozik, azt eltávolítja és az eredetit állítja vissza.</summary>
    public static void Visszaallit(KulcsosDataRowAllapotPillanatkep? pillanatkep)
    {
        if (pillanatkep == null) return;

        var aktualis = pillanatkep.Tabla.Rows.Find(pillanatkep.Kulcs);
        if (!pillanatkep.Letezett)
        {
            // The key did not exist at capture, so any row now under it is the operation's own and
            // is removed.
            EltavolitMuveletSor(aktualis);
            return;
        }

        var eredeti = pillanatkep.SorAllapot?.Sor;
        // A different row now holds the key and is removed first, so restoring the original does
        // not collide on the key.
        if (aktualis != null && !ReferenceEquals(aktualis, eredeti))
            EltavolitMuveletSor(aktualis);

        Visszaallit(pillanatkep.SorAllapot);
    }

    private static void VisszaillesztLevallasElottiAllapotban(DataRowAllapotPillanatkep pillanatkep)
    {
        if (pillanatkep.SorAllapot != DataRowState.Added)
            throw new InvalidOperationException("A DataRow visszaállítása nem sikerült, mert a sor levált a tábláról.");

        var tabla = pillanatkep.Tabla ?? pillanatkep.Sor!.Table;
        if (tabla == null)
            throw new InvalidOperationException("A hozzáadott DataRow visszaállítása nem sikerült, mert a táblája nem ismert.");

        var cel = pillanatkep.Sorszam;
        // An index that is out of range appends the row at the end.
        if (cel < 0 || cel > tabla.Rows.Count)
            cel = tabla.Rows.Count;

        pillanatkep.Sor!.ItemArray = (object?[])pillanatkep.Ertekek!.Clone();
        // Az eredeti pozícióra szúrjuk vissza, ha az még érvényes, különben a tábla végére.
        tabla.Rows.InsertAt(pillanatkep.Sor, cel);
    }

    public static void EltavolitMuveletSor(DataRow? sor)
    {
        if (sor == null || sor.RowState == DataRowState.Detached) return;

        // A mentési művelet saját új sorát nem AcceptChanges-szel, hanem
        // RejectChanges-szel szedjük le, így csak a saját deltáját visszük vissza.
        if (sor.RowState == DataRowState.Added)
        {
            // RejectChanges on an Added row detaches it from the table.
            sor.RejectChanges();
            return;
        }

        // Rows.Remove drops the row without leaving a pending deletion.
        sor.Table.Rows.Remove(sor);
    }
}

public sealed class KulcsosDataRowAllapotPillanatkep
{
    public DataTable Tabla { get; set; } = default!;
    public object? Kulcs { get; set; }
    public bool Letezett { get; set; }
    public DataRowAllapotPillanatkep? SorAllapot { get; set; }
}
