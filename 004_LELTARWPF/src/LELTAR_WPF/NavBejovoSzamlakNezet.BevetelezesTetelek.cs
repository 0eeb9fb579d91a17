/*
 * Keeps the bevételezés list and its item grid in step with the selected NAV invoice and with
 * master data. IgazitBevetelezesKijelolestASzamlahoz picks the row linked to the selected invoice
 * and selects it under the bevetelezesFrissites flag, so Bevetelezes_Changed ignores that change;
 * both paths then call FrissitBevetelezesTeteleket. That method fills the grid in one of two ways:
 * a merged, read-only view of every bevételezés linked to the invoice, taken from
 * KijeloltKozosBevetelezesek, or a single bevételezés with any pending correction draft laid over
 * it. Sorting and scroll position are kept while the source pair (dataset, selected id) stays the
 * same. BetoltTetelTorzsadatokat copies names, prices, barcodes and article numbers onto rows, and
 * FrissitTorzsadatokat runs it again over every shown row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LELTAR.NAV;
using LELTAR.Shared;

namespace LELTAR_WPF {
    public partial class NavBejovoSzamlakNezet : UserControl {
        /// <summary>
        /// Among the links whose NavSzamlaKulcs equals the selected invoice's key, prefers the link
        /// of the row that is already selected and otherwise takes the first link. A row becomes
        /// the target only if both its id and its current BevetelezesKulcs match the link, so a row
        /// whose key no longer matches is not selected.
        /// </summary>
        private void IgazitBevetelezesKijelolestASzamlahoz() {
            if (KoltsegSzuro) {
                return;
            }
            // With no invoice selected, kulcs is null, so only links whose NavSzamlaKulcs is null
            // can match.
            string? kulcs = szamlaLista.SelectedValue is NavSzamlaKivonat kivonat ? NavBejovoTarolo.SzamlaKulcs(kivonat) : null;
            NavBevetelezesListaSor? kijelolt = bevetelezesLista.SelectedItem as NavBevetelezesListaSor;
            NavBevetelezesKapcsolat[] szamlaKapcsolatai = kapcsolatok?.Kapcsolatok.Where(k => k.NavSzamlaKulcs == kulcs).ToArray() ?? Array.Empty<NavBevetelezesKapcsolat>();
            NavBevetelezesKapcsolat? kapcsolat = szamlaKapcsolatai.FirstOrDefault(k => k.BevetelezesId == kijelolt?.BevetelezesId) ?? szamlaKapcsolatai.FirstOrDefault();
            NavBevetelezesListaSor? cel = kapcsolat == null
                ? null
                : bevetelezesLista.Items.OfType<NavBevetelezesListaSor>().FirstOrDefault(r => r.BevetelezesId == kapcsolat.BevetelezesId && NavBevetelezesParositasTarolo.BevetelezesKulcs(r.Bizonylat) == kapcsolat.BevetelezesKulcs);
            // The pending bevételezés id and the date scroller are cleared before the null check,
            // so they are dropped even when no target row is found.
            varoBevetelezesId = null;
            datumGorgeto?.Megszakit();
            if (cel == null) {
                return;
            }
            // While the flag is set, Bevetelezes_Changed returns at once. The finally block clears
            // it even if setting the selection throws, and the items are then refreshed
            // explicitly.
            bevetelezesFrissites = true;
            try {
                bevetelezesLista.SelectedItem = cel;
            } finally {
                bevetelezesFrissites = false;
            }
            FrissitBevetelezesTeteleket();
            // The saved selection is rebuilt by applying the invoice part first and then the
            // bevételezés part to mentettKijeloles.
            MentNezetKijelolest(BevetelezesKijeloles(SzamlaKijeloles(mentettKijeloles)));
            bevetelezesLista.ScrollIntoView(cel);
        }

        private void Bevetelezes_Changed(object sender, SelectionChangedEventArgs e) {
            // Skips programmatic selections, the cost filter and any change made while an earlier
            // switch is being saved.
            if (bevetelezesFrissites || KoltsegSzuro || bizonylatValtasMentese) {
                return;
            }
            // If MentBizonylatValtasElott returns false, the rest of the switch is not handled.
            if (!MentBizonylatValtasElott(bevetelezesLista, e)) {
                return;
            }
            EllenorizAdatbazisCseret(false);
            // Only the bevételezés part of the saved selection is updated here, unlike the
            // invoice-driven path.
            MentNezetKijelolest(BevetelezesKijeloles(mentettKijeloles));
            FrissitBevetelezesTeteleket();
            KijelolMentettSzamlapart();
        }

        /// <summary>
        /// Returns the ids of every row linked to the selected invoice, in ordinal Bizonylatszam
        /// order, or an empty array. A result needs at least two links, one row matching each link
        /// by id and key, and the selected row among the links. Example: links to ids 7 and 9 where
        /// row 9's key has changed give one match, and 1 ≠ 2, so the result is empty.
        /// </summary>
        private int[] KijeloltKozosBevetelezesek() {
            if (bevetelezesLista.SelectedItem is not NavBevetelezesListaSor || KoltsegSzuro || kapcsolatok == null || szamlaLista.SelectedValue is not NavSzamlaKivonat kivonat) {
                return Array.Empty<int>();
            }
            string kulcs = NavBejovoTarolo.SzamlaKulcs(kivonat);
            NavBevetelezesKapcsolat[] szamlaKapcsolatai = kapcsolatok.Kapcsolatok.Where(k => k.NavSzamlaKulcs == kulcs).ToArray();
            if (szamlaKapcsolatai.Length < 2) {
                return Array.Empty<int>();
            }
            // Two links with the same BevetelezesId would make ToDictionary throw.
            Dictionary<int, NavBevetelezesKapcsolat> tagok = szamlaKapcsolatai.ToDictionary(k => k.BevetelezesId);
            int[] azonositok = OsszesBevetelezessor
                .Where(r => tagok.TryGetValue(r.BevetelezesId, out NavBevetelezesKapcsolat? tag) && tag.BevetelezesKulcs == NavBevetelezesParositasTarolo.BevetelezesKulcs(r.Bizonylat))
                .OrderBy(r => r.Bizonylatszam, StringComparer.Ordinal)
                .Select(r => r.BevetelezesId)
                .ToArray();
            if (azonositok.Length != szamlaKapcsolatai.Length || (bevetelezesLista.SelectedItem is NavBevetelezesListaSor kijelolt && !tagok.ContainsKey(kijelolt.BevetelezesId))) {
                return Array.Empty<int>();
            }
            return azonositok;
        }

        private void FrissitKozosNezetetHaValtozott() {
            // The element-by-element comparison is order-sensitive, so a change in order alone
            // also triggers a rebuild.
            if (!kozosBevetelezesIds.AsSpan().SequenceEqual(KijeloltKozosBevetelezesek())) {
                FrissitBevetelezesTeteleket();
            }
        }

        private void FrissitBevetelezesTeteleket() {
            if (bevetelezesTetelLista == null || KoltsegSzuro) {
                return;
            }
            // In single-list mode the refresh may be deferred while editing, and then nothing
            // changes now.
            if (EgylistasNavBevetelezes && HalasztBevetelezesiTetelfrissitestSzerkesztesnel(true)) {
                return;
            }
            TorolHalasztottBevetelezesiTetelfrissitest();
            // Each row's KozosKijeloles marks whether it belongs to the merged view, and the
            // merged view shows the source column and is read-only.
            kozosBevetelezesIds = KijeloltKozosBevetelezesek();
            HashSet<int> kozosHalmaz = kozosBevetelezesIds.ToHashSet();
            foreach (NavBevetelezesListaSor sor in OsszesBevetelezessor) {
                sor.KozosKijeloles = kozosHalmaz.Contains(sor.BevetelezesId);
            }
            bool kozos = kozosBevetelezesIds.Length > 1;
            forrasBizonylatOszlop.Visibility = kozos ? Visibility.Visible : Visibility.Collapsed;
            bevetelezesTetelLista.IsReadOnly = kozos;
            (DataSet, int?) ujForras = (adatbazis, (bevetelezesLista.SelectedItem as NavBevetelezesListaSor)?.BevetelezesId);
            // Tuple equality compares the DataSet by reference and the selected id by value. A new
            // dataset or a new selection counts as a new source.
            bool azonosForras = tetelRendezesForras == ujForras;
            // Rows flagged as missing products survive a rebuild only for the same source in
            // single-list mode with an open bevételezés selected. They are re-appended after the
            // loaded items.
            BevetelezesTetelElem[] hianyzoTermekek = azonosForras && EgylistasNavBevetelezes && NyitottBevetelezesKijelolve && bevetelezesTetelLista.ItemsSource is IEnumerable<BevetelezesTetelElem> korabbiSorok
                ? korabbiSorok.Where(s => s.NavHianyzoTermek).ToArray()
                : Array.Empty<BevetelezesTetelElem>();
            // Scroll offsets are captured only when the grid shows rows for the same source, so a
            // new source starts at the top.
            ScrollViewer? gorgeto = azonosForras && EgylistasNavBevetelezes && bevetelezesTetelLista.IsVisible && bevetelezesTetelLista.Items.Count > 0
                ? DataGridGorgetes.Gorgeto(bevetelezesTetelLista)
                : null;
            double fuggolegesEltolas = gorgeto?.VerticalOffset ?? 0d;
            double vizszintesEltolas = gorgeto?.HorizontalOffset ?? 0d;
            // On a new source, the manual-sort flag, the sort descriptions and the column arrows
            // are reset.
            if (!azonosForras) {
                tetelRendezesForras = ujForras;
                bevetelezesiTetelKeziRendezes = false;
                RendezesKijelolestMegorizve(bevetelezesTetelLista, bevetelezesTetelLista.Items.SortDescriptions.Clear);
                foreach (DataGridColumn oszlop in bevetelezesTetelLista.Columns) {
                    oszlop.SortDirection = null;
                }
            }
            // Sort descriptions are copied before ItemsSource is cleared, and only if the user
            // sorted manually.
            SortDescription[] rendezes = bevetelezesiTetelKeziRendezes ? bevetelezesTetelLista.Items.SortDescriptions.ToArray() : Array.Empty<SortDescription>();
            ValasztJavitasiPar();
            // Clearing first leaves the placeholder header and an empty grid when nothing is
            // selected or loading fails.
            bevetelezesTetelForras = null;
            bevetelezesTetelLista.ItemsSource = null;
            bevetelezesTetelFejlec.Text = "Válassz bevételezést.";
            MutatBevetelezesDijMezoket(null);
            if (kozos) {
                try {
                    List<BevetelezesTetelElem> sorok = new List<BevetelezesTetelElem>();
                    HashSet<int?> beszallitok = new HashSet<int?>();
                    foreach (int bevetelezesId in kozosBevetelezesIds) {
                        // A linked bevételezés that no longer exists throws, which the catch below
                        // turns into a header message.
                        BevetelezesListaElem reszlet = BevetelezesListaKezelo.KeszitReszletet(adatbazis, bevetelezesId, true) ?? throw new InvalidOperationException("Az egyik kapcsolt bevételezés már nem található.");
                        BetoltTetelTorzsadatokat(reszlet, null, true);
                        beszallitok.Add(reszlet.BeszallitoId);
                        foreach (BevetelezesTetelElem tetel in reszlet.Tetelek) {
                            tetel.NavForrasBizonylatszam = reszlet.Bizonylatszam;
                            tetel.NavForrasBevetelezesId = bevetelezesId;
                            sorok.Add(tetel);
                        }
                    }
                    // A supplier is set only when all parts share one BeszallitoId, with null
                    // counted as a value. For example {3,3} gives 3, and {3,5} gives null.
                    bevetelezesTetelForras = beszallitok.Count == 1 ? beszallitok.Single() : null;
                    bevetelezesTetelLista.ItemsSource = sorok;
                    bevetelezesTetelFejlec.Text = $"{kozosBevetelezesIds.Length} kapcsolt bevételezés · {sorok.Count} tétel";
                } catch (Exception ex) {
                    bevetelezesTetelFejlec.Text = "A kapcsolt bevételezések tételei nem tölthetők be: " + ex.Message;
                }
            } else if (bevetelezesLista.SelectedItem is NavBevetelezesListaSor kijelolt) {
                try {
                    BevetelezesListaElem? reszlet = BevetelezesListaKezelo.KeszitReszletet(adatbazis, kijelolt.BevetelezesId, true);
                    if (reszlet == null) {
                        bevetelezesTetelFejlec.Text = "A bevételezés már nem található.";
                    } else {
                        int? beszallitoId = reszlet.BeszallitoId;
                        VisszaallitJavitasiPiszkozatot(reszlet);
                        // The draft is overlaid only if it targets this id and its Modositva
                        // equals the loaded detail's.
                        if (termekJavitas?.Adatok.BevetelezesId == kijelolt.BevetelezesId && termekJavitas.Adatok.Modositva.GetValueOrDefault() == reszlet.Modositva) {
                            // Replacements use the original indices, so they run before any
                            // removal.
                            foreach ((int index, DataRow sor) in termekJavitas.AtvaltottSorok) {
                                reszlet.Tetelek[index] = JavitasiElonezet(sor, null, index);
                            }
                            // Indices are removed in descending order so that earlier indices stay
                            // valid. For example, removing 2 and 5 removes 5 first, so index 2
                            // still names the same row.
                            foreach (int index in termekJavitas.ToroltSorok.Keys.OrderDescending()) {
                                reszlet.Tetelek.RemoveAt(index);
                            }
                            foreach ((int index, DataRow sor) in termekJavitas.Potlasok) {
                                reszlet.Tetelek.Add(JavitasiElonezet(sor, index, null));
                            }
                            FrissitDijElonezetet(reszlet, termekJavitas.Adatok);
                        }
                        BetoltTetelTorzsadatokat(reszlet, null, true);
                        bevetelezesTetelForras = beszallitoId;
                        List<BevetelezesTetelElem> sorok = reszlet.Tetelek.ToList();
                        sorok.AddRange(hianyzoTermekek);
                        bevetelezesTetelLista.ItemsSource = sorok;
                        if (rendezes.Length != 0) {
                            // DeferRefresh makes the view re-sort once after all descriptions are
                            // restored.
                            using (bevetelezesTetelLista.Items.DeferRefresh()) {
                                bevetelezesTetelLista.Items.SortDescriptions.Clear();
                                foreach (SortDescription leiras in rendezes) {
                                    bevetelezesTetelLista.Items.SortDescriptions.Add(leiras);
                                }
                            }
                            foreach (DataGridColumn oszlop in bevetelezesTetelLista.Columns) {
                                // SortDescription is a struct, so when no description matches,
                                // FirstOrDefault yields one whose PropertyName is null, and the
                                // column's arrow is cleared.
                                SortDescription leiras = rendezes.FirstOrDefault(s => s.PropertyName == oszlop.SortMemberPath);
                                oszlop.SortDirection = leiras.PropertyName != null ? leiras.Direction : null;
                            }
                        }
                        VisszaallitBevetelezesiTetelKijelolest(reszlet, gorgeto == null);
                        // Rows for which FejlecDij is true are not counted as items.
                        int tetelSzam = reszlet.Tetelek.Count(sor => !FejlecDij(sor));
                        bevetelezesTetelFejlec.Text = reszlet.Bizonylatszam + " · " + reszlet.BeszallitoNev + " · " + reszlet.Allapot + " · " + tetelSzam.ToString() + " tétel";
                        if (AktivElsoSzint()?.EredetiBevetelezesId is int eredetiId) {
                            NavBevetelezesListaSor? eredeti = OsszesBevetelezessor.FirstOrDefault(r => r.BevetelezesId == eredetiId);
                            if (eredeti != null) {
                                bevetelezesTetelFejlec.Text += " · Eredeti bevételezés: " + eredeti.Bizonylat.Bizonylatszam;
                            }
                        }
                        // The header flags the invoice as unsaved when its number, date or totals
                        // differ from the saved values.
                        if (JavitasAktivParhozTartozik() && termekJavitas.Adatok is BevetelezesiMunkalapAdatok adatok
                            && (adatok.Szamlaszam != adatok.MentettSzamlaszam || adatok.SzamlaKelte != adatok.MentettSzamlaKelte || adatok.SzamlaVegosszegek != adatok.MentettSzamlaVegosszegek)) {
                            bevetelezesTetelFejlec.Text += " · NAV számla: " + adatok.Szamlaszam + " (mentetlen)";
                        }
                        MutatBevetelezesDijMezoket(reszlet);
                    }
                } catch (Exception ex) {
                    bevetelezesTetelFejlec.Text = "A bevételezés tételei nem tölthetők be: " + ex.Message;
                }
            }
            // Runs after either branch and also with no selection. Scroll offsets are restored
            // only after the columns are remeasured, and UpdateLayout applies them at once.
            FrissitTetelEgyezeseket();
            FrissitReszletPanelMeretet(szamla != null || keres != null);
            DataGridOszlopEloMeretezes.UjramerTartalmat(bevetelezesTetelLista);
            if (gorgeto != null) {
                gorgeto.ScrollToVerticalOffset(fuggolegesEltolas);
                gorgeto.ScrollToHorizontalOffset(vizszintesEltolas);
                bevetelezesTetelLista.UpdateLayout();
            }
        }

        /// <summary>
        /// celSorok limits the work to a subset of rows. Barcodes for every positive product id are
        /// fetched in one call.
        /// </summary>
        private void BetoltTetelTorzsadatokat(BevetelezesListaElem detail, IEnumerable<BevetelezesTetelElem>? celSorok = null, bool tortenetiAdatokatIs = true) {
            IEnumerable<BevetelezesTetelElem> sorok = celSorok ?? detail.Tetelek;
            HashSet<int> termekIds = sorok.Select(line => line.TermekId).Where(id => id > 0).ToHashSet();
            IReadOnlyDictionary<int, string[]> vonalkodok = NavBejovoVonalkodFelismero.TermekVonalkodok(adatbazis, termekIds);
            IReadOnlyDictionary<int, decimal>? korabbiArak = null;
            foreach (BevetelezesTetelElem sor in sorok) {
                if (sor.TermekId <= 0) {
                    continue;
                }
                DataRow? termek = adatbazis.Tables["leltar"]?.Rows.Find(sor.TermekId);
                // For a closed (Lezart) detail, null is passed as the name.
                sor.FrissitNavTorzsadatokat(detail.Lezart ? null : termek?.Field<string>("nev"), termek?.Field<decimal?>("ar"), SajatVonalkodKezelo.SajatKod(termek));
                // For closed details the previous net purchase prices are looked up at most once
                // per call, only when historical data is requested, and KorabbiBruttoEladasiAr is
                // cleared.
                if (detail.Lezart && tortenetiAdatokatIs) {
                    sor.KorabbiBruttoEladasiAr = null;
                    korabbiArak ??= BeszerzesiArCacheKezelo.KeresBevetelezesElottiNettoEgysegarakat(adatbazis, detail.BevetelezesId);
                    sor.ElozoNettoBeszerzesiAr = korabbiArak.TryGetValue(sor.TermekId, out decimal ar) ? ar : null;
                }
                sor.FrissitNavAzonositokat(BevetelezesiForrasCikkszamok(sor.TermekId, detail.BeszallitoId), vonalkodok.GetValueOrDefault(sor.TermekId) ?? Array.Empty<string>(), TermekCikkszamKezelo.EredetiCikkszamok(adatbazis, sor.TermekId));
            }
        }

        internal void FrissitTorzsadatokat() {
            // Does nothing after closing, during a correction save, or when the shown dataset is
            // no longer the one the source returns.
            if (bezarva || termekJavitasMenteseFut || adatbazis != forras.Invoke()) {
                return;
            }
            // The null current draft is filtered out, and Distinct keeps a draft that is also
            // queued for saving from being refreshed twice.
            foreach (TermekJavitas javitas in mentendoNavPiszkozatok.Values.Append(termekJavitas).Where(elem => elem != null).Distinct()) {
                MunkalapKezelo.FrissitTetelTorzsLeirasokat(javitas.Adatok.TetelTabla, adatbazis.Tables["leltar"], "termek_id", "Termék", true, true);
            }
            foreach (NavBevetelezesListaSor sor in OsszesBevetelezessor) {
                BetoltTetelTorzsadatokat(sor.Bizonylat, tortenetiAdatokatIs: false);
            }
            NavBevetelezesListaSor? fejlec = bevetelezesLista.SelectedItem as NavBevetelezesListaSor;
            // Grid rows are snapshotted and grouped by their source bevételezés. Rows without a
            // source fall back to the selected row's id, and the refresh passes no historical
            // data.
            foreach (IGrouping<int?, BevetelezesTetelElem> csoport in Tetelsorok().Item2.Where(BevetelezesiTetelAlapbolLathato).ToArray().GroupBy(sor => sor.NavForrasBevetelezesId ?? fejlec?.BevetelezesId)) {
                // Groups whose bevételezés is no longer in the list are skipped.
                BevetelezesListaElem? detail = OsszesBevetelezessor.FirstOrDefault(listasor => listasor.BevetelezesId == csoport.Key)?.Bizonylat;
                if (detail != null) {
                    BetoltTetelTorzsadatokat(detail, csoport, tortenetiAdatokatIs: false);
                }
            }
            FrissitTetelEgyezeseket();
            FrissitTermekParositasGombokat();
            FrissitNyitottSorTorzsadatait();
        }
    }
}
