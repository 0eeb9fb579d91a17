/*
 * Connects the window to the work-sheet manager and handles the inventory-campaign,
 * license-status, unsaved-sheet and draft-autosave features. `FeliratkozikMunkalapEsemenyekre`
 * routes each request event from `munkalapKezelo` to a window method. Most handlers pass the
 * request on to another window method, or to a helper that works on the shared `_adatbazis` data
 * set and takes a callback that persists the change atomically. After a successful change, the
 * database-dependent views are refreshed and the user is told through message boxes. The license
 * bar relies on `licencAllapotIdozito` and the `licencAllapotOlvasasFut` flag. Autosave records
 * its outcome in `piszkozatMentesHiba` and `utolsoPiszkozatMentes`.
 */
namespace LELTAR_WPF;

using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LELTAR_WPF.Levelezes;
using LELTAR_WPF.Licenc;
using Microsoft.Data.Sqlite;

public partial class MainWindow
{
    /// <summary>
    /// Starts a campaign through `_keszletKorrekcioKezelo`. It gives the manager a confirmation
    /// callback that receives the number of participating products and a callback that persists the
    /// campaign atomically. This question passes `MessageBoxResult.Yes` as the last argument, where
    /// the generic yes/no handler below passes `No`.
    /// </summary>
    private void InditLeltarkampanyt()
    {
        LeltarkampanyInditasEredmeny eredmeny = _keszletKorrekcioKezelo.InditLeltarkampanyt(
            _adatbazis,
            resztvevoTermekekSzama => FelhasznaloiIgenNemKerdes(
                $"A leltárkampány {resztvevoTermekekSzama} készletkezelt terméket jelöl leltározandónak.{Environment.NewLine}{Environment.NewLine}Elindítod a kampányt?",
                "Leltárkampány indítása",
                MessageBoxImage.Question,
                MessageBoxResult.Yes),
            () => SqliteAdatbazisService.MentLeltarkampanytAtomikusan(_adatbazis));

        // Views are refreshed only on success, and before any message box appears, so the window
        // already shows the new state behind the message.
        if (eredmeny.Sikeres)
        {
            FrissitAdatbazisFuggoNezeteket();
        }

        // A default message type means the result has nothing to show, so the method ends without
        // any dialog.
        if (eredmeny.UzenetTipus == default)
        {
            return;
        }

        // Only the `Hiba` type is shown as an error; every other message type is shown as
        // information.
        MessageBoxImage kep = eredmeny.UzenetTipus == LeltarkampanyInditasUzenetTipus.Hiba
            ? MessageBoxImage.Error
            : MessageBoxImage.Information;
        FelhasznaloiUzenetMegjelenitese(eredmeny.Uzenet, eredmeny.Cim, kep);
    }

    /// <summary>
    /// Closes the campaign through the manager. The confirmation window receives the number of
    /// products still remaining, and the correction-saving callbacks are built with a null
    /// argument.
    /// </summary>
    private void LezarLeltarkampanyt()
    {
        LeltarkampanyLezarasEredmeny eredmeny = _keszletKorrekcioKezelo.LezarLeltarkampanyt(
            _adatbazis,
            maradekTermekekSzama => LeltarkampanyMegerositoWindow.LezarasMegerositese(this, maradekTermekekSzama),
            LetrehozKeszletkorrekcioMentesCallbackokat(null));

        // On failure, only `Hiba` results are shown; other unsuccessful outcomes end silently.
        if (!eredmeny.Sikeres)
        {
            if (eredmeny.UzenetTipus == LeltarkampanyLezarasUzenetTipus.Hiba)
            {
                FelhasznaloiUzenetMegjelenitese(eredmeny.Uzenet, eredmeny.Cim, MessageBoxImage.Error);
            }

            return;
        }

        // Refreshing comes before the fixed success message, so the dependent views are current
        // when the user reads it.
        FrissitAdatbazisFuggoNezeteket();
        FelhasznaloiUzenetMegjelenitese("A leltárkampány lezárult.", "Leltárkampány", MessageBoxImage.Information);
    }

    /// <summary>
    /// Follows the same flow as closing, except that the confirmation callback takes no count.
    /// </summary>
    private void MegszakitLeltarkampanyt()
    {
        LeltarkampanyMegszakitasEredmeny eredmeny = _keszletKorrekcioKezelo.MegszakitLeltarkampanyt(
            _adatbazis,
            () => LeltarkampanyMegerositoWindow.MegszakitasMegerositese(this),
            LetrehozKeszletkorrekcioMentesCallbackokat(null));

        // Failures that are not of the `Hiba` type return without a message, as in the closing
        // flow.
        if (!eredmeny.Sikeres)
        {
            if (eredmeny.UzenetTipus == LeltarkampanyMegszakitasUzenetTipus.Hiba)
            {
                FelhasznaloiUzenetMegjelenitese(eredmeny.Uzenet, eredmeny.Cim, MessageBoxImage.Error);
            }

            return;
        }

        FrissitAdatbazisFuggoNezeteket();
        FelhasznaloiUzenetMegjelenitese(
            "A leltárkampány megszakadt. A már elvégzett készletkorrekciók megmaradtak.",
            "Leltárkampány",
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Opens the mail settings dialog modally, owned by this window, inside `MailWindow.ShowError`.
    /// The dialog receives the value returned by `MailScope.Capture` for the current data set.
    /// </summary>
    private void LevelezesMenu_Click(object sender, RoutedEventArgs e)
    {
        MailWindow.ShowError(
            this,
            () =>
            {
                new MailSettingsWindow(MailScope.Capture(_adatbazis), null, null) { Owner = this }.ShowDialog();
            });
    }

    /// <summary>
    /// Shows the license menu only in commercial mode. Otherwise it returns before the timer is
    /// created, so `licencAllapotIdozito` stays null, and the refresh method handles that through
    /// its `?.IsEnabled != true` check.
    /// </summary>
    private void InicializalLicencKijelzest()
    {
        bool kereskedelmi = BizonylatLicencKapu.Kereskedelmi;
        licencMenu.Visibility = kereskedelmi ? Visibility.Visible : Visibility.Collapsed;
        if (!kereskedelmi)
        {
            return;
        }

        // The timer is created with background dispatcher priority and ticks every 5 seconds, but
        // it is not started here.
        licencAllapotIdozito = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        licencAllapotIdozito.Tick += async (_, _) => await FrissitLicencSavotAsync();
        // Starting waits for `ContentRendered`, so the first read happens after the window content
        // is drawn. The `IsEnabled` check keeps a repeated `ContentRendered` from restarting the
        // timer or triggering an extra read.
        ContentRendered += async (_, _) =>
        {
            if (licencAllapotIdozito.IsEnabled)
            {
                return;
            }

            licencAllapotIdozito.Start();
            await FrissitLicencSavotAsync();
        };
        // Stopping the timer on close also makes any read still in flight skip its UI updates,
        // because those updates re-check `IsEnabled`.
        Closed += (_, _) => licencAllapotIdozito.Stop();
    }

    /// <summary>
    /// Reads the license usage state and updates the status bar. It returns at once when there is
    /// no active gate, when a read is already running, or when the timer is missing or stopped.
    /// </summary>
    private async Task FrissitLicencSavotAsync()
    {
        BizonylatLicencKapu? kapu = BizonylatLicencKapu.Aktiv;
        if (kapu is null || licencAllapotOlvasasFut || licencAllapotIdozito?.IsEnabled != true)
        {
            return;
        }

        // The busy flag stops overlapping reads if a 5-second tick arrives while an earlier read
        // is still pending. The flag is set and cleared on the dispatcher thread, because each
        // await resumes there.
        licencAllapotOlvasasFut = true;
        try
        {
            // The usage state is read on the thread pool, so a slow read does not block the UI.
            LicencHasznalatiAllapot? allapot = await Task.Run(() => kapu.HasznalatiAllapot());
            // The check is repeated after the await because the window may have closed meanwhile.
            // A null state leaves the bar as it was.
            if (licencAllapotIdozito.IsEnabled && allapot is not null)
            {
                string felirat = LicencAblak.HasznalatiAllapotFelirata(allapot);
                // The text is assigned only when it changes, which avoids rewriting the same text
                // on every tick.
                if (licencAllapotSzoveg.Text != felirat)
                {
                    licencAllapotSzoveg.Text = felirat;
                }

                licencAllapotSav.Visibility = Visibility.Visible;
            }
        }
        catch (Exception hiba)
        {
            // While the bar already shows the unreadable notice, further failures are neither
            // traced nor written again, so a run of failures produces a single warning. Only the
            // exception type name is traced.
            if (licencAllapotIdozito.IsEnabled &&
                licencAllapotSzoveg.Text != "A licencállapot átmenetileg nem olvasható.")
            {
                Trace.TraceWarning("A licencállapot nem olvasható ({0}).", hiba.GetType().Name);
                licencAllapotSzoveg.Text = "A licencállapot átmenetileg nem olvasható.";
                licencAllapotSav.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // Clearing the flag in `finally` lets the next tick read again, even after a failure.
            licencAllapotOlvasasFut = false;
        }
    }

    /// <summary>
    /// After the modal license dialog closes, the bar is refreshed at once instead of waiting for
    /// the next tick. That refresh is still skipped while the timer is not running.
    /// </summary>
    private async void LicencMenu_Click(object sender, RoutedEventArgs e)
    {
        if (!BizonylatLicencKapu.Kereskedelmi)
        {
            return;
        }

        new LicencAblak(AsztaliLicenc.Kozos) { Owner = this }.ShowDialog();
        await FrissitLicencSavotAsync();
    }

    /// <summary>
    /// Builds one item per unsaved sheet, numbered from 1 and keyed by `munkalap.Kulcs`. For
    /// example, the second sheet, a sale titled "X", becomes "2. Eladás – X". `ToList` fixes the
    /// items at call time, so this method must run again for the list to reflect later changes.
    /// </summary>
    private void FrissitMentetlenMunkalapListat()
    {
        mentetlenMunkalapLista.ItemsSource = munkalapKezelo.MentetlenMunkalapok
            .Select((munkalap, index) => new MentetlenMunkalapListaElem(
                munkalap.Kulcs,
                $"{index + 1}. {MentetlenMunkalapTipus(munkalap)} – {munkalap.Cim}"))
            .ToList();
    }

    /// <summary>
    /// The three receipt types map to "Bevételezés". Any other sheet reads "Szállítólevél" when its
    /// sale data carries a delivery-note id, and "Eladás" otherwise, including when `EladasiAdatok`
    /// is null.
    /// </summary>
    private static string MentetlenMunkalapTipus(MunkalapAllapot munkalap)
    {
        if (munkalap.Tipus is MunkalapTipus.Bevetelezes
            or MunkalapTipus.BevetelezesSzerkesztes
            or MunkalapTipus.ExcelBevetelezes)
        {
            return "Bevételezés";
        }

        return munkalap.EladasiAdatok?.SzallitolevelId.HasValue == true
            ? "Szállítólevél"
            : "Eladás";
    }

    private void MentetlenMunkalapUgras_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's `Tag` must hold the sheet key as a string; otherwise the click is
        // ignored.
        if (sender is not FrameworkElement { Tag: string kulcs })
        {
            return;
        }

        // If the manager cannot show the sheet, the popup stays open and nothing else changes.
        if (!munkalapKezelo.MutatMunkalapot(kulcs))
        {
            return;
        }

        // Outer views are closed first so the shown sheet is visible. The popup is then closed,
        // and the header selection is synced to the now-active view.
        BezarKulsoNezeteket();
        mentetlenMunkalapPopup.IsOpen = false;
        FrissitFejlecKijelolestAktivNezetAlapjan();
    }

    /// <summary>
    /// Every call adds another full set of handlers, so this must run only once, before the manager
    /// raises any of these events. The lambda subscriptions keep no reference, so they cannot be
    /// removed individually.
    /// </summary>
    private void FeliratkozikMunkalapEsemenyekre()
    {
        munkalapKezelo.MunkalapPiszkozatTorleseKerve += TorolMunkalapPiszkozatot;
        munkalapKezelo.NezetValtozott += FrissitFejlecKijelolestAktivNezetAlapjan;
        munkalapKezelo.PartnerKivalasztva += adatok => FrissitKivalasztottPartnerNavAdataitAsync(adatok);
        munkalapKezelo.EladasElveteseKerve += MunkalapKezelo_EladasElveteseKerve;
        munkalapKezelo.EladasMunkalapBezarasaKerve += MunkalapKezelo_EladasMunkalapBezarasaKerve;
        munkalapKezelo.SzallitolevelTorleseKerve += MunkalapKezelo_SzallitolevelTorleseKerve;
        munkalapKezelo.BevetelezesElveteseKerve += MunkalapKezelo_BevetelezesElveteseKerve;
        munkalapKezelo.BevetelezesSztornozasaKerve += MunkalapKezelo_BevetelezesSztornozasaKerve;
        munkalapKezelo.BevetelezesFelreteteleKerve += MunkalapKezelo_BevetelezesFelreteteleKerve;
        munkalapKezelo.BevetelezesFejlecEllenorzeseKerve += MunkalapKezelo_BevetelezesFejlecEllenorzeseKerve;
        munkalapKezelo.FelretettBevetelezesTorleseKerve += TorolNyitottBevetelezestListabol;
        munkalapKezelo.UtkozoBevetelezesFolytatasaKerve += id =>
            MegnyitBevetelezesFolytatashoz(id);
        munkalapKezelo.SzallitolevelPartnerEllenorzeseKerve += MunkalapKezelo_SzallitolevelPartnerEllenorzeseKerve;
        munkalapKezelo.SzallitolevelBefizeteseKerve += SzallitolevelBefizetesInditasa;
        munkalapKezelo.SzallitolevelRogziteseKerve += MunkalapKezelo_SzallitolevelRogziteseKerve;
        munkalapKezelo.NyugtaLezarasaKerve += MunkalapKezelo_NyugtaLezarasaKerve;
        munkalapKezelo.SzamlaLezarasaKerve += MunkalapKezelo_SzamlaLezarasaKerve;
        munkalapKezelo.SzallitolevelNyugtaKesziteseKerve += MunkalapKezelo_SzallitolevelNyugtaKesziteseKerve;
        munkalapKezelo.SzallitolevelSzamlaKesziteseKerve += MunkalapKezelo_SzallitolevelSzamlaKesziteseKerve;
        munkalapKezelo.SzallitolevelBizonylatLezarasaKerve += MunkalapKezelo_SzallitolevelBizonylatLezarasaKerve;
        munkalapKezelo.SzallitolevelekKerve += MunkalapKezelo_SzallitolevelekKerve;
        munkalapKezelo.FelretettSzallitolevelMegnyitasaKerve += MunkalapKezelo_FelretettSzallitolevelMegnyitasaKerve;
        munkalapKezelo.TaroltSzallitolevelMegjeleniteseKerve += MunkalapKezelo_TaroltSzallitolevelMegjeleniteseKerve;
        munkalapKezelo.SzallitolevelekOsszevonasaKerve += MunkalapKezelo_SzallitolevelekOsszevonasaKerve;
        munkalapKezelo.SzallitolevelOsszevonasVisszavonasaKerve += SzallitolevelOsszevonasVisszavonasa;
        munkalapKezelo.SzallitolevelSzetvalasztasaKerve += SzallitolevelSzetvalasztasa;
        munkalapKezelo.BevetelezesRogziteseKerve += MunkalapKezelo_BevetelezesRogziteseKerve;
        munkalapKezelo.ExcelBevetelezesImportKerve += MunkalapKezelo_ExcelBevetelezesImportKerve;
        munkalapKezelo.ExcelBevetelezesAtadasaKerve += MunkalapKezelo_ExcelBevetelezesAtadasaKerve;
        munkalapKezelo.ExcelBevetelezesiTermekElerhetoveTeteleKerve +=
            MunkalapKezelo_ExcelBevetelezesiTermekElerhetoveTeteleKerve;
        munkalapKezelo.BevetelezesTermekSzuresTorleseKerve += TorolBevetelezesTermekSzurest;
        munkalapKezelo.BevetelezesekKerve += MunkalapKezelo_BevetelezesekKerve;
        munkalapKezelo.BevetelezesReszleteiKerve += id =>
            BevetelezesListaKezelo.KeszitReszletet(_adatbazis, id, true);
        munkalapKezelo.TermekCimkekMenteseKerve += MentTermekCimkeket;
        munkalapKezelo.TermekKulsoVonalkodHozzaadasaKerve += HozzaadTermekKulsoVonalkodot;
        munkalapKezelo.TermekCikkszamMenteseKerve += MentTermekCikkszamot;
        munkalapKezelo.TermekKulsoVonalkodTorleseKerve += TorolTermekKulsoVonalkodot;
        munkalapKezelo.BevetelezesiTermekAdatokMenteseKerve += MentTermekTorzsModositast;
        // A selling-price change is written into the `leltar` table through
        // `TermekEladasiArKezelo`. Its callback persists grouped product changes atomically.
        munkalapKezelo.TermekEladasiArMenteseKerve += (termekId, ar) =>
        {
            TermekEladasiArKezelo.Ment(
                _adatbazis.Tables["leltar"]!,
                termekId,
                ar,
                () =>
                    SqliteAdatbazisService.MentCsoportosTermekAdatmodositastAtomikusan(_adatbazis));
        };
        munkalapKezelo.FelretettBevetelezesMegnyitasaKerve += MunkalapKezelo_FelretettBevetelezesMegnyitasaKerve;
        munkalapKezelo.KeszletkorrekciokKerve += MunkalapKezelo_KeszletkorrekciokKerve;
        munkalapKezelo.LeltarkampanyInditasaKerve += MunkalapKezelo_LeltarkampanyInditasaKerve;
        munkalapKezelo.LeltarkampanyLezarasaKerve += MunkalapKezelo_LeltarkampanyLezarasaKerve;
        munkalapKezelo.LeltarkampanyMegszakitasaKerve += MunkalapKezelo_LeltarkampanyMegszakitasaKerve;
        munkalapKezelo.KeszletkorrekcioRogziteseKerve += MunkalapKezelo_KeszletkorrekcioRogziteseKerve;
        munkalapKezelo.AutomatikusNullazasVisszavonasaKerve += MunkalapKezelo_AutomatikusNullazasVisszavonasaKerve;
        munkalapKezelo.UjTermekLetrehozasaKerve += MunkalapKezelo_UjTermekLetrehozasaKerve;
        munkalapKezelo.TermekMasolasaKerve += MunkalapKezelo_TermekMasolasaKerve;
        munkalapKezelo.TermekModositasaKerve += MegnyitTermekModositoKartyat;
        munkalapKezelo.ExcelUjTermekLapMegnyitasaKerve += MunkalapKezelo_ExcelUjTermekLapMegnyitasaKerve;
        munkalapKezelo.ExcelUjTermekRogziteseKerve += MunkalapKezelo_ExcelUjTermekRogziteseKerve;
        munkalapKezelo.ExcelTermekModositasaKerve += MunkalapKezelo_ExcelTermekModositasaKerve;
        munkalapKezelo.VonalkodUtkozesFeloldasaKerve +=
            (adatok, termekId, kotes) => FeloldVonalkodUtkozest(adatok, termekId, kotes);
        munkalapKezelo.UjPartnerLetrehozasaKerve += MunkalapKezelo_UjPartnerLetrehozasaKerve;
        munkalapKezelo.UjBeszallitoLetrehozasaKerve += MunkalapKezelo_UjBeszallitoLetrehozasaKerve;
        munkalapKezelo.FelhasznaloiUzenetKerve += MunkalapKezelo_FelhasznaloiUzenetKerve;
        munkalapKezelo.FelhasznaloiIgenNemKerdesKerve += MunkalapKezelo_FelhasznaloiIgenNemKerdesKerve;
    }

    /// <summary>
    /// This handler and most of those below only adapt the event signatures to existing window
    /// methods, passing the arguments and return values through unchanged.
    /// </summary>
    private bool MunkalapKezelo_BevetelezesRogziteseKerve(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
    {
        return BevetelezesRogzitese(bevetelezesiAdatok);
    }

    private bool MunkalapKezelo_BevetelezesFelreteteleKerve(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
    {
        return BevetelezesFelretetele(bevetelezesiAdatok);
    }

    private BevetelezesFejlecEllenorzesEredmeny MunkalapKezelo_BevetelezesFejlecEllenorzeseKerve(
        BevetelezesiMunkalapAdatok bevetelezesiAdatok)
    {
        return BevetelezesFejlecEllenorzesKezelo.Ellenoriz(_adatbazis, bevetelezesiAdatok);
    }

    /// <summary>
    /// When the manager holds a product filter id, only the receipts for that product are listed;
    /// otherwise the full list is built. The result is handed back through `SetBevetelezesek`.
    /// </summary>
    private void MunkalapKezelo_BevetelezesekKerve()
    {
        munkalapKezelo.SetBevetelezesek(
            munkalapKezelo.BevetelezesTermekSzuresAzonosito.HasValue
                ? BevetelezesListaKezelo.KeszitTermekListat(
                    _adatbazis,
                    munkalapKezelo.BevetelezesTermekSzuresAzonosito.Value)
                : BevetelezesListaKezelo.KeszitListat(_adatbazis));
    }

    /// <summary>
    /// Passes the manager's current return target, so the reopened receipt can return to where it
    /// was opened from.
    /// </summary>
    private void MunkalapKezelo_FelretettBevetelezesMegnyitasaKerve(int bevetelezesId)
    {
        MegnyitBevetelezesFolytatashoz(bevetelezesId, munkalapKezelo.AktualisMegnyitasiVisszateresiCel);
    }

    private void MunkalapKezelo_KeszletkorrekciokKerve()
    {
        FrissitKeszletkorrekcioAdatokat();
    }

    private void MunkalapKezelo_LeltarkampanyInditasaKerve()
    {
        InditLeltarkampanyt();
    }

    private void MunkalapKezelo_LeltarkampanyLezarasaKerve()
    {
        LezarLeltarkampanyt();
    }

    private void MunkalapKezelo_LeltarkampanyMegszakitasaKerve()
    {
        MegszakitLeltarkampanyt();
    }

    private bool MunkalapKezelo_KeszletkorrekcioRogziteseKerve(DataTable tetelTabla, string megjegyzes)
    {
        return KeszletkorrekcioRogzitese(tetelTabla, megjegyzes);
    }

    private bool MunkalapKezelo_AutomatikusNullazasVisszavonasaKerve(int keszletkorrekcioId)
    {
        return VisszavonAutomatikusNullazast(keszletkorrekcioId);
    }

    private int? MunkalapKezelo_UjPartnerLetrehozasaKerve()
    {
        return LetrehozUjPartnert();
    }

    private int? MunkalapKezelo_UjBeszallitoLetrehozasaKerve()
    {
        return LetrehozUjBeszallitot();
    }

    /// <summary>
    /// Creation started from the sheet passes `false, null, null, true`. The Excel variant below
    /// instead passes the prepared data and this window, with `false` as the fourth argument.
    /// </summary>
    private int? MunkalapKezelo_UjTermekLetrehozasaKerve()
    {
        return LetrehozUjTermeket(false, null, null, true, TermekAblakMod.Letrehozas);
    }

    private int? MunkalapKezelo_ExcelUjTermekLapMegnyitasaKerve(UjTermekAdatok adatok)
    {
        return LetrehozUjTermeket(false, adatok, this, false, TermekAblakMod.Letrehozas);
    }

    /// <summary>
    /// A product from an Excel row is recorded directly through `TorzsRogzitesKezelo`. Any
    /// exception becomes an error message and a null id, so the caller treats it as no product
    /// created. Unlike the modification handler, this one does not refresh views itself.
    /// </summary>
    private int? MunkalapKezelo_ExcelUjTermekRogziteseKerve(UjTermekAdatok adatok)
    {
        try
        {
            return TorzsRogzitesKezelo.RogzitUjTermeket(
                _adatbazis,
                adatok,
                () => SqliteAdatbazisService.MentUjTermeketAtomikusan(_adatbazis));
        }
        catch (Exception hiba)
        {
            FelhasznaloiUzenetMegjelenitese(
                $"Az új termék mentése nem sikerült:{Environment.NewLine}{Environment.NewLine}{hiba.Message}",
                "Új termék", MessageBoxImage.Error);
            return null;
        }
    }

    /// <summary>
    /// Updates an existing product from Excel data and refreshes the dependent views on success.
    /// Any exception is shown to the user and reported as `false`.
    /// </summary>
    private bool MunkalapKezelo_ExcelTermekModositasaKerve(DataRow termek, UjTermekAdatok adatok)
    {
        try
        {
            TorzsRogzitesKezelo.ModositMeglevoTermeket(
                _adatbazis,
                termek,
                adatok,
                () => SqliteAdatbazisService.MentExcelBevetelezesTermekTorzsModositastAtomikusan(_adatbazis));
            FrissitAdatbazisFuggoNezeteket();
            return true;
        }
        catch (Exception hiba)
        {
            FelhasznaloiUzenetMegjelenitese(
                $"A termék módosítása nem sikerült:{Environment.NewLine}{Environment.NewLine}{hiba.Message}",
                "Termék módosítása", MessageBoxImage.Error);
            return false;
        }
    }

    private void MunkalapKezelo_FelhasznaloiUzenetKerve(string uzenet, string cim, MessageBoxImage kep)
    {
        FelhasznaloiUzenetMegjelenitese(uzenet, cim, kep);
    }

    /// <summary>
    /// General yes/no questions from the manager pass `MessageBoxResult.No` as the last argument.
    /// </summary>
    private bool MunkalapKezelo_FelhasznaloiIgenNemKerdesKerve(string uzenet, string cim, MessageBoxImage kep)
    {
        return FelhasznaloiIgenNemKerdes(uzenet, cim, kep, MessageBoxResult.No);
    }

    private void MunkalapKezelo_EladasElveteseKerve(EladasiMunkalapAdatok eladasiAdatok)
    {
        EladasElvetese(eladasiAdatok);
    }

    private void MunkalapKezelo_EladasMunkalapBezarasaKerve(EladasiMunkalapAdatok eladasiAdatok)
    {
        EladasMunkalapBezarasa(eladasiAdatok);
    }

    private void MunkalapKezelo_SzallitolevelTorleseKerve(EladasiMunkalapAdatok eladasiAdatok)
    {
        SzallitolevelTorlese(eladasiAdatok);
    }

    private void MunkalapKezelo_BevetelezesElveteseKerve(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
    {
        BevetelezesElvetese(bevetelezesiAdatok);
    }

    private void MunkalapKezelo_BevetelezesSztornozasaKerve(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
    {
        BevetelezesSztornozasa(bevetelezesiAdatok);
    }

    private bool MunkalapKezelo_SzallitolevelPartnerEllenorzeseKerve(EladasiMunkalapAdatok eladasiAdatok)
    {
        return SzallitolevelPartnerEllenorzese(eladasiAdatok);
    }

    private void MunkalapKezelo_SzallitolevelRogziteseKerve(EladasiMunkalapAdatok eladasiAdatok)
    {
        SzallitolevelFelretetele(eladasiAdatok);
    }

    private void MunkalapKezelo_NyugtaLezarasaKerve(EladasiMunkalapAdatok eladasiAdatok, string fizetesiMod, bool nyomtatassal)
    {
        NyugtaLezarasa(eladasiAdatok, fizetesiMod, nyomtatassal);
    }

    /// <summary>
    /// Closing an invoice first asks for the transfer payment deadline. If that step reports
    /// failure, the invoice is not closed; otherwise the chosen deadline, possibly null, is passed
    /// on.
    /// </summary>
    private void MunkalapKezelo_SzamlaLezarasaKerve(EladasiMunkalapAdatok eladasiAdatok, string fizetesiMod, string szamlaKategoria)
    {
        if (!TryValasztAtutalasosFizetesiHataridot(fizetesiMod, out DateTime? fizetesiHatarido))
        {
            return;
        }

        SzamlaLezarasa(eladasiAdatok, fizetesiMod, szamlaKategoria, fizetesiHatarido);
    }

    private void MunkalapKezelo_SzallitolevelNyugtaKesziteseKerve(EladasiMunkalapAdatok eladasiAdatok)
    {
        InditSzallitolevelBizonylatKeszitest(eladasiAdatok, "Nyugta");
    }

    private void MunkalapKezelo_SzallitolevelSzamlaKesziteseKerve(EladasiMunkalapAdatok eladasiAdatok)
    {
        InditSzallitolevelBizonylatKeszitest(eladasiAdatok, "Számla");
    }

    /// <summary>
    /// The deadline is requested only when the document group is exactly "Számla" (ordinal
    /// comparison). The `&amp;&amp;` short-circuit keeps the picker from running for any other
    /// group, such as "Nyugta", whose deadline stays null.
    /// </summary>
    private void MunkalapKezelo_SzallitolevelBizonylatLezarasaKerve(EladasiMunkalapAdatok eladasiAdatok,
                                                                    string bizonylatCsoport, string fizetesiMod)
    {
        DateTime? fizetesiHatarido = null;
        if (string.Equals(bizonylatCsoport, "Számla", StringComparison.Ordinal) &&
            !TryValasztAtutalasosFizetesiHataridot(fizetesiMod, out fizetesiHatarido))
        {
            return;
        }

        SzallitolevelBizonylatKeszitese(eladasiAdatok, bizonylatCsoport, fizetesiMod, fizetesiHatarido);
    }

    private void MunkalapKezelo_SzallitolevelekKerve()
    {
        munkalapKezelo.SetSzallitolevelek(KeszitUjNezetSzallitolevelListat());
    }

    private void MunkalapKezelo_FelretettSzallitolevelMegnyitasaKerve(int szallitolevelId)
    {
        MegnyitSzallitolevelFolytatashoz(
            szallitolevelId,
            munkalapKezelo.AktualisMegnyitasiVisszateresiCel);
    }

    private void MunkalapKezelo_TaroltSzallitolevelMegjeleniteseKerve(int szallitolevelId)
    {
        MegjelenitTaroltSzallitolevelet(szallitolevelId);
    }

    private void MunkalapKezelo_SzallitolevelekOsszevonasaKerve(IReadOnlyList<int> kijeloltAzonositok)
    {
        SzallitolevelekOsszevonasa(kijeloltAzonositok);
    }

    /// <summary>
    /// Attaches the key, text input, cell-edit and paste handlers to a newly created sale grid; a
    /// null grid is ignored.
    /// </summary>
    private void MunkalapKezelo_EladasRacsLetrehozva(DataGrid? racs)
    {
        if (racs is null)
        {
            return;
        }

        racs.PreviewKeyDown += racs_PreviewKeyDown;
        racs.PreviewTextInput += racs_PreviewTextInput;
        racs.CellEditEnding += racs_CellEditEnding;
        DataObject.AddPastingHandler(racs, new DataObjectPastingEventHandler(DataGrid_Pasting));
    }

    private void MunkalapKezelo_TermekKivalasztva(DataRow termek)
    {
        AddSor(termek);
    }

    /// <summary>
    /// Autosaves sheets and drafts. It returns `false` without saving when the autosave timer is
    /// missing or stopped, the window is disabled, the close animation has played, or a draft
    /// restore is in progress.
    /// </summary>
    private bool MentMunkalapokatAutomatikusan()
    {
        if (excelAutomatikusMentesIdozito?.IsEnabled != true || !IsEnabled || closeAnimationPlayed ||
            piszkozatHelyreallitasFolyamatban)
        {
            return false;
        }

        // In read-only license mode nothing is saved, yet the call reports `true`, so the caller
        // sees no failure.
        if (BizonylatLicencKapu.Aktiv?.HasznalatiAllapot().Mod == LicencHasznalatiMod.CsakOlvashato)
        {
            return true;
        }

        try
        {
            // Excel sheets are saved first. Drafts are then collected from the manager and
            // persisted atomically.
            MentExcelMunkalapokatAutomatikusan();
            IReadOnlyList<MunkalapPiszkozat> piszkozatok =
                munkalapKezelo.RogzitMunkalapPiszkozatokat(_adatbazis);
            MunkalapAutomatikusMentesEredmeny eredmeny = munkalapAutomatikusMentes.Ment(
                _adatbazis,
                piszkozatok,
                () => SqliteAdatbazisService.MentMunkalapPiszkozatokatAtomikusan(_adatbazis));
            // Errors the manager reported while recording drafts are combined with any persistence
            // error and any error from the view held in `navBejovoSzamlakNezet`, if that view
            // exists.
            List<string> hibak = munkalapKezelo.MunkalapPiszkozatRogzitesiHibak.ToList();

            if (!eredmeny.Sikeres)
            {
                hibak.Add(eredmeny.Hiba!);
            }

            string? navPiszkozatHiba = navBejovoSzamlakNezet?.MentFuggoJavitasiPiszkozatot();
            if (navPiszkozatHiba is not null)
            {
                hibak.Add(navPiszkozatHiba);
            }

            // The errors are joined with newlines, so `piszkozatMentesHiba` becomes an empty
            // string when nothing failed.
            piszkozatMentesHiba = string.Join(Environment.NewLine, hibak);

            // The last-save time moves only when the save actually changed something.
            if (eredmeny.VoltValtozas)
            {
                utolsoPiszkozatMentes = DateTime.Now;
            }

            // The status is refreshed with `true` when there were drafts or errors. The method
            // returns `true` only when no error was collected.
            FrissitPiszkozatMentesAllapotot(piszkozatok.Count > 0 || hibak.Count > 0);
            return hibak.Count == 0;
        }
        catch (Exception hiba)
        {
            // Any exception thrown during the save replaces the stored error text with its
            // message, forces a status refresh and reports `false`.
            piszkozatMentesHiba = hiba.Message;
            FrissitPiszkozatMentesAllapotot(true);
            return false;
        }
    }
}
