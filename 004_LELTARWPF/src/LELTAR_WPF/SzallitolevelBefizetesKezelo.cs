/*
 * Records and revokes partial payments on delivery-note rows in a DataSet, keying each payment by
 * a GUID in its "N" text form. Both entry points first require the note to exist and be open: not
 * deleted, with no receipt or invoice id, and not flagged closed. Recording is a no-op for an
 * identical repeat of the same key, then checks the outstanding debt before adding the row. After
 * changing the table, both methods call the caller's save action and undo the in-memory change if
 * that call throws.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF
{
    /// <summary>
    /// Szállítólevelek részbefizetéseit kezeli. A rögzítés nyitottságot,
    /// azonosságot és összeghatárt is ellenőriz; a hívó a kész DataSet
    /// mentését adja meg.
    /// </summary>
    internal static class SzallitolevelBefizetesKezelo
    {
        internal static void EllenorizNyitott(DataSet? db, int id)
        {
            // Rows.Find needs a primary key on the table; a null DataSet or a missing table gives
            // null here, which ends in the not-found exception.
            DataRow? sor = db?.Tables["szallitolevelek"]?.Rows.Find(id);
            if (sor is null || sor.RowState == DataRowState.Deleted)
                throw new InvalidOperationException("A szállítólevél nem található.");
            string[] lezarasOszlopok = ["nyugta_id", "szamla_id"];
            // A non-null receipt or invoice id, or a true closed flag, makes the note closed; a
            // DBNull closed flag counts as open.
            if (lezarasOszlopok.Any(c => !sor.IsNull(c)) ||
                (!sor.IsNull("lezart") && Convert.ToBoolean(sor["lezart"])))
                throw new InvalidOperationException(
                    "Csak nyitott, még nem nyugtázott vagy számlázott szállítólevélhez rögzíthető befizetés.");
        }

        internal static void Rogzit(DataSet db, int id, decimal osszeg, Guid kulcs, Action ment)
        {
            ArgumentNullException.ThrowIfNull(ment);
            EllenorizNyitott(db, id);
            if (kulcs == Guid.Empty) throw new InvalidOperationException("Hiányzó befizetésazonosító.");
            DataTable fizetesek = db.Tables["szallitolevel_befizetesek"]
                ?? throw new InvalidOperationException("Hiányzik a befizetési tábla.");
            DataRow? meglevo = fizetesek.Rows.Find(kulcs.ToString("N"));
            if (meglevo is not null)
            {
                // A repeat with this key must match the note and the amount, and must not be
                // revoked; anything else is rejected as a conflict.
                if (Convert.ToInt32(meglevo["szallitolevel_id"]) != id ||
                    Convert.ToDecimal(meglevo["osszeg"]) != osszeg || !meglevo.IsNull("visszavonva"))
                    throw new InvalidOperationException("Eltérő vagy visszavont befizetésazonosság.");
                return; // azonos ismételt mentés
            }

            DataTable? tranzakciok = db.Tables["tranzakciok"];
            if (SzallitolevelBizonylatKezelo.VanIsmeretlenFizetettseg(tranzakciok, id))
                throw new InvalidOperationException(
                    "Előbb tisztázd az ismeretlen fizetettségű tételeket.");
            decimal tartozas = SzallitolevelBizonylatKezelo.AktualisTartozas(tranzakciok, id);
            // The precision check is skipped when the amount equals the whole debt: with a debt of
            // 10.005, paying 10.005 passes, but paying 3.005 must pass the decimal check.
            if (osszeg <= 0m || (osszeg != tartozas && !BeviteliPontossag.ErvenyesTizedesszam(
                osszeg.ToString(CultureInfo.InvariantCulture), BeviteliMezoosztaly.Osszeg)))
                throw new InvalidOperationException(
                    "Pozitív, legfeljebb két tizedesű befizetési összeget adj meg.");
            if (osszeg > tartozas)
                throw new InvalidOperationException(
                    "A befizetés nem lehet több a mentett szállítólevél aktuális tartozásánál.");

            var ujSor = fizetesek.NewRow();
            ujSor["azonosito"] = kulcs.ToString("N");
            ujSor["szallitolevel_id"] = id;
            ujSor["datum"] = DateTime.Now;
            ujSor["osszeg"] = osszeg;
            fizetesek.Rows.Add(ujSor);
            try
            {
                ment();
            }
            catch
            {
                // The row is removed only while still Added; if the save accepted changes before
                // failing, the row stays.
                if (ujSor.RowState == DataRowState.Added)
                    fizetesek.Rows.Remove(ujSor);
                throw;
            }
        }

        internal static void Visszavon(DataSet db, int id, Guid kulcs, Action ment)
        {
            ArgumentNullException.ThrowIfNull(ment);
            EllenorizNyitott(db, id);
            DataRow? sor = db.Tables["szallitolevel_befizetesek"]?.Rows.Find(kulcs.ToString("N"));
            if (sor is null || Convert.ToInt32(sor["szallitolevel_id"]) != id)
                throw new InvalidOperationException("A befizetés nem ehhez a szállítólevélhez tartozik.");
            // A payment that is already revoked returns without saving, so a repeated revoke does
            // nothing.
            if (!sor.IsNull("visszavonva")) return;
            // The snapshot is taken before the timestamp is set, so the catch block can restore
            // the row's earlier state.
            DataRowAllapotPillanatkep pillanatkep = DataRowAllapotKezelo.Rogzit(sor);
            sor["visszavonva"] = DateTime.Now;
            try
            {
                ment();
            }
            catch
            {
                // Mentési hiba esetén a visszavonás előtti állapotot állítja vissza.
                DataRowAllapotKezelo.Visszaallit(pillanatkep);
                throw;
            }
        }
    }
}
