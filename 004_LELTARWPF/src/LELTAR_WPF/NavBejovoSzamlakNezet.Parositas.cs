/*
 * Keeps the invoice grid (szamlaLista) and the receipt grid (bevetelezesLista) in step with saved
 * receipt–invoice links, and keeps item-grid selections intact while their sort order changes.
 * BetoltParositas loads links from parositasTarolo and drops those whose receipt row is gone.
 * FrissitKapcsolatiJeloleseket then filters the links against the current receipt rows and sets
 * first- and second-level flags on both grids. It also updates the pairing counts and reapplies
 * filters when needed. FrissitParositasGombokat turns the current selections into button states
 * and a status line. The sort handlers route reorderings through RendezesKijelolestMegorizve,
 * which raises reszletKijelolesVisszaallitas while the selected row and its open details are
 * restored.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LELTAR.NAV;

namespace LELTAR_WPF
{
    public partial class NavBejovoSzamlakNezet
    {
        /// <summary>
        /// Columns without a SortMemberPath are ignored. While a row is being edited, the sort is
        /// cancelled by marking the event handled. Otherwise e.Handled stays false, so the DataGrid
        /// still applies the clicked column's own sort after this handler returns.
        /// </summary>
        private void BevetelezesiTetel_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Column.SortMemberPath)) return;
            if (bevetelezesTetelLista.Items is IEditableCollectionView { IsEditingItem: true })
            {
                e.Handled = true;
                return;
            }
            var kijelolt = bevetelezesTetelLista.SelectedItem;
            var forras = bevetelezesTetelLista.ItemsSource;
            // Reordering can collapse an open details row, so reopening is queued to run after the
            // grid has re-sorted.
            if (kijelolt != null &&
                bevetelezesTetelLista.GetDetailsVisibilityForItem(kijelolt) ==
                Visibility.Visible)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (Action)(() =>
                {
                    // The captured source and selection are compared by reference. The details are
                    // reopened only if the window is still open, the grid still shows the same
                    // source and selection, and the item is still in the view.
                    if (bezarva ||
                        !ReferenceEquals(forras,
                            bevetelezesTetelLista.ItemsSource) ||
                        !ReferenceEquals(kijelolt,
                            bevetelezesTetelLista.SelectedItem) ||
                        !bevetelezesTetelLista.Items.Contains(kijelolt))
                    {
                        return;
                    }
                    bevetelezesTetelLista.SetDetailsVisibilityForItem(
                        kijelolt, Visibility.Visible);
                    MentBevetelezesiTetelKijelolest();
                }));
            }
            bevetelezesiTetelKeziRendezes = true;
            FrissitUresTetelhelyeket();
            // A "NavParSorrend" sort description is removed so the column the user clicked decides
            // the order. The removal goes through RendezesKijelolestMegorizve so the selection
            // survives it.
            var index = bevetelezesTetelLista.Items.SortDescriptions.ToList()
                .FindIndex(s => s.PropertyName == "NavParSorrend");
            if (index >= 0)
            {
                RendezesKijelolestMegorizve(
                    bevetelezesTetelLista,
                    () => bevetelezesTetelLista.Items.SortDescriptions.RemoveAt(
                        index));
            }
        }

        /// <summary>
        /// Only Move and Reset notifications count as order changes. tetelSorrendFrissitesVar stays
        /// true until the queued callback runs, so a burst of notifications leads to a single
        /// IgazitBevetelezesiTetelsorrendet call.
        /// </summary>
        private void BevetelezesiTetelSorrendValtozott(
            object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (bezarva || tetelSorrendFrissitesVar ||
                (e.Action != System.Collections.Specialized
                    .NotifyCollectionChangedAction.Move &&
                 e.Action != System.Collections.Specialized
                    .NotifyCollectionChangedAction.Reset))
            {
                return;
            }
            tetelSorrendFrissitesVar = true;
            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, (Action)(() =>
            {
                // The flag is cleared before realigning, so a reorder raised during
                // IgazitBevetelezesiTetelsorrendet can schedule a new pass.
                tetelSorrendFrissitesVar = false;
                if (bezarva) return;
                var (_, tetelek) = Tetelsorok();
                IgazitBevetelezesiTetelsorrendet(tetelek);
            }));
        }

        /// <summary>
        /// Removes the first "NavParSorrend" description from tetelLista and stops after it. The
        /// lambda captures the loop variable i. That works because RendezesKijelolestMegorizve runs
        /// it synchronously, before the loop could advance.
        /// </summary>
        private void TorolNavParSorrendet()
        {
            var rendezesek = tetelLista.Items.SortDescriptions;
            for (var i = 0; i < rendezesek.Count; i++)
            {
                if (rendezesek[i].PropertyName != "NavParSorrend") continue;
                RendezesKijelolestMegorizve(
                    tetelLista,
                    () => rendezesek.RemoveAt(i));
                return;
            }
        }

        /// <summary>
        /// Runs a reordering action, then reselects the previous item and reopens its details if
        /// they were open. If the item left the view, nothing is reselected. The flag is restored
        /// in finally to its earlier value rather than set to false, so a nested call does not
        /// clear an outer one's state, and an exception in the action still resets it.
        /// </summary>
        private void RendezesKijelolestMegorizve(DataGrid racs, Action rendez)
        {
            var kijelolt = racs.SelectedItem;
            // Detail visibility is read before the action, because the reorder may change it.
            var tolVisszaallitando =
                kijelolt != null &&
                racs.GetDetailsVisibilityForItem(kijelolt) ==
                Visibility.Visible;
            var eredeti = reszletKijelolesVisszaallitas;
            reszletKijelolesVisszaallitas = true;
            try
            {
                rendez();
                if (kijelolt == null || !racs.Items.Contains(kijelolt))
                {
                    return;
                }
                racs.SelectedItem = kijelolt;
                if (tolVisszaallitando)
                {
                    racs.SetDetailsVisibilityForItem(
                        kijelolt, Visibility.Visible);
                }
            }
            finally
            {
                reszletKijelolesVisszaallitas = eredeti;
            }
        }

        /// <summary>
        /// Rebuilds the receipt list from the database while keeping the selection, sort
        /// descriptions and scroll position. Row objects are reused by BevetelezesId and updated
        /// with Frissit, so unchanged receipts keep their identity; only new ids get new objects.
        /// Each BevetelezesId must be unique, since ToDictionary throws on a duplicate key.
        /// </summary>
        private void FrissitBevetelezesListat()
        {
            var valasztottBevetelezesId =
                (bevetelezesLista.SelectedItem as NavBevetelezesListaSor)
                ?.BevetelezesId;
            var regiek = OsszesBevetelezessor.ToDictionary(
                sor => sor.BevetelezesId);
            var rendezesek =
                bevetelezesLista.Items.SortDescriptions.ToArray();
            // If the template has no part named "DG_ScrollViewer", both offsets default to 0 and
            // the scroll restore is skipped.
            var gorgo = bevetelezesLista.Template
                ?.FindName("DG_ScrollViewer",
                    bevetelezesLista) as ScrollViewer;
            var fuggolegesPozicio = gorgo?.VerticalOffset ?? 0;
            var vizszintesPozicio = gorgo?.HorizontalOffset ?? 0;
            // Newest target date first; ties are broken by the higher BevetelezesId.
            var sorok = BevetelezesListaKezelo.KeszitListat(adatbazis)
                .OrderByDescending(
                    NavBevetelezesDatumKezelo.CelDatum)
                .ThenByDescending(r => r.BevetelezesId)
                .Select(r =>
                {
                    if (regiek.TryGetValue(
                        r.BevetelezesId, out var sor))
                    {
                        sor.Frissit(r);
                        return sor;
                    }
                    return new NavBevetelezesListaSor(r);
                })
                .ToArray();
            // bevetelezesFrissites is raised only while the grid is being updated and is cleared
            // in finally. The two follow-up refreshes run after it is lowered.
            bevetelezesFrissites = true;
            try
            {
                // Because unchanged receipts are the same reused objects, a reload with the same
                // ids in the same order passes SequenceEqual. In that case the source, filter and
                // sorting are left alone.
                if (bevetelezesLista.ItemsSource is not
                        NavBevetelezesListaSor[] aktualisak ||
                    !aktualisak.SequenceEqual(sorok))
                {
                    bevetelezesLista.ItemsSource = sorok;
                    bevetelezesLista.Items.Filter = BevetelezesEgyezik;
                    // The saved descriptions are cleared and re-added so the new source is ordered
                    // as before. UpdateLayout runs before scrolling so the offsets apply to the
                    // new content.
                    bevetelezesLista.Items.SortDescriptions.Clear();
                    foreach (var rendezes in rendezesek)
                    {
                        bevetelezesLista.Items.SortDescriptions.Add(rendezes);
                    }
                    bevetelezesLista.UpdateLayout();
                    gorgo?.ScrollToVerticalOffset(fuggolegesPozicio);
                    gorgo?.ScrollToHorizontalOffset(vizszintesPozicio);
                }
                // With a partner filter active, the filter is re-run even on an unchanged source,
                // because rows updated in place by Frissit may now match differently.
                if (VanPartnerSzuro)
                {
                    bevetelezesLista.Items.Refresh();
                }
                // Reselects by id. FirstOrDefault yields null if that receipt is gone or filtered
                // out, or if nothing was selected, since an int never equals a null id.
                bevetelezesLista.SelectedItem = bevetelezesLista.Items
                    .OfType<NavBevetelezesListaSor>()
                    .FirstOrDefault(r =>
                        r.BevetelezesId == valasztottBevetelezesId);
            }
            finally
            {
                bevetelezesFrissites = false;
            }
            FrissitBevetelezesTeteleket();
            FrissitKapcsolatiJeloleseket();
        }

        /// <summary>
        /// Without a tarolo or a database, all pairing state is cleared. An existing store is kept
        /// unless ujra is set. A reload is also skipped while tomegesSajatMentes and
        /// tomegesEgyeztetesFut are both true.
        /// </summary>
        private void BetoltParositas(bool ujra = false)
        {
            if (tarolo == null || adatbazis == null)
            {
                parositasTarolo = null;
                kapcsolatok = null;
                FrissitKapcsolatiJeloleseket();
                return;
            }
            if (parositasTarolo != null && !ujra) return;
            if (parositasTarolo != null &&
                tomegesSajatMentes && tomegesEgyeztetesFut)
            {
                return;
            }
            try
            {
                var adatbazisKulcs =
                    adatbazisKulcsLekero();
                // A new store is created only when there is none or its scope (tarolo.Azonossag
                // plus the database key) differs from the current one.
                if (parositasTarolo == null ||
                    !parositasTarolo.AzonosHatokor(
                        tarolo.Azonossag,
                        adatbazisKulcs))
                {
                    parositasTarolo = new NavBevetelezesParositasTarolo(
                        kapcsolatokGyokere,
                        tarolo.Azonossag,
                        adatbazisKulcs);
                }
                kapcsolatok = parositasTarolo.Betolt();
                var bevetelezesTabla = adatbazis.Tables["bevetelezesek"];
                if (bevetelezesTabla != null)
                {
                    // The predicate reports whether a receipt still exists: a row must be found
                    // and not be in the Deleted state. Rows.Find needs a primary key on the table.
                    // An exception there, like any load error, ends in the catch.
                    kapcsolatok =
                        parositasTarolo
                            .ToroltBevetelezesekKapcsolataitEltavolit(
                                kapcsolatok,
                                bevetelezesId =>
                                {
                                    var sor = bevetelezesTabla.Rows.Find(
                                        bevetelezesId);
                                    return sor != null &&
                                        sor.RowState !=
                                            DataRowState.Deleted;
                                });
                }
                parositasHiba = "";
            }
            catch (Exception hiba)
            {
                // On any failure, both links and store are dropped and parositasHiba holds the
                // message. FrissitParositasGombokat shows that message in place of the status
                // text.
                kapcsolatok = null;
                parositasTarolo = null;
                parositasHiba = "A mentett kapcsolatok nem tölthetők be: " +
                    hiba.Message;
            }
            FrissitKapcsolatiJeloleseket();
        }

        /// <summary>
        /// Projects each link into a (receipt id, invoice key, second-level) triple. Identical
        /// triples collapse in the set, and change detection elsewhere uses SetEquals on these
        /// sets.
        /// </summary>
        private static HashSet<(int BevetelezesId, string NavSzamlaKulcs,
            bool Masodik)>
            KapcsolatiJelolesek(
                IEnumerable<NavBevetelezesKapcsolat> kapcsolatok)
        {
            return kapcsolatok.Select(k => (k.BevetelezesId,
                k.NavSzamlaKulcs, NavMentettKodEgyezes.Mentett(k)))
                .ToHashSet();
        }

        /// <summary>
        /// KovetTomegesKapcsolatokat runs before the null checks, so it runs even when the grids
        /// are not yet created.
        /// </summary>
        private void FrissitKapcsolatiJeloleseket()
        {
            KovetTomegesKapcsolatokat();
            if (bevetelezesLista == null || szamlaLista == null) return;
            var receipts = OsszesBevetelezessor.ToDictionary(
                sor => sor.BevetelezesId);
            var validLinks = ErvenyesKapcsolatok(receipts);
            // ToDictionary throws if two valid links share a receipt, so at most one link per
            // receipt is assumed.
            var receiptLinks = validLinks.ToDictionary(
                k => k.BevetelezesId);
            var jelolesek = KapcsolatiJelolesek(validLinks);
            // Receipt flags are rewritten on every call. For a receipt without a link, TryGetValue
            // leaves link null and ElsoSzintenKapcsolt becomes false.
            foreach (var sor in receipts.Values)
            {
                sor.ElsoSzintenKapcsolt =
                    receiptLinks.TryGetValue(
                        sor.BevetelezesId,
                        out var link);
                sor.MasodikSzintenKapcsolt =
                    NavMentettKodEgyezes.Mentett(link);
            }
            // Invoice flags are recomputed only when the grid's source object or the set of link
            // triples has changed. The lookup uses an ordinal comparer; an invoice key with no
            // links yields an empty group, so both flags become false.
            if (!ReferenceEquals(
                    kapcsolatiJelolesSzamlasorok,
                    szamlaLista.ItemsSource) ||
                !jeloltKapcsolatok.SetEquals(jelolesek))
            {
                kapcsolatiJelolesSzamlasorok =
                    szamlaLista.ItemsSource;
                jeloltKapcsolatok = jelolesek;
                var invoiceLinks = jelolesek.ToLookup(
                    k => k.NavSzamlaKulcs,
                    StringComparer.Ordinal);
                foreach (var sor in OsszesSzamlasor)
                {
                    var invoiceLink = invoiceLinks[
                        NavBejovoTarolo.SzamlaKulcs(sor.Kivonat)];
                    sor.ElsoSzintenKapcsolt = invoiceLink.Any();
                    sor.MasodikSzintenKapcsolt = invoiceLink.Any(
                        k => k.Masodik);
                }
            }
            FrissitParositasOsszesitest(jelolesek);
            // Re-filtering happens when KovetKeziKapcsolatSzintjet switched the pairing filter. In
            // normal mode (no cost filter, no worksheet mode) it also happens when the visible
            // rows differ from the rows the filter predicates now accept. Invoice rows are
            // compared only when the pairing filter is not Mind.
            if (KovetKeziKapcsolatSzintjet(receiptLinks) ||
                (!KoltsegSzuro &&
                 !BevetelezesiMunkalapMod &&
                 ((aktivParositasSzuro != NavParositasSzuro.Mind &&
                   !new HashSet<NavBejovoSzamlaListaSor>(
                           szamlaLista.Items.OfType<
                           NavBejovoSzamlaListaSor>())
                       .SetEquals(OsszesSzamlasor.Where(SzamlaEgyezik))) ||
                  !new HashSet<NavBevetelezesListaSor>(
                         bevetelezesLista.Items
                             .OfType<NavBevetelezesListaSor>())
                     .SetEquals(
                         OsszesBevetelezessor.Where(BevetelezesEgyezik)))))
            {
                AlkalmazForrasSzurot(
                    aktivForrasSzuro, ujraszur: true);
            }
            FrissitKozosNezetetHaValtozott();
            FrissitTetelEgyezeseket();
        }

        /// <summary>
        /// Follows a link the user just made, held in kovetettKeziKapcsolat. Tracking is dropped if
        /// the store changed, a cost or worksheet mode is on, or the filter is MasodikSzint or
        /// Mind. It is also dropped if either selection moved away or the receipt's valid link now
        /// points to another invoice. Returns true only when the pairing filter was switched, so
        /// the caller re-filters.
        /// </summary>
        private bool KovetKeziKapcsolatSzintjet(
            IReadOnlyDictionary<int, NavBevetelezesKapcsolat> receiptLinks)
        {
            var kovetes = kovetettKeziKapcsolat;
            if (kovetes == null) return false;
            var kovetettKapcsolat = kovetes.Value;
            if (!ReferenceEquals(
                    kovetettKapcsolat.Tarolo,
                    parositasTarolo) ||
                KoltsegSzuro ||
                BevetelezesiMunkalapMod ||
                aktivParositasSzuro is NavParositasSzuro.MasodikSzint or
                    NavParositasSzuro.Mind ||
                (!(bevetelezesLista.SelectedItem is NavBevetelezesListaSor
                        bevetel) ||
                    bevetel.BevetelezesId !=
                        kovetettKapcsolat.BevetelezesId) ||
                (!(szamlaLista.SelectedValue is LELTAR.NAV.NavSzamlaKivonat
                        szamla) ||
                    NavBejovoTarolo.SzamlaKulcs(szamla) !=
                        kovetettKapcsolat.SzamlaKulcs) ||
                !receiptLinks.TryGetValue(
                    kovetettKapcsolat.BevetelezesId,
                    out var link) ||
                link.NavSzamlaKulcs != kovetettKapcsolat.SzamlaKulcs)
            {
                kovetettKeziKapcsolat = null;
                return false;
            }
            // A first-level link moves the filter to ElsoSzint and keeps being tracked, so a later
            // second-level save can move it again. A second-level link moves the filter to
            // MasodikSzint and ends tracking. A first-level link already under ElsoSzint changes
            // nothing.
            var masodik = NavMentettKodEgyezes.Mentett(link);
            if (masodik)
            {
                kovetettKeziKapcsolat = null;
            }
            else if (aktivParositasSzuro ==
                NavParositasSzuro.ElsoSzint)
            {
                return false;
            }
            aktivParositasSzuro = masodik
                ? NavParositasSzuro.MasodikSzint
                : NavParositasSzuro.ElsoSzint;
            (masodik ? masodikSzintuParositasSzuro
                : elsoSzintuParositasSzuro)
                .IsChecked = true;
            return true;
        }

        /// <summary>
        /// Counts invoices per pairing state for the filter buttons. Visibility is set before the
        /// cache check, so it follows KoltsegSzuro even when the counts are reused.
        /// </summary>
        private void FrissitParositasOsszesitest(
            HashSet<(int BevetelezesId, string NavSzamlaKulcs, bool Masodik)>
                jelolesek = null)
        {
            if (parositasSzurok == null || szamlaLista == null) return;
            parositasSzurok.Visibility = KoltsegSzuro
                ? Visibility.Collapsed
                : Visibility.Visible;
            // When no triples are passed, they are rebuilt the same way
            // FrissitKapcsolatiJeloleseket builds them.
            jelolesek ??= KapcsolatiJelolesek(ErvenyesKapcsolatok(
                OsszesBevetelezessor.ToDictionary(sor => sor.BevetelezesId)));
            var bemenet = (
                SzamlaForras: szamlaLista.ItemsSource,
                AktivTetelhely: aktivForrasSzuro.Kulcs,
                szamlaBesorolasVerzio);
            // Tuple == compares element by element; the source is compared as an object reference.
            // The counts are rebuilt only when that input or the set of triples changes.
            if (parositasOsszesitesBemenet == bemenet &&
                osszesitettKapcsolatok.SetEquals(jelolesek))
            {
                return;
            }
            parositasOsszesitesBemenet = bemenet;
            osszesitettKapcsolatok = jelolesek;
            var invoiceLinks = jelolesek.ToLookup(
                k => k.NavSzamlaKulcs,
                StringComparer.Ordinal);
            var mind = 0;
            var elsoSzint = 0;
            var masodikSzint = 0;
            var koltsegSzamlak = 0;
            var arucikkSzamlak = 0;
            koltseghezKapcsoltBevetelezesek.Clear();
            foreach (var sor in OsszesSzamlasor)
            {
                var sorKapcsolatai = invoiceLinks[
                    NavBejovoTarolo.SzamlaKulcs(sor.Kivonat)];
                // Cost invoices are counted regardless of partner. Their linked receipt ids are
                // collected, and they are left out of the pairing counts.
                if (sor.Koltsegszamla)
                {
                    koltsegSzamlak++;
                    foreach (var kapcsolat in sorKapcsolatai)
                    {
                        koltseghezKapcsoltBevetelezesek.Add(
                            kapcsolat.BevetelezesId);
                    }
                    continue;
                }
                arucikkSzamlak++;
                // Goods invoices are counted before the partner check, but only partner matches
                // enter the pairing counts. Example: three matching invoices, one with a
                // second-level link, one with only a first-level link and one with none, show 3,
                // 1, 1 and 1 db.
                if (!PartnerEgyezik(sor)) continue;
                if (sorKapcsolatai.Any(k => k.Masodik))
                {
                    masodikSzint++;
                }
                else if (sorKapcsolatai.Any())
                {
                    elsoSzint++;
                }
                else
                {
                    mind++;
                }
            }
            koltsegSzuroGomb.Content =
                $"Költség ({koltsegSzamlak} db)";
            aruSzuroGomb.Content =
                $"Áru ({arucikkSzamlak} db)";
            mindenParositasDarab.Text = $"{mind + elsoSzint + masodikSzint} db";
            kotetlenParositasDarab.Text = $"{mind} db";
            elsoSzintuParositasDarab.Text = $"{elsoSzint} db";
            masodikSzintuParositasDarab.Text = $"{masodikSzint} db";
        }

        /// <summary>
        /// A link is valid only if its receipt is among the given rows and its stored
        /// BevetelezesKulcs equals the key computed from that row's current Bizonylat. A link whose
        /// receipt document has since changed therefore drops out. A null kapcsolatok gives an
        /// empty result.
        /// </summary>
        private NavBevetelezesKapcsolat[] ErvenyesKapcsolatok(
            IReadOnlyDictionary<int, NavBevetelezesListaSor> receipts)
        {
            return (kapcsolatok?.Kapcsolatok ?? Array.Empty<NavBevetelezesKapcsolat>())
                .Where(k => receipts.TryGetValue(
                    k.BevetelezesId,
                    out var sor) &&
                    k.BevetelezesKulcs ==
                        NavBevetelezesParositasTarolo.BevetelezesKulcs(
                            sor.Bizonylat)).ToArray();
        }

        /// <summary>
        /// The selected receipt's link wins; otherwise the selected invoice's link is used. Unlike
        /// ErvenyesKapcsolatok, there is no key check here, so a link whose receipt has changed can
        /// still be offered for unlinking.
        /// </summary>
        private NavBevetelezesKapcsolat BontandoKapcsolat()
        {
            if (kapcsolatok == null) return null;
            var receiptId = (bevetelezesLista.SelectedItem
                as NavBevetelezesListaSor)?.BevetelezesId;
            var receiptLink = kapcsolatok.Kapcsolatok.FirstOrDefault(
                k => k.BevetelezesId == receiptId);
            if (receiptLink != null) return receiptLink;
            var invoice = szamlaLista.SelectedValue as LELTAR.NAV.NavSzamlaKivonat;
            var invoiceKey = invoice != null
                ? NavBejovoTarolo.SzamlaKulcs(invoice)
                : null;
            return kapcsolatok.Kapcsolatok.FirstOrDefault(
                k => k.NavSzamlaKulcs == invoiceKey);
        }

        private void FrissitParositasGombokat()
        {
            if (osszekapcsolasGomb == null) return;
            FrissitTermekParositasGombokat();
            var receipt = bevetelezesLista.SelectedItem as NavBevetelezesListaSor;
            var invoice = szamlaLista.SelectedValue as
                LELTAR.NAV.NavSzamlaKivonat;
            // Linking is blocked if either selected side already has any link, which keeps one
            // link per receipt and per invoice.
            var van = kapcsolatok?.Kapcsolatok.Any(
                k => k.BevetelezesId == receipt?.BevetelezesId ||
                     (invoice != null &&
                      k.NavSzamlaKulcs ==
                          NavBejovoTarolo.SzamlaKulcs(invoice))) ?? false;
            // ForrasParositasAkadaly is consulted only when both sides are selected. A non-null
            // result disables linking and replaces the "selected" status text.
            var forrasAkadaly = receipt != null && invoice != null
                ? ForrasParositasAkadaly(true)
                : null;
            osszekapcsolasGomb.IsEnabled = receipt != null && invoice != null &&
                kapcsolatok != null && !van && forrasAkadaly == null;
            var bontando = BontandoKapcsolat();
            kapcsolatBontasGomb.IsEnabled = bontando != null;
            FrissitAlsoKapcsolatGombokat();
            // Status priority: load error first, then the link offered for unlinking, then the
            // selected pair, and last the usage hint.
            if (!string.IsNullOrEmpty(parositasHiba))
            {
                parositasAllapot.Text = parositasHiba;
                return;
            }
            if (bontando != null)
            {
                // NavSzamlaKulcs holds a JSON string array, and its second element is shown; a
                // null deserialization result shows as empty.
                var invoiceKey = System.Text.Json.JsonSerializer.Deserialize<string[]>(
                    bontando.NavSzamlaKulcs)?[1] ?? "";
                // The link is flagged for checking in two cases. Either the selected receipt is
                // this link's receipt but its current key no longer matches the stored one, or the
                // link was saved at second level but Mentett no longer confirms it.
                var hianyzo = receipt?.BevetelezesId == bontando.BevetelezesId &&
                    NavBevetelezesParositasTarolo.BevetelezesKulcs(receipt.Bizonylat) !=
                        bontando.BevetelezesKulcs;
                var masodikSzint = bontando.MasodikSzintMentve &&
                    !NavMentettKodEgyezes.Mentett(bontando);
                var allapot = hianyzo || masodikSzint
                    ? "Korábbi kapcsolat ellenőrzendő"
                    : NavMentettKodEgyezes.Mentett(bontando)
                        ? "2. szinten összekapcsolva"
                        : "1. szinten összekapcsolva";
                parositasAllapot.Text =
                    $"{allapot}: {invoiceKey} ↔ bevételezés #{bontando.BevetelezesId}. A kapcsolat külön bontható.";
                return;
            }
            if (receipt != null && invoice != null)
            {
                parositasAllapot.Text = forrasAkadaly ??
                    $"Kijelölve: {invoice.Bizonylatszam} ↔ {receipt.Bizonylatszam}. Az összekapcsolást a gomb menti.";
                return;
            }
            parositasAllapot.Text =
                "Válassz bal oldalon számlát, majd jobb oldalon a hozzá tartozó bevételezést.";
        }

        /// <summary>
        /// Both bottom buttons stay hidden in cost or worksheet mode. The bottom link button
        /// mirrors osszekapcsolasGomb.IsEnabled, so FrissitParositasGombokat must set that first.
        /// </summary>
        private void FrissitAlsoKapcsolatGombokat()
        {
            if (alsoOsszekapcsolasGomb == null ||
                alsoSzetvalasztasGomb == null)
            {
                return;
            }
            var normalForras = !KoltsegSzuro &&
                !BevetelezesiMunkalapMod;
            alsoOsszekapcsolasGomb.Visibility =
                normalForras && osszekapcsolasGomb.IsEnabled
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            var bontando = BontandoKapcsolat();
            var receipt = bevetelezesLista.SelectedItem as NavBevetelezesListaSor;
            var invoice = szamlaLista.SelectedValue as
                LELTAR.NAV.NavSzamlaKivonat;
            // The bottom unlink button appears only when the offered link ties exactly the
            // selected receipt, with the same id and current key, to the selected invoice.
            var torolheto = normalForras && bontando != null && receipt != null &&
                bontando.BevetelezesId == receipt.BevetelezesId &&
                bontando.BevetelezesKulcs ==
                    NavBevetelezesParositasTarolo.BevetelezesKulcs(
                        receipt.Bizonylat) && invoice != null &&
                bontando.NavSzamlaKulcs ==
                    NavBejovoTarolo.SzamlaKulcs(invoice);
            alsoSzetvalasztasGomb.Visibility = torolheto
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
