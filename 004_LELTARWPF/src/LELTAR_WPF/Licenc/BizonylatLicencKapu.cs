/*
 * Controls whether document changes may be saved, based on the desktop licence state and the local
 * frame log. A commercial build installs one shared instance in Aktiv, using the shared licence's
 * Olvas and frame log. UjBizonylatokSzama counts the documents a pending DataSet save would
 * create. Ment lets the save run unchanged while the licence is valid. After a paid licence
 * expires, Ment passes a frame-log extension charged with that count until the grace boundary;
 * otherwise it throws. HasznalatiAllapot and EllenorizIrasiJogot report the same rules as a mode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF.Licenc;

internal sealed class BizonylatLicencKapu
{
    private readonly Func<LicencAllapot> licencOlvasas;
    private readonly LicencKeretNaplo naplo;

    internal static bool Kereskedelmi =>
        LeltarProgramValtozatKezelo.Felhasznaloi &&
        !LeltarProgramValtozatKezelo.SzemelyesVeszuzemiAtadas &&
        !LeltarProgramValtozatKezelo.ImportKiserlet;

    /// <summary>
    /// Stays null unless InditKereskedelmiKiadashoz ran in a commercial build.
    /// </summary>
    internal static BizonylatLicencKapu? Aktiv { get; private set; }

    internal static void InditKereskedelmiKiadashoz()
    {
        if (!Kereskedelmi)
            return;
        var licenc = AsztaliLicenc.Kozos;
        Aktiv = new BizonylatLicencKapu(licenc.Olvas, licenc.KeretNaplo);
    }

    /// <summary>
    /// Duplicate table names count once, and missing or unlisted tables are skipped. Receipt-in and
    /// delivery-note rows count when added or modified and "lezart" turns true. The other three
    /// tables count only added rows. Example: a modified delivery note going from false to true
    /// counts 1, an added invoice counts 1, and a modified invoice counts 0.
    /// </summary>
    internal static int UjBizonylatokSzama(DataSet adatbazis, IEnumerable<string> tablak)
    {
        var osszesen = 0;
        foreach (var tabla in tablak.Distinct(StringComparer.Ordinal))
        {
            switch (tabla)
            {
                case "szamlak" or "nyugtak" or "szallitolevelek"
                    or "bevetelezesek" or "keszletkorrekciok":
                    if (adatbazis.Tables[tabla] is not { } forras)
                        break;
                    foreach (DataRow sor in forras.Rows)
                    {
                        switch (tabla)
                        {
                            case "bevetelezesek" or "szallitolevelek":
                                if (sor.RowState is not (DataRowState.Added or DataRowState.Modified))
                                    break;
                                // Added rows have no Original version, so HasVersion is checked
                                // before the original value is read.
                                if (sor.Field<bool?>("lezart") == true &&
                                    (!sor.HasVersion(DataRowVersion.Original) ||
                                     sor.Field<bool?>("lezart", DataRowVersion.Original) != true))
                                {
                                    osszesen++;
                                }
                                break;
                            default:
                                if (sor.RowState == DataRowState.Added)
                                    osszesen++;
                                break;
                        }
                    }
                    break;
            }
        }
        return osszesen;
    }

    public BizonylatLicencKapu(Func<LicencAllapot> licencOlvasas, LicencKeretNaplo naplo)
    {
        this.licencOlvasas = licencOlvasas;
        this.naplo = naplo;
    }

    /// <summary>
    /// Order matters: a valid licence saves without an extension. Otherwise the save needs a
    /// matching expired grant that is not a trial, a check time before the grace boundary and a
    /// matching frame marker. Negative counts throw before the licence is read.
    /// </summary>
    internal void Ment(
        int bizonylatDarab,
        Action<ISqliteMentesKiegeszites?> mentes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(bizonylatDarab);
        var allapot = licencOlvasas();
        if (allapot.Ellenorzes == LicencEllenorzes.Ervenyes)
        {
            mentes(null);
            return;
        }

        var jogosultsag = LejartJogosultsag(allapot);
        if (jogosultsag is null)
        {
            throw new InvalidOperationException(
                "Az adatok módosításához aktiváld a LELTÁR licencét a Beállítások → Licenc menüben.");
        }
        if (jogosultsag.Probalicenc)
        {
            throw new InvalidOperationException(
                "A próbalicenc lejárt. A LELTÁR csak olvasható módban használható.");
        }
        // Once the check time reaches the grace boundary, saving is refused even if documents
        // remain.
        if (EllenorzesIdeje(allapot) >= LicencTurelmiIdo.Hatar(jogosultsag.LejaratUtc))
        {
            throw new InvalidOperationException(
                "A lejárat utáni 14 naptári nap eltelt. A LELTÁR csak olvasható módban használható.");
        }

        var keretJel = KeretJel(allapot, jogosultsag);
        if (keretJel is null)
        {
            throw new InvalidOperationException(
                "A lejárat utáni kiállításhoz szükséges helyi licencnapló hiányzik vagy eltér a licencben rögzített naplótól.");
        }

        mentes(naplo.Kiegeszites(jogosultsag.AktivalasId, keretJel, bizonylatDarab));
    }

    /// <summary>
    /// TurelmiIdo requires both days left and documents left to be above zero; any other expired
    /// state is read-only.
    /// </summary>
    internal LicencHasznalatiAllapot HasznalatiAllapot()
    {
        var allapot = licencOlvasas();
        if (allapot.Ellenorzes == LicencEllenorzes.Ervenyes)
            return new LicencHasznalatiAllapot(LicencHasznalatiMod.Ervenyes, 0, 0, null);
        var jogosultsag = LejartJogosultsag(allapot);
        if (jogosultsag is null || jogosultsag.Probalicenc)
            return new LicencHasznalatiAllapot(LicencHasznalatiMod.CsakOlvashato, 0, 0, null);
        var hatar = LicencTurelmiIdo.Hatar(jogosultsag.LejaratUtc);
        var nap = LicencTurelmiIdo.HatralevoNap(hatar, EllenorzesIdeje(allapot));
        var hatralevo = KeretJel(allapot, jogosultsag) is { } jel
            ? naplo.HatralevoBizonylat(jogosultsag.AktivalasId, jel)
            : 0;
        return new LicencHasznalatiAllapot(
            nap > 0 && hatralevo > 0
                ? LicencHasznalatiMod.TurelmiIdo
                : LicencHasznalatiMod.CsakOlvashato,
            nap,
            hatralevo,
            hatar);
    }

    internal void EllenorizIrasiJogot()
    {
        if (HasznalatiAllapot().Mod == LicencHasznalatiMod.CsakOlvashato)
        {
            throw new InvalidOperationException(
                "A LELTÁR csak olvasható módban használható. Az adatok módosításához megújított licenc szükséges.");
        }
    }

    /// <summary>
    /// Accepts only an expired state whose grant's activation id equals the state's activation id.
    /// </summary>
    private static LicencJogosultsag? LejartJogosultsag(LicencAllapot? allapot) =>
        allapot is { Ellenorzes: LicencEllenorzes.Lejart } &&
        allapot.Jogosultsag is { } jog &&
        allapot.AktivalasId == jog.AktivalasId
            ? jog
            : null;

    private static LicencKeretJel? KeretJel(
        LicencAllapot allapot, LicencJogosultsag jog) =>
        allapot.KeretJel?.Lejarat == jog.LejaratUtc.ToUnixTimeSeconds()
            ? allapot.KeretJel
            : null;

    /// <summary>
    /// Falls back to the current system time when the state carries no check time.
    /// </summary>
    private static DateTimeOffset EllenorzesIdeje(LicencAllapot allapot) =>
        allapot.EllenorzesUtc ?? TimeProvider.System.GetUtcNow();
}
