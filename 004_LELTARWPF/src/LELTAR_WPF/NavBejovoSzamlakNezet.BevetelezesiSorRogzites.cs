/*
 * Saves edits typed into an expanded row of the receipt (bevételezés) list shown beside NAV
 * invoices, and handles row selection, expand/collapse and the checks that allow pairing or
 * correction. On save, the panel's values are compared with the stored row and the changes are
 * collected. The matching DataRow is then loaded: the receipt's modification time is checked
 * first, then the row is located by its displayed position or by its values. Changes are applied
 * inside a DataRow edit and product data is saved through the injected product handler. The result
 * is recorded in the shared termekJavitas draft, which is flagged as changed. The obstacle methods
 * return null when an action is allowed, otherwise a message, and each builds on the previous
 * one's checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LELTAR;
using LELTAR.NAV;
using LELTAR.Szamlazas;
using LELTAR.Shared;
using ExcelDataReader;
using System.Windows.Threading;

namespace LELTAR_WPF
{
    /// <summary>
    /// Kezeli a NAV-ból lekérdezhető bejövő számlák megjelenítését és ellenőrzését.
    /// </summary>
    public partial class NavBejovoSzamlakNezet : UserControl
    {
        /// <summary>
        /// Runs only for the panel that is the currently open, loaded editor with no precondition
        /// obstacle, and only when its input differs from what was loaded. InvalidOperation,
        /// Argument and Overflow exceptions raised while validating or saving are shown inside the
        /// panel instead of propagating.
        /// </summary>
        private void RogzitKibontottBevetelezesiSort(BevetelezesSorSzerkesztoFelulet panel)
        {
            var jobb = panel.DataContext as BevetelezesTetelElem;
            // A panel other than the open editor, or one whose input was not changed, is ignored
            // silently without any message.
            if (jobb == null || nyitottSorSzerkeszto is not { Betoltve: true, ElofeltetelAkadaly: null } p ||
                !ReferenceEquals(p.Panel, panel) || !VanNavSorBeviteliValtozas(panel, p.Eredeti))
            {
                return;
            }
            try
            {
                EllenorizAdatbazisCseret(false);
                // The third value is the row's original position; it is -1 for supplemented rows,
                // which are looked up by invoice line number instead.
                var (javitas, sor, felvitel) = BetoltBevetelezesiJavitasiSort(jobb);
                // Holds only the columns whose new value differs from the stored one, so an empty
                // dictionary means no quantity, price or VAT change.
                var ertekek = new Dictionary<string, object>();
                // A szerkesztőmező értéke, ha számként értelmezhető és eltér a sor mentett értékétől;
                // az opcionális mező üresen hagyható, megadva pozitív.
                void Az(TextBox mezo, string oszlop, string hiba, bool opcionalis = false)
                {
                    var szoveg = mezo.Text.Trim();
                    object ertek;
                    // An optional field left empty becomes DBNull and a typed optional value must
                    // be above zero, so "0" in the selling price throws. A required field only has
                    // to parse as a number.
                    if (opcionalis && szoveg.Length == 0)
                        ertek = DBNull.Value;
                    else if (SorSzerkesztoAdorner.TryParseDecimal(szoveg, out var szam) && (!opcionalis || szam > 0m))
                        ertek = szam;
                    else
                        throw new InvalidOperationException(hiba);
                    // Boxed decimals compare by value, and an empty optional field over a stored
                    // DBNull matches, so unchanged values add no entry.
                    if (!Equals(ertek, sor[oszlop]))
                        ertekek[oszlop] = ertek;
                }
                Az(panel.Mennyiseg, BevetelezesiMennyisegOszlop,
                    "A mennyiséget számként kell megadni.");
                Az(panel.Netto, BevetelezesiNettoArOszlop,
                    "A nettó beszerzési egységárat számként kell megadni.");
                Az(panel.EladasiAr, BevetelezesiUjArOszlop,
                    "Az új bruttó eladási ár legyen pozitív szám vagy maradjon üres.",
                    true);
                // The VAT choice is compared with the normalized label of the displayed item and
                // stored under "Áfa" only when a different option is selected.
                if (!Equals(panel.Afa.SelectedItem, AfaValasztekKezelo.Normalizal(jobb.AfaFelirat)))
                    ertekek["Áfa"] = panel.Afa.SelectedItem;

                var nev = panel.TermekNev.Text.Trim();
                var mertekegyseg = panel.Mertekegyseg.Text.Trim();
                // Both sides are trimmed, so added spaces alone do not count as a name or unit
                // change.
                var nevValtozott = nev != p.Eredeti.Nev.Trim();
                var meValtozott = mertekegyseg != p.Eredeti.Me.Trim();
                var cikkszamok = panel.Cikkszamok;
                var cikkszamValtozott = cikkszamok?.VanValtozas ?? false;
                // For rows whose NAV source fields are locked, a unit change or any VAT key is
                // rejected before anything is written. The name, quantity and net price may still
                // change.
                if (NavForrasmezokRogzitettek(jobb) &&
                    (meValtozott || ertekek.Keys.Any(k => k.Contains("ÁFA")
                                          || k.Contains("Áfa"))))
                    throw new InvalidOperationException(
                        "A NAV-ból átvett adat nem írható át. A mennyiségi átváltáshoz " +
                        "használd a bontás/csomagolás műveletet.");

                if (nevValtozott && nev.Length == 0)
                    throw new InvalidOperationException("A termék nevét meg kell adni.");
                if (meValtozott && mertekegyseg.Length == 0)
                    throw new InvalidOperationException("A mértékegységet meg kell adni.");
                // With no change of any kind, the panel's error is cleared and no data is touched.
                if (ertekek.Count == 0 && !nevValtozott && !meValtozott && !cikkszamValtozott)
                { MutatSorSzerkesztoHibat(panel, null); return; }

                // Because the dictionary only holds differing values, this is true whenever the
                // quantity was changed. Together with a new net price, it makes the row's package
                // data be cleared.
                var atarazEsMennyisegValtozott = ertekek.TryGetValue(BevetelezesiMennyisegOszlop, out var ujMennyiseg) &&
                    !Equals(ujMennyiseg, sor[BevetelezesiMennyisegOszlop]);
                var ujNettoAr = ertekek.TryGetValue(BevetelezesiNettoArOszlop, out var osNettoAr) &&
                    !Equals(osNettoAr, sor[BevetelezesiNettoArOszlop]);
                // The row's state is captured first, so a failure in either the row update or the
                // product save restores it. The exception is then rethrown to the outer handler,
                // which shows its message.
                var torolt = LELTAR.Shared.DataRowAllapotKezelo.Rogzit(sor);
                try
                {
                    if (ertekek.Count > 0)
                        AlkalmazBevetelezesiSorModositast(sor, ertekek,
                            atarazEsMennyisegValtozott || ujNettoAr);
                    if (nevValtozott || meValtozott || cikkszamValtozott)
                    {
                        // The product is found by primary key in the "leltar" table; a product
                        // deleted in the meantime stops the save.
                        var termek = adatbazis.Tables["leltar"].Rows.Find(jobb.TermekId)
                            ?? throw new InvalidOperationException(
                                "A kiválasztott termék már nem található.");
                        var termekKezelo = BevetelezesiTermekKezelo
                            ?? throw new InvalidOperationException(
                                "A termékadatok mentése nem elérhető.");
                        // The receipt row also carries the new name and unit so the list shows
                        // them before the product table is refreshed.
                        if (nevValtozott)
                            sor["Termék"] = nev;
                        if (meValtozott)
                            sor["Mértékegység"] = mertekegyseg;
                        // An unchanged name passes the product's stored name, while an unchanged
                        // unit or unchanged article codes pass null.
                        termekKezelo.MentBevetelezesiTermekAdatokat(
                            termek,
                            nevValtozott ? nev : termek.Field<string>("nev"),
                            javitas.Adatok.BeszallitoId,
                            meValtozott ? mertekegyseg : null,
                            cikkszamValtozott ? cikkszamok : null);
                    }
                }
                catch { LELTAR.Shared.DataRowAllapotKezelo.Visszaallit(torolt); throw; }
                if (cikkszamValtozott)
                {
                    // The editor's baseline is reset to the article codes now stored for the
                    // product, so they no longer count as pending changes.
                    cikkszamok.ElfogadMentettErtekeket(
                        LELTAR.Shared.TermekCikkszamKezelo.EredetiCikkszamok(
                            adatbazis, jobb.TermekId));
                    FrissitBevetelezesiTermekAzonositokat(jobb.TermekId);
                }
                // When only article codes changed, they are already saved through the product
                // handler, so the correction draft is left untouched.
                if (ertekek.Count == 0 && !nevValtozott && !meValtozott)
                { MutatSorSzerkesztoHibat(panel, null); return; }

                if (jobb.NavPotoltSorszam is {} potlas)
                {
                    // A supplemented row whose quantity, net price or VAT changed is marked as
                    // manually corrected by its invoice line number.
                    if (atarazEsMennyisegValtozott || ujNettoAr || ertekek.ContainsKey("Áfa"))
                        javitas.KezzelJavitottPotlasok.Add(potlas);
                }
                // A change to the new selling price alone takes the lighter price refresh. Any
                // other change re-records the row and redisplays it expanded.
                if (!nevValtozott && !meValtozott && ertekek.Count == 1 &&
                    ertekek.ContainsKey(BevetelezesiUjArOszlop))
                {
                    FrissitJavitottBevetelezesiArat(javitas, sor, jobb, felvitel);
                    MutatSorSzerkesztoHibat(panel, null);
                }
                else
                    FrissitJavitottBevetelezesiSort(javitas, sor, jobb, felvitel, true);
                allapotSzoveg.Text = "A tétel javítását az automatikus mentés rögzíti.";
            }
            catch (Exception exc) when (exc is InvalidOperationException or ArgumentException or OverflowException)
            { MutatSorSzerkesztoHibat(panel, exc.Message); }
        }

        /// <summary>
        /// Values are applied between BeginEdit and EndEdit. The worksheet helper returns error
        /// text or null, and on error or exception CancelEdit discards the proposed values. When
        /// csomagTorlese is true, the package data is cleared in the same edit.
        /// </summary>
        private static void AlkalmazBevetelezesiSorModositast(
            DataRow sor,
            IReadOnlyDictionary<string, object> ertekek,
            bool csomagTorlese = false)
        {
            sor.BeginEdit();
            try
            {
                if (MunkalapKezelo.MentBevetelezesTetelSzerkesztest(sor, ertekek, false) is {} hiba)
                    throw new InvalidOperationException(hiba);
                if (csomagTorlese)
                    BevetelezesCsomagAdatok.Ir(sor, null);
                sor.EndEdit();
            }
            catch { sor.CancelEdit(); throw; }
        }

        /// <summary>A munkalap formátumában jeleníti meg a bizonylatsor mennyiségét vagy árát.</summary>
        private static string BevetelezesiBevitelSzovege(DataRow sor, string oszlop)
            => sor.Field<decimal?>(oszlop) is {} ertek
                ? oszlop == BevetelezesiMennyisegOszlop
                    ? PenzugyiErtekKezelo.FormazMennyisegetMegjelenitesre(ertek)
                    : PenzugyiErtekKezelo.FormazMegjelenitesre(ertek)
                : "";
        /// <summary>Betölti a kijelölt bevételezést, és a módosítás idejével ellenőrzi, hogy közben nem változott.</summary>
        private (TermekJavitas javitas, DataRow sor, int index) BetoltBevetelezesiJavitasiSort(
            BevetelezesTetelElem jobb, bool elonezet = false)
        {
            // The full correction obstacle check runs first, and the row passed in must still be
            // the selected item of the list.
            var akadaly = BevetelezesJavitasiAkadaly();
            if (akadaly is not null) throw new InvalidOperationException(akadaly);
            if (jobb.TermekId <= 0 || !ReferenceEquals(jobb, bevetelezesTetelLista.SelectedItem))
                throw new InvalidOperationException("Jelöld ki a bevételezés szerkesztendő terméktételét.");
            // The cast relies on the obstacle check above having already required a receipt to be
            // selected.
            var bizonylat = (NavBevetelezesListaSor)bevetelezesLista.SelectedItem;

            // The metadata is re-read from the dataset, and a missing receipt or a different
            // modification time means someone changed it since it was listed.
            BevetelezesListaElem friss = BevetelezesListaKezelo.KeszitMetaadatot(adatbazis, bizonylat.BevetelezesId)
                ?? throw new InvalidOperationException("A bevételezés megváltozott. Válaszd ki újra a tételt.");
            if (friss.Modositva != bizonylat.Bizonylat.Modositva)
                throw new InvalidOperationException("A bevételezés megváltozott. Válaszd ki újra a tételt.");
            var javitas = BetoltJavitast(friss, true, !elonezet);
            var (sor, index) = KeresBevetelezesiJavitasiSort(javitas, jobb);
            return (javitas, sor, index);
        }

        private (DataRow sor, int index) KeresBevetelezesiJavitasiSort(
            TermekJavitas javitas, BevetelezesTetelElem jobb, bool forraskulcsKotelezo = false)
        {
            // A supplemented row is keyed by its invoice line number and has no position, so -1 is
            // returned with it.
            if (jobb.NavPotoltSorszam is {} potlas)
            {
                if (javitas.Potlasok.TryGetValue(potlas, out var potSor)) return (potSor, -1);
                throw new InvalidOperationException("A kiválasztott pótlás már nem található.");
            }
            // The displayed position skips deleted rows, so it is shifted past each deleted index.
            // With deleted {1, 3} and displayed 2: 1 ≤ 2 gives 3, then 3 ≤ 3 gives 4.
            var index = Array.IndexOf(Tetelsorok().Item2, jobb);
            if (index < 0) throw new InvalidOperationException("A kiválasztott bevételezési sor már nem található.");
            foreach (var torolt in javitas.ToroltSorok.Keys.OrderBy(i => i).ToArray())
                if (torolt <= index) index++;
            // A row already converted at that position is returned as it is, without matching by
            // values.
            if (javitas.AtvaltottSorok.TryGetValue(index, out var atvalt)) return (atvalt, index);

            // Otherwise, an unchanged row must match product, quantity, net price, VAT, FAD flag,
            // package unit and optionally the NAV source key. A null quantity or price counts as
            // 0. Take(2) is enough to detect ambiguity, and zero or two matches both fail.
            var fad = jobb.AfaJelleg == "FAD";
            var kandidatusok = javitas.Adatok.TetelTabla.AsEnumerable()
                .Where(r => r.RowState == DataRowState.Unchanged &&
                            r.Field<int?>("termek_id") == jobb.TermekId &&
                            (!forraskulcsKotelezo || BevetelezesNavForras.Ervenyes(r)?.Kulcs == jobb.NavForrasKulcs) &&
                            r.Field<decimal?>(BevetelezesiMennyisegOszlop).GetValueOrDefault() == jobb.Mennyiseg &&
                            r.Field<decimal?>(BevetelezesiNettoArOszlop).GetValueOrDefault() == jobb.NettoEgysegar &&
                            r.Field<decimal?>("Áfa") == jobb.Afa &&
                            r.Field<bool>("FAD") == fad &&
                            CsomagEgyseg(r.Field<string>("Mértékegység")) == CsomagEgyseg(jobb.Me)).Take(2).ToArray();
            if (kandidatusok.Length != 1)
                throw new InvalidOperationException(
                    "A megjelenített sorhoz nem található egyetlen egyértelmű bevételezési tétel.");
            return (kandidatusok[0], index);
        }

        private void FrissitJavitottBevetelezesiSort(TermekJavitas javitas, DataRow sor, BevetelezesTetelElem jobb,
            int index, bool kibontva)
        {
            // Supplemented rows are redisplayed by invoice line number, the others by their
            // corrected index.
            RogzitJavitottBevetelezesiSort(javitas, sor, index);
            if (jobb.NavPotoltSorszam is {} potlas)
                MutatPotoltSort(potlas, kibontva);
            else
                MutatBevetelezesiSort(r => r.NavJavitottIndex == index, kibontva);
        }

        private void RogzitJavitottBevetelezesiSort(TermekJavitas javitas, DataRow sor, int index)
        {
            // Only real positions are stored, so supplemented rows (index -1) stay only in the
            // supplement map. The draft becomes the current one and is flagged as changed.
            if (index >= 0) javitas.AtvaltottSorok[index] = sor;
            termekJavitas = javitas;
            ValtozottJavitasiPiszkozat(true);
        }

        /// <summary>
        /// These hooks are set from outside. A null save hook disables correction, and a null
        /// open-editor check counts as "not open".
        /// </summary>
        internal Func<BevetelezesiMunkalapAdatok, bool> BevetelezesJavitasMentese { get; set; }
        internal Func<int, bool> BevetelezesiSzerkesztesNyitva { get; set; }
        internal Func<Window, UjTermekAdatok, TermekAblakMod, int?> UjTermekLetrehozasa { get; set; }
        internal Action<DataRow, Window, Action> UtkozoTermekAdatlapja { get; set; }
        internal Action<DataSet, int> UjTermekBontasMentese { get; set; }

        /// <summary>Igaz, ha a kijelölt bevételezés nincs lezárva.</summary>
        private bool NyitottBevetelezesKijelolve => bevetelezesLista.SelectedItem is NavBevetelezesListaSor
        {
            // The value is also false when nothing is selected or the selection is not a receipt
            // list row.
            Bizonylat.Lezart: false
        };
        /// <summary>
        /// The draft belongs to the active first-level pair only when both the receipt id and the
        /// NAV invoice key match.
        /// </summary>
        private bool JavitasAktivParhozTartozik()
            => termekJavitas != null && AktivElsoSzint() is { } kapcsolat &&
               kapcsolat.BevetelezesId == termekJavitas.Adatok.BevetelezesId &&
               kapcsolat.NavSzamlaKulcs == termekJavitas.NavKulcs;
        private void BevetelezesiTetel_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selection events bubbling up from inner controls are ignored, as are events raised
            // while a document switch is being saved. The event is also ignored when saving before
            // the switch does not allow the change.
            if (!ReferenceEquals(e.OriginalSource, bevetelezesTetelLista) ||
                bizonylatValtasMentese ||
                !MentBizonylatValtasElott(bevetelezesTetelLista, e))
                return;
            if (e.RemovedItems.Count > 0 && vonalkodTermekMuveletek?.Children.Count > 0)
                MegszakitVonalkodSorvalasztast();
            // In single-list mode, the paired NAV line is selected on the left. The flag is set
            // only during that assignment and reset in finally, even if the assignment throws.
            if (EgylistasNavBevetelezes &&
                bevetelezesTetelLista.SelectedItem is BevetelezesTetelElem { NavSzamlatetel: {} navTetel })
            {
                parosTetelKijeloles = true;
                try { tetelLista.SelectedItem = navTetel; }
                finally { parosTetelKijeloles = false; }
            }
            // Rows that lose the selection are collapsed if they are still in the list.
            foreach (var regi in e.RemovedItems)
                if (bevetelezesTetelLista.Items.Contains(regi))
                    bevetelezesTetelLista.SetDetailsVisibilityForItem(regi, Visibility.Collapsed);

            if (e.AddedItems.Count > 0) KijelolParosTetelt(false);
            FrissitTermekParositasGombokat();
            if (e.AddedItems.Count > 0) MentBevetelezesiTetelKijelolest();
        }

        private void BevetelezesiTetelCella_Kattintas(object sender, MouseButtonEventArgs e)
        {
            BevetelezesTetelElem jobb;
            // A pending barcode row selection consumes the click before any other handling.
            if (sender is DataGridCell bevetelezesCella && bevetelezesCella.DataContext is BevetelezesTetelElem vonalkodVanatSor &&
                KezelVonalkodosSorvalasztast(vonalkodVanatSor))
            { e.Handled = true; return; }
            if (ArazasiSorKattintas(sender, e)) return;
            // Only a double-click on a product row toggles details. Rows that come from a NAV
            // source document and clicks in the selling price column are excluded.
            if (e.ClickCount != 2 || sender is not DataGridCell cella || cella.DataContext is not BevetelezesTetelElem bevetelezesJobbTetel ||
                bevetelezesJobbTetel.TermekId <= 0 || bevetelezesJobbTetel.NavForrasBizonylatszam is not null ||
                ReferenceEquals(cella.Column, bevetelezesiEladasiArOszlop)) return;
            bevetelezesTetelLista.SelectedItem = jobb = bevetelezesJobbTetel;
            // Details are expanded when not currently visible, otherwise collapsed, and the list
            // scrolls only when a row is expanded.
            var kibont = bevetelezesTetelLista.GetDetailsVisibilityForItem(jobb) is not Visibility.Visible;
            bevetelezesTetelLista.SetDetailsVisibilityForItem(jobb, kibont ? Visibility.Visible : Visibility.Collapsed);
            MentBevetelezesiTetelKijelolest();
            if (kibont) DataGridGorgetes.MutatKibontottSort(bevetelezesTetelLista, jobb);
            e.Handled = true;
        }

        /// <summary>Becsukja a bevételezési tétel kibontott részleteit.</summary>
        private void BevetelezesiTetelOsszecsuk_Click(object sender, RoutedEventArgs e)
        {
            // The row must still be in the list, since the button's DataContext may refer to a
            // removed item.
            if (sender is FrameworkElement { DataContext: BevetelezesTetelElem jobb } &&
                bevetelezesTetelLista.Items.Contains(jobb))
            {
                bevetelezesTetelLista.SetDetailsVisibilityForItem(jobb, Visibility.Collapsed);
                MentBevetelezesiTetelKijelolest();
                FrissitTetelEgyezeseket();
            }
        }
        private void TetelKodValtozott(NavBejovoTetelSor sor)
        {
            FrissitKotest(sor);
            FrissitTermekParositasGombokat();
        }
        private string TermekParositasAkadaly()
        {
            // Pairing needs a linked first-level invoice–receipt pair outside the cost filter and
            // a receipt that is not voided. Further source-related conditions are then checked.
            if (KoltsegSzuro || AktivElsoSzint() is null)
                return "Előbb kapcsold össze a számlát és a bevételezést az első szinten.";
            if (bevetelezesLista.SelectedItem is not NavBevetelezesListaSor { Bizonylat.Ervenytelenitve: false })
                return "Érvényes bevételezés szükséges.";
            return ForrasParositasAkadaly();
        }
        private string TermekkotesAkadaly()
        {
            var akadaly = TermekParositasAkadaly();
            if (akadaly is not null) return akadaly;
            // The left selection must be a non-service NAV line, and the right selection must be a
            // product row with a positive id.
            if (tetelLista.SelectedItem is not NavBejovoTetelSor { Tetel.Jelleg: not "SERVICE" } bal)
                return "Jelölj ki egy NAV-terméktételt a bal oldalon.";
            if (bevetelezesTetelLista.SelectedItem is not BevetelezesTetelElem { TermekId: > 0 } jobb)
                return "Jelöld ki a hozzá tartozó terméket a jobb oldali bevételezésben.";
            // On a closed receipt, only saved product rows chosen in the overview can be paired,
            // and only for an invoice line that is not skipped.
            if (bevetelezesLista.SelectedItem is NavBevetelezesListaSor { Bizonylat.Lezart: true })
            {
                if (BevetelezesiMunkalapMod || jobb.NavMentetlen)
                    return "Lezárt bevételezésnél az áttekintőben válaszd ki a mentett terméksort.";
                if (AktivElsoSzint().KihagyottTetelek.Any(t => t.Sorszam == bal.Tetel.Sorszam))
                    return "Előbb vond vissza a tétel kihagyását.";
            }
            // A supplemented row can be paired only with the invoice line it was created from, and
            // only while the draft belongs to the active pair.
            if (jobb.NavPotoltSorszam is {} aktivPotlas &&
                (!JavitasAktivParhozTartozik() || bal.Tetel.Sorszam != aktivPotlas))
                return "A mentetlen bevételezési sorhoz válaszd ki azt a számlatételt, amelyből felvetted.";
            var (tetelsorok, bevetelezesiSorok) = Tetelsorok();
            var balIndex = Array.IndexOf(tetelsorok, bal);
            var jobbIndex = Array.IndexOf(bevetelezesiSorok, jobb);
            if (balIndex < 0 || jobbIndex < 0)
                return "A kiválasztott tételsorok nem azonosíthatók egyértelműen.";
            // Each left and each right index can be part of at most one item pair.
            if (tetelParok.Any(p => p.Bal == balIndex || p.Jobb == jobbIndex))
                return "A kiválasztott sorok egyikéhez már tartozik tételpár.";
            // When the NAV line offers supplier article codes, the chosen code must be one of
            // them, compared without regard to case, and the line must be assignable.
            if (bal.Cikkszamok.Count > 0)
            {
                return bal.Hozzarendelheto &&
                    bal.Cikkszamok.Contains(bal.KivalasztottKod, StringComparer.OrdinalIgnoreCase)
                    ? null
                    : "Válassz beszállítói cikkszámot a NAV-tétel részleteiben.";
            }
            if (jobb.NavMentetlen)
                return "Előbb mentsd a bevételezési sort.";
            // The invoice line number must be positive and unique among the displayed lines; two
            // lines numbered 3 give a count of 2 and the ambiguity message.
            return bal.Tetel.Sorszam > 0 &&
                tetelsorok.Count(r => r.Tetel.Sorszam == bal.Tetel.Sorszam) == 1
                ? null
                : "A kiválasztott tételsorok nem azonosíthatók egyértelműen.";
        }

        private string BevetelezesJavitasiAkadaly()
        {
            // Correction adds these conditions to the pairing checks: a save hook, no save in
            // progress, a loaded draft, and no worksheet editing the same receipt.
            var akadaly = TermekParositasAkadaly();
            if (akadaly is not null) return akadaly;
            if (BevetelezesJavitasMentese is null)
                return "A bevételezés javítása nem érhető el.";
            if (termekJavitasMenteseFut)
                return "A bevételezés mentése folyamatban van.";
            // When the pair has a draft that is not loaded, a recorded loading error is shown;
            // otherwise the draft is still waiting to load.
            if (termekJavitas is null && KijeloltParhozVanPiszkozat)
                return navPiszkozatHiba ?? "A kijelölt pár javítási piszkozata betöltésre vár.";
            var bizonylat = (NavBevetelezesListaSor)bevetelezesLista.SelectedItem;
            if (BevetelezesiSzerkesztesNyitva?.Invoke(bizonylat.BevetelezesId) == true)
                return "A bevételezést már szerkeszted egy munkalapon. " +
                    "Előbb zárd be a szerkesztést.";
            var szamla = this.szamla;
            // Only a normal invoice issued in HUF can be corrected.
            return szamla is { Penznem: "HUF", Kategoria: "NORMAL" }
                ? null
                : "Tételt normál, forintban kiállított eredeti számlához javíthatsz.";
        }

        private string HianyzoTermektetelAkadaly()
        {
            var akadaly = BevetelezesJavitasiAkadaly();
            if (akadaly is not null) return akadaly;
            var bal = tetelLista.SelectedItem as NavBejovoTetelSor;
            // The NAV line must have a non-null, non-zero quantity and a non-null unit price of at
            // least zero. It must not be a service or a header fee.
            if (bal is not { Tetel.Mennyiseg: { } mennyiseg and not 0, Tetel.Egysegar: >= 0 } ||
                bal.Tetel.Jelleg == "SERVICE" || AktivFejlecDijTipusa(bal.Tetel) is not null)
                return "Jelölj ki egy pozitív mennyiségű, nettó egységáras NAV-terméktételt.";
            if (AktivElsoSzint() is { } koltseg &&
                koltseg.KihagyottTetelek.Any(k => k.Sorszam == bal.Tetel.Sorszam))
                return "Előbb vond vissza a tétel kihagyását.";
            var index = Array.IndexOf(Tetelsorok().Item1, bal);
            // A line that is skipped, already paired or already supplemented in the draft cannot
            // get a new receipt row, and neither can a line that is not among the displayed lines.
            return index >= 0 && tetelParok.All(p => p.Bal != index) &&
                   termekJavitas?.Potlasok.ContainsKey(bal.Tetel.Sorszam) != true
                ? null
                : "A kijelölt számlatételhez már tartozik bevételezési sor.";
        }
    }
}
