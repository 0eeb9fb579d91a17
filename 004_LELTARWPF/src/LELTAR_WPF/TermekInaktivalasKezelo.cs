/*
 * Deactivates a product by clearing 'aktiv'. Every confirmation, save, message and refresh arrives
 * through the TermekInaktivalasCallbackok bag, so no UI type is touched. InaktivalTermeket
 * normalizes the schema and checks the table, the row and the current active state, then branches
 * on the stock in 'mennyi'. Zero stock clears the flags and saves directly. Non-zero stock asks
 * for confirmation, then runs a correction to zero through
 * KeszletKorrekcioKezelo.MentiKeszletkorrekciot, whose save callback also clears 'aktiv'. On
 * failure the changed rows are restored, RollbackUtanFrissites runs and an error goes to
 * UzenetMegjelenitese; true is returned only after a successful save.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// A termék inaktiválásának callbackjai.
/// Az adatbázismentés, a megerősítések és az üzenetek csak callback-ként léteznek,
/// így a logika nem épít WPF-függőségre.
/// </summary>
internal sealed class TermekInaktivalasCallbackok
{
    /// <summary>Nem nulla készlet nullázásának megerősítése.</summary>
    internal Func<string, string, bool>? NemNullaKeszletNullazasanakMegerositese { get; set; }

    /// <summary>Nulla készletű inaktiválás: a módosított peldany.xml mentése.</summary>
    internal Action? NullaKeszletuInaktivalasAdatbazisMentese { get; set; }

    /// <summary>Nem nulla készletű inaktiválás: nullázó készletkorrekció + inaktiválás egy peldany.xml-be.</summary>
    internal Action? KeszletkorrekcioEsInaktivalasAdatbazisMentese { get; set; }

    /// <summary>A hívó oldal által megjelenített UI-üzenet.</summary>
    internal Action<string, string, TermekInaktivalasUzenetTipus>? UzenetMegjelenitese { get; set; }

    /// <summary>Rollback utáni UI-frissítés.</summary>
    internal Action? RollbackUtanFrissites { get; set; }

    /// <summary>Sikeres inaktiválás utáni UI-frissítés.</summary>
    internal Action? SikeresInaktivalasUtanFrissites { get; set; }
}

/// <summary>
/// The non-zero-stock path is delegated to the correction handler injected here, which must not be
/// null.
/// </summary>
internal sealed class TermekInaktivalasKezelo
{
    private readonly KeszletKorrekcioKezelo _keszletKorrekcioKezelo;

    internal TermekInaktivalasKezelo(KeszletKorrekcioKezelo keszletKorrekcioKezelo)
    {
        _keszletKorrekcioKezelo = keszletKorrekcioKezelo ?? throw new ArgumentNullException(nameof(keszletKorrekcioKezelo));
    }

    /// <summary>
    /// Returns false with a message and no data change when the leltar table is missing, the row is
    /// gone or deleted, or the product is already inactive.
    /// </summary>
    internal bool InaktivalTermeket(DataSet? adatbazis, int termekId, TermekInaktivalasCallbackok callbackok)
    {
        AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);
        if (callbackok is null) throw new ArgumentNullException(nameof(callbackok));

        DataTable? leltar = adatbazis?.Tables["leltar"];
        if (leltar is null)
        {
            Uzenet(callbackok, "Hiányzik a terméktörzs.",
                "Termék inaktiválása", TermekInaktivalasUzenetTipus.Hiba);
            return false;
        }

        DataRow? termekSor = leltar.Rows.Find(termekId);
        if (termekSor is null || termekSor.RowState == DataRowState.Deleted)
        {
            Uzenet(callbackok, "A kijelölt termék már nem található.",
                "Termék inaktiválása", TermekInaktivalasUzenetTipus.Figyelmeztetes);
            return false;
        }

        // A null 'nev' is shown as the id with a prefix, e.g. "Termék #42".
        string termekNev = termekSor.IsNull("nev") ? "Termék #" + termekId : termekSor["nev"].ToString()!;
        // A missing or null 'aktiv' counts as active here, so such a row proceeds to deactivation.
        if (!KeszletKorrekcioKezelo.TermekBoolErteke(termekSor, "aktiv", true))
        {
            Uzenet(callbackok, "A termék már inaktív:\r\n\r\n" + termekNev,
                "Termék inaktiválása", TermekInaktivalasUzenetTipus.Informacio);
            return false;
        }

        // A null stock is treated as zero, so the product takes the plain deactivation path
        // without a correction.
        decimal keszlet = termekSor.IsNull("mennyi") ? 0m : Convert.ToDecimal(termekSor["mennyi"]);
        if (keszlet == 0m)
            return InaktivalNullaKeszletuTermeket(adatbazis, termekSor, termekNev, callbackok);

        // Declining, or having no confirmation callback, returns false without any message or
        // change.
        if (!NullazasMegerositve(termekSor, termekNev, keszlet, callbackok)) return false;
        // adatbazis is non-null here because the leltar table was read from it above.
        return NullazEsInaktivalTermeket(adatbazis!, termekSor, termekNev, callbackok);
    }

    private static bool InaktivalNullaKeszletuTermeket(DataSet? adatbazis, DataRow termekSor,
        string termekNev, TermekInaktivalasCallbackok callbackok)
    {
        // Both the product row and the active inventory campaign row are captured before any
        // write. If the write or the save throws, both are handed back to Visszaallit.
        var eredetiTermekAllapot = DataRowAllapotKezelo.Rogzit(termekSor);
        var eredetiKampanyAllapot = DataRowAllapotKezelo.Rogzit(KeszletKorrekcioKezelo.AktivLeltarkampanySorKeresese(adatbazis));

        try
        {
            termekSor["aktiv"] = false;
            // 'leltarozando' is cleared only when the column exists, so older schemas still work.
            if (termekSor.Table.Columns.Contains("leltarozando"))
                termekSor["leltarozando"] = false;
            // An unwired save callback throws inside the try, so it is handled like a failed save:
            // rollback, refresh and error message.
            if (callbackok.NullaKeszletuInaktivalasAdatbazisMentese is null)
                throw new InvalidOperationException("A termék inaktiválásának adatbázismentése nincs bekötve.");
            callbackok.NullaKeszletuInaktivalasAdatbazisMentese();
        }
        catch (Exception ex)
        {
            DataRowAllapotKezelo.Visszaallit(eredetiTermekAllapot);
            DataRowAllapotKezelo.Visszaallit(eredetiKampanyAllapot);
            callbackok.RollbackUtanFrissites?.Invoke();
            Uzenet(callbackok, "A termék inaktiválása nem történt meg:\r\n\r\n" + ex.Message,
                "Termék inaktiválása", TermekInaktivalasUzenetTipus.Hiba);
            return false;
        }

        // The success refresh runs before the confirmation message is shown.
        callbackok.SikeresInaktivalasUtanFrissites?.Invoke();
        Uzenet(callbackok, "A termék inaktiválása megtörtént:\r\n\r\n" + termekNev,
            "Termék inaktiválása", TermekInaktivalasUzenetTipus.Informacio);
        return true;
    }

    private static bool NullazasMegerositve(DataRow termekSor, string termekNev, decimal keszlet,
        TermekInaktivalasCallbackok callbackok)
    {
        string me = termekSor.IsNull("me") ? "" : termekSor["me"].ToString()!.Trim();
        // The format drops trailing zeros and uses the current culture, so 2.500 shows as "2.5",
        // and with unit "kg" the text becomes "2.5 kg".
        string keszletSzoveg = keszlet.ToString("0.############################");
        if (!string.IsNullOrWhiteSpace(me)) keszletSzoveg += " " + me;
        string uzenet = "A termék készlete nem nulla:\r\n\r\n" + termekNev
            + "\r\nNyilvántartott készlet: " + keszletSzoveg
            + "\r\n\r\nAz inaktiválás előtt a készletet szabályos készletkorrekcióval nullára kell állítani. Folytatod?";

        // A missing confirmation callback counts as a refusal.
        return callbackok.NemNullaKeszletNullazasanakMegerositese is not null
            && callbackok.NemNullaKeszletNullazasanakMegerositese(uzenet, "Termék inaktiválása");
    }

    private bool NullazEsInaktivalTermeket(DataSet adatbazis, DataRow termekSor,
        string termekNev, TermekInaktivalasCallbackok callbackok)
    {
        // Read before any change. InaktivalTermeket has already returned for inactive rows, so
        // this is true on every path that reaches here.
        bool eredetiAktiv = KeszletKorrekcioKezelo.TermekBoolErteke(termekSor, "aktiv", true);
        // The correction's own success refreshes are no-ops, so the only success refresh and
        // message come from this method after the correction returns true. Both rollback hooks
        // share the caller's rollback refresh.
        var mentesCallbackok = new KeszletkorrekcioMentesCallbackok
        {
            UzenetMegjelenitese = (uzenet, cim, tipus) => Uzenet(callbackok, uzenet, cim, KonvertalUzenetTipust(tipus)),
            RollbackUtanFrissites = callbackok.RollbackUtanFrissites,
            SikeresMentesUtanFrissites = () => { },
            IgenNemFigyelmeztetesAlapertelmezettNem = callbackok.NemNullaKeszletNullazasanakMegerositese,
            AutomatikusNullazasVisszavonasRollbackUtanFrissites = callbackok.RollbackUtanFrissites,
            AutomatikusNullazasVisszavonasSikeresMentesUtanFrissites = () => { },
            AdatbazisMentese = () =>
            {
                // 'aktiv' is cleared inside the correction's save so the zeroing correction and
                // the deactivation are persisted in the same save. If saving fails, the flag is
                // restored and the exception is rethrown so the correction handler sees the
                // failure.
                termekSor["aktiv"] = false;
                try
                {
                    if (callbackok.KeszletkorrekcioEsInaktivalasAdatbazisMentese is null)
                        throw new InvalidOperationException("A készletkorrekció és inaktiválás adatbázismentése nincs bekötve.");
                    callbackok.KeszletkorrekcioEsInaktivalasAdatbazisMentese();
                }
                catch
                {
                    termekSor["aktiv"] = eredetiAktiv;
                    throw;
                }
            }
        };

        // A single item counts this product at zero, which makes the correction bring its stock to
        // nothing.
        var nullazas = new KeszletKorrekcioMentendoTetel
        {
            TermekId = Convert.ToInt32(termekSor["azonosito"]),
            SzamoltMennyiseg = 0m
        };

        if (!_keszletKorrekcioKezelo.MentiKeszletkorrekciot(adatbazis, new[] { nullazas },
                "Termék inaktiválása: készlet nullázása.", mentesCallbackok,
                false, false))
        {
            // Restores 'aktiv' again when the correction reports failure without the save callback
            // having rolled it back.
            termekSor["aktiv"] = eredetiAktiv;
            return false;
        }

        callbackok.SikeresInaktivalasUtanFrissites?.Invoke();
        Uzenet(callbackok, "A termék készlete készletkorrekcióval nullára állt, majd a termék inaktiválása megtörtént:\r\n\r\n" + termekNev,
            "Termék inaktiválása", TermekInaktivalasUzenetTipus.Informacio);
        return true;
    }

    /// <summary>
    /// Any type other than Hiba or Figyelmeztetes is shown as Informacio.
    /// </summary>
    private static TermekInaktivalasUzenetTipus KonvertalUzenetTipust(KeszletkorrekcioMentesUzenetTipus tipus)
    {
        if (tipus == KeszletkorrekcioMentesUzenetTipus.Hiba) return TermekInaktivalasUzenetTipus.Hiba;
        if (tipus == KeszletkorrekcioMentesUzenetTipus.Figyelmeztetes) return TermekInaktivalasUzenetTipus.Figyelmeztetes;
        return TermekInaktivalasUzenetTipus.Informacio;
    }

    private static void Uzenet(TermekInaktivalasCallbackok callbackok, string uzenet,
        string cim, TermekInaktivalasUzenetTipus tipus)
    {
        // With no message callback wired, messages are dropped silently.
        callbackok.UzenetMegjelenitese?.Invoke(uzenet, cim, tipus);
    }
}
