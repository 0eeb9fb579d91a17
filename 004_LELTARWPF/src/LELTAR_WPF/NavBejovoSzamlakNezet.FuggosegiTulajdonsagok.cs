/*
 * Declares the control's WPF dependency properties (read-only, attached and inherited), a few
 * small records used elsewhere in the class, and a check that runs before a product correction is
 * saved. The check first confirms that the database and the correction are still the control's
 * current instances. It then checks for a blocking reason, and finally validates the correction's
 * basis and source against the displayed item rows. Each failure throws InvalidOperationException.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using LELTAR.Import;
using LELTAR.NAV;
using LELTAR.Szamlazas;
using LELTAR.Shared;
using Microsoft.Win32;

namespace LELTAR_WPF;

public partial class NavBejovoSzamlakNezet : UserControl
{
    /// <summary>
    /// A null amount shows as "—". Any other value, zero included, goes through Ft.
    /// </summary>
    internal static string FtVagyKotojel(decimal? ertek) => ertek is { } x ? Ft(x) : "—";

    /// <summary>
    /// The entry with a null Id and an empty key stands for the "all partners" choice in the source
    /// filter.
    /// </summary>
    private static readonly ForrasSzuroElem MindenForras = new(null, "", "Összes partner");

    /// <summary>
    /// Read-only, so only code holding the key can set it through SetValue. The default is false.
    /// </summary>
    private static readonly DependencyPropertyKey MasodikSzintEgyezikPropertyKey = DependencyProperty.RegisterReadOnly("MasodikSzintEgyezik", typeof(bool), typeof(NavBejovoSzamlakNezet), new PropertyMetadata(false));
    public static readonly DependencyProperty MasodikSzintEgyezikProperty = MasodikSzintEgyezikPropertyKey.DependencyProperty;
    private static readonly DependencyPropertyKey AlsoTetelMasodikSzintSzinezesePropertyKey = DependencyProperty.RegisterAttachedReadOnly(
            "AlsoTetelMasodikSzintSzinezese",
            typeof(bool),
            typeof(NavBejovoSzamlakNezet),
            new PropertyMetadata(false));
    public static readonly DependencyProperty AlsoTetelMasodikSzintSzinezeseProperty = AlsoTetelMasodikSzintSzinezesePropertyKey.DependencyProperty;
    /// <summary>
    /// The validate callback accepts null or 0 to 28, the scale range of System.Decimal. For
    /// example, setting 29 or -1 throws ArgumentException, and the change callback does not run.
    /// </summary>
    public static readonly DependencyProperty KijelzesiTizedesjegyekProperty = DependencyProperty.RegisterAttached(
    "KijelzesiTizedesjegyek",
    typeof(int?),
    typeof(NavBejovoSzamlakNezet),
    new PropertyMetadata(null, OszlopPontossagValtozott),
    static value => value is null || (value is int many && many >= 0 && many <= 28));
    /// <summary>
    /// There is no validate callback, so any int is accepted. It shares the precision change
    /// callback with KijelzesiTizedesjegyek.
    /// </summary>
    public static readonly DependencyProperty MaximalisTizedesjegyekProperty = DependencyProperty.RegisterAttached(
    "MaximalisTizedesjegyek",
    typeof(int),
    typeof(NavBejovoSzamlakNezet),
    new PropertyMetadata(0, OszlopPontossagValtozott));
    /// <summary>
    /// Read-only attached property, writable only through its key. It defaults to 0.
    /// </summary>
    private static readonly DependencyPropertyKey KijelzesiTizedesFeliratPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
    "KijelzesiTizedesFelirat",
    typeof(int),
    typeof(NavBejovoSzamlakNezet),
    new PropertyMetadata(0));
    public static readonly DependencyProperty KijelzesiTizedesFeliratProperty = KijelzesiTizedesFeliratPropertyKey.DependencyProperty;

    public static readonly DependencyProperty KapcsoltSorKijelolveProperty = DependencyProperty.RegisterAttached(
            "KapcsoltSorKijelolve",
            typeof(bool),
            typeof(NavBejovoSzamlakNezet),
            new PropertyMetadata(false));
    /// <summary>
    /// Inherits makes a value set on an element flow down to its descendants unless they set their
    /// own.
    /// </summary>
    public static readonly DependencyProperty SavozottKijelolesProperty = DependencyProperty.RegisterAttached(
            "SavozottKijeloles",
            typeof(bool),
            typeof(NavBejovoSzamlakNezet),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Preconditions: javitas.Adatok.BevetelezesId and bevetelezesTetelForras must have values, or
    /// .Value throws InvalidOperationException.
    /// </summary>
    private void JavitasMenteseElottEllenoriz(DataSet db, TermekJavitas javitas)
    {
        // Reference identity, not content. A reloaded DataSet with equal data still fails.
        if (!ReferenceEquals(db, forras()) || !ReferenceEquals(javitas, termekJavitas))
        {
            throw new InvalidOperationException("Az adatbázis vagy a javítás időközben megváltozott.");
        }

        // A non-null string means saving is blocked, and that text becomes the exception message.
        if (JavitasMenteseAkadaly() is { } akadaly)
        {
            throw new InvalidOperationException(akadaly);
        }
        EllenorizJavitasAlapjat(javitas, BevetelezesListaKezelo.KeszitMetaadatot(db, javitas.Adatok.BevetelezesId!.Value));
        // OfType passes only NavBejovoTetelSor items from the list, so other item types are
        // skipped.
        EllenorizJavitasForrasat(db, javitas, bevetelezesTetelForras!.Value, tetelLista.Items.OfType<NavBejovoTetelSor>());
    }

    /// <summary>
    /// Value equality covers both the receipt id and the NAV key.
    /// </summary>
    private readonly record struct JavitasiPar(int BevetelezesId, string NavKulcs);

    private sealed class ElavultJavitasiPiszkozatKivetel() : InvalidOperationException("A számla vagy a bevételezés megváltozott a piszkozat mentése óta.");

    private sealed record NavAtveteliAllapot(
        DataSet Adatbazis,
        int BevetelezesId,
        DateTime Modositva,
        string NavKulcs,
        LELTAR.NAV.NavBejovoSzamla Szamla);

    /// <summary>
    /// Callers must pass grid. SortMemberPath falls back to the binding path when no sort member is
    /// given.
    /// </summary>
    private static void SzovegOszlopotHozzaad(string title, string path, string? sort = null, DataGrid grid = null!)
    {
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = title,
            Binding = new Binding(path),
            SortMemberPath = sort ?? path,
            Width = DataGridLength.Auto
        });
    }

    private sealed record ForrasSzuroElem(int? Id, string Kulcs, string Felirat, string? TeljesNev = null)
    {
        /// <summary>
        /// Recomputed from Felirat on each read, so it follows the label.
        /// </summary>
        public string KeresesiFelirat => TablaKeresesKezelo.PartnerNevKeresesiErteke(Felirat);
    }
    /// <summary>
    /// Numeric inputs are kept as raw text, and the VAT value is an untyped object.
    /// </summary>
    private sealed record SorBevitel(
        string Mennyiseg,
        string Netto,
        string EladasiAr,
        object Afa,
        string? Nev,
        string? Me);

    private sealed record NyitottSorSzerkeszto(
        BevetelezesSorSzerkesztoFelulet Panel,
        string ElofeltetelAkadaly,
        bool Betoltve,
        SorBevitel Eredeti);
}
