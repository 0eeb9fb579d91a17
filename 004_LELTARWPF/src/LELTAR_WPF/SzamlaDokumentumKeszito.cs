/*
 * Builds a printable A4 invoice as a WPF FlowDocument from a SzamlaMegjelenitesiAdatok object.
 * Keszit is the only entry point. It validates the input and then stacks the blocks in a fixed
 * order: header, optional correction box, partner table, date and payment table, optional
 * reverse-charge banner, line-item table, VAT summary, and then either the payable box or a note
 * for data read back from NAV. The line-item and summary tables are built row by row before their
 * column widths are set. Their widths come from measuring the text, and the numeric cells are
 * rewritten so that decimal separators and the trailing unit or "Ft" line up vertically.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using LELTAR.Shared;
using LELTAR.Szamlazas;

namespace LELTAR_WPF;

internal static class SzamlaDokumentumKeszito
{
    /// <summary>
    /// Font sizes shared between building the cells and measuring them. The two must match, or the
    /// measured column widths will not fit the rendered text.
    /// </summary>
    private const double TetelFejlecBetumeret = 11.9;
    private const double TetelSorBetumeret = 12.3;
    /// <summary>
    /// This works out to 13.4. The gross-amount column is drawn slightly larger than the other item
    /// cells.
    /// </summary>
    private const double BruttoTetelSorBetumeret = TetelSorBetumeret + 1.1;
    private const double TetelSorFuggolegesPadding = 2;
    /// <summary>
    /// Also 13.4. The highlighted payable total below adds 2.1 to it, giving 15.5.
    /// </summary>
    private const double OsszesitoSorBetumeret = TetelSorBetumeret + 1.1;
    private const double KiemeltVegosszegBetumeret = OsszesitoSorBetumeret + 2.1;

    /// <summary>
    /// Each read creates a new SolidColorBrush, so no brush instance is shared between elements.
    /// </summary>
    private static Brush Sotet => UjEcset(Color.FromRgb(0x26, 0x26, 0x26));
    private static Brush MasodlagosSzoveg => UjEcset(Color.FromRgb(0x4C, 0x4C, 0x4C));
    private static Brush RacsSzin => UjEcset(Color.FromRgb(0x96, 0x96, 0x96));

    private static SolidColorBrush UjEcset(Color szin) => new(szin);

    /// <summary>
    /// A4-es FlowDocumentot készít WPF nyomtatáshoz.
    /// </summary>
    internal static FlowDocument Keszit(
        SzamlaMegjelenitesiAdatok adatok,
        double pageWidth = 793.7,
        double pageHeight = 1122.5)
    {
        // A null input is rejected before any document object is created.
        if (adatok == null) throw new ArgumentNullException(nameof(adatok));

        // Called with the A4 output path before any block is built.
        SzamlaKimenetiUtKezelo.Ellenoriz(adatok, SzamlaKimenetiUt.A4);

        // The defaults are A4 at 96 units per inch, 210×297 mm. Invalid sizes fall back to them
        // through ErvenyesMeret. An infinite ColumnWidth keeps the content in one column instead
        // of letting the FlowDocument split the page into several.
        var document = new FlowDocument
        {
            PageWidth = ErvenyesMeret(pageWidth, 793.7),
            PageHeight = ErvenyesMeret(pageHeight, 1122.5),
            PagePadding = new Thickness(34),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            Foreground = Brushes.Black
        };

        document.Blocks.Add(KeszitFejlecet(adatok));

        if (adatok.KorrekciosBizonylat)
        {
            document.Blocks.Add(KeszitKorrekcioJelolest(adatok));
        }

        document.Blocks.Add(KeszitPartnerTablat(adatok));
        document.Blocks.Add(KeszitBizonylatAdatTablat(adatok));

        if (adatok.ForditottAdozasFejlec)
        {
            document.Blocks.Add(KeszitForditottAfaJelolest());
        }

        // Content width is the page width minus the left and right padding. With the defaults that
        // is 793.7 − 34 − 34 = 725.7. The item and summary tables size their pixel columns from
        // this value.
        double tartalomSzelesseg = document.PageWidth - document.PagePadding.Left - document.PagePadding.Right;
        document.Blocks.Add(KeszitTetelTablat(adatok.Tetelek, tartalomSzelesseg));
        document.Blocks.Add(KeszitOsszesitesTablat(adatok, tartalomSzelesseg));
        // In the NAV read-back view there is no payable block. A fixed explanatory note is shown
        // instead.
        if (!adatok.NavAdatNezet)
        {
            document.Blocks.Add(KeszitFizetendoBlokkot(adatok, tartalomSzelesseg));
        }
        else
        {
            document.Blocks.Add(new Paragraph(new Run("NAV-ból visszaolvasott adatok; nem az eredeti számlakép. A tényleges fizetés adatai nem ismertek."))
            {
                FontSize = 10
            });
        }

        return document;
    }

    private static Block KeszitFejlecet(SzamlaMegjelenitesiAdatok adatok)
    {
        // Title and identifier share one row in a 3:2 star ratio. Both cells have a bottom rule,
        // which together draw a line under the header.
        var tabla = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 10) };
        tabla.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        tabla.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });

        var sor = new TableRow();
        var dokumentumCim = new Paragraph { Margin = new Thickness(0), FontSize = 32, FontWeight = FontWeights.Bold, Foreground = Sotet };
        dokumentumCim.Inlines.Add(adatok.DokumentumCim);
        sor.Cells.Add(new TableCell(dokumentumCim)
        {
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(0, 0, 0, 1.5),
            Padding = new Thickness(4, 8, 10, 8)
        });

        var azonosito = new Paragraph
        {
            Margin = new Thickness(0),
            TextAlignment = TextAlignment.Right,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = Sotet
        };
        azonosito.Inlines.Add(adatok.AzonositoFelirat);
        sor.Cells.Add(new TableCell(azonosito)
        {
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(0, 0, 0, 1.5),
            Padding = new Thickness(10, 12, 4, 8)
        });
        var csoport = new TableRowGroup();
        csoport.Rows.Add(sor);
        tabla.RowGroups.Add(csoport);
        return tabla;
    }

    private static Block KeszitKorrekcioJelolest(SzamlaMegjelenitesiAdatok adatok)
    {
        // A bordered box for correction documents. A missing original document label is replaced
        // by the placeholder text.
        var keret = new Section
        {
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 10)
        };

        var cim = new Paragraph { Margin = new Thickness(0), FontSize = 13.5, FontWeight = FontWeights.Bold };
        cim.Inlines.Add("Eredeti bizonylat: " + ErtekVagyHiany(adatok.EredetiBizonylatFelirat));
        cim.Inlines.Add("    Korrekció sorszáma: " + adatok.KorrekcioSorszam);
        keret.Blocks.Add(cim);

        // The reason paragraph appears only when a non-blank reason is present.
        if (!string.IsNullOrWhiteSpace(adatok.KorrekcioOk))
        {
            keret.Blocks.Add(new Paragraph(new Run("Korrekció oka: " + adatok.KorrekcioOk))
            {
                Margin = new Thickness(0, 4, 0, 0),
                FontSize = 12.5
            });
        }

        return keret;
    }

    private static Block KeszitForditottAfaJelolest()
    {
        return new Paragraph(new Run("FORDÍTOTT ADÓZÁS"))
        {
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(10, 7, 10, 7),
            BorderBrush = Sotet,
            BorderThickness = new Thickness(1.5),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center
        };
    }

    private static Block KeszitPartnerTablat(SzamlaMegjelenitesiAdatok adatok)
    {
        // Issuer and buyer sit side by side in two equal columns, each in its own bordered cell.
        var tabla = UjKetOszloposTabla();
        var sor = new TableRow();

        sor.Cells.Add(KeszitInformaciosCellat("Kibocsátó", KeszitKibocsatoSorokat(adatok)));
        sor.Cells.Add(KeszitInformaciosCellat("Vevő", KeszitVevoSorokat(adatok)));

        var csoport = new TableRowGroup();
        csoport.Rows.Add(sor);
        tabla.RowGroups.Add(csoport);
        return tabla;
    }

    /// <summary>
    /// A lazy iterator, so it only runs when KeszitInformaciosCellat enumerates it. Name, address
    /// and tax number are always listed, with a placeholder when blank. Bank account and contact
    /// lines are left out when blank.
    /// </summary>
    private static IEnumerable<string> KeszitKibocsatoSorokat(SzamlaMegjelenitesiAdatok adatok)
    {
        yield return ErtekVagyHiany(adatok.KibocsatoNev);
        yield return ErtekVagyHiany(adatok.KibocsatoCim);
        yield return "Adószám: " + ErtekVagyHiany(adatok.KibocsatoAdoszam);
        if (!string.IsNullOrWhiteSpace(adatok.KibocsatoBankszamla))
        {
            yield return "Bankszámla: " + adatok.KibocsatoBankszamla;
        }

        if (!string.IsNullOrWhiteSpace(adatok.KibocsatoKapcsolat))
        {
            yield return adatok.KibocsatoKapcsolat;
        }
    }

    /// <summary>
    /// Unlike the issuer, the buyer's tax number and group member tax number are simply omitted
    /// when blank, not replaced by a placeholder.
    /// </summary>
    private static IEnumerable<string> KeszitVevoSorokat(SzamlaMegjelenitesiAdatok adatok)
    {
        yield return ErtekVagyHiany(adatok.VevoNev);
        yield return ErtekVagyHiany(adatok.VevoCim);
        if (!string.IsNullOrWhiteSpace(adatok.VevoAdoszam))
        {
            yield return "Adószám: " + adatok.VevoAdoszam;
        }

        if (!string.IsNullOrWhiteSpace(adatok.VevoCsoporttagAdoszam))
        {
            yield return "Csoporttag adószáma: " + adatok.VevoCsoporttagAdoszam;
        }
    }

    private static Block KeszitBizonylatAdatTablat(SzamlaMegjelenitesiAdatok adatok)
    {
        const int OSZLOP_SZAM = 4;
        // Four equal star columns, one cell each: issue date, fulfilment date, due date and
        // payment mode.
        var tabla = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 11) };
        for (int i = 0; i < OSZLOP_SZAM; i++)
        {
            tabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        }

        var fejlecSor = new TableRow();
        // The quoted colons in the format are literal, so the dates print as year:month:day
        // regardless of the culture's date separator.
        fejlecSor.Cells.Add(KeszitMetaCellat("Kibocsátás kelte", adatok.KibocsatasDatum.ToString("yyyy':'MM':'dd")));
        fejlecSor.Cells.Add(KeszitMetaCellat("Teljesítés", adatok.TeljesitesDatum.ToString("yyyy':'MM':'dd")));
        // The due date label goes in unchanged, and KeszitMetaCellat turns null into an empty
        // string. Only the payment mode gets the placeholder.
        fejlecSor.Cells.Add(KeszitMetaCellat("Fizetési határidő", adatok.FizetesiHataridoFelirat));
        fejlecSor.Cells.Add(KeszitMetaCellat("Fizetési mód", ErtekVagyHiany(adatok.FizetesiModFelirat)));

        var fejlec = new TableRowGroup();
        fejlec.Rows.Add(fejlecSor);
        tabla.RowGroups.Add(fejlec);
        return tabla;
    }

    private static Block KeszitTetelTablat(IList<BizonylatTetelElem> tetelek, double rendelkezesreAlloSzelesseg)
    {
        // The column count for the item table. The empty-list row spans all of these columns.
        const int OSZLOP_SZAM = 7;
        var tabla = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 12) };

        var fejlecSor = new TableRow { FontWeight = FontWeights.Bold, Foreground = Sotet };
        string[] fejlecek = { "Termék", "Mennyiség", "ÁFA", "Nettó\negységár", "Nettó\nérték", "ÁFA\nérték", "Bruttó\nérték" };
        for (int i = 0; i < fejlecek.Length; i++)
        {
            // The VAT column uses 3 units of horizontal padding instead of 5. This matches the
            // total of 6 used when KiszamitTetelOszlopSzelessegeket measures that column.
            fejlecSor.Cells.Add(KeszitTablaCellat(
                fejlecek[i],
                TextAlignment.Center,
                true,
                TetelFejlecBetumeret,
                vizszintesPadding: i == 2 ? 3 : 5));
        }
        var fejlecCsoport = new TableRowGroup();
        fejlecCsoport.Rows.Add(fejlecSor);
        tabla.RowGroups.Add(fejlecCsoport);

        var tartalom = new TableRowGroup();
        // With no items, a single row spanning all seven columns states that the invoice image has
        // no items.
        if (tetelek == null || tetelek.Count == 0)
        {
            var ures = new TableRow();
            var uresCella = KeszitTablaCellat("A számlakép nem tartalmaz tételt.", TextAlignment.Center, false, TetelSorBetumeret);
            uresCella.ColumnSpan = OSZLOP_SZAM;
            uresCella.Padding = new Thickness(8, 18, 8, 18);
            ures.Cells.Add(uresCella);
            tartalom.Rows.Add(ures);
        }
        else
        {
            foreach (var tetel in tetelek)
            {
                var sor = new TableRow();
                // The product cell is column 0. It is the only cell that may hold a second
                // paragraph, which is why the alignment passes below never touch it.
                var termekCella = KeszitTablaCellat(tetel.TermekNev, TextAlignment.Left, false, TetelSorBetumeret, null, 5, TetelSorFuggolegesPadding);
                // The nullable pattern skips both a missing discount and a discount of zero or
                // less.
                if (tetel.KedvezmenySzazalek is > 0)
                {
                    termekCella.Blocks.Add(new Paragraph(new Run("Kedvezmény: " + PenzugyiErtekKezelo.FormazMegjelenitesre(tetel.KedvezmenySzazalek.Value) + "%"))
                    {
                        Margin = new Thickness(0),
                        FontSize = 11.2,
                        Foreground = MasodlagosSzoveg
                    });
                }

                sor.Cells.Add(termekCella);
                // The quantity and its unit are joined with a non-breaking space. The quantity
                // alignment below splits the text at that space.
                sor.Cells.Add(KeszitTablaCellat(FormazMennyiseget(tetel.Mennyiseg, tetel.Me), TextAlignment.Right, false, TetelSorBetumeret, null, 5, TetelSorFuggolegesPadding));
                sor.Cells.Add(KeszitTablaCellat(tetel.AfaFelirat, TextAlignment.Right, false, TetelSorBetumeret, null, 3, TetelSorFuggolegesPadding));
                sor.Cells.Add(KeszitPenzCellat(tetel.NettoEgysegar, TetelSorBetumeret, null, TetelSorFuggolegesPadding));
                sor.Cells.Add(KeszitPenzCellat(tetel.NettoSorOsszeg, TetelSorBetumeret, null, TetelSorFuggolegesPadding));
                sor.Cells.Add(KeszitPenzCellat(tetel.AfaOsszeg, TetelSorBetumeret, null, TetelSorFuggolegesPadding));
                sor.Cells.Add(KeszitPenzCellat(tetel.BruttoSorOsszeg, BruttoTetelSorBetumeret, FontWeights.SemiBold, TetelSorFuggolegesPadding));
                tartalom.Rows.Add(sor);
            }
        }

        // Columns are added only after every row exists, because the alignment passes measure and
        // modify the finished cells.
        double[] oszlopSzelessegek = KiszamitTetelOszlopSzelessegeket(tetelek, rendelkezesreAlloSzelesseg);
        // Item rows exist only in this branch. The alignment routines call Max over their cells
        // and would throw on an empty sequence.
        if (tetelek != null && tetelek.Count > 0)
        {
            // Quantities are split at the first non-breaking space. Quantity text has no thousands
            // grouping, so this is the space before the unit, even when the unit itself contains
            // spaces.
            oszlopSzelessegek[1] = Math.Max(oszlopSzelessegek[1], IgazitSzamOszlopot(
                tartalom.Rows.Select(sor => sor.Cells[1]),
                szoveg => szoveg.IndexOf('\u00A0')));

            // Columns 3 to 6 are the net unit price, net value, VAT value and gross value. Each
            // keeps at least its header width.
            for (int oszlop = 3; oszlop <= 6; oszlop++)
            {
                oszlopSzelessegek[oszlop] = Math.Max(oszlopSzelessegek[oszlop],
                    IgazitPenzOszlopot(tartalom.Rows.Select(sor => sor.Cells[oszlop])));
            }

            // The product column takes whatever width is left, with a minimum of 140. For example,
            // if the other columns add up to 500 out of 725.7, it gets 225.7. If the numbers are
            // very wide, the 140 minimum can make the table wider than the content area.
            oszlopSzelessegek[0] = Math.Max(140, rendelkezesreAlloSzelesseg - oszlopSzelessegek.Skip(1).Sum());
        }

        foreach (var szelesseg in oszlopSzelessegek)
        {
            tabla.Columns.Add(new TableColumn { Width = new GridLength(szelesseg, GridUnitType.Pixel) });
        }

        tabla.RowGroups.Add(tartalom);
        return tabla;
    }

    /// <summary>
    /// Starting widths come from the header texts plus padding. Only the VAT column also looks at
    /// the row values, because its labels are free text. The money columns are widened later by the
    /// alignment pass.
    /// </summary>
    private static double[] KiszamitTetelOszlopSzelessegeket(IList<BizonylatTetelElem> tetelek, double rendelkezesreAlloSzelesseg)
    {
        var widths = new double[7];

        // Fejlécek és rögzített oszlopok tartalmából következik a legkisebb érintkezésmentes szélesség.
        widths[1] = MerOszlopSzelesseget("Mennyiség", TetelFejlecBetumeret, FontWeights.Bold, 10);
        widths[2] = MerOszlopSzelesseget("ÁFA", TetelFejlecBetumeret, FontWeights.Bold, 6);
        widths[3] = MerOszlopSzelesseget("Nettó\negységár", TetelFejlecBetumeret, FontWeights.Bold, 10);
        widths[4] = MerOszlopSzelesseget("Nettó\nérték", TetelFejlecBetumeret, FontWeights.Bold, 10);
        widths[5] = MerOszlopSzelesseget("ÁFA\nérték", TetelFejlecBetumeret, FontWeights.Bold, 10);
        widths[6] = MerOszlopSzelesseget("Bruttó\nérték", TetelFejlecBetumeret, FontWeights.Bold, 10);

        if (tetelek != null)
        {
            foreach (var tetel in tetelek)
            {
                // The widest VAT label in the rows, measured at row size, can widen the VAT column
                // beyond its header.
                widths[2] = Math.Max(widths[2], MerOszlopSzelesseget(tetel.AfaFelirat, TetelSorBetumeret, FontWeights.Normal, 6));
            }
        }

        double pontositasNelkuliOsszeg = 0;
        for (int oszlop = 1; oszlop < widths.Length; oszlop++)
        {
            pontositasNelkuliOsszeg += widths[oszlop];
        }

        // 725.7 is the default A4 content width, used when the width passed in is NaN, infinite or
        // not positive.
        double hasabSzelesseg = ErvenyesMeret(rendelkezesreAlloSzelesseg, 725.7);
        widths[0] = Math.Max(140, hasabSzelesseg - pontositasNelkuliOsszeg);

        return widths;
    }

    /// <summary>
    /// For money text the unit suffix starts at the last non-breaking space. Earlier non-breaking
    /// spaces, such as those produced by NemTorheto or thousands grouping, stay in the number part.
    /// </summary>
    private static double IgazitPenzOszlopot(IEnumerable<TableCell> cellak)
        => IgazitSzamOszlopot(cellak, szoveg => szoveg.LastIndexOf('\u00A0'));

    /// <summary>
    /// Every cell must have a Paragraph as its first block and a Run as that paragraph's first
    /// inline. Each text is split into three parts: the integer part, the part from the decimal
    /// separator up to the suffix, and the suffix. The routine changes the cells so that all three
    /// parts line up across rows, and returns the column width needed. At least one cell is
    /// required.
    /// </summary>
    private static double IgazitSzamOszlopot(IEnumerable<TableCell> cellak, Func<string, int> utotagKezdete)
    {
        // The separator comes from the same culture used for formatting, so it matches the text
        // being split.
        string tizedesElvalaszto = PenzugyiErtekKezelo.KijelzesiKultura.NumberFormat.NumberDecimalSeparator;
        (Paragraph bekezdes, Run fuRun, string egesz, string utotag, double egeszSzelesseg,
         double tizedesSzelesseg, double utotagSzelesseg)[] sorok = cellak.Select(cella =>
        {
            var bekezdes = (Paragraph)cella.Blocks.FirstBlock;
            var run = (Run)bekezdes.Inlines.FirstInline;
            int split = utotagKezdete(run.Text);
            // Without a split point the whole text counts as the number and the suffix is empty.
            string egesz = split < 0 ? run.Text : run.Text[..split];
            string utotag = split < 0 ? string.Empty : run.Text[split..];
            int tizedesPozicio = egesz.IndexOf(tizedesElvalaszto, StringComparison.Ordinal);
            return (bekezdes, run, egesz,
                    utotag,
                    MerSzoveget(tizedesPozicio < 0 ? egesz : egesz[..tizedesPozicio], bekezdes.FontSize, bekezdes.FontWeight),
                    tizedesPozicio < 0 ? 0 : MerSzoveget(egesz[tizedesPozicio..], bekezdes.FontSize, bekezdes.FontWeight),
                    MerSzoveget(utotag, bekezdes.FontSize, bekezdes.FontWeight));
        }).ToArray();

        // The widest decimal part and the widest suffix set the shared alignment positions.
        double tizedesOszlop = sorok.Max(sor => sor.tizedesSzelesseg);
        double utotagOszlop = sorok.Max(sor => sor.utotagSzelesseg);
        foreach (var sor in sorok)
        {
            double tizedesHiany = tizedesOszlop - sor.tizedesSzelesseg;
            double utotagHiany = utotagOszlop - sor.utotagSzelesseg;
            // The text is right-aligned, so a right margin equal to the missing suffix width moves
            // a shorter suffix left. Its start then lines up with the longest suffix.
            if (utotagHiany > 0)
            {
                sor.bekezdes.Margin = new Thickness(0, 0, utotagHiany, 0);
            }

            // Rows whose decimal part is already the widest are left untouched. The 0.005
            // tolerance absorbs rounding in the measurements.
            if (tizedesHiany < 0.005)
            {
                continue;
            }

            // The run is cut back to the number alone. A padding span and the suffix are then
            // appended after it, so the suffix moves right by exactly the missing decimal width.
            sor.fuRun.Text = sor.egesz;
            double normalSzoveget = MerSzoveget("\u00A0", sor.bekezdes.FontSize, sor.bekezdes.FontWeight);
            // Padding is made of whole non-breaking spaces. The span's font size is then scaled so
            // that their total width equals the gap, assuming text width grows in proportion to
            // font size. For example, a gap of 10 with a space width of 3.4 needs 3 spaces, drawn
            // at 10 / 10.2 of the paragraph's size.
            int szokozokSzama = (int)Math.Ceiling(tizedesHiany / normalSzoveget);
            sor.bekezdes.Inlines.Add(new Span(new Run(new string('\u00A0', szokozokSzama)))
            {
                FontSize = sor.bekezdes.FontSize * tizedesHiany / (normalSzoveget * szokozokSzama)
            });
            if (sor.utotag.Length > 0)
            {
                sor.bekezdes.Inlines.Add(new Run(sor.utotag));
            }
        }

        // Width is the widest integer part, plus the widest decimal part, plus the widest suffix,
        // plus 12, rounded up. The 12 leaves room for the 5 + 5 cell padding and a small margin.
        return Math.Ceiling(sorok.Max(sor => sor.egeszSzelesseg) + tizedesOszlop + utotagOszlop + 12);
    }

    private static double MerPenzOszlopSzelesseget(decimal ertek, double betumeret, FontWeight fontSuly)
        => MerOszlopSzelesseget(NemTorheto(PenzugyiErtekKezelo.FormazMegjelenitesre(ertek) + " Ft"), betumeret, fontSuly, 10);

    /// <summary>
    /// Multi-line text is measured by its longest line. Null counts as empty. The padding passed in
    /// plus 2 is added, and the result is rounded up to a whole unit.
    /// </summary>
    private static double MerOszlopSzelesseget(string szoveg, double betumeret, FontWeight fontSuly, double teljesVizszintesPadding)
    {
        return Math.Ceiling((szoveg ?? string.Empty).Split('\n')
            .Max(sor => MerSzoveget(sor, betumeret, fontSuly))
            + teljesVizszintesPadding + 2);
    }

    private static double MerSzoveget(string szoveg, double betumeret, FontWeight fontSuly)
    {
        // Empty text measures as zero without creating a FormattedText.
        if (szoveg.Length == 0) return 0;

        // Uses the same font family as the document, so measured widths match the rendered ones.
        // Trailing whitespace is included so that a string of only non-breaking spaces still has a
        // width.
        var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, fontSuly, FontStretches.Normal);
        var format = new FormattedText(
            szoveg,
            PenzugyiErtekKezelo.KijelzesiKultura,
            FlowDirection.LeftToRight,
            typeface,
            betumeret,
            Brushes.Black,
            1);
        return format.WidthIncludingTrailingWhitespace;
    }

    private static Block KeszitOsszesitesTablat(SzamlaMegjelenitesiAdatok adatok, double szelesseg)
    {
        // The outer table has an empty spacer cell on the left and, on the right, a cell holding
        // the inner summary table. This keeps the summary pushed to the right edge.
        var tabla = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 11) };
        var fo = new TableRow();
        fo.Cells.Add(new TableCell());

        var blokkok = new Table { CellSpacing = 0 };
        var osszegek = new TableRowGroup();

        // One row for each VAT rate, followed by the bold grand total row.
        foreach (var sor in adatok.AfaOsszesitesek)
        {
            var s = new TableRow();
            s.Cells.Add(KeszitOsszesitoCellat(sor.AfaFelirat, TextAlignment.Left));
            s.Cells.Add(KeszitOsszesitoPenzCellat(sor.NettoOsszeg));
            s.Cells.Add(KeszitOsszesitoPenzCellat(sor.AfaOsszeg));
            s.Cells.Add(KeszitOsszesitoPenzCellat(sor.BruttoOsszeg));
            osszegek.Rows.Add(s);
        }

        var vegosszeg = new TableRow { FontWeight = FontWeights.Bold };
        vegosszeg.Cells.Add(KeszitOsszesitoCellat("Összesen:", TextAlignment.Left, FontWeights.Bold));
        vegosszeg.Cells.Add(KeszitOsszesitoPenzCellat(adatok.NettoVegosszeg, FontWeights.Bold));
        vegosszeg.Cells.Add(KeszitOsszesitoPenzCellat(adatok.AfaVegosszeg, FontWeights.Bold));
        vegosszeg.Cells.Add(KeszitOsszesitoPenzCellat(adatok.BruttoVegosszeg, FontWeights.Bold));
        osszegek.Rows.Add(vegosszeg);

        // The correction summary is used only when both the full modified gross amount and the
        // amount already paid are present.
        bool korrekcioOsszesitessel = adatok.KorrekcioTeljesBrutto.HasValue
            && adatok.KorrekcioKorabbanFizetett.HasValue;
        decimal kerekites;
        // Rounding is the payable amount minus the gross amount. The NAV view shows no rounding.
        // For corrections and for documents with an earlier payment, the payable amount is
        // recalculated by FizetesiSzabalyok from the gross and the payment mode. Otherwise the
        // stored payable amount is used. For example, a gross of 1234 and a payable amount of 1235
        // give a rounding of 1.
        if (adatok.NavAdatNezet)
        {
            kerekites = 0;
        }
        else if (korrekcioOsszesitessel)
        {
            decimal korrekcioTeljesBrutto = adatok.KorrekcioTeljesBrutto!.Value;
            osszegek.Rows.Add(KeszitKorrekciosOsszesitoSort("Módosított teljes bruttó:", korrekcioTeljesBrutto));
            kerekites = FizetesiSzabalyok.KiszamitFizetendoOsszeget(korrekcioTeljesBrutto, adatok.FizetesiMod) - korrekcioTeljesBrutto;
        }
        else if (adatok.KorabbanFizetettOsszeg.HasValue)
        {
            kerekites = FizetesiSzabalyok.KiszamitFizetendoOsszeget(
                adatok.BruttoVegosszeg, adatok.FizetesiMod) - adatok.BruttoVegosszeg;
        }
        else
        {
            kerekites = adatok.FizetendoOsszeg - adatok.BruttoVegosszeg;
        }
        // A zero rounding row is hidden, except in the correction summary, where it is always
        // shown.
        if (korrekcioOsszesitessel || kerekites != 0)
        {
            var kerekitesSor = new TableRow();
            var kerekitesCella = KeszitOsszesitoCellat("Kerekítés:", TextAlignment.Left,
                FontWeights.SemiBold);
            // The label spans three columns, so this row has only two cells. Its amount falls
            // under the gross column.
            kerekitesCella.ColumnSpan = 3;
            kerekitesSor.Cells.Add(kerekitesCella);
            kerekitesSor.Cells.Add(KeszitOsszesitoPenzCellat(kerekites, FontWeights.SemiBold));
            osszegek.Rows.Add(kerekitesSor);
        }

        if (korrekcioOsszesitessel)
        {
            osszegek.Rows.Add(KeszitKorrekciosOsszesitoSort("Korábban ténylegesen fizetett:",
                adatok.KorrekcioKorabbanFizetett!.Value));
        }
        // The paid-before row appears only once. The correction branch already added its own
        // version above.
        if (!korrekcioOsszesitessel && adatok.KorabbanFizetettOsszeg.HasValue)
        {
            osszegek.Rows.Add(KeszitKorrekciosOsszesitoSort("Korábban ténylegesen fizetett:",
                adatok.KorabbanFizetettOsszeg.Value));
        }

        const int OSZLOP_SZAM = 4;
        // The header rows are built after the body but added to the inner table first. This keeps
        // them out of the width and alignment pass below.
        var osszesitoFejlecCsoport = new TableRowGroup();
        var osszesitoFejlec = new TableRow();
        string[] fejlecek = { "Áfakulcs", "Nettó érték", "ÁFA érték", "Bruttó érték" };
        foreach (var fejlec in fejlecek)
        {
            osszesitoFejlec.Cells.Add(KeszitOsszesitoCellat(
                fejlec,
                fejlec == "Áfakulcs" ? TextAlignment.Left : TextAlignment.Right,
                FontWeights.Bold));
        }
        osszesitoFejlecCsoport.Rows.Add(osszesitoFejlec);

        double[] penzOszlopok = new double[3];
        for (int oszlop = 1; oszlop <= 3; oszlop++)
        {
            // Only four-cell rows contribute to the rate columns. The two-cell rows with a
            // spanning label are added to the gross column, column 3, so their amounts line up
            // with the gross values.
            var penzCellak = osszegek.Rows
                .Where(sor => sor.Cells.Count == OSZLOP_SZAM)
                .Select(sor => sor.Cells[oszlop]);
            if (oszlop == 3)
            {
                penzCellak = penzCellak.Concat(osszegek.Rows
                    .Where(sor => sor.Cells.Count == 2)
                    .Select(sor => sor.Cells[1]));
            }
            // Each money column is as wide as the larger of its bold header and its aligned
            // content. The alignment call also changes the cells at this point.
            penzOszlopok[oszlop - 1] = Math.Max(MerOszlopSzelesseget(fejlecek[oszlop], OsszesitoSorBetumeret,
                FontWeights.Bold, 10), IgazitPenzOszlopot(penzCellak));
        }

        // The summary block divides 0.825 of the width into 4.25 base units. The label column
        // takes 1.25 units and each money column takes at least 1. At 725.7 this gives a base of
        // 140.87 and a label column of 176.09. If the money columns stay at their minimum, the
        // spacer is 725.7 − 598.70 = 127.0.
        double penzOszlopAlap = szelesseg * 0.825 / 4.25;
        double osszesitoBaloBlokk = penzOszlopAlap * 1.25;
        double[] osszesitoJobbBlokk = penzOszlopok.Select(meret => Math.Max(meret, penzOszlopAlap)).ToArray();
        // When the money columns are very wide, the spacer shrinks to zero instead of going
        // negative.
        double baloHasabSzelesseg = Math.Max(0, szelesseg - osszesitoBaloBlokk - osszesitoJobbBlokk.Sum());
        tabla.Columns.Add(new TableColumn { Width = new GridLength(baloHasabSzelesseg) });
        tabla.Columns.Add(new TableColumn { Width = new GridLength(osszesitoBaloBlokk + osszesitoJobbBlokk.Sum()) });

        blokkok.Columns.Add(new TableColumn { Width = new GridLength(osszesitoBaloBlokk) });
        foreach (double meret in osszesitoJobbBlokk)
        {
            blokkok.Columns.Add(new TableColumn { Width = new GridLength(meret) });
        }

        blokkok.RowGroups.Add(osszesitoFejlecCsoport);
        blokkok.RowGroups.Add(osszegek);
        fo.Cells.Add(new TableCell(blokkok));
        var foCsoport = new TableRowGroup();
        foCsoport.Rows.Add(fo);
        tabla.RowGroups.Add(foCsoport);
        return tabla;
    }

    /// <summary>
    /// A two-cell row with a label spanning three columns and an amount in the gross column. It
    /// uses the same layout as the rounding row.
    /// </summary>
    private static TableRow KeszitKorrekciosOsszesitoSort(string felirat, decimal ertek)
    {
        var sor = new TableRow();
        var feliratCella = KeszitOsszesitoCellat(felirat, TextAlignment.Left);
        feliratCella.ColumnSpan = 3;
        sor.Cells.Add(feliratCella);
        sor.Cells.Add(KeszitOsszesitoPenzCellat(ertek));
        return sor;
    }

    private static Block KeszitFizetendoBlokkot(SzamlaMegjelenitesiAdatok adatok, double szelesseg)
    {
        var keret = new Section
        {
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(8),
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(0, 1.5, 0, 1.5)
        };

        var fizetendoTabla = new Table { CellSpacing = 0 };
        // The amount column is measured at the highlighted size with 10 units of padding, which
        // matches the cell's 5 + 5 padding. The label column gets the rest of the width minus 16,
        // which is the section's 8 + 8 padding, and never less than 1.
        double kiemeltSzamOszlopSzelesseg = MerPenzOszlopSzelesseget(
            adatok.FizetendoOsszeg, KiemeltVegosszegBetumeret, FontWeights.Bold);
        fizetendoTabla.Columns.Add(new TableColumn { Width = new GridLength(Math.Max(1, szelesseg - 16 - kiemeltSzamOszlopSzelesseg)) });
        fizetendoTabla.Columns.Add(new TableColumn { Width = new GridLength(kiemeltSzamOszlopSzelesseg) });
        var sor = new TableRow();
        // A negative payable amount switches the label to the one for an amount returned, instead
        // of an amount payable.
        sor.Cells.Add(KeszitOsszesitoCellat(adatok.FizetendoOsszeg < 0 ? "Visszajáró végösszeg:" : "Fizetendő végösszeg:", TextAlignment.Right, FontWeights.Bold, KiemeltVegosszegBetumeret, 3));
        sor.Cells.Add(KeszitOsszesitoPenzCellat(adatok.FizetendoOsszeg, FontWeights.Bold, KiemeltVegosszegBetumeret, 3));

        // The summary cell helper adds a bottom border, which is removed here. The section's own
        // top and bottom rules frame the block instead.
        foreach (var cella in sor.Cells.Cast<TableCell>())
        {
            cella.BorderThickness = new Thickness(0);
        }

        var csoport = new TableRowGroup();
        csoport.Rows.Add(sor);
        fizetendoTabla.RowGroups.Add(csoport);
        keret.Blocks.Add(fizetendoTabla);
        // The text form of the payable amount comes from MagyarOsszegSzoveg.Formaz and is
        // right-aligned under the figure.
        keret.Blocks.Add(new Paragraph(new Run("Azaz: " + MagyarOsszegSzoveg.Formaz(adatok.FizetendoOsszeg)))
        {
            Margin = new Thickness(5, 4, 5, 0),
            TextAlignment = TextAlignment.Right,
            FontSize = OsszesitoSorBetumeret
        });
        return keret;
    }

    /// <summary>
    /// The money text gets a " Ft" suffix and non-breaking spaces, so it never wraps. The suffix
    /// split in IgazitPenzOszlopot also depends on these spaces.
    /// </summary>
    private static TableCell KeszitOsszesitoPenzCellat(
        decimal ertek,
        FontWeight? fontSuly = null,
        double? betumeret = null,
        double fuggolegesPadding = 2)
        => KeszitOsszesitoCellat(NemTorheto(PenzugyiErtekKezelo.FormazMegjelenitesre(ertek) + " Ft"), TextAlignment.Right, fontSuly, betumeret, fuggolegesPadding);

    private static TableCell KeszitOsszesitoCellat(
        string szoveg,
        TextAlignment igazitas,
        FontWeight? fontSuly = null,
        double? betumeret = null,
        double fuggolegesPadding = 2)
    {
        // Null text becomes an empty run. The default size is OsszesitoSorBetumeret.
        var bekezdes = new Paragraph(new Run(szoveg ?? string.Empty))
        {
            Margin = new Thickness(0),
            TextAlignment = igazitas,
            FontSize = betumeret ?? OsszesitoSorBetumeret
        };
        // Without an explicit weight, the paragraph inherits the row's weight, such as bold in the
        // grand total row.
        if (fontSuly.HasValue)
        {
            bekezdes.FontWeight = fontSuly.Value;
        }

        return new TableCell(bekezdes)
        {
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(0, 0, 0, 0.5),
            Padding = new Thickness(5, fuggolegesPadding, 5, fuggolegesPadding)
        };
    }

    private static Table UjKetOszloposTabla()
    {
        var tabla = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 11) };
        tabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        tabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        return tabla;
    }

    private static TableCell KeszitInformaciosCellat(string cim, IEnumerable<string> sorok)
    {
        // A title in the secondary colour followed by one semi-bold paragraph per line. Null lines
        // become empty paragraphs.
        var belso = new Section { Margin = new Thickness(0), Padding = new Thickness(0) };
        belso.Blocks.Add(new Paragraph(new Run(cim))
        {
            Margin = new Thickness(0, 0, 0, 5),
            FontSize = 14.8,
            FontWeight = FontWeights.Bold,
            Foreground = MasodlagosSzoveg
        });

        // A cellák keretet kapnak; a belső szekció szolgál csak tartalmi csoportképzésre.
        foreach (var sor in sorok)
        {
            belso.Blocks.Add(new Paragraph(new Run(sor ?? ""))
            {
                Margin = new Thickness(0, 0, 0, 3),
                FontSize = 14.8,
                FontWeight = FontWeights.SemiBold
            });
        }

        return new TableCell(belso)
        {
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10)
        };
    }

    private static TableCell KeszitMetaCellat(string cim, string ertek)
    {
        var belso = new Section { Margin = new Thickness(0), Padding = new Thickness(0) };
        belso.Blocks.Add(new Paragraph(new Run(cim))
        {
            Margin = new Thickness(0, 0, 0, 3),
            FontSize = 13,
            Foreground = MasodlagosSzoveg
        });
        belso.Blocks.Add(new Paragraph(new Run(ertek ?? ""))
        {
            Margin = new Thickness(0),
            FontSize = 14.8,
            FontWeight = FontWeights.SemiBold
        });

        return new TableCell(belso)
        {
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8)
        };
    }

    /// <summary>
    /// Money cells for the item table. The text format matches the summary money cells, so
    /// IgazitPenzOszlopot splits both the same way.
    /// </summary>
    private static TableCell KeszitPenzCellat(
        decimal ertek,
        double? betumeret = null,
        FontWeight? fontSuly = null,
        double fuggolegesPadding = 4)
        => KeszitTablaCellat(NemTorheto(PenzugyiErtekKezelo.FormazMegjelenitesre(ertek) + " Ft"), TextAlignment.Right, false, betumeret, fontSuly, 5, fuggolegesPadding);

    private static TableCell KeszitTablaCellat(
        string szoveg,
        TextAlignment igazitas,
        bool fejlec = false,
        double? betumeret = null,
        FontWeight? fontSuly = null,
        double vizszintesPadding = 5,
        double fuggolegesPadding = 4)
    {
        // When no size is given, the header flag chooses between two defaults. That is the flag's
        // only effect.
        var bekezdes = new Paragraph(new Run(szoveg ?? ""))
        {
            Margin = new Thickness(0),
            TextAlignment = igazitas,
            FontSize = betumeret ?? (fejlec ? 10.3 : 10.6)
        };
        if (fontSuly.HasValue)
        {
            bekezdes.FontWeight = fontSuly.Value;
        }

        return new TableCell(bekezdes)
        {
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(vizszintesPadding, fuggolegesPadding, vizszintesPadding, fuggolegesPadding)
        };
    }

    private static string FormazMennyiseget(decimal mennyiseg, string me)
    {
        // Shows up to 28 decimal places with no trailing zeros and no grouping, so the quantity
        // itself contains no spaces.
        string mennyisegSzoveg = mennyiseg.ToString("0.############################", PenzugyiErtekKezelo.KijelzesiKultura);
        // A blank or null unit leaves only the number, with no space after it. In that case the
        // quantity alignment finds no suffix.
        string mertekegyseg = (me ?? "").Trim();
        return NemTorheto(string.IsNullOrEmpty(mertekegyseg)
            ? mennyisegSzoveg
            : mennyisegSzoveg + " " + mertekegyseg);
    }

    /// <summary>
    /// Replaces every ordinary space with a non-breaking space so the value stays on one line. Null
    /// becomes an empty string.
    /// </summary>
    private static string NemTorheto(string szoveg)
        => (szoveg ?? "").Replace(' ', '\u00A0');

    /// <summary>
    /// Null, empty or whitespace-only values are shown as a fixed placeholder, so a missing
    /// mandatory field is visible on the printout.
    /// </summary>
    private static string ErtekVagyHiany(string ertek)
        => string.IsNullOrWhiteSpace(ertek) ? "NINCS BEÁLLÍTVA" : ertek;

    /// <summary>
    /// NaN, infinite, zero or negative sizes fall back to the default passed in.
    /// </summary>
    private static double ErvenyesMeret(double ertek, double alapertelmezett)
        => double.IsNaN(ertek) || double.IsInfinity(ertek) || ertek <= 0 ? alapertelmezett : ertek;
}
