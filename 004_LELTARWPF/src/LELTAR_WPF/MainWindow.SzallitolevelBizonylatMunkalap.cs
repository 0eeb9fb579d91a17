/*
 * Handles delivery-note worksheets at closing time: it resolves transactions whose paid state is
 * unknown, prepares or closes a document from the worksheet, and refreshes what the worksheet
 * shows afterwards. The domain work is delegated to SzallitolevelBizonylatKezelo, which runs
 * against the shared _adatbazis DataSet. This partial class supplies the dialogs, the message
 * boxes and the save callbacks that write atomically through SqliteAdatbazisService. Both closing
 * paths first check that the worksheet is still open and end grid editing before reading its data.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;

namespace LELTAR_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true when the caller may continue: the worksheet has no delivery note, there are
        /// no unknown rows, or the user's choice was saved. Returns false when the dialog is
        /// cancelled or saving throws.
        /// </summary>
        private bool TryRogzitIsmeretlenSzallitolevelFizetettseget(EladasiMunkalapAdatok eladasiAdatok)
        {
            if (eladasiAdatok?.SzallitolevelId == null)
                return true;

            // Rows of items already marked for deletion from the saved note are dropped, so the
            // user is asked only about rows that will remain.
            var ismeretlenSorok = SzallitolevelBizonylatKezelo
                .IsmeretlenFizetettseguTranzakciok(
                    _adatbazis?.Tables["tranzakciok"],
                    eladasiAdatok.SzallitolevelId.Value)
                .Where(tranzakcioSor => !eladasiAdatok.TorlendoMentettSzallitolevelTetelAzonositok
                    .Contains(
                        SzallitolevelBizonylatKezelo.BizonylatSorAzonosito(tranzakcioSor)))
                .ToList();
            if (ismeretlenSorok.Count == 0)
                return true;

            // Several transaction rows can belong to one item, so the message counts distinct item
            // ids. For example, rows for items 5, 5 and 8 report 2.
            var ismeretlenTetelSzam = ismeretlenSorok
                .Select(SzallitolevelBizonylatKezelo.BizonylatSorAzonosito)
                .Distinct()
                .Count();

            var valasztoWindow = new ValasztoGombWindow(
                "Ismeretlen fizetettség",
                "A NaturaSoft nem adott át fizetettségi adatot " +
                $"{ismeretlenTetelSzam} szállítólevél-tételhez. Az adat ezért jelenleg " +
                "Ismeretlen; a program nem tekinti fizetettnek.\r\n\r\n" +
                "Hogyan vitte el a vevő ezeket a tételeket?",
                new[]
                {
                    new ValasztoGombElem
                    {
                        // The Ertek strings become KivalasztottErtek, which is passed on to
                        // MentIsmeretlenFizetettseget.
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
            if (valasztoWindow.ShowDialog() != true)
                return false;

            try
            {
                // The atomic database write is handed over as a callback rather than being called
                // here.
                SzallitolevelBizonylatKezelo.MentIsmeretlenFizetettseget(
                    ismeretlenSorok,
                    valasztoWindow.KivalasztottErtek,
                    () => SqliteAdatbazisService.MentSzallitolevelFizetettsegetAtomikusan(_adatbazis));
            }
            catch (Exception hiba)
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A szállítólevél fizetettségének mentése nem történt meg:\r\n\r\n" +
                    hiba.Message,
                    "Ismeretlen fizetettség",
                    MessageBoxImage.Error);
                return false;
            }

            // The worksheet's cached paid state and the table view are refreshed only after a
            // successful save.
            FrissitSzallitolevelFizetettsegMegjelenitest(eladasiAdatok);
            FrissitTablaMegjelenito();
            return true;
        }

        /// <summary>
        /// Recomputes the worksheet's payment status, unknown flag and current debt from the
        /// transaction table, then copies the paid state of each item onto its grid rows.
        /// SzallitolevelId must be set, because the null-forgiving access throws otherwise.
        /// </summary>
        private void FrissitSzallitolevelFizetettsegMegjelenitest(
            EladasiMunkalapAdatok eladasiAdatok)
        {
            int szallitolevelId = eladasiAdatok.SzallitolevelId!.Value;
            var tranzakciotabla = _adatbazis.Tables["tranzakciok"];
            eladasiAdatok.SzallitolevelFizetesiAllapot = SzallitolevelBizonylatKezelo
                .FizetesiAllapot(tranzakciotabla, szallitolevelId);
            eladasiAdatok.SzallitolevelFizetettsegIsmeretlen = SzallitolevelBizonylatKezelo
                .VanIsmeretlenFizetettseg(tranzakciotabla, szallitolevelId);
            eladasiAdatok.SzallitolevelAktualisTartozas = SzallitolevelBizonylatKezelo
                .AktualisTartozas(tranzakciotabla, szallitolevelId);

            // Per-item values are written only when the item grid has the paid-state column.
            if (eladasiAdatok.TetelTabla?.Columns.Contains("fizetettség") == true)
            {
                // Groups are keyed by item id, and ToDictionary throws if two groups share a key.
                var csoportok = SzallitolevelBizonylatKezelo
                    .TetelCsoportok(tranzakciotabla, szallitolevelId, false)
                    .ToDictionary(csoport => csoport.Key);
                foreach (DataRow sor in eladasiAdatok.TetelTabla.Rows)
                {
                    // Deleted rows, unsaved rows, rows without a saved item id and items without a
                    // group are left unchanged.
                    if (sor.RowState == DataRowState.Deleted ||
                        !MunkalapUzletiLogika.MentettTranzakcioSor(sor) ||
                        !MunkalapUzletiLogika.TryMentettSzallitolevelTetelAzonosito(
                            sor,
                            out int tetelAzonosito) ||
                        !csoportok.TryGetValue(tetelAzonosito, out var csoport))
                    {
                        continue;
                    }

                    SzallitolevelFolytatasKezelo.BeallitTetelFizetettseget(
                        sor,
                        csoport);
                }
            }

            // The open worksheet is refreshed last, after every field and row has been set.
            munkalapKezelo.FrissitEladasMunkalapot(eladasiAdatok);
        }

        /// <summary>
        /// Runs only the closing preparation and returns its summary through osszegzes. osszegzes
        /// stays null on every false return, and each failure has already been shown to the user.
        /// </summary>
        private bool TryKeszitSzallitolevelBizonylatElokeszitest(
            EladasiMunkalapAdatok eladasiAdatok,
            string bizonylatCsoport,
            out SzallitolevelBizonylatOsszegzes? osszegzes)
        {
            osszegzes = null;
            if (!munkalapKezelo.TartalmazEladasMunkalapot(eladasiAdatok))
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A szállítólevél-munkalap már nem érhető el.",
                    "Bizonylatrögzítés",
                    MessageBoxImage.Warning);
                return false;
            }

            // Grid editing is ended before SzallitolevelBizonylatKezelo reads the worksheet data.
            LezarEladasRacsSzerkesztest(eladasiAdatok);
            var eredmeny = SzallitolevelBizonylatKezelo.KeszitLezarasiElokeszitest(
                _adatbazis,
                eladasiAdatok,
                bizonylatCsoport);
            if (!eredmeny.Sikeres)
            {
                FelhasznaloiUzenetMegjelenitese(
                    eredmeny.HibaUzenet,
                    eredmeny.HibaCim,
                    SzallitolevelBizonylatUzenetTipus(eredmeny.HibaTipus));
                return false;
            }

            osszegzes = eredmeny.Osszegzes;
            return true;
        }

        /// <summary>
        /// Closes the note into a document of the given group. The save callback wraps the atomic
        /// write in MentPiszkozatLezarassal using the draft key, and the write receives true only
        /// when the group is "Nyugta".
        /// </summary>
        private void SzallitolevelBizonylatKeszitese(
            EladasiMunkalapAdatok eladasiAdatok,
            string bizonylatCsoport,
            string fizetesiMod,
            DateTime? fizetesiHatarido = null)
        {
            if (!munkalapKezelo.TartalmazEladasMunkalapot(eladasiAdatok))
            {
                FelhasznaloiUzenetMegjelenitese(
                    "A szállítólevél-munkalap már nem érhető el.",
                    "Bizonylatrögzítés",
                    MessageBoxImage.Warning);
                return;
            }

            LezarEladasRacsSzerkesztest(eladasiAdatok);
            var eredmeny = SzallitolevelBizonylatKezelo.LezarBizonylatot(
                _adatbazis,
                eladasiAdatok,
                bizonylatCsoport,
                fizetesiMod,
                () => MentPiszkozatLezarassal(
                    eladasiAdatok.PiszkozatKulcs,
                    () => SqliteAdatbazisService.MentSzallitolevelBizonylatotAtomikusan(
                        _adatbazis,
                        bizonylatCsoport == "Nyugta"),
                    "Eladas",
                    eladasiAdatok.SzallitolevelId),
                fizetesiHatarido: fizetesiHatarido);

            // The table refresh happens before the success check, because the result can ask for a
            // refresh even when closing failed.
            if (eredmeny.FrissitesSzukseges)
                FrissitTablaMegjelenito();

            if (!eredmeny.Sikeres)
            {
                FelhasznaloiUzenetMegjelenitese(
                    eredmeny.Uzenet,
                    eredmeny.Cim,
                    SzallitolevelBizonylatUzenetTipus(eredmeny.HibaTipus));
                return;
            }

            // On success the grids are refreshed first, then the note's metadata, and then the
            // worksheet is closed.
            FrissitEladasRacsokat();
            FrissitSzallitolevelMetaadatot(eladasiAdatok.SzallitolevelId);
            ZarEladasMunkalapot(eladasiAdatok);
            // Only an invoice with a returned id resumes pending NAV transactions and then opens
            // the closed invoice.
            if (bizonylatCsoport == "Számla" && eredmeny.BizonylatId.HasValue)
            {
                bizonylatMegjelenito?.FolytatFuggobenLevoNavTranzakciokat(
                    _adatbazis);
                MegnyitLezartSzamlat(eredmeny.BizonylatId.Value);
            }
        }

        /// <summary>
        /// Maps the error kind to a message icon. Any kind other than Hiba or Informacio shows as a
        /// warning.
        /// </summary>
        private static MessageBoxImage SzallitolevelBizonylatUzenetTipus(
            SzallitolevelBizonylatHibaTipus hibaTipus)
        {
            return hibaTipus switch
            {
                SzallitolevelBizonylatHibaTipus.Hiba => MessageBoxImage.Error,
                SzallitolevelBizonylatHibaTipus.Informacio => MessageBoxImage.Information,
                _ => MessageBoxImage.Warning
            };
        }
    }
}
