/*
 * Persists, restores and discards the draft that pairs an incoming NAV invoice with its stock
 * receipt, and drives the paired item lists and the cost marking of the invoice list.
 * CsomagolJavitast turns a live repair into a serializable state in which every DataRow is stored
 * by its index in the receipt's item table. VisszaallitTaroltJavitast reverses this and checks
 * every stored reference before it rebuilds the repair. Barcode scans and list selections move the
 * selection across the two item lists through the shared tetelParok pairs. The cost markings are
 * cached per input and recomputed only when the invoice source, the cost state revision or the
 * partner tax numbers change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Shared;
using LELTAR.Szamlazas;
namespace LELTAR_WPF
{
    /// <summary>
    /// Bejövő NAV-számlák adminisztratív listája és bevételezése.
    /// </summary>
    public partial class NavBejovoSzamlakNezet : UserControl
    {
        /// <summary>
        /// Row references become positions in TetelTabla, so the table has to be serialized in the
        /// same row order for the indices to resolve on restore. Sets are written sorted so the
        /// same content always packs the same way, and an empty deletion map is written as null.
        /// </summary>
        private static MunkalapPiszkozat CsomagolJavitast(TermekJavitas javitas)
        {
            var tabla = javitas.Adatok.TetelTabla;
            var allapot = new MunkalapPiszkozatSzerializalo.Allapot
            {
                Kulcs = javitas.Adatok.PiszkozatKulcs,
                Tipus = "NavBevetelezesJavitas",
                ForrasId = javitas.Adatok.BevetelezesId,
                ForrasUjjlenyomat = javitas.ForrasUjjlenyomat,
                Tabla = MunkalapPiszkozatSzerializalo.RogzitTablat(tabla),
                Adatok = RogzitNavFejlecet(javitas.Adatok)
            };
            allapot.NavJavitas = new MunkalapPiszkozatSzerializalo.NavJavitasAdatok(
                javitas.NavKulcs,
                SzamlaUjjlenyomat(javitas.Szamla),
                javitas.Potlasok.ToDictionary(r => r.Key, r => tabla.Rows.IndexOf(r.Value)),
                javitas.AtvaltottSorok.ToDictionary(r => r.Key, r => tabla.Rows.IndexOf(r.Value)),
                javitas.KezzelJavitottPotlasok.Order().ToArray(),
                javitas.KihagyottNavSorok.Order().ToArray(),
                javitas.HozzaadottKodok, javitas.HozzaadottVonalkodok,
                javitas.ToroltSorok.Count == 0 ? null : javitas.ToroltSorok.ToDictionary(r => r.Key, r => tabla.Rows.IndexOf(r.Value)));
            return MunkalapPiszkozatSzerializalo.Csomagol(allapot);
        }

        /// <summary>
        /// Runs only when no repair is active, an invoice is loaded and the active first-level
        /// entry belongs to the given receipt. An unsaved in-memory draft for the same
        /// receipt–invoice pair takes precedence over the stored row.
        /// </summary>
        private void VisszaallitJavitasiPiszkozatot(BevetelezesListaElem reszlet)
        {
            if (termekJavitas != null || szamla == null || AktivElsoSzint() is not { } szint || szint.BevetelezesId != reszlet.BevetelezesId)
            {
                return;
            }
            var kulcs = new JavitasiPar(szint.BevetelezesId, szint.NavSzamlaKulcs);
            // Earlier draft errors are cleared first, so a successful restore or an absent draft
            // leaves no stale message behind.
            elavultNavPiszkozat = null;
            DataRow? sor = null;
            navPiszkozatHiba = null;
            try
            {
                if (mentendoNavPiszkozatok.TryGetValue(kulcs, out var mentettJavitas))
                {
                    EllenorizJavitasAlapjat(mentettJavitas, reszlet);
                    termekJavitas = mentettJavitas;
                    // Restarting the autosave makes any later edits to the restored repair flow
                    // back into the stored draft.
                    UtemezAutomatikusJavitasMentest(true);
                    return;
                }
                sor = KeresJavitasiPiszkozatot(kulcs);
                if (sor == null)
                {
                    return;
                }
                termekJavitas = VisszaallitTaroltJavitast(adatbazis!, szamla, reszlet, szint.NavSzamlaKulcs, sor);
                navPiszkozatHiba = null;
                UtemezAutomatikusJavitasMentest(true);
            }
            catch (ElavultJavitasiPiszkozatKivetel)
            {
                // The outdated draft row and its raw JSON are kept so the reconciliation can
                // continue from the saved items while the old draft stays available.
                elavultNavPiszkozat = (sor!, sor!.Field<string?>("allapot_json"));
                navPiszkozatHiba = "A korábbi javítási piszkozat nem illik a jelenlegi adatokhoz. Az egyeztetés a mentett tételekkel folytatható.";
            }
            catch (Exception ex)
            {
                navPiszkozatHiba = $"A NAV-javítás piszkozata nem folytatható: {ex.Message}";
            }
        }

        /// <summary>
        /// Rebuilds a repair from a stored draft row and throws if anything no longer matches. A
        /// draft for another pair throws InvalidDataException. A changed invoice or receipt
        /// fingerprint throws ElavultJavitasiPiszkozatKivetel, which the caller treats as outdated
        /// rather than as broken.
        /// </summary>
        internal static TermekJavitas VisszaallitTaroltJavitast(DataSet adatbazis, NavBejovoSzamla szamla, BevetelezesListaElem reszlet, string navKulcs, DataRow sor)
        {
            var allapot = OlvasJavitasiPiszkozatot(sor);
            var nav = allapot.NavJavitas;
            if (allapot.ForrasId != reszlet.BevetelezesId || nav.SzamlaKulcs != navKulcs)
            {
                throw new InvalidDataException("A javítási piszkozat egy másik számla–bevételezés párhoz tartozik.");
            }
            if (!SzamlaUjjlenyomatEgyezik(nav.SzamlaUjjlenyomat, szamla)
                || allapot.ForrasUjjlenyomat != MunkalapPiszkozatSzerializalo.ForrasUjjlenyomat(adatbazis, "NavBevetelezesJavitas", reszlet.BevetelezesId))
            {
                throw new ElavultJavitasiPiszkozatKivetel();
            }
            // The receipt is reloaded from the database, and a receipt that still has Excel import
            // state is refused, so the draft is applied only on top of a plain saved receipt.
            var betoltes = BevetelezesFolytatasKezelo.Betolt(adatbazis, reszlet.BevetelezesId, false);
            if (!betoltes.Sikeres || betoltes.Adatok.ExcelImportAllapot != null)
            {
                throw new InvalidOperationException(betoltes.Uzenet ?? "A bevételezés javítása nem folytatható.");
            }
            var adatok = betoltes.Adatok;
            var fejlec = NavFejlecErtekek(allapot.Adatok);
            MunkalapPiszkozatSzerializalo.VisszaallitTulajdonsagokat(adatok, fejlec);
            // Fees filled in from NAV are taken from the saved receipt costs, not from the
            // restored header values.
            adatok.JarulekosKoltsegek = adatok.JarulekosKoltsegek with { NavPotoltDijak = adatok.MentettJarulekosKoltsegek.NavPotoltDijak };
            var tabla = adatok.TetelTabla;
            MunkalapPiszkozatSzerializalo.VisszaallitTablat(tabla, allapot.Tabla);
            // Resolves a stored index only if that row is in the expected state: Added for fills,
            // Modified for corrected rows and Deleted for withdrawn rows.
            DataRow TablaSora(int index, DataRowState vart) => tabla.Rows[index].RowState == vart
                ? tabla.Rows[index] : throw new InvalidDataException("A piszkozat tételhivatkozásai sérültek.");
            var javitas = new TermekJavitas(nav.SzamlaKulcs, szamla, adatok, allapot.ForrasUjjlenyomat);
            var kihagyottNavSorok = nav.KihagyottNavSorok ?? Array.Empty<int>();
            var toroltSorok = nav.ToroltSorok ?? new Dictionary<int, int>();
            // All row indices referenced by fills, corrections and deletions. Each one must be
            // distinct, because each changed table row is claimed by exactly one entry.
            int[] rekordok = [.. nav.Potlasok.Values, .. nav.JavitottSorok.Values, .. toroltSorok.Values];
            // Rejects a draft with no rows, no header values and no skipped lines, duplicate or
            // out-of-range indices, hand-corrected marks on lines that are not fills, and any
            // changed row that no entry claims. Deletions are refused on a closed receipt and on
            // rows that are also corrected. Example: fills {3: 5} and corrections {0: 1} give
            // records [5, 1], so exactly rows 1 and 5 may be non-Unchanged.
            if (rekordok.Length == 0 && fejlec.Count == 0 && kihagyottNavSorok.Length == 0
                || rekordok.Distinct().Count() != rekordok.Length
                || kihagyottNavSorok.Any(s => s < 0 || s >= szamla.Tetelek.Count)
                || rekordok.Any(i => i < 0 || i >= tabla.Rows.Count)
                || nav.KezzelJavitottPotlasok.Any(s => !nav.Potlasok.ContainsKey(s))
                || tabla.AsEnumerable().Count(r => r.RowState != DataRowState.Unchanged) != rekordok.Length
                || toroltSorok.Count > 0 && (adatok.Lezart || toroltSorok.Keys.Any(nav.JavitottSorok.ContainsKey)))
            {
                throw new InvalidDataException("A piszkozat tételhivatkozásai sérültek.");
            }
            foreach (var (sorszam, sorIndex) in nav.Potlasok)
            {
                // Fill keys are NAV line numbers (Sorszam) and must match exactly one invoice
                // item. Skipped lines, by contrast, are positions in szamla.Tetelek.
                if (szamla.Tetelek.Count(t => t.Sorszam == sorszam) != 1)
                {
                    throw new InvalidDataException("A pótolt NAV-tétel nem azonosítható.");
                }
                javitas.Potlasok.Add(sorszam, TablaSora(sorIndex, DataRowState.Added));
            }
            foreach (var (sorszam, sorIndex) in nav.JavitottSorok)
            {
                var atvaltott = TablaSora(sorIndex, DataRowState.Modified);
                // Correction keys are positions in the receipt's item list, and the row's product
                // must still be the one at that position.
                if (sorszam < 0 || sorszam >= reszlet.Tetelek.Count || !Equals(reszlet.Tetelek[sorszam].TermekId, atvaltott.Field<int>("termek_id")))
                {
                    throw new InvalidDataException("A javított bevételezési tétel nem azonosítható.");
                }
                javitas.AtvaltottSorok.Add(sorszam, atvaltott);
            }
            foreach (var (sorszam, sorIndex) in toroltSorok)
            {
                var torolt = TablaSora(sorIndex, DataRowState.Deleted);
                // The product id is read from the Original version because the current values of a
                // deleted DataRow cannot be read.
                if (sorszam < 0 || sorszam >= reszlet.Tetelek.Count || !Equals(reszlet.Tetelek[sorszam].TermekId, torolt.Field<int>("termek_id", DataRowVersion.Original)))
                {
                    throw new InvalidDataException("A visszavont bevételezési sor nem azonosítható.");
                }
                javitas.ToroltSorok.Add(sorszam, torolt);
            }
            foreach (var (sorszam, kodok) in nav.HozzaadottKodok ?? new Dictionary<int, BevetelezesNavForras.CikkszamKotes[]>())
            {
                // Added article codes are accepted only for filled NAV lines and only with a
                // non-negative id and a non-blank code.
                if (!javitas.Potlasok.ContainsKey(sorszam) || kodok == null || kodok.Any(kod => kod.Id < 0 || string.IsNullOrWhiteSpace(kod.Kod)))
                {
                    throw new InvalidDataException("A piszkozat cikkszámhivatkozása sérült.");
                }
                javitas.HozzaadottKodok.Add(sorszam, kodok);
            }
            foreach (var (sorszam, kodok) in nav.HozzaadottVonalkodok ?? new Dictionary<int, string[]>())
            {
                // Added barcodes likewise require a filled NAV line and non-blank values.
                if (!javitas.Potlasok.ContainsKey(sorszam) || kodok == null || kodok.Any(string.IsNullOrWhiteSpace))
                {
                    throw new InvalidDataException("A piszkozat vonalkódhivatkozása sérült.");
                }
                javitas.HozzaadottVonalkodok.Add(sorszam, kodok);
            }
            foreach (var sorszam in kihagyottNavSorok)
            {
                javitas.KihagyottNavSorok.Add(sorszam);
            }
            javitas.KezzelJavitottPotlasok.UnionWith(nav.KezzelJavitottPotlasok);
            // The draft key is set only after every check has passed, so a rejected draft leaves
            // nothing attached to the loaded receipt.
            adatok.PiszkozatKulcs = allapot.Kulcs;
            return javitas;
        }

        /// <summary>
        /// Clears the in-memory repair state and stops the automatic save. It does not touch the
        /// stored draft row or the map of pending drafts.
        /// </summary>
        private void UritJavitasiPiszkozatot()
        {
            LeallitAutomatikusJavitasMentest();
            arraVaroMentes = null;
            elavultNavPiszkozat = null;
            termekJavitas = null;
            navPiszkozatHiba = null;
        }

        /// <summary>
        /// Deletes the stored draft, if there is one, together with the pending in-memory draft for
        /// the selected pair. Does nothing while a repair save is running or when no pair is
        /// selected.
        /// </summary>
        internal void ElvetJavitasiPiszkozatot()
        {
            if (termekJavitasMenteseFut || KijeloltJavitasiPar is not { } kulcs)
            {
                return;
            }
            if (JavitasiPiszkozatSor is { } sor)
            {
                // Saving writes the whole table, so the delete is refused while any other row has
                // pending changes. This also ensures that RejectChanges below restores only this
                // row.
                if (sor.Table.AsEnumerable().Any(r => r.RowState != DataRowState.Unchanged))
                {
                    throw new InvalidOperationException("Egy másik piszkozat mentése folyamatban van.");
                }
                var mentes = JavitasiPiszkozatMentese ?? throw new InvalidOperationException("A piszkozatmentés nem érhető el.");
                sor.Delete();
                try
                {
                    mentes(adatbazis!);
                }
                catch
                {
                    // If the save fails, the deleted row comes back and the error propagates. The
                    // in-memory state is cleared only after a successful delete.
                    sor.Table.RejectChanges();
                    throw;
                }
            }
            mentendoNavPiszkozatok.Remove(kulcs);
            UritJavitasiPiszkozatot();
            // The currently active NAV takeover becomes the checked baseline, and the takeover
            // error is cleared before the item lists are rebuilt.
            ellenorzottNavAtvetel = AktivNavAtvetel();
            MutatNavAdatatveteliHibat(null);
            FrissitBevetelezesTeteleket();
        }

        /// <summary>
        /// Selects the item rows that carry a scanned barcode. An empty normalized code does
        /// nothing, and only a single unique hit on a side is selected directly.
        /// </summary>
        internal void KijelolBeolvasottTetelt(string vonalkod)
        {
            var kod = VonalkodKezelo.Normalizal(vonalkod);
            if (kod.Length == 0)
            {
                return;
            }
            var (navSorok, bevetelezesSorok) = Tetelsorok();
            var navTalalatok = navSorok.Where(sor => sor.Vonalkodok.Contains(kod, StringComparer.Ordinal)).ToArray();
            // With the cost filter on, the receipt side is never matched by barcode.
            var bevTalalatok = KoltsegSzuro ? Array.Empty<BevetelezesTetelElem>() : bevetelezesSorok.Where(sor => sor.NavVonalkodok.Contains(kod, StringComparer.Ordinal)).ToArray();
            NavBejovoTetelSor? balSor = navTalalatok.Length == 1 ? navTalalatok[0] : null;
            BevetelezesTetelElem? jobbSor = bevTalalatok.Length == 1 ? bevTalalatok[0] : null;
            // When only one side matched, the row on the other side is taken from the pairing.
            // Example: a unique NAV hit at index 2 with no receipt hit, and a pair (2, 4), selects
            // receipt row 4.
            if (!KoltsegSzuro)
            {
                foreach (var par in tetelParok!)
                {
                    if (par.Bal >= 0 && par.Bal < navSorok.Length && par.Jobb >= 0 && par.Jobb < bevetelezesSorok.Length)
                    {
                        if (balSor != null && bevTalalatok.Length == 0 && ReferenceEquals(navSorok[par.Bal], balSor))
                        {
                            jobbSor = bevetelezesSorok[par.Jobb];
                        }
                        if (jobbSor != null && navTalalatok.Length == 0 && ReferenceEquals(bevetelezesSorok[par.Jobb], jobbSor))
                        {
                            balSor = navSorok[par.Bal];
                        }
                    }
                }
            }
            // In receipt worksheet mode, a NAV hit with no receipt counterpart falls back to the
            // only fee-type row (no product, not a placeholder, not missing). Take(2) is enough to
            // tell one candidate from several.
            if (BevetelezesiMunkalapMod && !KoltsegSzuro && balSor != null && jobbSor == null && bevTalalatok.Length == 0)
            {
                var ket = bevetelezesTetelLista.Items.OfType<BevetelezesTetelElem>()
                    .Where(sor => !sor.NavUresHely && !sor.NavHianyzoTermek && sor.TermekId == 0)
                    .Take(2)
                    .ToArray();
                if (ket.Length == 1)
                {
                    jobbSor = ket[0];
                }
            }
            // Rows hidden by the current list filters are not selected.
            if (balSor != null && !tetelLista.Items.Contains(balSor))
            {
                balSor = null;
            }
            if (jobbSor != null && !bevetelezesTetelLista.Items.Contains(jobbSor))
            {
                jobbSor = null;
            }
            // The flag stops KijelolParosTetelt from reacting to these programmatic selection
            // changes and overriding the barcode result.
            parosTetelKijeloles = true;
            try
            {
                tetelLista.SelectedItem = balSor;
                bevetelezesTetelLista.SelectedItem = jobbSor;
                if (balSor != null)
                {
                    tetelLista.ScrollIntoView(balSor);
                }
                if (jobbSor != null)
                {
                    bevetelezesTetelLista.ScrollIntoView(jobbSor);
                }
            }
            finally
            {
                parosTetelKijeloles = false;
            }
            // Ambiguity is reported first: more than one hit on either side asks the user to
            // choose, even if a row was selected through the pairing.
            allapotSzoveg.Text = navTalalatok.Length > 1 || bevTalalatok.Length > 1
                ? "A vonalkód több tételsoron szerepel; válaszd ki a megfelelő sort."
                : balSor == null && jobbSor == null
                ? "A vonalkód nem található az alsó tétellistákban."
                : $"Vonalkód alapján kijelölve: {(balSor != null && jobbSor != null ? "mindkét oldalon." : balSor != null ? "a NAV-tétel." : "a bevételezési tétel.")}";
            UtemezArazasiFokuszt();
        }

        /// <summary>
        /// Mirrors a selection from one item list to its paired row in the other. This is skipped
        /// during programmatic or restoring selection, under the cost filter, and while Shift is
        /// held for multi-selection.
        /// </summary>
        private void KijelolParosTetelt(bool balrol)
        {
            if (parosTetelKijeloles || reszletKijelolesVisszaallitas || KoltsegSzuro || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                return;
            }
            var (navSorok, bevetelezesSorok) = Tetelsorok();
            var forrasIndex = balrol
                ? Array.IndexOf(navSorok, tetelLista.SelectedItem as NavBejovoTetelSor)
                : Array.IndexOf(bevetelezesSorok, bevetelezesTetelLista.SelectedItem as BevetelezesTetelElem);
            if (forrasIndex < 0)
            {
                return;
            }
            // Only the first pair with valid indices on both sides that contains the selected row
            // is used. If its counterpart is filtered out, the other list is left unchanged.
            foreach (var par in tetelParok!)
            {
                var elem = balrol ? par.Bal : par.Jobb;
                if (elem != forrasIndex || par.Bal < 0 || par.Bal >= navSorok.Length
                    || par.Jobb < 0 || par.Jobb >= bevetelezesSorok.Length)
                {
                    continue;
                }
                var celLista = balrol ? bevetelezesTetelLista : tetelLista;
                object kapcsolt = balrol ? bevetelezesSorok[par.Jobb] : navSorok[par.Bal];
                if (!celLista.Items.Contains(kapcsolt))
                {
                    return;
                }
                parosTetelKijeloles = true;
                try
                {
                    celLista.SelectedItem = kapcsolt;
                    celLista.ScrollIntoView(kapcsolt);
                }
                finally
                {
                    parosTetelKijeloles = false;
                }
                return;
            }
        }

        /// <summary>
        /// Loads the cost store once, or again when ujra is true. A missing store or database, or a
        /// failed load, leaves both the store and its state null, and the cost menu then offers no
        /// marking.
        /// </summary>
        private void BetoltKoltseg(bool ujra = false)
        {
            if (tarolo == null || adatbazis == null)
            {
                koltsegTarolo = null;
                koltsegAllapot = null;
            }
            else if (koltsegTarolo != null && !ujra)
            {
                // An already loaded store returns here without refreshing the markings.
                return;
            }
            else
            {
                try
                {
                    koltsegTarolo = new NavKoltsegTarolo(koltsegGyoker, tarolo.Azonossag, adatbazisKulcsLekero());
                    koltsegAllapot = koltsegTarolo.Betolt();
                }
                catch (Exception)
                {
                    koltsegTarolo = null;
                    koltsegAllapot = null;
                }
            }
            FrissitKoltsegJeloleseket();
        }

        /// <summary>
        /// Recomputes the cost flag of every invoice row. The work is skipped when the list source
        /// (by reference), the cost state identity, the revision and the set of partner tax numbers
        /// are all the same as last time, unless forrasValtozott forces it.
        /// </summary>
        private void FrissitKoltsegJeloleseket(bool partnerValtozott = false, bool forrasValtozott = false)
        {
            var adoszamok = NavKoltsegBesorolas.PartnerAdoszamok(adatbazis);
            var bemenet = (((ItemsControl)szamlaLista).ItemsSource, Azonossag: koltsegAllapot?.Azonossag, Revizio: koltsegAllapot?.Revizio);
            if (!forrasValtozott && koltsegJelolesBemenet is var elozo && elozo.HasValue
                && ReferenceEquals(elozo.Value.Szamlak, bemenet.ItemsSource)
                && elozo.Value.Azonossag == bemenet.Azonossag
                && elozo.Value.Revizio == bemenet.Revizio
                && jeloltKoltsegAdoszamok.SetEquals(adoszamok))
            {
                return;
            }
            koltsegJelolesBemenet = (bemenet.ItemsSource, bemenet.Azonossag, bemenet.Revizio);
            jeloltKoltsegAdoszamok = adoszamok;
            var valtozott = false;
            foreach (var sor in OsszesSzamlasor)
            {
                var regi = sor.Koltsegszamla;
                sor.Koltsegszamla = NavKoltsegBesorolas.SzamlaKoltseg(koltsegAllapot, sor, adoszamok);
                // The version counters are bumped only on a real change, so the dependent filters
                // and the mass reconciliation are not rescheduled needlessly.
                valtozott |= regi != sor.Koltsegszamla;
            }
            if (valtozott)
            {
                szamlaBesorolasVerzio++;
            }
            FrissitParositasOsszesitest();
            // The source filter is also refreshed after a partner change when a partner filter is
            // active, even if no cost flag changed.
            FrissitForrasSzurot(valtozott || (partnerValtozott && VanPartnerSzuro));
            if (valtozott)
            {
                tomegesBemenetVerzio++;
                UtemezTomegesEgyeztetest();
            }
        }

        /// <summary>
        /// Applies the state returned by a cost save. If the save or the refresh throws, the store
        /// is reloaded so the in-memory state matches what was persisted, and the error is
        /// rethrown.
        /// </summary>
        private void MentKoltsegBesorolast(Func<NavKoltsegAllapot> mentes)
        {
            try
            {
                koltsegAllapot = mentes();
                FrissitKoltsegJeloleseket();
            }
            catch
            {
                BetoltKoltseg(true);
                throw;
            }
        }

        /// <summary>
        /// A right click selects the clicked row first, so its context menu acts on the row under
        /// the cursor.
        /// </summary>
        private void SzamlaSor_JobbKattintas(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow sor && szamlaLista.Items.Contains(sor.Item))
            {
                szamlaLista.SelectedItem = sor.Item;
            }
        }

        private void KoltsegMenu_Megnyilt(object sender, RoutedEventArgs e)
        {
            var menu = (ContextMenu)sender;
            if (menu.DataContext is not NavBejovoSzamlaListaSor kivonat)
            {
                return;
            }
            // The menu is built for the row it was opened on, together with whether that row is
            // still listed and whether cost marking is available.
            NavKoltsegBesorolas.FrissitMenut(menu, adatbazis, kivonat, szamlaLista.Items.Contains(kivonat), koltsegAllapot != null);
        }

        private void KoltsegMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { DataContext: NavBejovoSzamlaListaSor row, Tag: string tipus } || !szamlaLista.Items.Contains(row))
            {
                return;
            }
            // Switching databases can rebuild the list, so the row is checked again before
            // anything is saved.
            EllenorizAdatbazisCseret(false);
            if (!szamlaLista.Items.Contains(row))
            {
                return;
            }
            try
            {
                // A valid partner-type tag saves the partner's type. Any other tag marks or
                // unmarks the invoice as a cost, and only the "szamla-koltseg" tag marks it.
                if (PartnerTipusKezelo.Ervenyes(tipus))
                {
                    if (NavKoltsegBesorolas.MentPartnerTipust(adatbazis, row, tipus, partnerMentes))
                    {
                        FrissitKoltsegJeloleseket();
                        mentestKovetoFrissites?.Invoke();
                    }
                }
                else if (koltsegAllapot != null && koltsegTarolo != null)
                {
                    MentKoltsegBesorolast(() => koltsegTarolo.JelolSzamlat(koltsegAllapot, row.Kivonat, tipus == "szamla-koltseg"));
                }
            }
            catch (Exception ex)
            {
                HangtalanMessageBox.Show(Window.GetWindow(this), ex.Message, "A költségbesorolás nem menthető", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clearing the cached input guarantees that the forced reload also recomputes every row's
        /// cost flag.
        /// </summary>
        internal void FrissitKoltsegBesorolast()
        {
            koltsegJelolesBemenet = null;
            BetoltKoltseg(true);
        }

        /// <summary>
        /// Null when nothing is selected or the selected value is not an invoice summary.
        /// </summary>
        private int? KivalasztottKotegIndex => szamlaLista.SelectedValue is NavSzamlaKivonat kivonat ? kivonat.KotegIndex : null;

        /// <summary>
        /// Same filter as the worksheet fallback in KijelolBeolvasottTetelt: a real row with no
        /// product assigned, treated as a header fee line.
        /// </summary>
        private static bool FejlecDij(BevetelezesTetelElem sor)
        {
            return !sor.NavUresHely && !sor.NavHianyzoTermek && sor.TermekId == 0;
        }

        /// <summary>
        /// The manual fee items of the active first-level entry are passed along, or null when
        /// there is no active entry.
        /// </summary>
        private NavKoltsegMezo? AktivFejlecDijTipusa(NavBejovoTetel tetel)
        {
            return NavBevetelezesKoltsegPotlasKezelo.FejlecDijTipusa(tetel, AktivElsoSzint()?.KeziDijTetelek);
        }
    }
}
