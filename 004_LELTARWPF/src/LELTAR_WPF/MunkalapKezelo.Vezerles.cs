/*
 * Saves and restores the unsaved input of worksheets in this WPF view by recording every editable
 * TextBox under the worksheet host and writing it back later. Each TextBox is located by its tag,
 * by the DataGrid cell it edits, or by its path in the visual tree. Drafts of sales and receiving
 * worksheets are stored on the MunkalapAllapot object, while the single stock-correction draft
 * lives in this class's keszletkorrekcio fields. Restoring a stored draft goes through
 * MunkalapPiszkozatSzerializalo and either reopens the stock-correction editor or adds and selects
 * a worksheet, undoing the addition if selection fails. Field values are replayed only after the
 * worksheet is drawn, under the piszkozatVisszaallitas guard.
 */
using LELTAR;
using LELTAR.NAV;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LELTAR_WPF;

public partial class MunkalapKezelo
{
    /// <summary>Elmenti az aktív munkalap bevitt, de még nem rögzített piszkozatát.</summary>
    private void RogzitAktivMunkalapPiszkozatBeviteleit(bool folytatashoz = false)
    {
        // No snapshot is taken while any overlay view, search view or standalone subview is up, so
        // the previously stored draft keeps its content.
        if (kulsoNezetLatszik || szallitolevelListaLatszik || bevetelezesListaLatszik ||
            termekKeresesView != null || partnerKeresesView != null || aktivOnalloAlnezetVisszateresiCel != null)
            return;

        // The stock-correction editor's snapshot goes into class fields rather than onto
        // aktivMunkalap; a null product id with row -1 means no product entry panel was open.
        if (keszletkorrekcioSzerkesztesLatszik && keszletkorrekcioTetelTabla != null)
        {
            keszletkorrekcioPiszkozatMezok = RogzitPiszkozatMezoket(aktivMunkalapHost);
            keszletkorrekcioPiszkozatInputTermekId = termekTetelAdatbevitelLatszik ? piszkozatInputTermekId : null;
            keszletkorrekcioPiszkozatInputSor = termekTetelAdatbevitelLatszik ? piszkozatInputSor : -1;
        }

        // Returning whenever the correction editor is visible keeps the same host snapshot from
        // also being written onto the worksheet; a worksheet draft also needs sales or receiving
        // data and a grid.
        if (aktivMunkalap == null || keszletkorrekcioSzerkesztesLatszik ||
            (aktivMunkalap.EladasiAdatok == null && aktivMunkalap.BevetelezesiAdatok == null) ||
            (aktivEladasRacs == null && aktivBevetelezesRacs == null))
            return;

        // Clearing first makes the new snapshot replace the old one instead of appending to it.
        aktivMunkalap.PiszkozatMezok.Clear();
        aktivMunkalap.PiszkozatMezok.AddRange(RogzitPiszkozatMezoket(aktivMunkalapHost));
        aktivMunkalap.PiszkozatInputTermekId = termekTetelAdatbevitelLatszik ? piszkozatInputTermekId : null;
        aktivMunkalap.PiszkozatInputSor = termekTetelAdatbevitelLatszik ? piszkozatInputSor : -1;
        // Stores the detail editor's row as an index into the sales table, for example 2 for its
        // third row; IndexOf yields -1 for a row not in the table, and a missing editor or sales
        // data also gives -1.
        aktivMunkalap.PiszkozatEladasReszletSor = _aktivEladasSorReszletSzerkeszto == null ? -1 : aktivMunkalap.EladasiAdatok?.TetelTabla.Rows.IndexOf(_aktivEladasSorReszletSzerkeszto.Sor) ?? -1;
        aktivMunkalap.PiszkozatEladasUtolsoOszlop = _aktivEladasSorReszletSzerkeszto?.UtolsoModositottOszlopNev;
        aktivMunkalap.PiszkozatEladasSzazalekKezzel = _aktivEladasSorReszletSzerkeszto?.SzazalekKezzelModositva ?? false;
        if (_aktivTetelGyorsFelviteliAdorner != null)
        {
            // Only TextBox controls of the quick-entry adorner are kept, keyed by their field
            // name; receiving worksheets store them directly, sales worksheets also store the
            // edited row.
            Dictionary<string, string> adatok = _aktivTetelGyorsFelviteliAdorner.MezoVezerlok
                .Where(p => p.Value is TextBox)
                .ToDictionary(p => p.Key, p => ((TextBox)p.Value).Text);
            if (aktivMunkalap.BevetelezesiAdatok != null)
                aktivMunkalap.FelkeszBevetelezesiMezok = adatok;
            else if (aktivMunkalap.EladasiAdatok != null)
            {
                // FindIndex applies the adorner's Szerkeszti predicate to each row and gives -1
                // when none matches.
                aktivMunkalap.PiszkozatEladasGyorsSor = aktivMunkalap.EladasiAdatok.TetelTabla.Rows.Cast<DataRow>().ToList().FindIndex(_aktivTetelGyorsFelviteliAdorner.Szerkeszti);
                aktivMunkalap.PiszkozatEladasGyorsMezok = adatok;
            }
        }
        else
        {
            // Without an adorner the sales quick-entry draft is reset, so
            // FolytatAktivMunkalapPiszkozatot skips that step.
            aktivMunkalap.PiszkozatEladasGyorsSor = -1;
            aktivMunkalap.PiszkozatEladasGyorsMezok = null;
        }

        // The flag is only ever set here; FolytatAktivMunkalapPiszkozatot reads it and clears it.
        if (folytatashoz)
            aktivMunkalap.PiszkozatFolytatando = true;
    }

    /// <summary>Visszatölti az adatbázisban tárolt munkalapot, ha nem egyezik meg egy megnyitott munkalap bizonylatjával.</summary>
    internal void VisszaallitMunkalapPiszkozatot(MunkalapPiszkozat piszkozat, DataSet adatbazis)
    {
        // Throws when called off the UI thread, since the method reads and changes view state.
        Dispatcher.VerifyAccess();
        MunkalapPiszkozatSzerializalo.Allapot allapot = MunkalapPiszkozatSzerializalo.Olvas(piszkozat);
        // A draft whose key is already open as a worksheet or as the current correction draft is
        // silently skipped, so restoring twice does nothing.
        if (munkalapok.Any(m => m.Kulcs == allapot.Kulcs) || keszletkorrekcioPiszkozatKulcs == allapot.Kulcs)
            return;
        // Only one stock correction can exist at a time, so a second one is rejected rather than
        // replacing the first.
        if (allapot.Tipus == "Keszletkorrekcio")
        {
            if (keszletkorrekcioTetelTabla != null)
                throw new InvalidOperationException("Már van nyitott készletkorrekció.");
            DataTable tetelek = MunkalapUzletiLogika.LetrehozKeszletkorrekcioTetelTablat();
            MunkalapPiszkozatSzerializalo.VisszaallitTablat(tetelek, allapot.Tabla);
            MunkalapPiszkozatSzerializalo.EllenorizSorHivatkozasokat(allapot, tetelek);
            // Rejects the draft when the input row is past the table end, or when a row is given
            // but the product id is missing, the row is deleted, has no product or holds another
            // product, or when the product is absent from the leltar table. For example, InputSor
            // 3 with two rows throws.
            if (allapot.InputSor >= tetelek.Rows.Count ||
                (allapot.InputSor >= 0 && (!allapot.InputTermekId.HasValue || tetelek.Rows[allapot.InputSor].RowState == DataRowState.Deleted ||
                    tetelek.Rows[allapot.InputSor].IsNull("termek_id") || Convert.ToInt32(tetelek.Rows[allapot.InputSor]["termek_id"]) != allapot.InputTermekId.Value)) ||
                (allapot.InputTermekId.HasValue && adatbazis.Tables["leltar"]?.Rows.Find(allapot.InputTermekId.Value) == null))
                throw new InvalidOperationException("A készletkorrekció piszkozatának szerkesztett sora vagy terméke hiányzik.");
            // The fields are assigned only after every check has passed, so a rejected draft
            // leaves the current correction state untouched.
            keszletkorrekcioTetelTabla = tetelek;
            keszletkorrekcioPiszkozatKulcs = allapot.Kulcs;
            keszletkorrekcioMegjegyzes = allapot.Megjegyzes;
            keszletkorrekcioPiszkozatMezok = allapot.Mezok;
            keszletkorrekcioPiszkozatInputTermekId = allapot.InputTermekId;
            keszletkorrekcioPiszkozatInputSor = allapot.InputSor;
            folytatandoKeszletkorrekcioPiszkozat = allapot;
            // During a batch restore the editor is not built; folytatandoKeszletkorrekcioPiszkozat
            // keeps the state until MutatFolytatandoKeszletkorrekcioPiszkozatot is called.
            if (!csoportosPiszkozatVisszaallitas) MutatFolytatandoKeszletkorrekcioPiszkozatot();
            return;
        }
        // Capacity is checked before deserializing, so a full set of worksheets rejects the draft
        // without building it.
        if (!MunkalapUzletiLogika.NyithatoUjMunkalap(munkalapok))
            throw new InvalidOperationException("Nincs hely további munkalap megnyitására.");
        MunkalapAllapot visszaallitott = MunkalapPiszkozatSzerializalo.Visszaallit(piszkozat, adatbazis);
        // A price-editing receiving draft with no pending price entry on any item is not reopened;
        // its stored copy is deleted instead, and a refused deletion throws.
        if (allapot.Tipus == "BevetelezesAr" && !visszaallitott.LezartBevetelezes.Tetelek.Any(t => t.PiszkozatEladasiArBevitel != null))
        {
            if (!TorolMunkalapPiszkozatot(visszaallitott))
                throw new InvalidOperationException("A már alkalmazott árszerkesztési piszkozat nem törölhető.");
            return;
        }
        // Because && binds tighter than ||, the draft is rejected when either its delivery note or
        // its receiving document is already open in another worksheet.
        if (visszaallitott.EladasiAdatok?.SzallitolevelId is int szallitolevelId &&
            munkalapok.Any(m => m.EladasiAdatok?.SzallitolevelId == szallitolevelId) ||
            visszaallitott.BevetelezesiAdatok?.BevetelezesId is int bevetelezesId &&
            munkalapok.Any(m => m.BevetelezesiAdatok?.BevetelezesId == bevetelezesId))
            throw new InvalidOperationException("A piszkozat bizonylata már meg van nyitva.");

        if (visszaallitott.EladasiAdatok != null)
        {
            // The change handlers are attached before the worksheet joins the list; the rollback
            // below detaches them again.
            visszaallitott.EladasiAdatok.TetelTabla.RowChanged += EladasTetelTablaMegvaltozott;
            visszaallitott.EladasiAdatok.TetelTabla.RowDeleted += EladasTetelTablaMegvaltozott;
        }
        munkalapok.Add(visszaallitott);
        // In a batch restore the worksheet is only added, not activated or drawn.
        if (csoportosPiszkozatVisszaallitas) return;
        MunkalapAllapot korabbiAktiv = aktivMunkalap;
        // If selecting the worksheet fails, the list, the handlers and the previous active
        // worksheet are put back and redrawn before the exception is rethrown.
        try { AktivMunkalapKivalasztasa(visszaallitott, false, false); }
        catch
        {
            munkalapok.Remove(visszaallitott);
            if (visszaallitott.EladasiAdatok != null)
            {
                visszaallitott.EladasiAdatok.TetelTabla.RowChanged -= EladasTetelTablaMegvaltozott;
                visszaallitott.EladasiAdatok.TetelTabla.RowDeleted -= EladasTetelTablaMegvaltozott;
            }
            aktivMunkalap = korabbiAktiv;
            RajzolMunkalapGombokat();
            RajzolAktivMunkalapot();
            throw;
        }
    }

    /// <summary>A visszaállított készletkorrekciós piszkozatból csak a nem mentett, rögzíthető felület készül újra.</summary>
    private void MutatFolytatandoKeszletkorrekcioPiszkozatot()
    {
        // True when a restored draft is waiting; otherwise the state is rebuilt from the live
        // correction fields, which reopens an editor that was left earlier.
        bool korabbiPiszkozatVolt =
            folytatandoKeszletkorrekcioPiszkozat != null;
        object korabbiTartalom = aktivMunkalapHost.Content;
        bool korabbiKorrekcioNezet = keszletkorrekcioSzerkesztesLatszik;
        MunkalapPiszkozatSzerializalo.Allapot allapot =
            folytatandoKeszletkorrekcioPiszkozat ?? new MunkalapPiszkozatSzerializalo.Allapot
            {
                InputTermekId = keszletkorrekcioPiszkozatInputTermekId,
                InputSor = keszletkorrekcioPiszkozatInputSor,
                Mezok = keszletkorrekcioPiszkozatMezok
            };
        try
        {
            keszletkorrekcioSzerkesztesLatszik = true;
            // The editor must be the host content before the product entry panel opens and before
            // fields are written into the tree.
            aktivMunkalapHost.Content = LetrehozKeszletkorrekcioSzerkesztot();
            // The row index was validated against keszletkorrekcioTetelTabla when the draft was
            // restored.
            if (allapot.InputTermekId.HasValue)
                MutatTermekTetelAdatbevitelt(null, keszletkorrekciohoz: true,
                    termek: termekTabla?.Rows.Find(allapot.InputTermekId.Value),
                    szerkesztettSor: allapot.InputSor >= 0 ? keszletkorrekcioTetelTabla.Rows[allapot.InputSor] : null);
            VisszaallitPiszkozatMezoket(allapot.Mezok);
            // The pending draft is cleared only when the whole replay succeeded.
            folytatandoKeszletkorrekcioPiszkozat = null;
            RajzolMunkalapGombokat();
        }
        catch
        {
            // When a restored draft fails to display, the whole in-memory correction draft is
            // dropped; when reopening live state fails, only the view flag and host content are
            // reverted.
            if (korabbiPiszkozatVolt)
            {
                keszletkorrekcioTetelTabla = null;
                keszletkorrekcioPiszkozatKulcs = null;
                folytatandoKeszletkorrekcioPiszkozat = null;
                keszletkorrekcioPiszkozatMezok = new List<MunkalapPiszkozatSzerializalo.MezoPillanatkep>();
                keszletkorrekcioPiszkozatInputTermekId = null;
                keszletkorrekcioPiszkozatInputSor = -1;
            }
            keszletkorrekcioSzerkesztesLatszik = korabbiKorrekcioNezet;
            aktivMunkalapHost.Content = korabbiTartalom;
            throw;
        }
    }

    /// <summary>Az újraindítás utáni piszkozatot csak a munkalap felülete megrajzolása után tölti vissza.</summary>
    private void FolytatAktivMunkalapPiszkozatot()
    {
        // Runs only for a worksheet flagged for continuation and never re-enters while a replay is
        // in progress.
        if (piszkozatVisszaallitas || aktivMunkalap?.PiszkozatFolytatando != true)
            return;
        MunkalapAllapot munkalap = aktivMunkalap;
        // With nothing to replay the method returns before the try block, so PiszkozatFolytatando
        // stays set.
        if (munkalap.PiszkozatMezok.Count == 0 && munkalap.PiszkozatEladasGyorsSor < 0)
            return;
        piszkozatVisszaallitas = true;
        try
        {
            // The detail editor, quick entry and product entry are opened before the generic
            // fields, so their TextBoxes exist when VisszaallitPiszkozatMezoket walks the tree.
            if (munkalap.PiszkozatEladasReszletSor >= 0 && aktivEladasRacs != null)
            {
                aktivEladasRacs.SelectedItem = KeresSorNezetet(aktivEladasRacs, munkalap.EladasiAdatok.TetelTabla.Rows[munkalap.PiszkozatEladasReszletSor]);
                NyitEladasSorReszletSzerkesztot(munkalap, aktivEladasRacs, null);
            }
            if (munkalap.PiszkozatEladasGyorsSor >= 0 && aktivEladasRacs != null)
            {
                DataRow sor = munkalap.EladasiAdatok.TetelTabla.Rows[munkalap.PiszkozatEladasGyorsSor];
                FolytatEladasGyorsFelvitelt(sor);
                // Only saved keys that still map to a TextBox in the reopened adorner are written.
                if (_aktivTetelGyorsFelviteliAdorner != null && munkalap.PiszkozatEladasGyorsMezok != null)
                    foreach (var par in munkalap.PiszkozatEladasGyorsMezok)
                        if (_aktivTetelGyorsFelviteliAdorner.MezoVezerlok.TryGetValue(par.Key, out Control mezo) &&
                            mezo is TextBox szoveg)
                            szoveg.Text = par.Value;
            }
            // The edited row is looked up in the sales table when present, otherwise in the
            // receiving table.
            if (munkalap.PiszkozatInputTermekId.HasValue)
                MutatTermekTetelAdatbevitelt(munkalap, keszletkorrekciohoz: false,
                    termek: termekTabla?.Rows.Find(munkalap.PiszkozatInputTermekId.Value),
                    szerkesztettSor: munkalap.PiszkozatInputSor >= 0
                        ? (munkalap.EladasiAdatok?.TetelTabla ?? munkalap.BevetelezesiAdatok.TetelTabla).Rows[munkalap.PiszkozatInputSor]
                        : null);
            // The editor's PiszkozatVisszaallitas flag is on only while the fields are written;
            // the finally block then reapplies the saved last-modified column and
            // manual-percentage flag.
            if (_aktivEladasSorReszletSzerkeszto != null)
                _aktivEladasSorReszletSzerkeszto.PiszkozatVisszaallitas = true;
            try
            {
                VisszaallitPiszkozatMezoket(munkalap.PiszkozatMezok);
            }
            finally
            {
                if (_aktivEladasSorReszletSzerkeszto != null)
                {
                    _aktivEladasSorReszletSzerkeszto.PiszkozatVisszaallitas = false;
                    _aktivEladasSorReszletSzerkeszto.UtolsoModositottOszlopNev = munkalap.PiszkozatEladasUtolsoOszlop;
                    _aktivEladasSorReszletSzerkeszto.SzazalekKezzelModositva = munkalap.PiszkozatEladasSzazalekKezzel;
                }
            }
        }
        finally
        {
            // Cleared even on failure, so a replay that throws is not attempted again for this
            // worksheet.
            munkalap.PiszkozatFolytatando = false;
            piszkozatVisszaallitas = false;
        }
    }

    /// <summary>Rögzíti a vizuális fa minden szerkeszthető szövegmezőjét a helyével, azonosítójával és szerkesztett cellájával.</summary>
    private static List<MunkalapPiszkozatSzerializalo.MezoPillanatkep> RogzitPiszkozatMezoket(DependencyObject gyoker)
    {
        List<MunkalapPiszkozatSzerializalo.MezoPillanatkep> lista = new();
        // hely is the chain of child indices from the root, empty for the root itself; the second
        // child of the root's first child is "/0/1".
        void Bejar(DependencyObject elem, string hely)
        {
            // Read-only boxes are skipped, so only user-editable text is stored.
            if (elem is TextBox szoveg && !szoveg.IsReadOnly)
            {
                MunkalapPiszkozatSzerializalo.MezoPillanatkep mezo = new()
                {
                    Hely = hely,
                    Szoveg = szoveg.Text,
                    Tag = PiszkozatMezoAzonosito(szoveg)
                };
                // Walks up to the enclosing DataGridCell; for a cell in edit mode it records the
                // row's index in its DataTable and the column's SortMemberPath, which restoring
                // uses instead of the tree path.
                DependencyObject szuloElem = szoveg;
                while (szuloElem != null && szuloElem is not DataGridCell)
                    szuloElem = VisualTreeHelper.GetParent(szuloElem);
                if (szuloElem is DataGridCell cella && cella.IsEditing &&
                    cella.DataContext is DataRowView view)
                {
                    mezo.CellaSor = view.Row.Table.Rows.IndexOf(view.Row);
                    mezo.CellaOszlop = cella.Column.SortMemberPath;
                }
                lista.Add(mezo);
            }
            // The walk continues below a recorded TextBox as well, so nested boxes are also
            // captured.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(elem); i++)
                Bejar(VisualTreeHelper.GetChild(elem, i), hely + "/" + i);
        }
        Bejar(gyoker, "");
        return lista;
    }

    /// <summary>Visszatölti a rögzített mezőket azonosító, szerkesztett cella vagy a vizuális fabeli hely szerint.</summary>
    private void VisszaallitPiszkozatMezoket(IEnumerable<MunkalapPiszkozatSzerializalo.MezoPillanatkep> mezok)
    {
        // A mezők csak a vizuális fa felépítése után írhatók.
        aktivMunkalapHost.UpdateLayout();
        // Each snapshot is tried by identifier, then by edited cell, then by tree path, in that
        // order.
        foreach (MunkalapPiszkozatSzerializalo.MezoPillanatkep mezo in mezok.ToList())
        {
            // The identifier is used only for non-cell fields and only when exactly one TextBox
            // carries it; zero or several matches fall through to the tree path.
            if (!string.IsNullOrEmpty(mezo.Tag) && !mezo.CellaSor.HasValue)
            {
                List<TextBox> egyezesek = KeresPiszkozatSzovegMezoket(aktivMunkalapHost).Where(t => PiszkozatMezoAzonosito(t) == mezo.Tag).ToList();
                if (egyezesek.Count == 1)
                {
                    egyezesek[0].SetCurrentValue(TextBox.TextProperty, mezo.Szoveg);
                    continue;
                }
            }
            if (mezo.CellaSor.HasValue)
            {
                // The grid and table follow the current mode: the correction editor's first grid
                // and table, or the worksheet's sales grid and table before the receiving ones.
                DataGrid racs = keszletkorrekcioSzerkesztesLatszik
                    ? KeresPiszkozatRacsot(aktivMunkalapHost)
                    : aktivEladasRacs ?? aktivBevetelezesRacs;
                DataTable tabla = keszletkorrekcioSzerkesztesLatszik ? keszletkorrekcioTetelTabla : aktivMunkalap?.EladasiAdatok?.TetelTabla ?? aktivMunkalap?.BevetelezesiAdatok?.TetelTabla;
                // A row index outside the table or a missing grid, row view or column skips the
                // field.
                if (racs == null || tabla == null || mezo.CellaSor.Value < 0 || mezo.CellaSor.Value >= tabla.Rows.Count) continue;
                DataRowView sor = KeresSorNezetet(racs, tabla.Rows[mezo.CellaSor.Value]);
                DataGridColumn oszlop = racs.Columns.FirstOrDefault(c => c.SortMemberPath == mezo.CellaOszlop);
                if (sor == null || oszlop == null) continue;
                racs.SelectedItem = sor; racs.CurrentCell = new DataGridCellInfo(sor, oszlop); racs.BeginEdit();
                // A szerkesztés átalakítja a cellát; a szerkesztő vezérlő csak ez után kérhető le.
                racs.UpdateLayout();
                // SetCurrentValue writes the text without removing any binding on the property.
                if (oszlop.GetCellContent(sor) is TextBox cellaMezo) cellaMezo.SetCurrentValue(TextBox.TextProperty, mezo.Szoveg);
                continue;
            }
            // Follows the saved path; a segment that is not a number or is out of range ends the
            // walk with null.
            DependencyObject hely = aktivMunkalapHost;
            foreach (string index in mezo.Hely.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!int.TryParse(index, out int i) || i < 0 || i >= VisualTreeHelper.GetChildrenCount(hely)) { hely = null; break; }
                hely = VisualTreeHelper.GetChild(hely, i);
            }
            // The box must still be editable and carry the same identifier, where two null
            // identifiers count as equal.
            if (hely is TextBox helyMezo && !helyMezo.IsReadOnly && PiszkozatMezoAzonosito(helyMezo) == mezo.Tag) helyMezo.SetCurrentValue(TextBox.TextProperty, mezo.Szoveg);
        }
    }

    /// <summary>Megkeresi a vizuális fa első DataGridjét.</summary>
    private static DataGrid KeresPiszkozatRacsot(DependencyObject elem)
    {
        // Depth-first in child order, so the first grid found in pre-order is returned, or null.
        if (elem is DataGrid racs) return racs;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(elem); i++)
            if (KeresPiszkozatRacsot(VisualTreeHelper.GetChild(elem, i)) is DataGrid gyerek) return gyerek;
        return null;
    }

    /// <summary>Bejárja a vizuális fa összes szövegmezőjét.</summary>
    private static IEnumerable<TextBox> KeresPiszkozatSzovegMezoket(DependencyObject elem)
    {
        // Yields lazily in pre-order, including read-only boxes and boxes nested inside others.
        if (elem is TextBox text) yield return text;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(elem); i++)
            foreach (TextBox ciklus in KeresPiszkozatSzovegMezoket(VisualTreeHelper.GetChild(elem, i))) yield return ciklus;
    }

    /// <summary>
    /// A box's identifier is its own string Tag, else the Tag of its nearest DatePicker ancestor
    /// plus ".Szoveg", else null.
    /// </summary>
    private static string PiszkozatMezoAzonosito(TextBox text)
    {
        if (text.Tag is string tag) return tag;
        for (DependencyObject elem = VisualTreeHelper.GetParent(text); elem != null; elem = VisualTreeHelper.GetParent(elem))
            if (elem is DatePicker datum && datum.Tag is string datumTag) return datumTag + ".Szoveg";
        return null;
    }

    private bool TorolMunkalapPiszkozatot(MunkalapAllapot m)
    {
        // Only an explicit false from the callback counts as failure; with no subscriber deletion
        // is treated as done.
        return MunkalapPiszkozatTorleseKerve?.Invoke(m.Kulcs) != false;
    }

    /// <summary>Törli a készletkorrekció piszkozatát, és alaphelyzetbe állítja a hozzá tartozó állapotot.</summary>
    private bool TorolKeszletkorrekcioPiszkozatot()
    {
        // Without a key nothing is deleted, yet the correction draft state is still reset.
        if (keszletkorrekcioPiszkozatKulcs != null &&
            MunkalapPiszkozatTorleseKerve?.Invoke(keszletkorrekcioPiszkozatKulcs) == false)
            return false;
        keszletkorrekcioPiszkozatKulcs = null;
        keszletkorrekcioPiszkozatMezok.Clear();
        folytatandoKeszletkorrekcioPiszkozat = null;
        keszletkorrekcioPiszkozatInputTermekId = null;
        keszletkorrekcioPiszkozatInputSor = -1;
        return true;
    }

    /// <summary>
    /// Stores the receiving scroll position and clears the return target and closed-list flag
    /// before showing the open delivery notes.
    /// </summary>
    internal void MutatSzallitolevelekListat()
    {
        MegorizLezartBevetelezesGorgetest();
        aktivOnalloAlnezetVisszateresiCel = null;
        szallitolevelZartListaAktiv = false;
        MutatSzallitolevelekListatAktualisValasztassal();
    }

    private void MutatSzallitolevelekListatAktualisValasztassal()
    {
        // Raises the request event before building the page, then hides the partner search and
        // other list or correction views.
        SzallitolevelekKerve?.Invoke();
        if (partnerKeresesView != null)
            ElrejtPartnerKeresot();
        bevetelezesListaLatszik = false;
        keszletkorrekcioListaLatszik = false;
        keszletkorrekcioSzerkesztesLatszik = false;
        szallitolevelListaLatszik = true;
        munkalapPanel.Visibility = Visibility.Visible;
        RajzolMunkalapGombokat();
        aktivMunkalapHost.Content = LetrehozSzallitolevelekListaOldalt();
    }
}
