/*
 * Imports into the loaded DataSet the document files that OfflineSzamlaAtadas and
 * OfflineSzallitolevelAtadas list for the database scope and the active issuer tax number. Stock
 * movement files are processed first, then delivery-note files; each one is read, passed to its
 * Atvesz method and counted as new or as taken earlier. The run is scheduled automatically at
 * ContextIdle or started from the menu, and the kezi flag decides whether an empty outcome is
 * still reported. Per-document failures are collected instead of stopping the run; views are then
 * refreshed and one summary message is shown.
 */
using LELTAR.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace LELTAR_WPF;

public partial class MainWindow
{
    /// <summary>
    /// Does nothing unless SzemelyesVeszuzemiAtadas is set. The work is deferred to ContextIdle, so
    /// by the time it runs another database may have been loaded or the window may be closing.
    /// </summary>
    private void UtemezOfflineBizonylatAtvetelt(DataSet db)
    {
        if (!LeltarProgramValtozatKezelo.SzemelyesVeszuzemiAtadas)
            return;

        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ContextIdle,
            () =>
            {
                // Skips the run if the window has started closing or the DataSet passed in is no
                // longer the active one, so a replaced database is never processed.
                if (!closeAnimationPlayed && ReferenceEquals(db, _adatbazis))
                    AtveszOfflineBizonylatokat(kezi: false);
            });
    }

    private void OfflineBizonylatAtvetelMenu_Click(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        AtveszOfflineBizonylatokat(kezi: true);
    }

    /// <summary>
    /// kezi is true for a menu-initiated run, which reports every outcome. An automatic run stays
    /// silent unless something new was taken over or an error occurred.
    /// </summary>
    private void AtveszOfflineBizonylatokat(bool kezi)
    {
        if (!LeltarProgramValtozatKezelo.SzemelyesVeszuzemiAtadas)
            return;

        List<string> hibak = [];
        List<int> ujSzallitolevelAzonositok = [];
        int atvettBizonylatok = 0;
        int atvettTetelek = 0;
        int korabbiAtvetelek = 0;

        try
        {
            DataSet db = _adatbazis!;
            string adotorzs = AktivKibocsatoAdotorzse();
            // Without an issuer tax number no files can be selected. Only a manual run tells the
            // user; both runs return before any summary is built.
            if (adotorzs.Length == 0)
            {
                if (kezi)
                {
                    FelhasznaloiUzenetMegjelenitese(
                        "Az átvételhez válassz saját céget érvényes " +
                        "adószámmal a Számlakibocsátó adatai ablakban.",
                        "SZÁMLÁZÓ bizonylatainak átvétele",
                        System.Windows.MessageBoxImage.Information);
                }

                return;
            }

            string adatbazisUt = AktivAdatbazisFajlKezelo.AktivAdatbazisUt();
            // The handle is never read from but stays open across both loops. If the file is
            // missing, FileMode.Open throws, and the outer catch turns this into a single
            // unlabelled error.
            using (File.OpenHandle(
                       adatbazisUt,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite))
            {
                string hatokor = NavAdatbazisHatokor.Olvas(
                    adatbazisUt,
                    gyoker: null);
                // The product table must belong to this DataSet, and the scope read now must equal
                // the one stored when that table was bound. On a mismatch nothing is processed and
                // the user gets one error entry.
                if (!ReferenceEquals(offlineTermektorTabla?.DataSet, db) ||
                    hatokor != offlineTermektorHatokor)
                {
                    throw new InvalidOperationException(
                        "Az aktív adatbázisfájl eltér a betöltött terméktörzs " +
                        "adatbázisától.");
                }

                // Each file has its own try block, so a bad file adds one error line and the loop
                // continues. Until parsing succeeds, the error is labelled with the file name;
                // afterwards it uses the type and number.
                foreach (string fajlUt in
                         OfflineSzamlaAtadas.MozgasFajlok(hatokor, adotorzs))
                {
                    string bizonylat = Path.GetFileName(fajlUt);
                    try
                    {
                        OfflineSzamlaMozgas mozgas =
                            OfflineSzamlaAtadas.MozgasOlvas(fajlUt);
                        // Any type not matched by the chain falls through to the plain "Számla "
                        // label.
                        bizonylat =
                            (mozgas.Tipus == OfflineBizonylatTipus.Nyugta
                                ? "Nyugta "
                                : mozgas.Tipus ==
                                  OfflineBizonylatTipus.NyugtaSztorno
                                    ? "Sztornónyugta "
                                    : mozgas.Tipus ==
                                      OfflineBizonylatTipus.NyugtaVisszaru
                                        ? "Módosító nyugta "
                                        : mozgas.Tipus ==
                                          OfflineBizonylatTipus.SzamlaSztorno
                                            ? "Sztornószámla "
                                            : mozgas.Tipus ==
                                              OfflineBizonylatTipus.SzamlaVisszaru
                                                ? "Módosító számla "
                                                : "Számla ") +
                            mozgas.Szamlaszam;
                        // The callback sets mentve only if Atvesz actually saves. For example, a
                        // return of 3 with the callback invoked adds one document and three items.
                        // Without the callback, the file counts as taken earlier, but its returned
                        // item count is still added.
                        bool mentve = false;
                        int atvettTetel =
                            OfflineSzamlaKeszletAtvetel.Atvesz(
                                db,
                                mozgas,
                                hatokor,
                                adotorzs,
                                () => mentve = true);
                        atvettTetelek += atvettTetel;
                        if (mentve)
                        {
                            ++atvettBizonylatok;
                        }
                        else
                            ++korabbiAtvetelek;
                    }
                    catch (Exception ex)
                    {
                        hibak.Add(bizonylat + " – " + ex.Message);
                    }
                }

                // Delivery notes follow the same pattern. Atvesz is given a callback that persists
                // the DataSet atomically to the same database file.
                foreach (string fajlUt in OfflineSzallitolevelAtadas.Fajlok(
                             hatokor,
                             adotorzs))
                {
                    string bizonylat = Path.GetFileName(fajlUt);
                    try
                    {
                        OfflineSzallitolevel szallitolevel =
                            OfflineSzallitolevelAtadas.Olvas(fajlUt);
                        bizonylat =
                            "Szállítólevél " + szallitolevel.Bizonylatszam;
                        SzallitolevelAtveteliEredmeny atvetel =
                            OfflineSzallitolevelAtvetel.Atvesz(
                                db,
                                szallitolevel,
                                hatokor,
                                adotorzs,
                                () =>
                                    SqliteAdatbazisService.MentOfflineSzallitoleveletAtomikusan(
                                        db,
                                        adatbazisUt));
                        // Only new notes are remembered, because their metadata is refreshed after
                        // both loops finish.
                        if (atvetel.Uj)
                            ujSzallitolevelAzonositok.Add(
                                atvetel.SzallitolevelId);
                        else
                            ++korabbiAtvetelek;
                        // The acknowledgement is written for new and earlier notes alike. If it
                        // fails, the error is recorded with its own message, but the saved note
                        // stays in the new-note list.
                        try
                        {
                            OfflineSzallitolevelAtadas.AtvetelIr(
                                szallitolevel,
                                atvetel.SzallitolevelId);
                        }
                        catch (Exception ex)
                        {
                            hibak.Add(
                                bizonylat +
                                " – a szállítólevél mentve, a visszaigazolás " +
                                "hibája: " + ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        hibak.Add(bizonylat + " – " + ex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures outside the per-file handlers, such as reading the scope, opening
            // the file, the scope guard or listing files. Counters keep whatever had been reached.
            hibak.Add(ex.Message);
        }

        // Views are refreshed only when something new arrived. A refresh failure is reported
        // separately, because the data has already been saved.
        if (atvettBizonylatok > 0 || ujSzallitolevelAzonositok.Count > 0)
        {
            try
            {
                FrissitAdatbazisFuggoNezeteket();
                FrissitEladasRacsokat();
                foreach (int szallitolevelId in ujSzallitolevelAzonositok)
                {
                    FrissitSzallitolevelMetaadatot(szallitolevelId);
                }
            }
            catch (Exception ex)
            {
                hibak.Add(
                    "Az átvétel mentve, a nézetfrissítés hibája: " +
                    ex.Message);
            }
        }

        // An automatic run with nothing new and no errors shows nothing, even if some documents
        // were counted as taken earlier.
        if (!kezi && atvettBizonylatok == 0 &&
            ujSzallitolevelAzonositok.Count == 0 && hibak.Count == 0)
        {
            return;
        }

        // Example: two new notes, one invoice with four items and three earlier documents produce
        // the counts 2, 1, 4 and 3 in this order.
        string uzenet =
            $"Újonnan átvett szállítólevelek: " +
            $"{ujSzallitolevelAzonositok.Count}. " +
            $"Új számla- és nyugtakészletmozgások: " +
            $"{atvettBizonylatok} bizonylat, {atvettTetelek} tétel. " +
            $"Korábban átvett bizonylatok: {korabbiAtvetelek}.";
        // At most ten error lines are listed, while the header gives the total. With 14 errors the
        // text reads "Hibák (14)" followed by 10 lines.
        if (hibak.Count > 0)
        {
            uzenet += $"\r\n\r\nHibák ({hibak.Count}):\r\n" +
                      string.Join("\r\n", hibak.Take(10)) +
                      "\r\n\r\nAz átvétel a Beállítások menüből megismételhető.";
        }

        FelhasznaloiUzenetMegjelenitese(
            uzenet,
            "SZÁMLÁZÓ bizonylatainak átvétele",
            hibak.Count == 0
                ? System.Windows.MessageBoxImage.Information
                : System.Windows.MessageBoxImage.Warning);
    }
}
