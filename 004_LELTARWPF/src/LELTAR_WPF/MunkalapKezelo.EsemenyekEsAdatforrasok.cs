/*
 * Handles the stock-correction editor and the host-facing state and event surface of the worksheet
 * control. It builds the correction grid and records a correction, and exposes read-only views of
 * the open worksheets and of the current view. Data arrives through the Set and Frissit methods:
 * partners, products, receipts, delivery notes, corrections and the inventory campaign state. Each
 * one replaces the cached field first and then redraws only when the affected page is visible or
 * the worksheet is active. Work the control cannot do itself is requested through the declared
 * events, and for the bool-returning ones the control continues only on true.
 * KilepMunkalapNezetbolNyomtatasElott and VisszaallitNyomtatasElottiMunkalapot are meant to be
 * called as a pair, because they share nyomtatasElottiAktivMunkalap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Web.WebView2.Core;
using LELTAR.Import;
using LELTAR.Shared;
using LELTAR.Szamlazas;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Windows.Controls.Primitives;

namespace LELTAR_WPF
{
    public partial class MunkalapKezelo : UserControl
    {
        #region Kézi készletkorrekció

        /// <summary>
        /// Builds the grid over the correction item table's default view, or over a null source
        /// when no table exists yet. Only the counted-stock column is editable; the other four
        /// columns are read-only.
        /// </summary>
        private DataGrid LetrehozKeszletkorrekcioTetelRacs()
        {
            DataGrid elem = LetrehozAlapAdatRacs(keszletkorrekcioTetelTabla?.DefaultView, true,
                "munkalap:keszletkorrekcio:szerkesztes");

            elem.Columns.Add(new DataGridTextColumn
            {
                Header = "Termék",
                Binding = new Binding("[Termék]"),
                Width = DataGridLength.Auto,
                IsReadOnly = true
            });
            // The format shows up to 28 fractional digits, which is decimal's maximum scale, and
            // drops trailing zeros, so a stored 12.500 is displayed as 12.5 using the display
            // culture's decimal separator.
            elem.Columns.Add(new DataGridTextColumn
            {
                Header = "Nyilvántartott készlet",
                Binding = new Binding("[Nyilvántartott készlet]")
                {
                    StringFormat = "{0:0.############################}",
                    ConverterCulture = PenzugyiErtekKezelo.KijelzesiKultura
                },
                Width = new DataGridLength(145),
                IsReadOnly = true
            });
            // TwoWay with PropertyChanged writes every keystroke straight into the DataRow instead
            // of waiting for the cell edit to end, so the table is current whenever it is read.
            elem.Columns.Add(new DataGridTextColumn
            {
                Header = "Számolt készlet",
                Binding = new Binding("[Számolt készlet]")
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    StringFormat = "{0:0.############################}",
                    ConverterCulture = PenzugyiErtekKezelo.KijelzesiKultura
                },
                Width = new DataGridLength(135),
                EditingElementStyle = UiStilusEroforrasKezelo.Kotelezo("LeltarDataGridSzerkesztoTextBoxStilus")
            });
            elem.Columns.Add(new DataGridTextColumn
            {
                Header = "Eltérés",
                Binding = new Binding("[Eltérés]")
                {
                    StringFormat = "{0:0.############################}",
                    ConverterCulture = PenzugyiErtekKezelo.KijelzesiKultura
                },
                Width = new DataGridLength(115),
                IsReadOnly = true
            });
            elem.Columns.Add(new DataGridTextColumn
            {
                Header = "ME",
                Binding = new Binding("[ME]"),
                Width = new DataGridLength(70),
                IsReadOnly = true
            });
            return elem;
        }

        /// <summary>
        /// Records the correction in a fixed order: guard, hand off to the host, delete the draft,
        /// then reset the state. The editor is closed only after both the host call and the draft
        /// deletion succeed, so a failure at either step leaves the items and the note in place for
        /// another attempt.
        /// </summary>
        private void KeszletkorrekcioRogzitese()
        {
            // Deleted rows do not count, so a table whose rows were all removed is treated as
            // empty and only an information message is shown.
            if (!MunkalapUzletiLogika.VanNemToroltTetel(keszletkorrekcioTetelTabla))
            {
                FelhasznaloiUzenetKerve?.Invoke(
                    "Nincs rögzíthető tétel.",
                    "Készletkorrekció",
                    MessageBoxImage.Information);
                return;
            }

            // The field keeps the untrimmed text and falls back to an empty string when there is
            // no note box; only the trimmed copy is sent to the host.
            keszletkorrekcioMegjegyzes = keszletkorrekcioMegjegyzesMezo?.Text ?? "";
            // With no subscriber, the null-conditional call yields null, which ?? false turns into
            // a failure, so nothing is cleared.
            if (!(KeszletkorrekcioRogziteseKerve?.Invoke(
                keszletkorrekcioTetelTabla,
                keszletkorrekcioMegjegyzes.Trim()) ?? false))
                return;

            if (!TorolKeszletkorrekcioPiszkozatot())
                return;

            // Clearing the table, the note box and the note before showing the list prevents a
            // later NyitottMunkalapTermekAzonositok call from still reporting the products of the
            // recorded correction.
            keszletkorrekcioSzerkesztesLatszik = false;
            keszletkorrekcioTetelTabla = null;
            keszletkorrekcioMegjegyzesMezo = null;
            keszletkorrekcioMegjegyzes = "";
            MutatKeszletkorrekciokListat();
        }

        #endregion Kézi készletkorrekció

        #region Belső állapotadatok

        internal EladasiMunkalapAdatok AktivEladasiAdatok => aktivMunkalap?.EladasiAdatok;
        internal DataGrid AktivEladasRacs => aktivEladasRacs;
        internal int NyitottMunkalapokSzama => munkalapok.Count;
        /// <summary>
        /// ToList returns a snapshot, so callers can enumerate it while worksheets are being opened
        /// or closed.
        /// </summary>
        internal IReadOnlyList<MunkalapAllapot> NyitottMunkalapok => munkalapok.ToList();
        /// <summary>
        /// A stand-alone subview's return target decides first. Then the flags are checked in
        /// order: delivery notes, receipts, and then either correction page. For example, if both
        /// the delivery-note and receipt flags are set, the result is "szallitolevelek"; with no
        /// flag set it is "munkalap".
        /// </summary>
        internal string AktivNezetKulcs
            => aktivOnalloAlnezetVisszateresiCel?.FonezetKulcs
               ?? (szallitolevelListaLatszik
                    ? "szallitolevelek"
                   : bevetelezesListaLatszik
                    ? "bevetelezesek"
                   : keszletkorrekcioListaLatszik || keszletkorrekcioSzerkesztesLatszik
                    ? "leltarozas"
                    : "munkalap");

        internal event Action NezetValtozott;

        internal bool VanMentetlenMunkalapTartalom =>
            MunkalapUzletiLogika.VanMentetlenMunkalapTartalom(munkalapok);

        internal IReadOnlyList<MunkalapAllapot> MentetlenMunkalapok =>
            munkalapok.Where(MunkalapUzletiLogika.MunkalapTartalmazMentetlenAdatot).ToList();

        /// <summary>
        /// Returns false when no worksheet has the key. Because of short-circuiting,
        /// ElfogadAktivMunkalapSzerkesztest is not called in that case. When it is called and
        /// returns false, switching is refused.
        /// </summary>
        internal bool MutatMunkalapot(string kulcs)
        {
            MunkalapAllapot cel = munkalapok.FirstOrDefault(m => m.Kulcs == kulcs);
            if (cel == null || !ElfogadAktivMunkalapSzerkesztest())
                return false;

            // Worksheets that show a closed receipt keep their return target; every other
            // worksheet drops it, so the view key comes from the flags again.
            if (cel.LezartBevetelezes == null)
                cel.VisszateresiCel = null;
            return AktivMunkalapKivalasztasa(cel, false, false);
        }

        internal bool VanAdatbazisCserehezLezarandoMunkafelulet =>
            MunkalapUzletiLogika.AdatbazisCserehezLezarandoMunkafeluletekVannak(
                munkalapok,
                keszletkorrekcioSzerkesztesLatszik);

        internal bool VanTeteltTartalmazoMunkalap =>
            MunkalapUzletiLogika.VanTeteltTartalmazoMunkalap(munkalapok);

        internal IReadOnlyList<EladasiMunkalapAdatok> NyitottEladasiAdatok =>
            munkalapok
                .Where(munkalap => munkalap.EladasiAdatok != null)
                .Select(munkalap => munkalap.EladasiAdatok)
                .ToList();

        internal IReadOnlyList<BevetelezesiMunkalapAdatok> NyitottBevetelezesiAdatok =>
            munkalapok
                .Where(munkalap => munkalap.BevetelezesiAdatok != null)
                .Select(munkalap => munkalap.BevetelezesiAdatok)
                .ToList();

        /// <summary>
        /// Applies the same return-target rule to the current worksheet and reselects it. When no
        /// worksheet is active, null is passed.
        /// </summary>
        internal void MutatMunkalapNezetet()
        {
            if (aktivMunkalap != null && aktivMunkalap.LezartBevetelezes == null)
                aktivMunkalap.VisszateresiCel = null;
            AktivMunkalapKivalasztasa(aktivMunkalap, false, false);
        }

        // Nyomtatókiválasztó párbeszéd megnyitása előtt a kezelő rövid időre
        // eltünteti a munkalap panelt.
        internal void KilepMunkalapNezetbolNyomtatasElott()
        {
            // A worksheet is remembered only when the worksheet panel itself is showing. If a list
            // page or the correction editor is in front, null is stored, so the restore step will
            // not bring the worksheet back.
            bool munkalapNezetMutatva =
                munkalapPanel?.Visibility == Visibility.Visible
                && aktivMunkalap != null
                && !szallitolevelListaLatszik
                && !bevetelezesListaLatszik
                && !keszletkorrekcioListaLatszik
                && !keszletkorrekcioSzerkesztesLatszik;
            nyomtatasElottiAktivMunkalap = munkalapNezetMutatva ? aktivMunkalap : null;
            AktivMunkalapKivalasztasa(null, true, false);
        }

        /// <summary>
        /// The saved worksheet is read and cleared first, so the restore happens at most once per
        /// exit.
        /// </summary>
        internal void VisszaallitNyomtatasElottiMunkalapot()
        {
            MunkalapAllapot visszaallitando = nyomtatasElottiAktivMunkalap;
            nyomtatasElottiAktivMunkalap = null;
            // The saved worksheet may have been closed while the dialog was open. In that case, or
            // when nothing was saved, selection is rerun with null only if nothing is active and
            // exactly one worksheet remains.
            if (visszaallitando == null || !munkalapok.Contains(visszaallitando))
            {
                if (aktivMunkalap == null && munkalapok.Count == 1)
                    AktivMunkalapKivalasztasa(null, false, false);
                return;
            }
            AktivMunkalapKivalasztasa(visszaallitando, false, false);
        }

        /// <summary>
        /// Gathers the product ids referenced by every open worksheet: closed-receipt items, sale
        /// rows (column "sorsz"), receipt rows and correction rows (column "termek_id"), and Excel
        /// import rows that have a product id. The HashSet removes duplicates, so product 5
        /// appearing on a sale and on a correction is returned once.
        /// </summary>
        internal IReadOnlyCollection<int> NyitottMunkalapTermekAzonositok()
        {
            HashSet<int> eredmeny = new HashSet<int>();
            foreach (MunkalapAllapot munkalap in munkalapok.Where(elem => elem.LezartBevetelezes != null))
            {
                foreach (BevetelezesTetelElem tetel in munkalap.LezartBevetelezes.Tetelek)
                    eredmeny.Add(tetel.TermekId);
            }
            foreach (EladasiMunkalapAdatok eladasiAdat in NyitottEladasiAdatok)
            {
                HozzaadTermekAzonositokat(
                    eredmeny,
                    eladasiAdat?.TetelTabla,
                    "sorsz");
            }
            foreach (BevetelezesiMunkalapAdatok bevetelezesiAdat in NyitottBevetelezesiAdatok)
            {
                HozzaadTermekAzonositokat(
                    eredmeny,
                    bevetelezesiAdat?.TetelTabla,
                    "termek_id");
                if (bevetelezesiAdat?.ExcelImportAllapot != null)
                {
                    foreach (ExcelBevetelezesSorModel sor
                        in bevetelezesiAdat.ExcelImportAllapot.Sorok)
                    {
                        if (sor.TermekId.HasValue)
                            eredmeny.Add(sor.TermekId.Value);
                    }
                }
            }
            HozzaadTermekAzonositokat(
                eredmeny,
                keszletkorrekcioTetelTabla,
                "termek_id");
            return eredmeny;
        }

        /// <summary>
        /// Returns silently when the set or the table is null or the column is missing. A table
        /// without the column therefore contributes nothing instead of throwing.
        /// </summary>
        private static void HozzaadTermekAzonositokat(
            ISet<int> cel,
            DataTable tabla,
            string oszlopNev)
        {
            if (cel == null || tabla == null || !tabla.Columns.Contains(oszlopNev))
                return;

            foreach (DataRow sor in tabla.Rows)
            {
                // RowState is tested first. Reading a field of a deleted row through the indexer
                // throws, and short-circuiting keeps IsNull from running on such rows.
                if (sor.RowState == DataRowState.Deleted || sor.IsNull(oszlopNev))
                    continue;
                // Convert.ToInt32 throws OverflowException for values outside the Int32 range and
                // FormatException for non-numeric strings.
                cel.Add(Convert.ToInt32(sor[oszlopNev]));
            }
        }

        /// <summary>
        /// The events below are the control's requests to the host. Action events only notify the
        /// host. Func events return a result, and a bool result decides whether the control carries
        /// on.
        /// </summary>
        internal event Action<DataGrid> EladasRacsLetrehozva;
        internal event Action<DataRow> TermekKivalasztva;
        internal event Action<EladasiMunkalapAdatok> PartnerKivalasztva;
        internal event Action<EladasiMunkalapAdatok> EladasElveteseKerve;
        internal event Action<EladasiMunkalapAdatok> EladasMunkalapBezarasaKerve;
        internal event Action<EladasiMunkalapAdatok> SzallitolevelTorleseKerve;
        internal event Action<BevetelezesiMunkalapAdatok> BevetelezesElveteseKerve;
        internal event Action<BevetelezesiMunkalapAdatok> BevetelezesSztornozasaKerve;
        internal event Func<BevetelezesiMunkalapAdatok, bool> BevetelezesFelreteteleKerve;
        internal event Func<BevetelezesiMunkalapAdatok, BevetelezesFejlecEllenorzesEredmeny>
            BevetelezesFejlecEllenorzeseKerve;
        internal event Func<EladasiMunkalapAdatok, bool> SzallitolevelPartnerEllenorzeseKerve;
        internal event Action<EladasiMunkalapAdatok> SzallitolevelRogziteseKerve;
        internal event Action<EladasiMunkalapAdatok> SzallitolevelBefizeteseKerve;
        internal event Action<EladasiMunkalapAdatok, string, bool> NyugtaLezarasaKerve;
        internal event Action<EladasiMunkalapAdatok, string, string> SzamlaLezarasaKerve;
        internal event Action<EladasiMunkalapAdatok> SzallitolevelNyugtaKesziteseKerve;
        internal event Action<EladasiMunkalapAdatok> SzallitolevelSzamlaKesziteseKerve;
        internal event Action<EladasiMunkalapAdatok, string, string>
            SzallitolevelBizonylatLezarasaKerve;
        internal event Action SzallitolevelekKerve;
        internal event Action<int> FelretettSzallitolevelMegnyitasaKerve;
        internal event Action<int> TaroltSzallitolevelMegjeleniteseKerve;
        internal event Action<IReadOnlyList<int>> SzallitolevelekOsszevonasaKerve;
        internal event Action<int> SzallitolevelOsszevonasVisszavonasaKerve;
        internal event Action<int> SzallitolevelSzetvalasztasaKerve;
        internal event Func<BevetelezesiMunkalapAdatok, bool> BevetelezesRogziteseKerve;
        internal event Action<BevetelezesiMunkalapAdatok> ExcelBevetelezesImportKerve;
        internal event Func<BevetelezesiMunkalapAdatok, bool> ExcelBevetelezesAtadasaKerve;
        internal event Func<DataRow, bool>
            ExcelBevetelezesiTermekElerhetoveTeteleKerve;
        internal event Action BevetelezesekKerve;
        /// <summary>
        /// FrissitBevetelezest uses this event to fetch the full receipt when an update carries
        /// only metadata. A null result leaves the open worksheet unchanged.
        /// </summary>
        internal event Func<int, BevetelezesListaElem> BevetelezesReszleteiKerve;
        internal event Action<int, decimal> TermekEladasiArMenteseKerve;
        internal event Action<DataRow, IReadOnlyList<TermekCimke>> TermekCimkekMenteseKerve;
        internal event Func<DataRow, string, bool> TermekKulsoVonalkodHozzaadasaKerve;
        internal event Action<DataRow, string, string, int?> TermekCikkszamMenteseKerve;
        internal event Action<DataRow, string> TermekKulsoVonalkodTorleseKerve;
        internal event Action<DataRow, UjTermekAdatok> BevetelezesiTermekAdatokMenteseKerve;
        internal event Action<int> FelretettBevetelezesMegnyitasaKerve;
        internal event Action<int> FelretettBevetelezesTorleseKerve;
        internal event Func<int, bool> UtkozoBevetelezesFolytatasaKerve;
        internal event Action KeszletkorrekciokKerve;
        internal event Action LeltarkampanyInditasaKerve;
        internal event Action LeltarkampanyLezarasaKerve;
        internal event Action LeltarkampanyMegszakitasaKerve;
        /// <summary>
        /// Receives the item table and the trimmed note. Only a true result lets
        /// KeszletkorrekcioRogzitese delete the draft and close the editor.
        /// </summary>
        internal event Func<DataTable, string, bool> KeszletkorrekcioRogziteseKerve;
        internal event Func<int, bool> AutomatikusNullazasVisszavonasaKerve;
        internal event Func<int?> UjTermekLetrehozasaKerve;
        internal event Func<DataRow, int?> TermekMasolasaKerve;
        internal event Action<DataRow> TermekModositasaKerve;
        internal event Func<UjTermekAdatok, int?> ExcelUjTermekLapMegnyitasaKerve;
        internal event Func<UjTermekAdatok, int?> ExcelUjTermekRogziteseKerve;
        internal event Func<DataRow, UjTermekAdatok, bool> ExcelTermekModositasaKerve;
        internal event Func<UjTermekAdatok, int?, bool, VonalkodUtkozesEredmeny>
            VonalkodUtkozesFeloldasaKerve;
        internal event Func<int?> UjPartnerLetrehozasaKerve;
        internal event Func<int?> UjBeszallitoLetrehozasaKerve;
        internal event Action<string, string, MessageBoxImage> FelhasznaloiUzenetKerve;
        internal event Func<string, string, MessageBoxImage, bool>
            FelhasznaloiIgenNemKerdesKerve;

        #endregion

        #region Adatfeliratkozások

        /// <summary>
        /// Sorts the incoming sources and compares the (Id, Nev) pairs in order against the cached
        /// list, so a changed name or a changed order counts as a change.
        /// </summary>
        public void SetBeveteliForrasok(IEnumerable<BeveteliForrasValasztekElem> ujForrasok)
        {
            BeveteliForrasValasztekElem[] rendezettForrasok =
                MunkalapUzletiLogika.RendezBeveteliForrasokat(ujForrasok).ToArray();

            bool valtozott = !beveteliForrasok
                .Select(f => (f.Id, f.Nev))
                .SequenceEqual(rendezettForrasok.Select(f => (f.Id, f.Nev)));
            // The existing list is refilled in place rather than replaced, so anything holding a
            // reference to it sees the new contents.
            beveteliForrasok.Clear();
            beveteliForrasok.AddRange(rendezettForrasok);

            // Redraws only when a receipt worksheet is active, no product search is open and the
            // list actually changed. An identical list therefore costs nothing.
            if (aktivMunkalap?.Tipus == MunkalapTipus.Bevetelezes
                && termekKeresesView == null
                && valtozott)
                RajzolAktivMunkalapot();
        }

        /// <summary>
        /// The partner table is always replaced. The rest only affects an active sale worksheet.
        /// </summary>
        public void SetPartnerek(DataTable ujPartnerTabla, bool ujrarajzolas = true)
        {
            partnerTabla = ujPartnerTabla;
            if (aktivMunkalap?.Tipus == MunkalapTipus.Eladas)
            {
                if (ujrarajzolas)
                    FrissitAutomatikusForditottAfa(aktivMunkalap);
                // A full redraw is skipped for "Nyugta" documents, during a product search, while
                // a stock save is running, or when ujrarajzolas is false. In those cases only the
                // partner header callback runs.
                if (aktivMunkalap.EladasiBizonylatTipus != "Nyugta"
                    && termekKeresesView == null
                    && !eladasKeszletMentesFolyamatban
                    && ujrarajzolas)
                {
                    RajzolAktivMunkalapot();
                    return;
                }
                frissitAktivPartnerFejlec?.Invoke();
            }
        }

        /// <summary>
        /// After the table is replaced, the open worksheets' master data and the stock panel are
        /// refreshed.
        /// </summary>
        public void SetTermekek(DataTable ujTermekTabla)
        {
            termekTabla = ujTermekTabla;
            FrissitNyitottMunkalapokTorzsadatait();
            frissitEladasKeszletPanelt?.Invoke();
            // An open product search, whether for a worksheet or for the correction editor, gets a
            // new DataView on the new table and is rebound, because the old view still points at
            // the old table. A null table gives a null view.
            if (termekKeresesMunkalap != null || termekKeresesKeszletkorrekciohoz)
            {
                termekKeresesView = termekTabla == null ? null : new DataView(termekTabla);
                if (termekKeresoRacs != null)
                    termekKeresoRacs.ItemsSource = termekKeresesView;
                FrissitTermekKeresest();
            }
        }

        /// <summary>
        /// The worksheet is found by reference, not by value, and redrawn only if it is the active
        /// one and the worksheet panel is visible.
        /// </summary>
        internal void FrissitBevetelezesMunkalapot(BevetelezesiMunkalapAdatok bevetelezesiAdatok)
        {
            if (munkalapok.FirstOrDefault(elem => ReferenceEquals(elem.BevetelezesiAdatok, bevetelezesiAdatok)) is { } munkalap
                && ReferenceEquals(munkalap, aktivMunkalap)
                && munkalapPanel.Visibility == Visibility.Visible)
                AktivMunkalapKivalasztasa(munkalap, false, false);
        }

        internal void SetBevetelezesek(IEnumerable<BevetelezesListaElem> ujLista)
        {
            // A null list becomes empty. Sorting is by Modositva descending with ties by id
            // descending; for example, two items with equal Modositva and ids 7 and 9 are ordered
            // 9, 7.
            bevetelezesListaElemek = (ujLista ?? Enumerable.Empty<BevetelezesListaElem>())
                .OrderByDescending(elem => elem.Modositva)
                .ThenByDescending(elem => elem.BevetelezesId)
                .ToList();

            foreach (MunkalapAllapot munkalap in munkalapok.Where(elem => elem.LezartBevetelezes != null))
            {
                BevetelezesListaElem adat = bevetelezesListaElemek.FirstOrDefault(elem =>
                    elem.BevetelezesId == munkalap.LezartBevetelezes.BevetelezesId);
                // Missing or metadata-only entries cannot replace a closed receipt's full data, so
                // such worksheets are left untouched.
                if (adat == null || adat.CsakMetaadat)
                    continue;
                // The stored data is replaced only when its content differs, but an attached view
                // is refreshed either way.
                if (!AzonosLezartBevetelezesTartalom(munkalap.LezartBevetelezes, adat))
                    munkalap.LezartBevetelezes = adat;
                if (lezartBevetelezesNezetek.TryGetValue(
                    munkalap,
                    out LezartBevetelezesNezet nezet))
                    nezet.Frissit();
            }

            RajzolMunkalapGombokat();
            if (bevetelezesListaLatszik)
                aktivMunkalapHost.Content = LetrehozBevetelezesekListaOldalt();
        }

        /// <summary>
        /// Removes every entry with the id, adds the new metadata if there is any, and re-sorts
        /// with the same order as SetBevetelezesek. Null metadata therefore removes the receipt
        /// from the list.
        /// </summary>
        internal void FrissitBevetelezest(int id, BevetelezesListaElem metaadat)
        {
            bevetelezesListaElemek.RemoveAll(elem => elem.BevetelezesId == id);
            if (metaadat != null)
                bevetelezesListaElemek.Add(metaadat);
            bevetelezesListaElemek = bevetelezesListaElemek
                .OrderByDescending(elem => elem.Modositva)
                .ThenByDescending(elem => elem.BevetelezesId)
                .ToList();

            if (munkalapok.FirstOrDefault(m =>
                m.LezartBevetelezes?.BevetelezesId == id) is { } munkalap
                && metaadat != null)
            {
                // When only metadata arrived, the full receipt is requested from the host before
                // the open worksheet is updated.
                BevetelezesListaElem munkalapAdat = metaadat.CsakMetaadat
                    ? BevetelezesReszleteiKerve?.Invoke(id)
                    : metaadat;
                if (munkalapAdat != null)
                {
                    if (!AzonosLezartBevetelezesTartalom(
                        munkalap.LezartBevetelezes,
                        munkalapAdat))
                        munkalap.LezartBevetelezes = munkalapAdat;
                    if (lezartBevetelezesNezetek.TryGetValue(
                        munkalap,
                        out LezartBevetelezesNezet nezet))
                        nezet.Frissit();
                }
            }

            RajzolMunkalapGombokat();
            if (bevetelezesListaLatszik)
                aktivMunkalapHost.Content = LetrehozBevetelezesekListaOldalt();
        }

        internal void SetSzallitolevelek(IEnumerable<SzallitolevelListaElem> ujLista)
        {
            // Sorted newest created first; a null list becomes empty. The list page is rebuilt
            // only while it is visible.
            szallitolevelListaElemek = (ujLista ?? Enumerable.Empty<SzallitolevelListaElem>())
                .OrderByDescending(elem => elem.Letrehozva)
                .ToList();
            if (szallitolevelListaLatszik)
                aktivMunkalapHost.Content = LetrehozSzallitolevelekListaOldalt();
        }

        /// <summary>
        /// Builds a new list without the id, adds the metadata if given, and passes it to
        /// SetSzallitolevelek for sorting and redraw. Null metadata therefore removes the delivery
        /// note.
        /// </summary>
        internal void FrissitSzallitolevelt(int id, SzallitolevelListaElem metaadat)
        {
            List<SzallitolevelListaElem> uj = szallitolevelListaElemek
                .Where(elem => elem.SzallitolevelId != id)
                .ToList();
            if (metaadat != null)
                uj.Add(metaadat);
            SetSzallitolevelek(uj);
        }

        internal void SetKeszletkorrekciok(IEnumerable<KeszletKorrekcioListaElem> ujLista)
        {
            keszletkorrekcioListaElemek = (ujLista ?? Enumerable.Empty<KeszletKorrekcioListaElem>())
                .OrderByDescending(elem => elem.Letrehozva)
                .ToList();
            // The corrections page is rebuilt only when the list is showing and the editor is not,
            // so an open correction edit is never replaced.
            if (keszletkorrekcioListaLatszik && !keszletkorrekcioSzerkesztesLatszik)
                aktivMunkalapHost.Content = LetrehozKeszletkorrekciokOldalt();
        }

        internal void SetLeltarKampanyAllapot(LeltarKampanyAllapot ujAllapot)
        {
            leltarKampanyAllapot = ujAllapot;
            // Uses the same visibility condition as SetKeszletkorrekciok, so a campaign state
            // change does not replace an open correction edit.
            if (keszletkorrekcioListaLatszik && !keszletkorrekcioSzerkesztesLatszik)
                aktivMunkalapHost.Content = LetrehozKeszletkorrekciokOldalt();
        }

        internal void FrissitSzallitolevelBefizetest(
            EladasiMunkalapAdatok adatok,
            decimal tartozas,
            string allapot,
            decimal befizetes)
        {
            // The three values are written into the data object even when its worksheet is not
            // active. Only the active worksheet's amount labels are refreshed here.
            adatok.SzallitolevelUtolagosBefizetesOsszeg = befizetes;
            adatok.SzallitolevelAktualisTartozas = tartozas;
            adatok.SzallitolevelFizetesiAllapot = allapot;
            if (ReferenceEquals(aktivMunkalap?.EladasiAdatok, adatok))
                FrissitSzallitolevelOsszegFeliratokat();
        }

        internal void NyitSzallitolevelBizonylatLezarast(
            EladasiMunkalapAdatok eladasiAdatok,
            string bizonylatTipus,
            decimal bizonylatiVegosszeg,
            decimal rendezettOsszeg,
            decimal rendezetlenOsszeg,
            bool fizetesiModValaszthato)
        {
            // Nothing happens for null data or for data that no open worksheet holds by reference.
            if (eladasiAdatok == null)
                return;
            if (munkalapok.FirstOrDefault(elem =>
                ReferenceEquals(elem.EladasiAdatok, eladasiAdatok)) is not { } munkalap)
                return;

            // The business logic prepares the closing state on the worksheet first. The worksheet
            // is then selected so it is drawn with that state.
            MunkalapUzletiLogika.NyitSzallitolevelBizonylatLezarast(
                munkalap,
                bizonylatTipus,
                bizonylatiVegosszeg,
                rendezettOsszeg,
                rendezetlenOsszeg,
                fizetesiModValaszthato);
            AktivMunkalapKivalasztasa(munkalap, false, false);
        }

        #endregion
    }
}
