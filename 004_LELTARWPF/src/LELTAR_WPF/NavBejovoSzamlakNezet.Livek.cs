/*
 * Switches this view between an overview layout and a worksheet mode tied to one receipt id and
 * one NAV invoice key, and keeps the layout in step with that switch. Worksheet mode exists
 * exactly while munkalapBevetelezesId is set, and munkalapNavKulcs is set and cleared with it.
 * Both entry points first save any pending edit through MentBevetelezesiMunkalapSzerkesztest. A
 * read-only licence turns that save into an offer to discard the edit. Opening a worksheet checks
 * the link, snapshots the current state and rolls it back if anything fails.
 * FrissitMunkalapElrendezest recomputes every visibility and row height after each switch.
 */
using LELTAR_WPF.Licenc;
using LELTAR.NAV;
using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    partial class NavBejovoSzamlakNezet
    {
        internal Func<int, string, bool>? BevetelezesiMunkalapMegnyitasa { get; set; }
        /// <summary>
        /// The mode depends only on the id; the NAV key is never tested on its own.
        /// </summary>
        internal bool BevetelezesiMunkalapMod => munkalapBevetelezesId is not null;
        /// <summary>
        /// True when NAV drafts are waiting to be saved or a receipt entry is still in progress.
        /// </summary>
        internal bool VanMentetlenNavBevitel =>
            mentendoNavPiszkozatok.Count > 0 || VanFolyamatbanBevetelezesiBevitel();
        /// <summary>
        /// When no licence gate is active, the null-conditional comparison is false, so the view is
        /// not treated as read-only.
        /// </summary>
        private static bool LicencCsakOlvashato =>
            BizonylatLicencKapu.Aktiv?.HasznalatiAllapot().Mod ==
            LicencHasznalatiMod.CsakOlvashato;
        /// <summary>
        /// Passing null hides the close button even in worksheet mode.
        /// </summary>
        internal void BeallitMunkalapBezarast(Action? bezaras)
        {
            munkalapBezarasa = bezaras;
            FrissitMunkalapBezarasLathatosagat();
        }

        private void FrissitMunkalapBezarasLathatosagat()
        {
            navMunkalapBezarasGomb.Visibility = BevetelezesiMunkalapMod &&
                munkalapBezarasa is not null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void NavMunkalapBezaras_Click(object sender, RoutedEventArgs e)
        {
            // The mode check keeps the callback from running after the view has gone back to the
            // overview.
            if (BevetelezesiMunkalapMod)
                munkalapBezarasa?.Invoke();
        }

        /// <summary>
        /// Returns true when the caller may leave the current edit. In read-only mode nothing is
        /// saved. A cell that commits lets the caller go on; otherwise the user is asked, with No
        /// as the default, whether to discard the edit. On a normal licence the cell is committed
        /// first, then the draft is saved.
        /// </summary>
        internal bool MentBevetelezesiMunkalapSzerkesztest()
        {
            if (LicencCsakOlvashato)
            {
                if (RogzitAktivCellatMentesElott())
                    return true;
                if (!WpfFelhasznaloiUzenetMegjelenito.IgenNemKerdes(
                        "Az aktuális bevitel hibás, és a program csak olvasható módban fut. " +
                        "Elveted az aktuális bevitelt a továbblépéshez?",
                        "Navigáció", MessageBoxImage.Warning, MessageBoxResult.No))
                    return false;
                // The cell edit is cancelled before the row edit, so the pending cell value is
                // dropped before the row edit ends.
                bevetelezesTetelLista.CancelEdit(DataGridEditingUnit.Cell);
                bevetelezesTetelLista.CancelEdit(DataGridEditingUnit.Row);
                return true;
            }

            string? hiba = RogzitAktivCellatMentesElott()
                ? MentFuggoJavitasiPiszkozatot()
                : "Az éppen szerkesztett érték nem menthető. Javítsd a jelzett bevitelt.";
            if (hiba is null)
            {
                // Runs only after the draft saved without an error string.
                ProbalAutomatikusJavitasMentest(false);
                return true;
            }
            // The error is shown in two places, and false makes both open methods throw instead of
            // switching.
            allapotSzoveg.Text = hiba;
            MutatBevetelezesiArHibat(hiba);
            return false;
        }

        /// <summary>
        /// Every check that can throw runs before any field or selection changes. These include a
        /// duplicate id, which makes SingleOrDefault throw. The method returns the view itself as
        /// the element to show.
        /// </summary>
        internal FrameworkElement MegnyitBevetelezesiMunkalapNezetet(int id, string navKulcs)
        {
            if (!MentBevetelezesiMunkalapSzerkesztest())
                throw new InvalidOperationException(
                    "A folyamatban lévő bevételezés szerkesztése nem menthető.");

            MegszakitVonalkodSorvalasztast();
            EllenorizAdatbazisCseret(true);
            var receipt = OsszesBevetelezessor.SingleOrDefault(r => r.BevetelezesId == id);
            // The link counts only when the receipt exists, is not voided, the invoice key is
            // listed, and a stored link matches the id, the key and the receipt's current key. A
            // null kapcsolatok makes the Any result null, and null != true, so it throws.
            if (receipt is null || OsszesSzamlasor.SingleOrDefault(
                    r => NavBejovoTarolo.SzamlaKulcs(r.Kivonat) == navKulcs) is not
                        { } invoice ||
                receipt.Bizonylat.Ervenytelenitve || kapcsolatok
                    ?.Kapcsolatok.Any(
                        kapcsolat => kapcsolat.BevetelezesId == id &&
                                     kapcsolat.NavSzamlaKulcs == navKulcs &&
                                     kapcsolat.BevetelezesKulcs ==
                                         NavBevetelezesParositasTarolo.BevetelezesKulcs(
                                             receipt.Bizonylat)) != true)
                throw new InvalidOperationException(
                    "A NAV-számla és a bevételezés kapcsolata már nem érvényes.");
            if (BevetelezesiSzerkesztesNyitva?.Invoke(id) == true)
                throw new InvalidOperationException(
                    "A bevételezés egy másik szerkesztő munkalapján már nyitva van.");
            // An open receipt needs the BevetelezesJavitasMentese callback to be able to save; a
            // closed (Lezart) receipt does not.
            if (!receipt.Bizonylat.Lezart && BevetelezesJavitasMentese is null)
                throw new InvalidOperationException(
                    "A bevételezés szerkesztése és mentése most nem érhető el.");
            // When the same pair is already shown with details loaded, the steps that reload
            // details, items and NAV data are skipped.
            bool azonosMunkalap = munkalapBevetelezesId == id &&
                                  munkalapNavKulcs == navKulcs &&
                                  ReferenceEquals(szamlaLista.SelectedItem, invoice) &&
                                  ReferenceEquals(bevetelezesLista.SelectedItem, receipt) &&
                                  szamla is not null;
            // The loaded szamla is reused only if this invoice is already selected; otherwise it
            // is read from tarolo, and a missing result throws while nothing has changed yet.
            var reszletSzamla = ReferenceEquals(szamlaLista.SelectedItem, invoice) &&
                                szamla is not null
                ? szamla
                : tarolo?.Reszlet(invoice.Kivonat, false) ??
                  throw new InvalidOperationException(
                      "A NAV-számla tételei még nincsenek letöltve.");

            // This snapshot is what the catch block restores.
            var eredetiId = munkalapBevetelezesId;
            var eredetiKulcs = munkalapNavKulcs;
            var eredetiSzamlaSzuro = szamlaLista.SelectedItem;
            var eredetiBevetelezes = bevetelezesLista.SelectedItem;
            var eredetiSzamla = szamla;
            var eredetiJavitas = termekJavitas;
            bool eredetiKoltsegSzuro = KoltsegSzuro;
            // Heights are saved only when coming from the overview. A switch from one worksheet to
            // another therefore keeps the overview heights that MegnyitAttekintoNezetet restores
            // later.
            if (!BevetelezesiMunkalapMod)
            {
                attekintoFoMagassag = foListaSor.Height;
                attekintoTetelMagassag = tetelPanelSor.Height;
                elteroTetelekSzuro.IsChecked = false;
            }
            Megszakit();
            // While a mass match runs, its input version is bumped, and the timer is stopped so no
            // new mass match starts during the switch.
            if (tomegesEgyeztetesFut)
                tomegesBemenetVerzio++;
            tomegesEgyeztetesIdozito?.Stop();
            // The ids are set before the filters are reassigned, so the refilter runs with
            // worksheet mode already active.
            munkalapBevetelezesId = id;
            munkalapNavKulcs = navKulcs;
            try
            {
                KoltsegSzuro = false;
                // The flags stay raised only while the filters and selections change; the inner
                // finally lowers them even when an assignment throws.
                frissites = bevetelezesFrissites = true;
                try
                {
                    // Assigning a Filter makes the WPF item view refilter its items.
                    szamlaLista.Items.Filter = SzamlaEgyezik;
                    bevetelezesLista.Items.Filter = BevetelezesEgyezik;
                    szamlaLista.SelectedItem = invoice;
                    bevetelezesLista.SelectedItem = receipt;
                }
                finally
                {
                    frissites = bevetelezesFrissites = false;
                }
                ValasztJavitasiPar();
                if (!azonosMunkalap)
                {
                    MegjelenitReszleteket(reszletSzamla);
                    FrissitBevetelezesTeteleket();
                    // NAV data is taken over only for an open receipt on a writable licence; a
                    // null error clears any earlier message.
                    if (!receipt.Bizonylat.Lezart && !LicencCsakOlvashato)
                    {
                        AtveszNavAdatokat(out string? navHiba);
                        MutatNavAdatatveteliHibat(navHiba);
                    }
                }
                FrissitMunkalapElrendezest();
                FrissitTetelEgyezeseket();
                // The auto-save timer restarts only if the view is visible and the pending
                // auto-save target is still the current fix.
                if (IsVisible && automatikusMentesVisszatoltesbol &&
                    ReferenceEquals(automatikusanMentendoJavitas, termekJavitas))
                    automatikusJavitasMentesIdozito?.Start();
            }
            catch
            {
                // Rollback: ids, filters, selections, the fix and the details go back to the
                // snapshot, and then the exception is rethrown.
                munkalapBevetelezesId = eredetiId;
                munkalapNavKulcs = eredetiKulcs;
                KoltsegSzuro = eredetiKoltsegSzuro;
                frissites = bevetelezesFrissites = true;
                szamlaLista.Items.Filter = SzamlaEgyezik;
                bevetelezesLista.Items.Filter = BevetelezesEgyezik;
                szamlaLista.SelectedItem = eredetiSzamlaSzuro;
                bevetelezesLista.SelectedItem = eredetiBevetelezes;
                termekJavitas = eredetiJavitas;
                if (eredetiSzamla is not null) MegjelenitReszleteket(eredetiSzamla);
                else UritReszleteket();
                FrissitBevetelezesTeteleket();
                // Heights are restored only if the view was in the overview before, because the
                // layout step had set them for the worksheet.
                if (eredetiId is null)
                {
                    foListaSor.Height = attekintoFoMagassag;
                    tetelPanelSor.Height = attekintoTetelMagassag;
                }
                FrissitMunkalapElrendezest();
                throw;
            }
            finally { frissites = bevetelezesFrissites = false; }
            return this;
        }

        /// <summary>
        /// If the save fails, the method throws and the worksheet stays open. Otherwise it clears
        /// the ids, restores the overview heights saved on entry, reapplies the source filter and
        /// schedules mass matching again.
        /// </summary>
        internal void MegnyitAttekintoNezetet()
        {
            if (!MentBevetelezesiMunkalapSzerkesztest())
                throw new InvalidOperationException(
                    "A bevételezés szerkesztése nem menthető; a munkalap nyitva maradt.");
            MegszakitVonalkodSorvalasztast();
            if (BevetelezesiMunkalapMod)
            {
                munkalapBevetelezesId = null;
                munkalapNavKulcs = null;
                foListaSor.Height = attekintoFoMagassag;
                tetelPanelSor.Height = attekintoTetelMagassag;
                AlkalmazForrasSzurot(aktivForrasSzuro, true);
            }
            FrissitKategoriaElrendezest();
            FrissitMunkalapElrendezest();
            UtemezTomegesEgyeztetest();
        }

        /// <summary>
        /// The layout is derived from the mode, KoltsegSzuro and the current selection, so it can
        /// be called again at any time.
        /// </summary>
        private void FrissitMunkalapElrendezest()
        {
            bool munkalap = BevetelezesiMunkalapMod;
            FrissitMunkalapBezarasLathatosagat();
            navAttekintoEszkoztar.Visibility =
                munkalap ? Visibility.Collapsed : Visibility.Visible;
            navAttekintoListak.Visibility =
                munkalap ? Visibility.Collapsed : Visibility.Visible;
            bevetelezesAttekintoFejlec.Visibility =
                KoltsegSzuro ? Visibility.Collapsed : Visibility.Visible;
            // In worksheet mode the list row collapses to zero height and the item panel takes all
            // the star space.
            foListaSor.MinHeight = munkalap ? 0 : 180;
            if (munkalap)
            {
                foListaSor.Height = new GridLength(0);
                tetelElvalasztoSor.Height = new GridLength(0);
                tetelPanelSplitter.Visibility = Visibility.Collapsed;
                tetelPanelSor.Height = new GridLength(1, GridUnitType.Star);
                szamlaReszletek.Visibility = Visibility.Visible;
            }
            else
            {
                // In the overview, the 8-pixel separator and the splitter show only while invoice
                // details are visible.
                bool reszletek = szamlaReszletek.Visibility == Visibility.Visible;
                tetelElvalasztoSor.Height =
                    new GridLength(reszletek ? 8 : 0);
                tetelPanelSplitter.Visibility = reszletek ?
                    Visibility.Visible : Visibility.Collapsed;
            }
            bevetelezesSzerkesztesiMuveletek.Visibility =
                munkalap ? Visibility.Visible : Visibility.Collapsed;
            bevetelezesDijMezok.Visibility =
                munkalap && bevetelezesDijMezok.Content is not null ?
                Visibility.Visible : Visibility.Collapsed;
            if (munkalap) ujNavBevetelezesGomb.Visibility = Visibility.Collapsed;
            else ujNavBevetelezesGomb.ClearValue(VisibilityProperty);
            var kivalasztottBevetelezes =
                bevetelezesLista.SelectedItem as NavBevetelezesListaSor;
            beszerzesiForrasPanel.Visibility = (munkalap || KoltsegSzuro) ?
                Visibility.Collapsed : Visibility.Visible;
            // Item rows are shown in the overview only when a receipt is selected or more than one
            // shared receipt id exists, and never under the cost filter.
            bool sorszintuNav = kivalasztottBevetelezes is not null ||
                                kozosBevetelezesIds.Length > 1;
            bevetelezesTetelLista.Visibility = !KoltsegSzuro && (munkalap || sorszintuNav) ?
                Visibility.Visible : Visibility.Collapsed;
            FrissitEgylistasElrendezest();
            alsoTetelGombcsoport.Visibility = (munkalap || KoltsegSzuro) ?
                Visibility.Collapsed : Visibility.Visible;
            tetelkotesGombok.Visibility =
                munkalap ? Visibility.Collapsed : Visibility.Visible;
            // Hiding the lower button group also unchecks the differing-items filter, so it cannot
            // stay active while out of sight.
            if (alsoTetelGombcsoport.Visibility == Visibility.Collapsed)
                elteroTetelekSzuro.IsChecked = false;
            FrissitAlsoKapcsolatGombokat();
            // With no receipt selected in the overview, the header names an open receipt returned
            // by MegnyitandoBevetelezes.
            if (!munkalap && bevetelezesLista.SelectedItem is null &&
                MegnyitandoBevetelezes(true) is { Bizonylat: { Lezart: false } } megnyitando)
                bevetelezesTetelFejlec.Text = $"{megnyitando.Bizonylatszam} · Folyamatban lévő bevételezés";
        }

        /// <summary>
        /// Returns the NAV key linked to an open, non-voided receipt. It returns null when there is
        /// no such receipt, no link store, or no link with the receipt's current key. If several
        /// links match, the first one is used.
        /// </summary>
        internal string? NyitottBevetelezesNavKulcsa(int id)
        {
            EllenorizAdatbazisCseret(true);
            return OsszesBevetelezessor.SingleOrDefault(r => r.BevetelezesId == id &&
                !r.Bizonylat.Lezart && !r.Bizonylat.Ervenytelenitve) is { } receipt
                ? kapcsolatok?.Kapcsolatok.FirstOrDefault(
                    k => k.BevetelezesId == id &&
                         k.BevetelezesKulcs == NavBevetelezesParositasTarolo.BevetelezesKulcs(
                             receipt.Bizonylat))?.NavSzamlaKulcs
                : null;
        }
    }
}
