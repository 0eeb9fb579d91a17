/*
 * Opens the NAV tax account dialog and switches the incoming-invoice area between a simple pairing
 * view and a detailed view, both hosted in the same container. Each view is created on first use,
 * with its events wired once; its callbacks read the current database when they are called. Which
 * view the header button opens comes from a preference loaded from file on first use, and each
 * open stores the choice again. The detailed view is given save callbacks that write the changed
 * data atomically and then refresh the views that depend on the database.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    public partial class MainWindow
    {
        private void NavAdoszamlaMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DataSet adatbazis = _adatbazis;
                SzamlakibocsatoBeallitasok ceg = SzamlakibocsatoBeallitasTarolo.Betolt();
                // The company tax number is normalized first; an empty result stops the dialog
                // with an explanatory exception.
                string adoszam = LeltarKibocsatoAdatbazis.Adotorzs(ceg.Adoszam);
                if (adoszam.Length == 0)
                    throw new ArgumentException("Az adószámla használatához add meg a LELTÁR cégadószámát.");

                NavKornyezet kornyezet = NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet();
                // The active NAV login must be refreshable for the active database's issuer before
                // the dialog opens; the same method is passed to the dialog as its refresh
                // callback.
                if (!FrissitAktivNavBelepes())
                    throw new ArgumentException("Az adószámla megnyitásához add meg az aktív adatbázis kibocsátóját.");

                NavAdoszamlaWindow ablak = new NavAdoszamlaWindow(
                    new NavAdozoApiLekerdezo(
                        LeltarKozosUtvonalak.HelyiAdatKonyvtarCelUt,
                        ceg.CegAzonosito ?? Guid.Empty,
                        adoszam,
                        kornyezet),
                    kornyezet,
                    FrissitAktivNavBelepes);
                ablak.Owner = this;
                ablak.ShowDialog();
            }
            catch (Exception ex) when (NavAdoszamlaAdatok.Hibakezelheto(ex))
            {
                HangtalanMessageBox.Show(
                    this,
                    NavAdoszamlaAdatok.Hiba(ex),
                    "NAV adószámla",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void FejlecNavBejovo_Click(object sender, RoutedEventArgs e)
        {
            // The preference is read from file only once; after that, the cached value decides.
            // For example, a stored true opens the detailed view and false the simple one.
            if (!navReszletesNezet.HasValue)
                navReszletesNezet = ListaNezetBeallitasTarolo.BetoltFajlbol(navNezetBeallitasFajlUt).NavBejovoReszletesNezet;

            if (navReszletesNezet == true)
            {
                MegnyitReszletesNavNezetet();
                return;
            }

            MegnyitEgyszeruNavNezetet();
        }

        private void MegnyitEgyszeruNavNezetet()
        {
            if (!FonezetValtasIndithato())
                return;

            // Detailed matching is suspended while the simple view is in front; opening the
            // detailed view turns automatic matching back on.
            navBejovoSzamlakNezet?.FelfuggesztReszletesEgyeztetest();

            // The view and its handlers are created once, so repeated opens do not attach
            // duplicate handlers. The lambdas read _adatbazis when they run and so follow database
            // switches.
            if (navEgyszeruParositasNezet == null)
            {
                navEgyszeruParositasNezet = new NavEgyszeruParositasNezet();
                navEgyszeruParositasNezet.FrissitesKerve += () => InditNavBejovoHatterfrissitest(_adatbazis, true);
                navEgyszeruParositasNezet.MegszakitasKerve += () => navBejovoMegszakitas?.Cancel();
                navEgyszeruParositasNezet.ReszletesNezetKerve += MegnyitReszletesNavNezetet;
                navEgyszeruParositasNezet.AktivAdatbazis = () => _adatbazis;
                navEgyszeruParositasNezet.PartnerTipusValtozott += FrissitAdatbazisFuggoNezeteket;
            }

            navEgyszeruParositasNezet.AlapKategoria();
            BezarKulsoNezeteket();
            navBejovoSzamlakHost.Child = navEgyszeruParositasNezet;
            navBejovoSzamlakHost.Visibility = Visibility.Visible;
            FrissitEgyszeruNavNezetet();
            munkalapKezelo.KulsoNezetLathatosagaValtozott(true);
            FrissitBeallitasokGombLathatosagat();
            FrissitFejlecKijelolestAktivNezetAlapjan();
            MegjegyezNavNezetet(false);
        }

        private void FrissitEgyszeruNavNezetet()
        {
            // Refreshes only while the simple view is the visible host content.
            if (navEgyszeruParositasNezet == null || navBejovoSzamlakHost.Child != navEgyszeruParositasNezet
                || navBejovoSzamlakHost.Visibility != Visibility.Visible)
                return;

            // The cached store is used only if it was loaded for the current database; otherwise
            // the view gets null data.
            NavBejovoTarolo aktualis = ReferenceEquals(navBejovoAdatbazis, _adatbazis) ? navBejovoTarolo : null;
            string aktivFajlUt;
            try
            {
                // The active database's file path is read only when a matching store exists; I/O
                // or access errors are shown in the view with empty data and no running state.
                aktivFajlUt = aktualis == null ? null : NavAdatbazisHatokor.Olvas(AktivAdatbazisFajlKezelo.AktivAdatbazisUt(), null);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                navEgyszeruParositasNezet.Frissit(null, null, null, null, ex.Message, false);
                return;
            }

            navEgyszeruParositasNezet.Frissit(_adatbazis, aktualis, navBejovoAllapot, aktivFajlUt,
                navBejovoUzenet, navBejovoFolyamatban);
        }

        private void MegnyitReszletesNavNezetet()
        {
            if (!FonezetValtasIndithato())
                return;

            BiztositNavBejovoSzamlakNezetet();
            try
            {
                // The overview opens before anything else changes, so a failure leaves the
                // previous view in place and only resyncs the header highlight.
                navBejovoSzamlakNezet.MegnyitAttekintoNezetet();
            }
            catch (Exception ex)
            {
                FelhasznaloiUzenetMegjelenitese(ex.Message, "NAV-nézet megnyitása", MessageBoxImage.Warning);
                FrissitFejlecKijelolestAktivNezetAlapjan();
                return;
            }

            BezarKulsoNezeteket();
            // The view is detached from any receiving worksheet link before it becomes the hosted
            // overview.
            NavBevetelezesiMunkalapKapcsolat.Levalaszt(navBejovoSzamlakNezet);
            navBejovoSzamlakNezet.AutomatikusEgyeztetesEngedelyezett = true;
            navBejovoSzamlakHost.Child = navBejovoSzamlakNezet;
            navBejovoSzamlakNezet.EllenorizAdatbazisCseret(true);
            // Stored data, state, message and the busy flag are pushed in after the database swap
            // check.
            navBejovoSzamlakNezet.FrissitTaroltAdatokat(
                navBejovoTarolo,
                navBejovoAllapot,
                navBejovoUzenet,
                navBejovoFolyamatban);
            navBejovoSzamlakNezet.AlapKategoria();
            navBejovoSzamlakHost.Visibility = Visibility.Visible;
            munkalapKezelo.KulsoNezetLathatosagaValtozott(true);
            FrissitBeallitasokGombLathatosagat();
            FrissitFejlecKijelolestAktivNezetAlapjan();
            MegjegyezNavNezetet(true);
        }

        private void BiztositNavBejovoSzamlakNezetet()
        {
            // Created once; later calls keep the existing view.
            if (navBejovoSzamlakNezet != null)
                return;

            // Each non-null constructor callback saves its own change atomically and then
            // refreshes the database-dependent views.
            navBejovoSzamlakNezet = new NavBejovoSzamlakNezet(
                () => _adatbazis,
                db =>
                {
                    SqliteAdatbazisService.MentNavBejovoCikkszamKotestAtomikusan(db);
                    FrissitAdatbazisFuggoNezeteket();
                },
                null,
                null,
                null,
                db =>
                {
                    SqliteAdatbazisService.MentBeszallitoAdoszamotAtomikusan(db);
                    FrissitAdatbazisFuggoNezeteket();
                },
                db =>
                {
                    SqliteAdatbazisService.MentUjBeszallitotAtomikusan(db);
                    FrissitAdatbazisFuggoNezeteket();
                },
                null,
                FrissitAdatbazisFuggoNezeteket,
                null);
            navBejovoSzamlakNezet.EgyszeruParositasKerve += MegnyitEgyszeruNavNezetet;
            navBejovoSzamlakNezet.FrissitesKerve += () => InditNavBejovoHatterfrissitest(_adatbazis, true);
            navBejovoSzamlakNezet.MegszakitasKerve += () => navBejovoMegszakitas?.Cancel();
            navBejovoSzamlakNezet.BevetelezesiForrasMentese = db => SqliteAdatbazisService.MentNavBevetelezesForrastAtomikusan(db);
            // A closed correction is recorded as a final receipt, and an open one is set aside.
            navBejovoSzamlakNezet.BevetelezesJavitasMentese = adatok =>
                adatok.Lezart ? BevetelezesRogzitese(adatok) : BevetelezesFelretetele(adatok);
            // Automatic correction is approved only when the user answers Yes.
            navBejovoSzamlakNezet.AutomatikusJavitasJovahagyasa = uzenet =>
                HangtalanMessageBox.Show(this, uzenet, "Bevételezés végösszeg-ellenőrzése",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            navBejovoSzamlakNezet.UjBevetelezesMentese = BevetelezesFelretetele;
            navBejovoSzamlakNezet.BevetelezesVeglegesitese = BevetelezesRogzitese;
            navBejovoSzamlakNezet.CikkszamosPiszkozatMentese = db => SqliteAdatbazisService.MentNavCikkszamosPiszkozatotAtomikusan(db, null, false);
            // The new product id is offered for deletion together with the product ids still used
            // by open worksheets and by the view's correction drafts, and the save runs with the
            // true flag.
            navBejovoSzamlakNezet.UjTermekBontasMentese = (db, id) => CsoportosTermekMuveletKezelo.MentTorolhetoTermekekkel(
                db, new[] { id }, munkalapKezelo.NyitottMunkalapTermekAzonositok().Concat(navBejovoSzamlakNezet.JavitasiPiszkozatTermekei(db)),
                () => SqliteAdatbazisService.MentNavCikkszamosPiszkozatotAtomikusan(db, null, true));
            navBejovoSzamlakNezet.JavitasiPiszkozatMentese = db => SqliteAdatbazisService.MentMunkalapPiszkozatokatAtomikusan(db);
            // Reports an editor as open when any open receiving worksheet has that receipt id.
            navBejovoSzamlakNezet.BevetelezesiSzerkesztesNyitva = id =>
                munkalapKezelo.NyitottBevetelezesiAdatok.Any(a => a.BevetelezesId == id);
            navBejovoSzamlakNezet.UjTermekLetrehozasa = (owner, adatok, mod) =>
                LetrehozUjTermeket(false, adatok, owner, true, mod);
            navBejovoSzamlakNezet.UtkozoTermekAdatlapja = MegnyitTermekModositoKartyat;
            navBejovoSzamlakNezet.TermekCimkekMentese = MentTermekCimkeket;
            navBejovoSzamlakNezet.BevetelezesiTermekKezelo = munkalapKezelo;
            navBejovoSzamlakNezet.KulsoVonalkodHozzaadasa = HozzaadTermekKulsoVonalkodot;
            navBejovoSzamlakNezet.BevetelezesiMunkalapMegnyitasa = MegnyitNavBevetelezesiMunkalapot;
        }
    }
}
