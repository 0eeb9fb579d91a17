/*
 * Saves an edited existing product, including changes to stock handling and active state, by
 * wrapping one final field save in the handlers these changes need. Ment works out what changes,
 * asks for confirmations, and checks after each one that the row was not modified meanwhile. It
 * then saves fields directly, activates through TermekAktivalasKezelo, or deactivates through
 * TermekInaktivalasKezelo. Each save path reaches MentTermekMezoit, wrapped by
 * CsoportosTermekMuveletKezelo.BeallitKeszletkezelest when stock handling changes. A refusal
 * surfaces as OperationCanceledException, other stops as InvalidOperationException.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// A szerkesztett meglévő termék mezőit, valamint a készletkezelés- és aktivitásváltozásokat menti.
/// A megerősítések közben megváltozott sort elutasítja.
/// </summary>
internal static class TermekSorAllapotMentesKezelo
{
    internal static void Ment(DataSet? adatbazis, DataRow termek, UjTermekAdatok adatok, KeszletKorrekcioKezelo korrekcioKezelo,
        Func<bool, bool>? keszletkezelesMegerositese, Func<string, string, bool>? nullazasMegerositese, Action<bool> adatbazisMentese)
    {
        ArgumentNullException.ThrowIfNull(adatbazisMentese);
        ArgumentNullException.ThrowIfNull(adatok);
        // The row must belong to this exact DataSet instance, compared by reference.
        if (!ReferenceEquals(termek?.Table.DataSet, adatbazis))
            throw new InvalidOperationException("A termék már nem az aktuális adatbázishoz tartozik.");

        int id = Convert.ToInt32(termek["azonosito"]);
        // A null Aktiv means no activity change was requested; a missing 'aktiv' value counts as
        // active.
        bool aktivValtozik = adatok.Aktiv.HasValue && adatok.Aktiv.Value != KeszletKorrekcioKezelo.TermekBoolErteke(termek, "aktiv", true);
        // A stock-handling change is considered only when the draft allows editing it.
        bool keszletValtozik = adatok.KeszletkezelesModositando
            && adatok.Keszletkezelt != TermekKeszletkezelesKezelo.Keszletkezelt(termek);

        // Ha a megerősítés közben a sor megváltozott, a teljes mentés megszakad.
        object[] eredetiSor = termek.ItemArray;
        if (keszletValtozik)
        {
            // A missing callback counts as a refusal. The row check runs before the refusal is
            // acted on, so a modified row reports the change rather than a cancellation.
            bool mehet = keszletkezelesMegerositese?.Invoke(adatok.Keszletkezelt) == true;
            EllenorizEredetiSor();
            if (!mehet) throw new OperationCanceledException("A készletkezelés módosítása megszakítva; semmit nem mentettünk.");
        }

        if (!aktivValtozik)
        {
            MentSzerkesztettAdatokat(false);
            return;
        }

        // Activation runs the field save as its save step.
        if (adatok.Aktiv!.Value)
        {
            TermekAktivalasKezelo.AktivalTermekeket(adatbazis, new[] { id }, () => MentSzerkesztettAdatokat(false));
            return;
        }

        string? hiba = null;
        var inaktivalo = new TermekInaktivalasKezelo(korrekcioKezelo);
        // Informational messages are ignored and the last warning or error is kept. A false result
        // with a kept message becomes an InvalidOperationException; without one it means the user
        // declined. The zero-stock path saves with false, the correction path with true.
        if (!inaktivalo.InaktivalTermeket(adatbazis, id, new TermekInaktivalasCallbackok
        {
            NemNullaKeszletNullazasanakMegerositese = (uzenet, cim) => { bool mehet = nullazasMegerositese?.Invoke(uzenet, cim) == true; EllenorizEredetiSor(); return mehet; },
            NullaKeszletuInaktivalasAdatbazisMentese = () => MentSzerkesztettAdatokat(false),
            KeszletkorrekcioEsInaktivalasAdatbazisMentese = () => MentSzerkesztettAdatokat(true),
            UzenetMegjelenitese = (uzenet, _, tipus) => { if (tipus != TermekInaktivalasUzenetTipus.Informacio) hiba = uzenet; }
        }))
        {
            if (hiba is not null) throw new InvalidOperationException(hiba);
            throw new OperationCanceledException("Az inaktiválás megszakítva; semmit nem mentettünk.");
        }

        void EllenorizEredetiSor()
        {
            // The row counts as changed if it was deleted or detached, or if any field differs
            // from the snapshot taken before the first confirmation, compared element by element
            // with Equals.
            if (termek.RowState == DataRowState.Deleted || termek.RowState == DataRowState.Detached
                || !termek.ItemArray.SequenceEqual(eredetiSor))
                throw new InvalidOperationException("A termék adatai a megerősítés közben megváltoztak. Nyisd meg újra a sort.");
        }

        void MentSzerkesztettAdatokat(bool korrekcioval)
        {
            if (keszletValtozik)
            {
                CsoportosTermekMuveletKezelo.BeallitKeszletkezelest(adatbazis, new[] { id }, adatok.Keszletkezelt, () => MentTermekMezoit(korrekcioval));
                return;
            }

            MentTermekMezoit(korrekcioval);
        }

        void MentTermekMezoit(bool korrekcioval)
        {
            // A készletkezelést a mezők mentése nem módosítja.
            bool eredetiKeszletkezeles = adatok.KeszletkezelesModositando;
            // The flag is off during the field save so ModositMeglevoTermeket leaves stock
            // handling alone. The finally block restores it even when the save throws.
            adatok.KeszletkezelesModositando = false;
            try { TorzsRogzitesKezelo.ModositMeglevoTermeket(adatbazis, termek, adatok, () => adatbazisMentese(korrekcioval)); }
            finally { adatok.KeszletkezelesModositando = eredetiKeszletkezeles; }
        }
    }
}
