/*
 * Merges, unmerges, splits and deletes stored delivery notes, and asks for a payment deadline for
 * transfer payments. The merge, unmerge and split paths each pass SzallitolevelOsszevonasKezelo
 * the ids of notes open on worksheets and an atomic save callback, then send the result through
 * KezelSzallitolevelAtrendezesiEredmenyt. That method refreshes the table and the note list and
 * reports failures. Deletion asks for confirmation, saves through MentPiszkozatLezarassal, and
 * closes the worksheet on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LELTAR_WPF
{
    public partial class MainWindow : Window
    {
        private void SzallitolevelekOsszevonasa(IReadOnlyList<int> kijeloltAzonositok)
        {
            var nyitottAzonositok =
                MunkalapUzletiLogika.KeszitNyitottSzallitolevelAzonositokat(
                    munkalapKezelo.NyitottEladasiAdatok);
            // Confirmation questions go through a yes/no dialog with MessageBoxResult.None passed
            // as its default.
            var eredmeny = SzallitolevelOsszevonasKezelo.Osszevon(
                _adatbazis,
                kijeloltAzonositok,
                nyitottAzonositok,
                (uzenet, cim) => FelhasznaloiIgenNemKerdesFigyelmeztetes(
                    uzenet,
                    cim,
                    MessageBoxResult.None),
                () => SqliteAdatbazisService.MentSzallitolevelOsszevonastAtomikusan(
                    _adatbazis));
            KezelSzallitolevelAtrendezesiEredmenyt(eredmeny);
        }

        private void SzallitolevelOsszevonasVisszavonasa(int szallitolevelId)
        {
            var eredmeny = SzallitolevelOsszevonasKezelo.Visszavon(
                _adatbazis,
                szallitolevelId,
                MunkalapUzletiLogika.KeszitNyitottSzallitolevelAzonositokat(
                    munkalapKezelo.NyitottEladasiAdatok),
                (uzenet, cim) => FelhasznaloiIgenNemKerdesFigyelmeztetes(
                    uzenet,
                    cim,
                    MessageBoxResult.None),
                () => SqliteAdatbazisService.MentSzallitolevelOsszevonastAtomikusan(
                    _adatbazis));
            KezelSzallitolevelAtrendezesiEredmenyt(eredmeny);
        }

        private void SzallitolevelSzetvalasztasa(int szallitolevelId)
        {
            var reszlet = SzallitolevelListaKezelo
                .KeszitReszletet(_adatbazis, szallitolevelId);
            // Splitting is refused when the note is missing, already closed, or open on a
            // worksheet.
            if (reszlet == null ||
                reszlet.Lezart ||
                MunkalapUzletiLogika
                    .KeszitNyitottSzallitolevelAzonositokat(
                        munkalapKezelo.NyitottEladasiAdatok)
                    .Contains(szallitolevelId))
            {
                FelhasznaloiUzenetMegjelenitese(
                    "Csak félretett, munkalapon meg nem nyitott " +
                    "szállítólevél választható szét.",
                    "Szétválasztás",
                    MessageBoxImage.Warning);
                return;
            }

            var ablak = new SzallitolevelSzetvalasztasWindow(
                reszlet,
                azonositok =>
                {
                    var eredmeny = SzallitolevelOsszevonasKezelo.Szetvalaszt(
                        _adatbazis,
                        szallitolevelId,
                        azonositok,
                        MunkalapUzletiLogika
                            .KeszitNyitottSzallitolevelAzonositokat(
                                munkalapKezelo.NyitottEladasiAdatok),
                        () => SqliteAdatbazisService
                            .MentSzallitolevelOsszevonastAtomikusan(_adatbazis));
                    KezelSzallitolevelAtrendezesiEredmenyt(
                        eredmeny,
                        mutatHibat: false);
                    return eredmeny;
                })
            {
                Owner = this
            };
            ablak.ShowDialog();
        }

        /// <summary>
        /// Refreshes the table when asked and reloads the note list only on success. A message is
        /// shown only for a failure that was not cancelled and only when mutatHibat is true.
        /// </summary>
        private void KezelSzallitolevelAtrendezesiEredmenyt(
            SzallitolevelOsszevonasiEredmeny eredmeny,
            bool mutatHibat = true)
        {
            if (eredmeny.FrissitesSzukseges)
                FrissitTablaMegjelenito();

            if (eredmeny.Sikeres)
            {
                munkalapKezelo.SetSzallitolevelek(KeszitUjNezetSzallitolevelListat());
            }

            if (mutatHibat && !eredmeny.Sikeres && !eredmeny.Megszakitva)
            {
                // Unlike the other mappers in these files, an unlisted type defaults to
                // information rather than warning.
                var ikon = eredmeny.UzenetTipus switch
                {
                    SzallitolevelOsszevonasiUzenetTipus.Figyelmeztetes =>
                        MessageBoxImage.Warning,
                    SzallitolevelOsszevonasiUzenetTipus.Hiba =>
                        MessageBoxImage.Error,
                    _ => MessageBoxImage.Information
                };
                FelhasznaloiUzenetMegjelenitese(
                    eredmeny.Uzenet,
                    eredmeny.Cim,
                    ikon);
            }
        }

        private void SzallitolevelTorlese(EladasiMunkalapAdatok eladasiAdatok)
        {
            // A worksheet that is no longer open, or one without a saved note id, is ignored
            // silently.
            if (!munkalapKezelo.TartalmazEladasMunkalapot(eladasiAdatok) ||
                !eladasiAdatok.SzallitolevelId.HasValue)
            {
                return;
            }

            if (!FelhasznaloiIgenNemKerdesFigyelmeztetes(
                "A szállítólevél és az összes tétele véglegesen törlődik " +
                "az adatbázisból, a készlet pedig visszaáll a szállítólevél " +
                "előtti állapotra.\r\n\r\nBiztosan törlöd?",
                "Szállítólevél törlése"))
            {
                return;
            }

            var eredmeny = SzallitolevelMentesKezelo.TorolSzallitolevelet(
                _adatbazis,
                eladasiAdatok.SzallitolevelId.Value,
                () => MentPiszkozatLezarassal(
                    eladasiAdatok.PiszkozatKulcs,
                    () => SqliteAdatbazisService
                        .MentSzallitolevelTorleseAtomikusan(_adatbazis),
                    "Eladas",
                    eladasiAdatok.SzallitolevelId));
            if (!eredmeny.Sikeres)
            {
                FelhasznaloiUzenetMegjelenitese(
                    eredmeny.Uzenet,
                    eredmeny.Cim,
                    eredmeny.Hiba
                        ? MessageBoxImage.Error
                        : MessageBoxImage.Warning);
                return;
            }

            // The note's metadata is refreshed with the same id before the worksheet is closed and
            // the confirmation is shown.
            FrissitEladasRacsokat();
            FrissitSzallitolevelMetaadatot(eladasiAdatok.SzallitolevelId);
            ZarEladasMunkalapot(eladasiAdatok);
            FelhasznaloiUzenetMegjelenitese(
                "A szállítólevél törlésre került.",
                "Szállítólevél törlése",
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns false only when the deadline dialog is cancelled. Payment modes other than
        /// transfer return true with a null override and show no dialog.
        /// </summary>
        private bool TryValasztAtutalasosFizetesiHataridot(
            string fizetesiMod,
            out DateTime? felulirtFizetesiHatarido)
        {
            felulirtFizetesiHatarido = null;
            if (!SzamlaFizetesiHataridoSzabaly.AtutalasE(fizetesiMod))
                return true;

            // The dialog starts from today's date.
            var ablak = new SzamlaFizetesiHataridoWindow(DateTime.Today)
            {
                Owner = this
            };
            TulajdonosonBeluliAblakKezelo.Beallit(ablak, false);
            if (ablak.ShowDialog() != true)
                return false;

            felulirtFizetesiHatarido = ablak.KivalasztottFeluliras;
            return true;
        }
    }
}
