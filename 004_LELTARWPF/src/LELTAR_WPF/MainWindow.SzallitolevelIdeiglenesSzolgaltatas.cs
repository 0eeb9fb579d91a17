/*
 * Opens, previews, checks and saves delivery notes for sales worksheets. Continuing a note goes
 * through SzallitolevelFolytatasFolyamatKezelo.Indit, which gets callbacks that open either an
 * existing or a newly prepared worksheet. Previewing loads a stored note into
 * szallitolevelEloNezet after hiding the table panel and any visible document viewer. Saving
 * starts in SzallitolevelFelretetele: active editors are accepted, the partner check may ask for
 * confirmation, new rows may need a paid-or-credit choice, and SzallitolevelRogzitese then
 * branches on the start state computed by SzallitolevelMentesKezelo. The save callbacks bundle
 * message display, yes/no questions, an atomic SQLite write wrapped in MentPiszkozatLezarassal,
 * and the refresh and finishing steps.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace LELTAR_WPF
{
    public partial class MainWindow : Window
    {
        private void MegnyitSzallitolevelFolytatashoz(
            int szallitolevelId,
            AlnezetVisszateresiCel? visszateresiCel = null)
        {
            // Indit receives the open worksheets, their count and the constant 6, plus two
            // callbacks. Both callbacks open a worksheet with the same return target.
            var eredmeny = SzallitolevelFolytatasFolyamatKezelo
                .Indit(
                    _adatbazis,
                    munkalapKezelo.NyitottEladasiAdatok,
                    munkalapKezelo.NyitottMunkalapokSzama,
                    6,
                    szallitolevelId,
                    adatok => MegnyitMeglevoSzallitolevelMunkalapot(
                        adatok,
                        visszateresiCel),
                    allapot => MegnyitUjSzallitolevelMunkalapot(
                        allapot,
                        visszateresiCel));

            if (eredmeny.Sikeres)
            {
                return;
            }

            // On failure the icon follows the flags: Hiba gives an error, otherwise Tajekoztato
            // gives information, and otherwise a warning is shown.
            FelhasznaloiUzenetMegjelenitese(
                eredmeny.Uzenet,
                eredmeny.Cim,
                eredmeny.Hiba
                    ? MessageBoxImage.Error
                    : eredmeny.Tajekoztato
                        ? MessageBoxImage.Information
                        : MessageBoxImage.Warning);
        }

        private List<SzallitolevelListaElem> KeszitUjNezetSzallitolevelListat()
        {
            return SzallitolevelListaKezelo
                .KeszitUjNezetSzallitolevelListat(_adatbazis);
        }

        /// <summary>
        /// Does nothing for a null id. Otherwise it rebuilds that note's metadata from the database
        /// and hands it to the worksheet manager.
        /// </summary>
        private void FrissitSzallitolevelMetaadatot(int? id)
        {
            if (id.HasValue)
            {
                munkalapKezelo.FrissitSzallitolevelt(
                    id.Value,
                    SzallitolevelListaKezelo.KeszitMetaadatot(_adatbazis, id.Value));
            }
        }

        private void MegnyitMeglevoSzallitolevelMunkalapot(
            EladasiMunkalapAdatok eladasiAdatok,
            AlnezetVisszateresiCel? visszateresiCel)
        {
            munkalapKezelo.MegnyitEladasMunkalapot(
                eladasiAdatok,
                visszateresiCel);
        }

        /// <summary>
        /// A null state, or a state without EladasiAdatok, is ignored silently.
        /// </summary>
        private void MegnyitUjSzallitolevelMunkalapot(
            SzallitolevelFolytatasiMunkalapAllapot allapot,
            AlnezetVisszateresiCel? visszateresiCel)
        {
            if (allapot?.EladasiAdatok is null)
            {
                return;
            }

            munkalapKezelo.MegnyitEladasMunkalapot(
                allapot.EladasiAdatok,
                visszateresiCel);
        }

        private void MegjelenitTaroltSzallitolevelet(int szallitolevelId)
        {
            // Building the stored data or loading the preview may throw; any exception becomes an
            // error message here instead of reaching the caller.
            try
            {
                var adatok = SzallitolevelMegjelenitoKezelo.KeszitTaroltAdatokat(
                    _adatbazis,
                    szallitolevelId);
                MegnyitSzallitolevelMegjelenitot(adatok);
            }
            catch (Exception hiba)
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A szállítólevél nézete nem készíthető el:\r\n\r\n" +
                    hiba.Message,
                    "Szállítólevél megjelenítése",
                    MessageBoxImage.Error);
            }
        }

        private void MegnyitSzallitolevelMegjelenitot(
            SzallitolevelMegjelenitesiAdatok adatok)
        {
            // The table panel is hidden and a visible document viewer is closed before loading, so
            // only the preview remains on screen.
            tablaMegjelenitoPanel.Visibility = Visibility.Collapsed;
            if (bizonylatMegjelenito.Visibility == Visibility.Visible)
                BezarBizonylatMegjelenito();

            try
            {
                szallitolevelEloNezet.Betolt(adatok, _adatbazis);
                szallitolevelEloNezet.Visibility = Visibility.Visible;
                munkalapKezelo.KulsoNezetLathatosagaValtozott(true);
                FrissitBeallitasokGombLathatosagat();
            }
            catch
            {
                // If loading fails, the preview is hidden again and the manager is told so, then
                // the exception is rethrown to the caller.
                szallitolevelEloNezet.Visibility = Visibility.Collapsed;
                munkalapKezelo.KulsoNezetLathatosagaValtozott(false);
                throw;
            }
        }

        /// <summary>
        /// Handles a close request from the preview. It hides the preview, tells the worksheet
        /// manager the external view is gone, and refreshes the settings button.
        /// </summary>
        private void SzallitolevelEloNezet_BezarasKerve(
            object? sender,
            EventArgs e)
        {
            szallitolevelEloNezet.Visibility = Visibility.Collapsed;
            munkalapKezelo.KulsoNezetLathatosagaValtozott(false);
            FrissitBeallitasokGombLathatosagat();
        }

        /// <summary>
        /// Does the same hiding as the close handler, but only when the preview is visible and
        /// without refreshing the settings button.
        /// </summary>
        private void BezarSzallitolevelEloNezetetHaNyitva()
        {
            if (szallitolevelEloNezet.Visibility != Visibility.Visible)
                return;

            szallitolevelEloNezet.Visibility = Visibility.Collapsed;
            munkalapKezelo.KulsoNezetLathatosagaValtozott(false);
        }

        /// <summary>
        /// Returns true when saving may proceed. Already saved notes, worksheets without a partner,
        /// and a partner confirmed earlier on this worksheet all pass without a question.
        /// </summary>
        private bool SzallitolevelPartnerEllenorzese(
            EladasiMunkalapAdatok eladasiAdatok)
        {
            if (eladasiAdatok == null ||
                eladasiAdatok.SzallitolevelId.HasValue ||
                !eladasiAdatok.PartnerId.HasValue)
                return true;

            int partnerId = eladasiAdatok.PartnerId.Value;
            // The confirmed partner id is stored on the worksheet, so the question comes once per
            // partner; picking another partner asks again.
            if (eladasiAdatok.UjSzallitolevelJovahagyottPartnerId == partnerId)
                return true;

            int nyitottSzamNyilvantartasSzerint =
                SzallitolevelMentesKezelo.NyitottSzallitolevelekSzamaPartnerhez(
                    _adatbazis,
                    partnerId);
            // For example, a partner with 2 open notes triggers a warning question whose default
            // is No, while a count of 0 passes straight through.
            if (nyitottSzamNyilvantartasSzerint == 0)
            {
                return true;
            }

            // A blank partner name falls back to a generic phrase in the message.
            var partnerNev = string.IsNullOrWhiteSpace(eladasiAdatok.PartnerNev)
                ? "A kiválasztott partner"
                : eladasiAdatok.PartnerNev;
            bool folytat = FelhasznaloiIgenNemKerdesFigyelmeztetesAlapertelmezettNem(
                $"{partnerNev} partnernek már {nyitottSzamNyilvantartasSzerint} " +
                "nyitott szállítólevele van.\r\n\r\n" +
                "Új szállítólevelet nyitsz neki?",
                "Több nyitott szállítólevél");
            if (folytat)
                eladasiAdatok.UjSzallitolevelJovahagyottPartnerId = partnerId;

            return folytat;
        }

        /// <summary>
        /// Entry point for putting a note aside. Each guard below returns silently without saving.
        /// </summary>
        private void SzallitolevelFelretetele(EladasiMunkalapAdatok eladasiAdatok)
        {
            if (eladasiAdatok == null)
                return;

            if (!munkalapKezelo.ElfogadAktivEladasTetelSzerkesztoket(eladasiAdatok))
                return;

            if (!SzallitolevelPartnerEllenorzese(eladasiAdatok))
                return;

            var ujSorok = SzallitolevelMentesKezelo.UjMentendoSorok(eladasiAdatok);
            // The paid-or-credit choice is asked only when there are new rows and the worksheet
            // does not already hold a valid choice. The answer is stored on the worksheet before
            // saving.
            if (ujSorok.Count > 0 &&
                !SzallitolevelMentesKezelo.ErvenyesElviteliRendezes(
                    eladasiAdatok.UjTetelElviteliRendezes))
            {
                var valasztoWindow = new ValasztoGombWindow(
                    "Új tételek fizetettsége",
                    "Hogyan vitte el a vevő az új tételeket?",
                    new[]
                    {
                        new ValasztoGombElem
                        {
                            Felirat = "Fizette",
                            Ertek = "keszpenz"
                        },
                        new ValasztoGombElem
                        {
                            Felirat = "Hitelre",
                            Ertek = "hitel"
                        }
                    })
                {
                    Owner = this
                };
                TulajdonosonBeluliAblakKezelo.Beallit(valasztoWindow, false);
                // Cancelling the dialog abandons the save.
                if (valasztoWindow.ShowDialog() != true)
                    return;

                eladasiAdatok.UjTetelElviteliRendezes = valasztoWindow.KivalasztottErtek;
            }

            SzallitolevelRogzitese(eladasiAdatok);
        }

        private void SzallitolevelRogzitese(EladasiMunkalapAdatok eladasiAdatok)
        {
            if (eladasiAdatok == null)
                return;

            LezarEladasRacsSzerkesztest(eladasiAdatok);

            // The schema is normalised before the start state is computed. The switch then
            // dispatches on that state, and an unrecognised state throws.
            LELTAR.Shared.AdatbazisSemaKezelo.NormalizeDatabaseSchema(_adatbazis);
            var eredmeny = SzallitolevelMentesKezelo
                .KeszitMentesInditasiEredmenyt(_adatbazis, eladasiAdatok);

            switch (eredmeny.Allapot)
            {
                case SzallitolevelMentesInditasAllapot.NincsMuvelet:
                    break;
                case SzallitolevelMentesInditasAllapot.MeglevoSzallitolevelMentese:
                    MentiUjTranzakciokatSzallitolevelhez(eladasiAdatok);
                    break;
                // Shows the reason first, then opens the partner search on the worksheet.
                case SzallitolevelMentesInditasAllapot.PartnerValasztasSzukseges:
                    MegjelenitSzallitolevelMentesInditasiUzenetet(eredmeny);
                    munkalapKezelo.MutatPartnerKeresot(eladasiAdatok);
                    break;
                case SzallitolevelMentesInditasAllapot.Hiba:
                    MegjelenitSzallitolevelMentesInditasiUzenetet(eredmeny);
                    break;
                case SzallitolevelMentesInditasAllapot.UjSzallitolevelMentese:
                    MentiUjSzallitolevelet(eladasiAdatok);
                    break;
                default:
                    throw new InvalidOperationException(
                        "Ismeretlen szállítólevél-mentési indítási állapot.");
            }
        }

        private void MegjelenitSzallitolevelMentesInditasiUzenetet(
            SzallitolevelMentesInditasEredmeny eredmeny)
        {
            FelhasznaloiUzenetMegjelenitese(
                eredmeny.Uzenet,
                eredmeny.Cim,
                SzallitolevelMentesUzenetIkon(eredmeny.UzenetTipus));
        }

        /// <summary>
        /// Saves a brand-new note. In this callback set, HibaUtaniFrissites refreshes only the
        /// table, and Befejezes pushes the worksheet data to the manager before closing the
        /// worksheet.
        /// </summary>
        private void MentiUjSzallitolevelet(EladasiMunkalapAdatok eladasiAdatok)
        {
            SzallitolevelMentesKezelo.MentiUjSzallitolevelet(
                _adatbazis,
                eladasiAdatok,
                new SzallitolevelMentesCallbackok
                {
                    UzenetMegjelenitese = (uzenet, cim, tipus) =>
                        FelhasznaloiUzenetMegjelenitese(
                            uzenet,
                            cim,
                            SzallitolevelMentesUzenetIkon(tipus)),
                    IgenNemKerdes = FelhasznaloiIgenNemKerdesFigyelmeztetesAlapertelmezettNem,
                    AdatbazisMentese = () => MentPiszkozatLezarassal(
                        eladasiAdatok.PiszkozatKulcs,
                        () => SqliteAdatbazisService
                            .MentUjSzallitoleveletAtomikusan(_adatbazis),
                        "Eladas",
                        eladasiAdatok.SzallitolevelId),
                    HibaUtaniFrissites = () => FrissitTablaMegjelenito(),
                    Frissites = () => FrissitSzallitolevelMentesUtan(
                        eladasiAdatok.SzallitolevelId),
                    Befejezes = () =>
                    {
                        munkalapKezelo.FrissitEladasMunkalapot(eladasiAdatok);
                        BefejezSzallitolevelMentest(eladasiAdatok);
                    }
                });
        }

        /// <summary>
        /// Shared refresh after a save: the table, then the grids, then the note's metadata, which
        /// is skipped for a null id.
        /// </summary>
        private void FrissitSzallitolevelMentesUtan(int? szallitolevelId)
        {
            FrissitTablaMegjelenito();
            FrissitEladasRacsokat();
            FrissitSzallitolevelMetaadatot(szallitolevelId);
        }

        private void BefejezSzallitolevelMentest(EladasiMunkalapAdatok eladasiAdatok)
        {
            ZarEladasMunkalapot(eladasiAdatok);
        }

        /// <summary>
        /// Adds new transactions to an already saved note, using the continuation callback set.
        /// </summary>
        private void MentiUjTranzakciokatSzallitolevelhez(
            EladasiMunkalapAdatok eladasiAdatok)
        {
            SzallitolevelMentesKezelo.MentiUjTranzakciokatSzallitolevelhez(
                _adatbazis,
                eladasiAdatok,
                LetrehozSzallitolevelMentesCallbackokat(eladasiAdatok));
        }

        /// <summary>
        /// Differs from the new-note set in three ways: it uses the continuation atomic write, it
        /// runs the full refresh after an error as well as after success, and its Befejezes only
        /// closes the worksheet.
        /// </summary>
        private SzallitolevelMentesCallbackok LetrehozSzallitolevelMentesCallbackokat(
            EladasiMunkalapAdatok eladasiAdatok)
        {
            return new SzallitolevelMentesCallbackok
            {
                UzenetMegjelenitese = (uzenet, cim, tipus) =>
                    FelhasznaloiUzenetMegjelenitese(
                        uzenet,
                        cim,
                        SzallitolevelMentesUzenetIkon(tipus)),
                    IgenNemKerdes = FelhasznaloiIgenNemKerdesFigyelmeztetesAlapertelmezettNem,
                    AdatbazisMentese = () => MentPiszkozatLezarassal(
                        eladasiAdatok.PiszkozatKulcs,
                        () => SqliteAdatbazisService
                            .MentSzallitolevelFolytatastAtomikusan(_adatbazis),
                        "Eladas",
                        eladasiAdatok.SzallitolevelId),
                    HibaUtaniFrissites = () => FrissitSzallitolevelMentesUtan(
                        eladasiAdatok.SzallitolevelId),
                Frissites = () => FrissitSzallitolevelMentesUtan(
                    eladasiAdatok.SzallitolevelId),
                Befejezes = () => BefejezSzallitolevelMentest(eladasiAdatok)
            };
        }

        /// <summary>
        /// Any message type other than Hiba or Informacio maps to a warning icon.
        /// </summary>
        private static MessageBoxImage SzallitolevelMentesUzenetIkon(
            SzallitolevelMentesUzenetTipus tipus)
        {
            return tipus switch
            {
                SzallitolevelMentesUzenetTipus.Hiba => MessageBoxImage.Error,
                SzallitolevelMentesUzenetTipus.Informacio => MessageBoxImage.Information,
                _ => MessageBoxImage.Warning
            };
        }
    }
}
