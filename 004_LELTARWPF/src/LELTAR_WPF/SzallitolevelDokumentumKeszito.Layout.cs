/*
 * Builds a printable delivery-note FlowDocument from a SzallitolevelMegjelenitesiAdatok object.
 * Keszit is the only entry point: it checks the page size, then stacks the blocks top to bottom:
 * header, partner/status panel, optional remark, line-item table, totals and signature row. Each
 * block builder creates its own WPF Table or Section, and they all share the small cell and
 * formatting helpers at the end. Money is formatted with non-breaking spaces so an amount and its
 * "Ft" suffix stay on one line. The helpers keep no state, and each brush property returns a new
 * SolidColorBrush on every access.
 */
using LELTAR.Szamlazas;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace LELTAR_WPF;

internal static class SzallitolevelDokumentumKeszito
{
    /// <summary>
    /// Expression-bodied properties, so every read builds a fresh brush through UjEcset and no
    /// brush instance is shared between document elements.
    /// </summary>
    private static Brush Sotet => UjEcset(Color.FromRgb(46, 51, 47));
    private static Brush Arany => UjEcset(Color.FromRgb(215, 180, 92));
    private static Brush Halvany => UjEcset(Color.FromRgb(245, 239, 228));
    private static Brush RacsSzin => UjEcset(Color.FromRgb(184, 178, 165));

    private static Brush UjEcset(Color szin) => new SolidColorBrush(szin);

    /// <summary>
    /// Throws ArgumentNullException when adatok is null. A page size that is NaN, infinite, zero or
    /// negative falls back to the matching default through ErvenyesMeret.
    /// </summary>
    internal static FlowDocument Keszit(
        SzallitolevelMegjelenitesiAdatok adatok,
        double pageWidth = 793.7,
        double pageHeight = 1122.5)
    {
        if (adatok == null)
        {
            throw new System.ArgumentNullException(nameof(adatok));
        }

        // An infinite ColumnWidth keeps the FlowDocument in a single column, so it does not split
        // the page into several narrow columns.
        FlowDocument dokumentum = new()
        {
            PageWidth = ErvenyesMeret(pageWidth, 793.7),
            PageHeight = ErvenyesMeret(pageHeight, 1122.5),
            PagePadding = new Thickness(32),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10.5,
            Foreground = Brushes.Black
        };

        dokumentum.Blocks.Add(KeszitFejlecet(adatok));
        dokumentum.Blocks.Add(KeszitPartnerEsAllapotTablat(adatok));

        // The remark block appears only when Megjegyzes has visible text, so a remark of only
        // spaces adds nothing.
        if (!string.IsNullOrWhiteSpace(adatok.Megjegyzes))
        {
            dokumentum.Blocks.Add(KeszitMegjegyzesBlokkot(adatok.Megjegyzes!));
        }

        // The order of these Add calls is the printed order from top to bottom, so moving one
        // moves that block on the page.
        dokumentum.Blocks.Add(KeszitTetelTablat(adatok.Tetelek));
        dokumentum.Blocks.Add(KeszitOsszesitesTablat(adatok));
        dokumentum.Blocks.Add(KeszitAlairasTablat());

        return dokumentum;
    }

    /// <summary>
    /// Makes a one-row, two-cell dark banner in a 3:2 width ratio: the title and identifier on the
    /// left and the status label on the right.
    /// </summary>
    private static Block KeszitFejlecet(SzallitolevelMegjelenitesiAdatok adatok)
    {
        Table fejlec = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 12)
        };

        fejlec.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        fejlec.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });

        TableRowGroup csoport = new();
        TableRow sor = new();

        Paragraph cimParagraph = new()
        {
            Margin = new Thickness(0),
            FontSize = 27,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White
        };
        // The identifier follows the title on the same line, after two spaces, in a smaller font
        // and accent colour.
        cimParagraph.Inlines.Add(adatok.DokumentumCim);
        cimParagraph.Inlines.Add(new Run("  " + adatok.AzonositoFelirat)
        {
            FontSize = 19,
            Foreground = Arany
        });

        // Border and background use the same brush, so the one-unit border blends into the fill
        // instead of showing a line between the two cells.
        TableCell cimCella = new(cimParagraph)
        {
            Background = Sotet,
            Padding = new Thickness(14, 10, 14, 10),
            BorderBrush = Sotet,
            BorderThickness = new Thickness(1)
        };

        Paragraph allapotParagraph = new()
        {
            Margin = new Thickness(0),
            TextAlignment = TextAlignment.Right,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White
        };
        allapotParagraph.Inlines.Add(adatok.AllapotFelirat);

        // Its top padding is 3 units larger than the title cell's, which pushes the smaller status
        // text further down inside the banner.
        TableCell allapotCella = new(allapotParagraph)
        {
            Background = Sotet,
            Padding = new Thickness(14, 13, 14, 10),
            BorderBrush = Sotet,
            BorderThickness = new Thickness(1)
        };

        sor.Cells.Add(cimCella);
        sor.Cells.Add(allapotCella);
        csoport.Rows.Add(sor);
        fejlec.RowGroups.Add(csoport);
        return fejlec;
    }

    /// <summary>
    /// Makes two equal columns. The left shows the receiving partner and the right shows either the
    /// issuer or status details. Neither cell can come out empty, because each list gets a fallback
    /// line.
    /// </summary>
    private static Block KeszitPartnerEsAllapotTablat(SzallitolevelMegjelenitesiAdatok adatok)
    {
        Table tabla = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 12)
        };

        tabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        tabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

        TableRowGroup csoport = new();
        TableRow sor = new();

        // The first partner line is always there: the name, or a placeholder text when the name is
        // null or whitespace. Address and tax number are added only when present.
        List<string> partnerSorok = new()
        {
            string.IsNullOrWhiteSpace(adatok.PartnerNev) ? "Nincs partner kiválasztva" : adatok.PartnerNev!
        };

        if (!string.IsNullOrWhiteSpace(adatok.PartnerCim))
        {
            partnerSorok.Add(adatok.PartnerCim!);
        }

        if (!string.IsNullOrWhiteSpace(adatok.PartnerAdoszam))
        {
            partnerSorok.Add("Adószám: " + adatok.PartnerAdoszam);
        }

        TableCell partnerCella = KeszitInformaciosCellat("Átvevő / partner", partnerSorok);

        List<string> allapotSorok = new();
        string allapotCim = "Állapot";

        // When an issuer is set, the right cell's heading changes to the issuer title and starts
        // with the issuer's name, address and a tax number joined from three parts with hyphens.
        // Without an issuer the heading stays "Állapot".
        SzamlaKibocsatoAdatok? kibocsato = adatok.Kibocsato;
        if (kibocsato != null)
        {
            allapotCim = "Átadó / kibocsátó";
            allapotSorok.Add(kibocsato.Nev);
            allapotSorok.Add($"{kibocsato.Iranyitoszam} {kibocsato.Varos}, {kibocsato.Cim}");
            allapotSorok.Add($"Adószám: {kibocsato.Adoszam.Torzsszam}-{kibocsato.Adoszam.AfaKod}-{kibocsato.Adoszam.MegyeKod}");
        }

        if (adatok.Letrehozva.HasValue)
        {
            // The custom format puts literal colons between the four-digit year, the two-digit
            // month and the two-digit day.
            allapotSorok.Add("Létrehozva: " + adatok.Letrehozva.Value.ToString("yyyy':'MM':'dd"));
        }

        if (adatok.Lezarva.HasValue)
        {
            allapotSorok.Add("Lezárva: " + adatok.Lezarva.Value.ToString("yyyy':'MM':'dd"));
        }

        // The related document text is added only when VanKapcsolodoBizonylat is true. The text
        // itself is used as given, without a null or empty check here.
        if (adatok.VanKapcsolodoBizonylat)
        {
            allapotSorok.Add("Kapcsolódó bizonylat: " + adatok.KapcsolodoBizonylatFelirat);
        }

        if (adatok.EredetiSzallitolevelId.HasValue)
        {
            allapotSorok.Add("Eredeti szállítólevél: #" + adatok.EredetiSzallitolevelId.Value.ToString());
        }

        if (!string.IsNullOrWhiteSpace(adatok.AllapotMagyarazat))
        {
            allapotSorok.Add(adatok.AllapotMagyarazat!);
        }

        // If no issuer, date, link, original id or explanation added a line, the status label is
        // shown so the cell is not left with just a heading.
        if (allapotSorok.Count == 0)
        {
            allapotSorok.Add(adatok.AllapotFelirat);
        }

        TableCell allapotCella = KeszitInformaciosCellat(allapotCim, allapotSorok);
        sor.Cells.Add(partnerCella);
        sor.Cells.Add(allapotCella);
        csoport.Rows.Add(sor);
        tabla.RowGroups.Add(csoport);
        return tabla;
    }

    /// <summary>
    /// Wraps a bold heading and one paragraph per line in a light, bordered cell. A null entry in
    /// sorok is shown as an empty paragraph rather than causing an error.
    /// </summary>
    private static TableCell KeszitInformaciosCellat(string cim, IEnumerable<string> sorok)
    {
        Section section = new()
        {
            Margin = new Thickness(0),
            Padding = new Thickness(0)
        };

        Paragraph cimParagraph = new(new Run(cim))
        {
            Margin = new Thickness(0, 0, 0, 5),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(95, 83, 59))
        };
        section.Blocks.Add(cimParagraph);

        foreach (string sorSzoveg in sorok)
        {
            section.Blocks.Add(new Paragraph(new Run(sorSzoveg ?? ""))
            {
                Margin = new Thickness(0, 0, 0, 3),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold
            });
        }

        return new TableCell(section)
        {
            Background = Halvany,
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10)
        };
    }

    /// <summary>
    /// The remark is drawn as a bordered, lightly tinted Section with a fixed "Megjegyzés" heading
    /// above the text. Keszit calls this only when the text is not blank.
    /// </summary>
    private static Block KeszitMegjegyzesBlokkot(string megjegyzes)
    {
        Section section = new()
        {
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromRgb(252, 250, 245)),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 12)
        };

        section.Blocks.Add(new Paragraph(new Run("Megjegyzés"))
        {
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4)
        });

        section.Blocks.Add(new Paragraph(new Run(megjegyzes))
        {
            Margin = new Thickness(0)
        });

        return section;
    }

    /// <summary>
    /// Makes the item table with a dark header row and one body row per item. The column weights,
    /// the header labels and the cells added per row each number nine, and they are matched by
    /// position, so a column added or removed must be changed in all three.
    /// </summary>
    private static Block KeszitTetelTablat(IList<SzallitolevelMegjelenitoTetel> tetelek)
    {
        Table tabla = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 12)
        };

        // Star weights, so each column gets its weight divided by the total. The product name at
        // 2.10 of 10.15 gets about a fifth of the width.
        double[] oszlopSulyok =
        {
            0.90,  // Cikkszám
            2.10,  // Termék
            0.92,  // Mennyiség
            0.54,  // ÁFA
            0.94,  // Nettó egységár
            0.97,  // Bruttó egységár
            0.94,  // Nettó érték
            0.84,  // ÁFA érték
            1.00   // Bruttó érték
        };

        foreach (double suly in oszlopSulyok)
        {
            tabla.Columns.Add(new TableColumn { Width = new GridLength(suly, GridUnitType.Star) });
        }

        TableRowGroup fejlec = new();
        TableRow fejlecSor = new()
        {
            Background = Sotet,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            FontSize = 11.5
        };

        string[] fejlecek =
        {
            "Cikkszám",
            "Termék",
            "Mennyiség",
            "ÁFA",
            "Nettó egységár",
            "Bruttó egységár",
            "Nettó érték",
            "ÁFA érték",
            "Bruttó érték"
        };

        foreach (string felirat in fejlecek)
        {
            fejlecSor.Cells.Add(KeszitTablaCellat(felirat, TextAlignment.Center, felkover: true));
        }

        fejlec.Rows.Add(fejlecSor);
        tabla.RowGroups.Add(fejlec);

        TableRowGroup torzs = new();
        // A null or empty list gives a single placeholder row whose one cell spans all nine
        // columns, so the grid lines stay complete.
        if (tetelek == null || tetelek.Count == 0)
        {
            TableRow uresSor = new();
            TableCell uresCella = KeszitTablaCellat("A szállítólevél még nem tartalmaz tételt.", TextAlignment.Center);
            uresCella.ColumnSpan = fejlecek.Length;
            uresCella.Padding = new Thickness(8, 18, 8, 18);
            uresSor.Cells.Add(uresCella);
            torzs.Rows.Add(uresSor);
        }
        else
        {
            foreach (SzallitolevelMegjelenitoTetel tetel in tetelek)
            {
                TableRow sor = new()
                {
                    FontSize = 12.5
                };
                sor.Cells.Add(KeszitTablaCellat(tetel.Cikkszam, TextAlignment.Left));
                sor.Cells.Add(KeszitTablaCellat(tetel.TermekNev, TextAlignment.Left));
                // Quantity and unit are joined by FormazMennyiseget. The remaining money columns
                // use the non-breaking currency format, and the last cell may add a payment-status
                // line.
                sor.Cells.Add(KeszitTablaCellat(FormazMennyiseget(tetel.Mennyiseg, tetel.Me), TextAlignment.Right));
                sor.Cells.Add(KeszitTablaCellat(tetel.AfaFelirat, TextAlignment.Right));
                sor.Cells.Add(KeszitPenzCellat(tetel.NettoEgysegar));
                sor.Cells.Add(KeszitPenzCellat(tetel.BruttoEgysegar));
                sor.Cells.Add(KeszitPenzCellat(tetel.NettoSorOsszeg));
                sor.Cells.Add(KeszitPenzCellat(tetel.AfaSorOsszeg));
                sor.Cells.Add(KeszitTetelBruttoErtekCellat(tetel));
                torzs.Rows.Add(sor);
            }
        }

        tabla.RowGroups.Add(torzs);
        return tabla;
    }

    /// <summary>
    /// Makes a two-cell row: an optional per-rate VAT breakdown on the left (3 parts of the width)
    /// and the totals on the right (2 parts). A4OsszesitoSzabaly decides both whether the breakdown
    /// is shown and how the net and VAT total labels read.
    /// </summary>
    private static Block KeszitOsszesitesTablat(SzallitolevelMegjelenitesiAdatok adatok)
    {
        int afaSavokSzama = adatok.AfaOsszesitesek.Count;
        bool afaTablaKell = A4OsszesitoSzabaly.KellKulcsonkentiAfaTabla(afaSavokSzama);
        // The single rate label is read only when exactly one VAT band exists, so the [0] index
        // never runs on an empty list. With zero or several bands an empty string is passed on.
        string egyetlenAfaFelirat = afaSavokSzama == 1 ? adatok.AfaOsszesitesek[0].AfaFelirat : "";

        Table osszesitoTabla = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 16)
        };
        osszesitoTabla.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        osszesitoTabla.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });

        TableRowGroup csoport = new();
        TableRow sor = new();

        // Whether or not the breakdown is needed, the left cell is always added (empty if not
        // needed), which keeps the totals in the right-hand column.
        if (afaTablaKell)
        {
            Table afaTabla = new() { CellSpacing = 0 };
            afaTabla.Columns.Add(new TableColumn { Width = new GridLength(0.70, GridUnitType.Star) });
            afaTabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            afaTabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            afaTabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

            TableRowGroup afaCsoport = new();
            TableRow fejlec = new()
            {
                Background = Halvany,
                FontWeight = FontWeights.Bold
            };
            foreach (string felirat in new[] { "ÁFA", "Nettó", "ÁFA összege", "Bruttó" })
            {
                fejlec.Cells.Add(KeszitTablaCellat(felirat, TextAlignment.Center, felkover: true));
            }

            afaCsoport.Rows.Add(fejlec);
            // Each summary entry becomes one row: rate label, then net, VAT and gross amounts,
            // with no extra sorting or merging done here.
            foreach (SzallitolevelMegjelenitoAfaOsszesites afaSor in adatok.AfaOsszesitesek)
            {
                TableRow adat = new();
                adat.Cells.Add(KeszitTablaCellat(afaSor.AfaFelirat, TextAlignment.Right));
                adat.Cells.Add(KeszitPenzCellat(afaSor.NettoOsszeg));
                adat.Cells.Add(KeszitPenzCellat(afaSor.AfaOsszeg));
                adat.Cells.Add(KeszitPenzCellat(afaSor.BruttoOsszeg));
                afaCsoport.Rows.Add(adat);
            }

            afaTabla.RowGroups.Add(afaCsoport);
            sor.Cells.Add(new TableCell(afaTabla) { Padding = new Thickness(0, 0, 10, 0) });
        }
        else
        {
            sor.Cells.Add(new TableCell());
        }

        // Totals are stacked as net, VAT, an optional debt line, then the highlighted gross total
        // last.
        Table ertekTabla = new() { CellSpacing = 0 };
        ertekTabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        ertekTabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        TableRowGroup ertekCsoport = new();

        HozzaadVegosszegSort(
            ertekCsoport,
            A4OsszesitoSzabaly.VegosszegFelirat("Nettó végösszeg", afaSavokSzama, egyetlenAfaFelirat),
            adatok.NettoVegosszeg,
            kiemelt: false);

        HozzaadVegosszegSort(
            ertekCsoport,
            A4OsszesitoSzabaly.VegosszegFelirat("ÁFA összesen", afaSavokSzama, egyetlenAfaFelirat),
            adatok.AfaVegosszeg,
            kiemelt: false);

        HozzaadTartozasSort(ertekCsoport, adatok);

        HozzaadVegosszegSort(
            ertekCsoport,
            "Bruttó végösszeg",
            adatok.BruttoVegosszeg,
            kiemelt: true);

        ertekTabla.RowGroups.Add(ertekCsoport);
        sor.Cells.Add(new TableCell(ertekTabla) { Padding = new Thickness(10, 0, 0, 0) });
        csoport.Rows.Add(sor);
        osszesitoTabla.RowGroups.Add(csoport);
        return osszesitoTabla;
    }

    /// <summary>
    /// Adds nothing for a closed note (Lezart). When payment status is known, it adds a plain
    /// "Tartozás" row. When it is unknown, it adds a marked row as described below.
    /// </summary>
    private static void HozzaadTartozasSort(TableRowGroup csoport, SzallitolevelMegjelenitesiAdatok adatok)
    {
        if (adatok.Lezart)
        {
            return;
        }

        if (!adatok.FizetettsegIsmeretlen)
        {
            HozzaadVegosszegSort(csoport, "Tartozás", adatok.Tartozas, kiemelt: false);
            return;
        }

        TableRow sor = new()
        {
            Background = Halvany,
            Foreground = Brushes.Black,
            FontWeight = FontWeights.SemiBold,
            FontSize = 11
        };
        // With unknown payment, a zero debt is shown as the word "ismeretlen". Any other amount is
        // labelled as known debt and gets an asterisk, for example 5000 becomes the formatted
        // amount followed by "Ft*".
        string felirat = adatok.Tartozas == 0m ? "Tartozás" : "Ismert tartozás";
        string ertek = adatok.Tartozas == 0m ? "ismeretlen" : FormazNemToretoPenzErteket(adatok.Tartozas) + "*";
        sor.Cells.Add(KeszitTablaCellat(felirat, TextAlignment.Left, felkover: true));
        sor.Cells.Add(KeszitTablaCellat(ertek, TextAlignment.Right, felkover: true));
        csoport.Rows.Add(sor);

        // The footnote explaining the asterisk is added only for a positive debt, and it spans
        // both columns of the totals table.
        if (adatok.Tartozas > 0m)
        {
            TableRow jeloles = new()
            {
                Background = Halvany,
                Foreground = Brushes.Black,
                FontSize = 9
            };
            TableCell jelolesCella = KeszitTablaCellat("* További tételek fizetettsége ismeretlen.", TextAlignment.Left);
            jelolesCella.ColumnSpan = 2;
            jeloles.Cells.Add(jelolesCella);
            csoport.Rows.Add(jeloles);
        }
    }

    /// <summary>
    /// The highlighted variant (used for the gross total) gets the dark background, white bold text
    /// at size 14. The others get the light background, semibold text at size 11. The amount cell
    /// is always bold.
    /// </summary>
    private static void HozzaadVegosszegSort(TableRowGroup csoport, string felirat, decimal osszeg, bool kiemelt)
    {
        TableRow sor = new()
        {
            Background = kiemelt ? Sotet : Halvany,
            Foreground = kiemelt ? Brushes.White : Brushes.Black,
            FontWeight = kiemelt ? FontWeights.Bold : FontWeights.SemiBold,
            FontSize = kiemelt ? 14 : 11
        };

        sor.Cells.Add(KeszitTablaCellat(felirat, TextAlignment.Left, felkover: true));
        sor.Cells.Add(KeszitPenzCellat(osszeg, true));
        csoport.Rows.Add(sor);
    }

    /// <summary>
    /// Three columns at 1 : 0.25 : 1, so the two signature areas are equal and an empty middle cell
    /// keeps them apart.
    /// </summary>
    private static Block KeszitAlairasTablat()
    {
        Table tabla = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 28, 0, 0)
        };

        tabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        tabla.Columns.Add(new TableColumn { Width = new GridLength(0.25, GridUnitType.Star) });
        tabla.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

        TableRowGroup csoport = new();
        TableRow sor = new();

        sor.Cells.Add(KeszitAlairasCellat("Átadó aláírása"));
        sor.Cells.Add(new TableCell(new Paragraph()));
        sor.Cells.Add(KeszitAlairasCellat("Átvevő aláírása"));

        csoport.Rows.Add(sor);
        tabla.RowGroups.Add(csoport);
        return tabla;
    }

    /// <summary>
    /// The signature line is the paragraph's top border. The 22-unit top padding leaves room to
    /// sign above the label, and the side padding keeps the line shorter than the column.
    /// </summary>
    private static TableCell KeszitAlairasCellat(string felirat)
    {
        Paragraph paragraph = new()
        {
            Margin = new Thickness(0),
            Padding = new Thickness(0, 22, 0, 0),
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0, 1, 0, 0),
            TextAlignment = TextAlignment.Center
        };
        paragraph.Inlines.Add(felirat);

        return new TableCell(paragraph)
        {
            Padding = new Thickness(18, 0, 18, 0)
        };
    }

    /// <summary>
    /// The format keeps up to 28 decimal places but drops trailing zeros, so 12.500 gives "12.5"
    /// (with the display culture's decimal separator). A non-blank unit is trimmed and joined with
    /// a non-breaking space, for example 3 and " db " give "3 db".
    /// </summary>
    private static string FormazMennyiseget(decimal mennyiseg, string? mertekegyseg)
    {
        string mennyisegSzoveg = mennyiseg.ToString("0.############################", LELTAR.Shared.PenzugyiErtekKezelo.KijelzesiKultura);
        string me = (mertekegyseg ?? "").Trim();
        return string.IsNullOrWhiteSpace(me) ? mennyisegSzoveg : $"{mennyisegSzoveg}\u00A0{me}";
    }

    /// <summary>
    /// A fizetettségi jelzést alá tesszük, így a bruttó nem keveredik a fizetéssel.
    /// </summary>
    private static TableCell KeszitTetelBruttoErtekCellat(SzallitolevelMegjelenitoTetel tetel)
    {
        // Both lines sit in one right-aligned paragraph, so the status appears directly under the
        // amount in the same cell.
        Paragraph paragraph = new()
        {
            Margin = new Thickness(0),
            TextAlignment = TextAlignment.Right,
            FontSize = 12.5
        };

        paragraph.Inlines.Add(new Run(FormazNemToretoPenzErteket(tetel.BruttoSorOsszeg))
        {
            FontWeight = FontWeights.SemiBold
        });

        // The status is shown only when it is not blank and is not "Ismeretlen" (in any letter
        // case), so unknown status adds no second line.
        string statusz = (tetel.FizetettsegFelirat ?? "").Trim();
        if (statusz.Length > 0 && !string.Equals(statusz, "Ismeretlen", System.StringComparison.OrdinalIgnoreCase))
        {
            paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(new Run(statusz)
            {
                FontSize = 11.5,
                FontWeight = FontWeights.Bold
            });
        }

        return new TableCell(paragraph)
        {
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(4, 5, 4, 5)
        };
    }

    /// <summary>
    /// kiemelt is passed on as KeszitTablaCellat's bold flag, so highlighted amounts are bold and
    /// the rest use normal weight.
    /// </summary>
    private static TableCell KeszitPenzCellat(decimal ertek, bool kiemelt = false)
    {
        return KeszitTablaCellat(
            FormazNemToretoPenzErteket(ertek),
            TextAlignment.Right,
            kiemelt);
    }

    /// <summary>
    /// Every ordinary space from the shared formatter becomes a non-breaking space, and "Ft" is
    /// joined the same way. If the formatter returns "1 234", the result is "1 234 Ft", with no
    /// break points inside it.
    /// </summary>
    private static string FormazNemToretoPenzErteket(decimal ertek)
    {
        return LELTAR.Shared.PenzugyiErtekKezelo.FormazMegjelenitesre(ertek).Replace(' ', '\u00A0') + "\u00A0Ft";
    }

    /// <summary>
    /// The basic bordered cell used by most tables. A null text becomes an empty Run, and the
    /// 0.5-unit border on every cell forms the table's grid lines.
    /// </summary>
    private static TableCell KeszitTablaCellat(string szoveg, TextAlignment igazitas, bool felkover = false)
    {
        Paragraph paragraph = new(new Run(szoveg ?? ""))
        {
            Margin = new Thickness(0),
            TextAlignment = igazitas,
            FontWeight = felkover ? FontWeights.Bold : FontWeights.Normal
        };

        return new TableCell(paragraph)
        {
            BorderBrush = RacsSzin,
            BorderThickness = new Thickness(0.5),
            Padding = new Thickness(4, 5, 4, 5)
        };
    }

    /// <summary>
    /// Returns the fallback for NaN, either infinity, zero or any negative value, and otherwise
    /// returns the value unchanged. For example, -5 gives the default and 800 stays 800.
    /// </summary>
    private static double ErvenyesMeret(double ertek, double alapertelmezett)
    {
        if (double.IsNaN(ertek) || double.IsInfinity(ertek) || ertek <= 0)
        {
            return alapertelmezett;
        }

        return ertek;
    }
}
