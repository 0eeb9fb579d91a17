/*
 * Links a NAV invoice line that has no matching product to a product row in the pending correction
 * of the open receipt. Cell activation, the click handler and UjTermekFelvitele all end in
 * HianyzoTermekteteltElokeszit. It gets a product from a selector callback that receives the
 * "leltar" table, checks code conflicts and the receipt's state, then adds the prepared row to the
 * correction and refreshes the grid. Several methods capture adatbazis, szamla or the selection
 * before a dialog and compare them afterwards, so a change made meanwhile aborts the step.
 * Failures reach the user through MuveletHiba or as inline text in navTermekKotesHiba.
 */
using LELTAR.NAV;
using LELTAR.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace LELTAR_WPF
{
    public partial class NavBejovoSzamlakNezet : UserControl
    {
        /// <summary>
        /// Creates a product through UjTermekLetrehozasa and pairs it with the selected NAV line.
        /// Passing false for meglevoTermek makes the prepared row count as a new product. When the
        /// selector returns null, HianyzoTermekteteltElokeszit returns false and nothing is paired.
        /// </summary>
        void UjTermekFelvitele(DataRow minta = null, bool mintatValaszt = false, string beolvasottVonalkod = null)
        {
            if (UjTermekLetrehozasa is null) return;
            // The restorer is taken before any dialog opens, so it holds the selection and scroll
            // position as they were before the change.
            Action helyretesz = MegorizNavMunkalapSorHelyet();
            try
            {
                HianyzoTermekteteltElokeszit(tabla =>
                {
                    // The line, source id and owner are read before the dialogs open, so
                    // LetrehozNavTermeket can compare them with the state afterwards and detect a
                    // change.
                    var bal = (NavBejovoTetelSor)tetelLista.SelectedItem;
                    int forrasId = bevetelezesTetelForras.Value;
                    Window owner = Window.GetWindow(this);
                    if (mintatValaszt)
                    {
                        var v = new KorrekcioTermekValasztoWindow(tabla,
                            "Mintatermék kiválasztása", null, null, true, true, false, false)
                        { Owner = owner };
                        // Cancelling the sample picker returns null, which ends the flow without
                        // an error.
                        if (v.ShowDialog() != true) return null;
                        minta = v.KivalasztottTermek;
                    }
                    var ujTermekId = LetrehozNavTermeket(tabla, bal, forrasId, owner, minta, beolvasottVonalkod);
                    // A null id (cancelled or failed creation) gives a null row. Otherwise
                    // Rows.Find looks the new product up by primary key in the same table.
                    return ujTermekId is not { } id ? null : tabla.Rows.Find(id);
                }, false);
            }
            catch (Exception e) { MuveletHiba("Új termék felvétele a bevételezéshez", e); }
            finally
            {
                // The restore runs once right away and once more at Loaded dispatcher priority,
                // after pending layout work, so the position is applied again once the rebuilt
                // rows are measured.
                if (helyretesz is not null)
                {
                    helyretesz();
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, helyretesz);
                }
            }
        }

        /// <summary>
        /// Records the selected row's NAV sequence number, its optional details state, the scroll
        /// offsets and the row's vertical position. It returns a closure that reloads the receipt
        /// and restores them. It returns null when single-list mode is off, no open receipt is
        /// selected, the grid is hidden, the selection has no NAV line, or no scroll viewer is
        /// found.
        /// </summary>
        Action MegorizNavMunkalapSorHelyet(bool kibontastIs = false)
        {
            if (!EgylistasNavBevetelezes || !NyitottBevetelezesKijelolve || !bevetelezesTetelLista.IsVisible)
                return null;
            if (bevetelezesTetelLista.SelectedItem is not BevetelezesTetelElem { NavSzamlatetel: { } bal } elem
                || DataGridGorgetes.Gorgeto(bevetelezesTetelLista) is not { } gorgeto)
                return null;
            // Captured so the closure does nothing if another database or invoice has been loaded
            // in the meantime.
            var db = adatbazis;
            var szamlaBetolteskor = szamla;
            int? bevetelezesId = (bevetelezesLista.SelectedItem as NavBevetelezesListaSor)?.BevetelezesId;
            int sorszam = bal.Tetel.Sorszam;
            bool kibontva = kibontastIs && bevetelezesTetelLista.GetDetailsVisibilityForItem(elem) == Visibility.Visible;
            double x = gorgeto.HorizontalOffset, y = gorgeto.VerticalOffset;
            double? sorHelye = null;
            // A pixel position is kept only if the row is at least partly visible. For example,
            // with a 400-high presenter, a row with top -10 and height 24 ends at 14 > 0 and
            // counts as visible. Off-screen rows are only reselected and scrolled into view.
            if (bevetelezesTetelLista.ItemContainerGenerator.ContainerFromItem(elem) is DataGridRow sor
                && DataGridGorgetes.SorokMegjelenitoje(bevetelezesTetelLista) is { } megjelenito)
            {
                double felsoKoordinata = sor.TranslatePoint(new(), megjelenito).Y;
                if (felsoKoordinata < megjelenito.ActualHeight && felsoKoordinata + sor.ActualHeight > 0)
                    sorHelye = sor.TranslatePoint(new(), bevetelezesTetelLista).Y;
            }
            return () =>
            {
                if (Window.GetWindow(this) is not { IsVisible: true } || adatbazis != db || szamla != szamlaBetolteskor)
                    return;
                BevetelezesLetoltve(szamla, bevetelezesId);
                // The row is found again by sequence number, because the element objects are
                // rebuilt by the reload.
                MutatBevetelezesiSort(r => r.NavPotoltSorszam == sorszam, kibontva);
                if (sorHelye != null)
                    VisszaallitBevetelezesiGorgetest(x, y, sorHelye.Value);
            };
        }

        /// <summary>
        /// Checks that nothing changed since the caller captured its values, shows code conflicts,
        /// builds the initial product data and opens the creation window. Every exception is shown
        /// inline and turned into null, so callers only see "no product".
        /// </summary>
        int? LetrehozNavTermeket(DataTable tabla, NavBejovoTetelSor bal, int forrasId, Window owner,
            DataRow minta = null, string beolvasottVonalkod = null)
        {
            try
            {
                if (tabla.DataSet != forras() || bal != tetelLista.SelectedItem || forrasId != bevetelezesTetelForras
                    || HianyzoTermektetelAkadaly() != null) throw new InvalidOperationException(
                    "A számlatétel vagy a bevételezés közben megváltozott. Válaszd ki újra a tételt.");
                // Conflicts are already shown inline by MutatNavKodutkozeseket; returning null
                // stops the creation.
                if (MutatNavKodutkozeseket(bal, forrasId, beolvasottVonalkod: beolvasottVonalkod)) return null;
                if (beolvasottVonalkod is not null && BevetelezesiTermekKezelo?
                    .MasikExcelBevetelezesVonalkodja(tabla.DataSet, beolvasottVonalkod) == true)
                    throw new InvalidOperationException("A(z) „" + beolvasottVonalkod + "” vonalkód egy másik Excel-bevételezésben szerepel.");
                var adatok = NavBejovoTermekFelvitel.KezdetiAdatok(tabla.DataSet, bal, forrasId, minta);
                // The scanned barcode becomes the main barcode and is removed from the extra list
                // case-insensitively. For example, "ABC1" with extras ["abc1","X"] leaves ["X"].
                adatok.Vonalkod = beolvasottVonalkod;
                if (beolvasottVonalkod is not null)
                    adatok.Vonalkodok = [.. adatok.Vonalkodok
                        .Where(k => !string.Equals(k, beolvasottVonalkod, StringComparison.OrdinalIgnoreCase))];
                // Without a sample the window opens in Hozzaad mode; with a sample it opens in
                // Bevetelezes mode.
                return UjTermekLetrehozasa(owner, adatok, minta == null ? TermekAblakMod.Hozzaad : TermekAblakMod.Bevetelezes);
            }
            catch (Exception e) { MutatNavTermekKotesHibat(e.Message); return null; }
        }

        /// <summary>
        /// A null or empty message clears and hides the area. Otherwise the content is replaced by
        /// one Run. MutatNavKodutkozeseket appends conflict lines after this call, so it must come
        /// first.
        /// </summary>
        void MutatNavTermekKotesHibat(string uzenet)
        {
            if (navTermekKotesHiba is null) return;
            navTermekKotesHiba.Inlines.Clear();
            if (!string.IsNullOrEmpty(uzenet)) navTermekKotesHiba.Inlines.Add(new Run(uzenet));
            navTermekKotesHiba.Visibility = string.IsNullOrEmpty(uzenet) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Returns true when conflicts exist. It then writes one line per conflict with the code,
        /// its kind and the owning product's label. The label becomes a link to the product sheet
        /// when UtkozoTermekAdatlapja is set.
        /// </summary>
        bool MutatNavKodutkozeseket(NavBejovoTetelSor sor, int forrasId,
            int? termekId = null, string beolvasottVonalkod = null)
        {
            // The link handlers look the product up in this captured database, not in whichever
            // one is current when the link is clicked.
            var db = adatbazis;
            var utkozesek = NavBejovoTermekFelvitel.Kodutkozesek(db, sor, forrasId, termekId, beolvasottVonalkod);
            if (utkozesek.Length == 0)
            {
                MutatNavTermekKotesHibat(null);
                return false;
            }
            MutatNavTermekKotesHibat("Foglalt termékkódok");
            foreach (var utkozes in utkozesek)
            {
                navTermekKotesHiba.Inlines.Add(new LineBreak());
                navTermekKotesHiba.Inlines.Add(new Run($"„{utkozes.Kod}” {utkozes.Fajta} → "));
                var run = new Run(utkozes.TermekFelirat);
                if (UtkozoTermekAdatlapja is null) navTermekKotesHiba.Inlines.Add(run);
                else
                {
                    var link = new Hyperlink(run) { Foreground = navTermekKotesHiba.Foreground, ToolTip = "Termék adatlapjának megnyitása" };
                    link.Click += (_, _) => UtkozoTermekAdatlapja(db.Tables["leltar"].Rows.Find(utkozes.TermekId), Window.GetWindow(this), null);
                    navTermekKotesHiba.Inlines.Add(link);
                }
            }
            return true;
        }

        /// <summary>
        /// Handles activation of the binding column cell on a missing-product row and opens a
        /// candidate popup for it.
        /// </summary>
        void NavMunkalapKotesAktivalva(object sender, RoutedEventArgs e)
        {
            if (!EgylistasNavBevetelezes || !NyitottBevetelezesKijelolve) return;
            if (e.OriginalSource is not DataGridCell cella) return;
            if (cella.DataContext is not BevetelezesTetelElem
                { NavHianyzoTermek: true, NavSzamlatetel: { } navSor } sor
                || cella.Column != egylistasKotesOszlop
                || !bevetelezesTetelLista.Items.Contains(sor)) return;
            // Marked handled before the rest of the work so the activation does not route further.
            e.Handled = true;
            if (KezelVonalkodosSorvalasztast(sor)) return;
            bevetelezesTetelLista.SelectedItem = sor;
            if (!HianyzoTermektetelElokeszit()) return;
            try
            {
                EllenorizAdatbazisCseret();
                if (HianyzoTermektetelAkadaly() is { } akadaly)
                    throw new InvalidOperationException(akadaly);
                int forrasId = bevetelezesTetelForras.Value;
                // Products that already own the line's codes come first, plus similar
                // article-number matches, with duplicates removed.
                var hasonloTermek = NavBejovoTermekFelvitel.KodTulajdonosok(adatbazis, navSor, forrasId)
                    .Concat(NavBejovoCikkszamKotesKezelo.HasonloCikkszamTalalatok(adatbazis, navSor.Cikkszamok, forrasId))
                    .Distinct().ToArray();
                var (tetelek, elemek) = Tetelsorok();
                var eredmenyek = NavNevMintaKereses(tetelek, elemek, forrasId, false)(navSor);
                // Asks for 8 more than the number of code matches, so that after those are
                // excluded up to 8 other candidates can remain.
                var szotariKeresesEredmenye = ExcelBevetelezesImportKezelo
                    .KeresValoszinuTermekeket(adatbazis, new() { TermekNev = navSor.TetelMegnevezes },
                        8 + hasonloTermek.Length, forrasId);
                // For example, with 2 code owners the list holds those 2 plus at most 8 name or
                // dictionary matches that are not among them.
                IEnumerable<DataRow> jelolt = [.. hasonloTermek, .. eredmenyek
                    .Concat(szotariKeresesEredmenye).Except(hasonloTermek).Take(8)];
                // The popup is anchored to the row container, or to the cell when no container is
                // generated. Picking a product pairs it, searching opens the finder, and creating
                // passes the chosen product as a sample. Creating is unavailable without a
                // creation delegate.
                MunkalapKezelo.MegnyitBevetelezesiTermekTalalatokat(
                    bevetelezesTetelLista.ItemContainerGenerator.ContainerFromItem(sor) as FrameworkElement ?? cella,
                    jelolt, termek => CsomagoltHianyzoTermektetelPotlas(termek),
                    MegnyitHianyzoTermekKeresot,
                    UjTermekLetrehozasa == null ? null : termek => UjTermekFelvitele(termek));
            }
            catch (Exception ex) { MuveletHiba("Hiányzó terméktétel pótlása", ex); }
        }

        void HianyzoTermektetel_Click(object sender, RoutedEventArgs e) => MegnyitHianyzoTermekKeresot();

        void MegnyitHianyzoTermekKeresot()
        {
            int? ujTermekId = null;
            // A product chosen through BevetelezoTermekVivo.Valaszt is handled as an existing
            // product.
            try { HianyzoTermekteteltElokeszit(tabla => BevetelezoTermekVivo.Valaszt(this, tabla), true,
                id => id == ujTermekId); }
            catch (Exception ex) { MuveletHiba("Hiányzó terméktétel pótlása", ex); }
        }

        /// <summary>
        /// Returns true after pairing, and false when the selector returns null, conflicts exist or
        /// no row could be prepared. It throws when the receipt's state blocks the pairing. The
        /// correction is revalidated after the selector returns, because the selector can open a
        /// dialog.
        /// </summary>
        internal bool HianyzoTermekteteltElokeszit(Func<DataTable, DataRow> valaszt, bool meglevoTermek = true,
            Func<int, bool> ujTermekkentKivalasztva = null)
        {
            EllenorizAdatbazisCseret();
            MutatNavTermekKotesHibat(null);
            if (HianyzoTermektetelAkadaly() is { } akadaly) throw new InvalidOperationException(akadaly);
            var bal = (NavBejovoTetelSor)tetelLista.SelectedItem;
            var db = adatbazis;
            var invoice = szamla;
            var receipt = (NavBevetelezesListaSor)bevetelezesLista.SelectedItem;
            var modositva = receipt.Bizonylat.Modositva;
            DataRow termek = valaszt(db.Tables["leltar"]);
            if (termek == null) return false;
            var aktualis = KijeloltBevetelezesListaElem();
            var (_, ervenyesElemek) = Tetelsorok();
            int termekId = Convert.ToInt32(termek["azonosito"]);
            if (MutatNavKodutkozeseket(bal, bevetelezesTetelForras.Value, termekId))
                return false;
            // Only one unpaired row may exist per NAV line, so a second one is refused.
            if (ervenyesElemek.Any(s => s.NavSzamlatetel == bal && s.NavParNelkul))
                throw new InvalidOperationException("Ehhez a termékhez már van pár nélküli bevételezési sor. Ellenőrizd előbb azt a sort.");
            TermekJavitas javitas = BetoltJavitast(aktualis);
            // The product counts as new when the caller says so, or when the predicate recognises
            // its id.
            bool ujTermek = !meglevoTermek || (ujTermekkentKivalasztva?.Invoke(termekId) ?? false);
            // In single-list mode, an existing product for a line with codes works on a copy of
            // the correction. If the combined save throws, termekJavitas still holds the previous
            // correction, because it is only reassigned further down.
            bool cikkszamosKulcs = !ujTermek && EgylistasNavBevetelezes
                && (bal.Cikkszamok.Count > 0 || bal.Vonalkodok.Count > 0);
            if (cikkszamosKulcs) javitas = MasolJavitast(javitas);
            var (sor, csomagSzabaly) = ElokeszitCsomaggal(javitas.Adatok, termek, bal);
            if (sor is null) return false;
            if (ujTermek)
            {
                // For a new product, the value read as the old gross sale price is moved into the
                // new-price column, and the source record is flagged as created for this row.
                sor[BevetelezesiUjArOszlop] = sor["Régi bruttó eladási ár"];
                sor["Régi bruttó eladási ár"] = DBNull.Value;
                if (NyitottBevetelezesKijelolve && BevetelezesNavForras.Olvas(sor) is { } forras)
                    BevetelezesNavForras.Ir(sor, forras with { EhhezASorhozLetrehozottTermek = true });
            }
            // Checked again because the receipt may have changed while the selector was open.
            EllenorizJavitasAlapjat(javitas, KijeloltBevetelezesListaElem());
            if (csomagSzabaly != null) MentCsomagSzabalyt(csomagSzabaly);
            javitas.Adatok.TetelTabla.Rows.Add(sor);
            // The row is recorded as the filler for the NAV line's sequence number, and the line
            // is no longer treated as skipped.
            javitas.Potlasok.Add(bal.Tetel.Sorszam, sor);
            javitas.KihagyottNavSorok.Remove(bal.Tetel.Sorszam);
            if (cikkszamosKulcs)
            {
                int forrasId = bevetelezesTetelForras.Value;
                // A NAV-sor cikkszámai a kiválasztott termékhez kerülnek; a mentés a piszkozattal együtt történik.
                MentCikkszamosPiszkozatot(javitas, termekId, () =>
                {
                    foreach (var kod in bal.Cikkszamok)
                        NavBejovoCikkszamKotesKezelo.HozzafuzEsMent(db, termekId, kod, forrasId, () => { });
                });
            }
            termekJavitas = javitas;
            // In the code-binding case the draft was already saved by MentCikkszamosPiszkozatot,
            // so it is not marked as changed.
            if (!cikkszamosKulcs) ValtozottJavitasiPiszkozat(true);
            FrissitBevetelezesTeteleket();
            // If other missing-product lines remain, NAV data is taken over again. Only
            // InvalidOperationException is shown inline; other exceptions propagate.
            if (EgylistasNavBevetelezes && NyitottBevetelezesKijelolve &&
                bevetelezesTetelLista.Items.OfType<BevetelezesTetelElem>().Any(s => s.NavHianyzoTermek && !s.NavKihagyva))
                try { AtveszNavAdatokat(out var atvetelHiba); MutatNavAdatatveteliHibat(atvetelHiba); }
                catch (InvalidOperationException e) { MutatNavAdatatveteliHibat(e.Message); }
            KijelolBevetelezesiSort(s => s.NavSzamlatetel == bal, false, !EgylistasNavBevetelezes);
            return true;
        }

        /// <summary>
        /// Refuses when the save delegate is missing or any of the three code tables already has
        /// pending changes. This way the rollback in the catch can only undo changes made here. It
        /// runs kodValtozas and saves the draft together with the codes. On failure it rejects all
        /// three tables and rethrows; on success it drops the pending draft entry and refreshes the
        /// display column.
        /// </summary>
        void MentCikkszamosPiszkozatot(TermekJavitas javitas, int termekId, Action kodValtozas)
        {
            var db = adatbazis;
            var cikkszamok = db.Tables["termek_cikkszamok"];
            var beforr = db.Tables["beforr"];
            var vonalkod = db.Tables["vonalkod"];
            if (CikkszamosPiszkozatMentese == null || cikkszamok.GetChanges() != null
                || beforr.GetChanges() != null || vonalkod.GetChanges() != null)
                throw new InvalidOperationException("A sorkötés és a cikkszám most nem menthető együtt.");
            try
            {
                kodValtozas();
                var eredmeny = navPiszkozatMentes.Ment(db, [CsomagolJavitast(javitas)],
                    () => CikkszamosPiszkozatMentese(db));
                if (!eredmeny.Sikeres) throw new InvalidOperationException(eredmeny.Hiba);
            }
            catch { vonalkod.RejectChanges(); cikkszamok.RejectChanges(); beforr.RejectChanges(); throw; }
            mentendoNavPiszkozatok.Remove(JavitasiParja(javitas));
            TermekCikkszamKezelo.FrissitMegjelenitesiOszlopot(db, termekId);
        }

        /// <summary>
        /// Reuses termekJavitas when it belongs to the active pair; otherwise loads the receipt
        /// from the database. An open Excel import blocks loading. The source fingerprint is
        /// computed only when requested and a draft key exists.
        /// </summary>
        TermekJavitas BetoltJavitast(BevetelezesListaElem aktualis,
            bool fejlecEllenorzes = true, bool forrasUjjlenyomatKell = true)
        {
            TermekJavitas betoltott = JavitasAktivParhozTartozik() ? termekJavitas : null;
            if (betoltott is null)
            {
                BevetelezesFolytatasEredmeny eredmeny = BevetelezesFolytatasKezelo.Betolt(adatbazis,
                    aktualis.BevetelezesId, false);
                if (!eredmeny.Sikeres) throw new InvalidOperationException(eredmeny.Uzenet);
                if (eredmeny.Adatok.ExcelImportAllapot != null) throw new InvalidOperationException(
                    "A bevételezéshez nyitott Excel-import tartozik. Előbb fejezd be az importot.");
                var parja = new JavitasiPar(aktualis.BevetelezesId, AktivElsoSzint().NavSzamlaKulcs);
                eredmeny.Adatok.PiszkozatKulcs = JavitasiPiszkozatKulcsa(parja);
                string forrasUjjlenyomat = forrasUjjlenyomatKell && eredmeny.Adatok.PiszkozatKulcs is not null
                    ? MunkalapPiszkozatSzerializalo.ForrasUjjlenyomat(adatbazis, "NavBevetelezesJavitas", aktualis.BevetelezesId)
                    : null;
                betoltott = new TermekJavitas(AktivElsoSzint().NavSzamlaKulcs, szamla, eredmeny.Adatok, forrasUjjlenyomat);
            }
            EllenorizJavitasAlapjat(betoltott, aktualis);
            var fejlecEllenorzo = BevetelezesFejlecEllenorzesKezelo.Ellenoriz(adatbazis, betoltott.Adatok);
            // The header check always runs but blocks only when fejlecEllenorzes is true.
            if (fejlecEllenorzes && !fejlecEllenorzo.TetelFelviheto)
                throw new InvalidOperationException(fejlecEllenorzo.Uzenet);
            return betoltott;
        }

        void EllenorizJavitasAlapjat(TermekJavitas javitas, BevetelezesListaElem aktualis) =>
            EllenorizJavitasAlapjat(javitas, aktualis, szamla);

        /// <summary>
        /// Throws when the receipt is missing, voided, differs in closed state, or differs in
        /// modification stamp, with a null stamp compared as its default. The invoice is compared
        /// by reference first, then by fingerprint, so a reloaded identical invoice still passes.
        /// </summary>
        internal static void EllenorizJavitasAlapjat(TermekJavitas javitas, BevetelezesListaElem aktualis,
            LELTAR.NAV.NavBejovoSzamla szamla)
        {
            if (aktualis is null || aktualis.Ervenytelenitve || aktualis.Lezart != javitas.Adatok.Lezart
                || javitas.Adatok.Modositva.GetValueOrDefault() != aktualis.Modositva)
                throw new InvalidOperationException(
                    "A bevételezés időközben megváltozott. Vesd el a javítást, és vedd fel újra a tételt.");
            if (!ReferenceEquals(javitas.Szamla, szamla) &&
                SzamlaUjjlenyomat(javitas.Szamla) != SzamlaUjjlenyomat(szamla))
                throw new InvalidOperationException(
                    "A NAV-számla időközben megváltozott. Vesd el a javítást, és vedd fel újra a tételt.");
        }

        void MutatPotoltSort(int sorszam, bool kibontva = false) =>
            MutatBevetelezesiSort(r => r.NavPotoltSorszam == sorszam, kibontva);

        /// <summary>
        /// The items are refreshed first so the search runs on current elements, then the match is
        /// selected and scrolled into view.
        /// </summary>
        void MutatBevetelezesiSort(Func<BevetelezesTetelElem, bool> keres, bool kibontva)
        {
            FrissitBevetelezesTeteleket();
            KijelolBevetelezesiSort(keres, kibontva, true);
        }

        /// <summary>
        /// Does nothing when no element matches. Otherwise it selects the element, optionally
        /// scrolls to it and shows its details, then saves the selection.
        /// </summary>
        void KijelolBevetelezesiSort(Func<BevetelezesTetelElem, bool> keres, bool kibontva, bool gorget)
        {
            if (bevetelezesTetelLista.Items.OfType<BevetelezesTetelElem>().FirstOrDefault(keres) is not { } sor)
                return;
            bevetelezesTetelLista.SelectedItem = sor;
            if (gorget)
                bevetelezesTetelLista.ScrollIntoView(sor);
            if (kibontva)
                bevetelezesTetelLista.SetDetailsVisibilityForItem(sor, Visibility.Visible);
            MentBevetelezesiTetelKijelolest();
        }

        /// <summary>
        /// Returns the first blocking reason in this order: no correction, correction not for the
        /// active pair or no invoice, receipt being edited on a worksheet. Otherwise it returns the
        /// result of TermekParositasAkadaly.
        /// </summary>
        string JavitasMenteseAkadaly()
        {
            if (termekJavitas is null)
                return KijeloltParhozVanPiszkozat
                    ? navPiszkozatHiba ?? "A kijelölt pár javítási piszkozata betöltésre vár."
                    : "A kijelölt párhoz nincs függő javítás.";
            if (!JavitasAktivParhozTartozik() || szamla is null)
                return "Válaszd ki újra a bevételezést és a kapcsolt számlát · " + termekJavitas.Adatok.Bizonylatszam;
            if (BevetelezesiSzerkesztesNyitva?.Invoke(termekJavitas.Adatok.BevetelezesId.Value) == true)
                return "A bevételezést már szerkeszted egy munkalapon. Előbb zárd be a szerkesztést.";
            return TermekParositasAkadaly();
        }
    }
}
