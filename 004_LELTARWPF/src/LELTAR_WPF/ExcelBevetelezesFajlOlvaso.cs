/*
 * Reads an Excel workbook into column names plus rows of cell text, and defines the bindable row
 * model used for an Excel-based goods receipt. Olvas loads every sheet, picks the sheet whose
 * early rows best match fields recognized by ExcelBevetelezesImportKezelo.FelismerCelMezot, uses
 * that row for column names, and turns the rows below it into string lists. The row model keeps
 * imported values beside the values of a linked inventory product. Its setters raise
 * PropertyChanged only on a real change, and also notify the computed properties that depend on
 * the changed value, so the shown name and item code switch sources when TermekId is set or
 * cleared.
 */
using System.Data;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ExcelDataReader;
using Microsoft.Win32;

namespace LELTAR_WPF
{
    /// <summary>
    /// One imported receipt row. The Leltar-prefixed fields hold data of the linked product, while
    /// the plain fields hold what came from the file.
    /// </summary>
    internal sealed class ExcelBevetelezesSorModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _termekNev = "";
        private string _cikkszam = "";
        private string _vonalkod = "";
        private string _mennyiseg = "";
        private string _nettoBeszerzesiAr = "";
        private string _afa = "";
        private string _ujBruttoEladasiAr = "";
        private string _mertekegyseg = "";
        private int? _termekId;
        private string _leltarTermekNev = "";
        private string _leltarCikkszam = "";
        private string _leltarAfa = "";
        private string _leltarMertekegyseg = "";
        private string _leltarVonalkodok = "";
        private string _korabbiNettoBeszerzesiAr = "";
        private string _jelenlegiBruttoEladasiAr = "";
        /// <summary>
        /// A fresh row starts with this state text, and with KeziAzonositasSzukseges reporting true
        /// until other code sets it.
        /// </summary>
        private string _allapot = "Nincs azonosítva";
        private bool _narancsKeret = true;
        private bool _kezzelKotott;
        private bool _termekKotesKezzelBontva;
        /// <summary>
        /// Extra barcodes kept apart from Vonalkod. When added through HozzaadFuggoVonalkodot or
        /// BeallitFuggoVonalkodokat they are normalized and non-empty.
        /// </summary>
        private readonly List<string> _fuggoVonalkodok = new List<string>();

        internal bool CikkszamTorzsbeAtveheto { get; set; } = true;

        internal System.Data.DataRow? SzerkesztesiSor { get; set; }
        internal string[]? SzerkesztesiPuffer { get; set; }
        internal LELTAR.Shared.BevetelezesCsomagAdatok? Csomag { get; set; }
        /// <summary>
        /// Recomputes the package split from Csomag's quantity, net unit price and piece count with
        /// CsomagBontas.Szamol. Csomag is dropped if the row's Mennyiseg or NettoBeszerzesiAr does
        /// not parse, or no longer equals the returned Item1 or Item2, so package data only
        /// survives while the row still matches that split.
        /// </summary>
        internal void EllenorizCsomagAlapokat()
        {
            if (Csomag is null) return;
            var ujCsomag = LELTAR.Szamlazas.CsomagBontas.Szamol(
                Csomag.Mennyiseg,
                Csomag.NettoEgysegar,
                Csomag.Darabszam);
            if (!ExcelBevetelezesImportKezelo.TryDecimal(
                    Mennyiseg,
                    out var sorMennyiseg) ||
                !ExcelBevetelezesImportKezelo.TryDecimal(
                    NettoBeszerzesiAr,
                    out var sorEgysegar) ||
                sorMennyiseg != ujCsomag.Item1 ||
                sorEgysegar != ujCsomag.Item2)
                Csomag = null;
        }

        internal int ForrasSor { get; set; }

        /// <summary>
        /// Only on an actual change, also notifies FelsoSorTermekNev, FelsoSorCikkszam and
        /// DirektAzonositott, the last of which reads this flag.
        /// </summary>
        internal bool KezzelKotott
        {
            get => _kezzelKotott;
            set
            {
                if (Beallit(ref _kezzelKotott, value, nameof(KezzelKotott)))
                {
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(FelsoSorTermekNev)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(FelsoSorCikkszam)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(DirektAzonositott)));
                }
            }
        }

        internal bool TermekKotesKezzelBontva
        {
            get => _termekKotesKezzelBontva;
            set => Beallit(ref _termekKotesKezzelBontva, value,
                nameof(TermekKotesKezzelBontva));
        }

        /// <summary>
        /// Also notifies both name views, which show this value while no product is linked.
        /// </summary>
        public string TermekNev
        {
            get => _termekNev;
            set
            {
                if (Beallit(ref _termekNev, value, nameof(TermekNev)))
                {
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(MegjelenitettTermekNev)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(FelsoSorTermekNev)));
                }
            }
        }
        public string Cikkszam
        {
            get => _cikkszam;
            set
            {
                if (Beallit(ref _cikkszam, value, nameof(Cikkszam)))
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(FelsoSorCikkszam)));
            }
        }
        /// <summary>
        /// Recomputed on every read by splitting the current Cikkszam with the shared helper.
        /// </summary>
        internal IReadOnlyList<string> BejovoCikkszamok =>
            LELTAR.Shared.TermekCikkszamKezelo.FeldarabolCikkszamListat(
                Cikkszam);
        public string Vonalkod
        {
            get => _vonalkod;
            set
            {
                if (Beallit(ref _vonalkod, value, nameof(Vonalkod)))
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(MegjelenitettVonalkodok)));
            }
        }
        internal IReadOnlyList<string> FuggoVonalkodok => _fuggoVonalkodok;
        /// <summary>
        /// Vonalkod entries come first, then pending ones, with the first occurrence kept
        /// case-insensitively. For example, Vonalkod "123; 456" plus pending "456" and "789" gives
        /// 123, 456, 789, if Normalizal leaves these codes unchanged.
        /// </summary>
        internal IReadOnlyList<string> MindenVonalkod =>
            FeldarabolVonalkodokat(Vonalkod)
                .Concat(_fuggoVonalkodok)
                .Select(LELTAR.Shared.VonalkodKezelo.Normalizal)
                .Where(kod => kod.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        public string MegjelenitettVonalkodok =>
            string.Join("; ", MindenVonalkod);

        /// <summary>
        /// Returns false, with no notification, when the code is empty after normalization or
        /// already present in Vonalkod or the pending list under a case-insensitive match.
        /// </summary>
        internal bool HozzaadFuggoVonalkodot(string vonalkod)
        {
            var kod = LELTAR.Shared.VonalkodKezelo.Normalizal(vonalkod);
            if (kod.Length == 0 || MindenVonalkod.Any(letezo =>
                string.Equals(letezo, kod, StringComparison.OrdinalIgnoreCase)))
                return false;

            _fuggoVonalkodok.Add(kod);
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                nameof(FuggoVonalkodok)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                nameof(MegjelenitettVonalkodok)));
            return true;
        }

        /// <summary>
        /// Replaces the whole pending list, treating null as empty and skipping codes already in
        /// Vonalkod. Both notifications fire even when the list ends up unchanged.
        /// </summary>
        internal void BeallitFuggoVonalkodokat(IEnumerable<string> vonalkodok)
        {
            _fuggoVonalkodok.Clear();
            foreach (var kod in (vonalkodok ?? Enumerable.Empty<string>())
                .Select(LELTAR.Shared.VonalkodKezelo.Normalizal)
                .Where(ertek => ertek.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!FeldarabolVonalkodokat(Vonalkod).Any(letezo =>
                    string.Equals(letezo, kod, StringComparison.OrdinalIgnoreCase)))
                    _fuggoVonalkodok.Add(kod);
            }
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                nameof(FuggoVonalkodok)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                nameof(MegjelenitettVonalkodok)));
        }
        public string Mennyiseg
        {
            get => _mennyiseg;
            set => Beallit(ref _mennyiseg, value, nameof(Mennyiseg));
        }
        public string NettoBeszerzesiAr
        {
            get => _nettoBeszerzesiAr;
            set => Beallit(ref _nettoBeszerzesiAr, value, nameof(NettoBeszerzesiAr));
        }
        public string Afa
        {
            get => _afa;
            set => Beallit(ref _afa, value, nameof(Afa));
        }
        public string UjBruttoEladasiAr
        {
            get => _ujBruttoEladasiAr;
            set => Beallit(ref _ujBruttoEladasiAr, value, nameof(UjBruttoEladasiAr));
        }
        /// <summary>
        /// Stored trimmed and lower-cased, with null as "", so assigning " DB " after "db" counts
        /// as no change and raises nothing.
        /// </summary>
        public string Mertekegyseg
        {
            get => _mertekegyseg;
            set => Beallit(ref _mertekegyseg, (value ?? "").Trim().ToLowerInvariant(),
                nameof(Mertekegyseg));
        }
        /// <summary>
        /// Setting or clearing this switches the shown name and item code between the Leltar values
        /// and the imported ones, so all of those views are notified.
        /// </summary>
        public int? TermekId
        {
            get => _termekId;
            internal set
            {
                if (Beallit(ref _termekId, value, nameof(TermekId)))
                {
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(MegjelenitettTermekNev)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(VanKotottTermek)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(FelsoSorTermekNev)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(FelsoSorCikkszam)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(DirektAzonositott)));
                }
            }
        }
        public string LeltarTermekNev
        {
            get => _leltarTermekNev;
            set
            {
                if (Beallit(ref _leltarTermekNev, value, nameof(LeltarTermekNev)))
                {
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(MegjelenitettTermekNev)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(FelsoSorTermekNev)));
                }
            }
        }
        public string LeltarCikkszam
        {
            get => _leltarCikkszam;
            internal set
            {
                if (Beallit(ref _leltarCikkszam, value, nameof(LeltarCikkszam)))
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(FelsoSorCikkszam)));
            }
        }
        public string LeltarAfa
        {
            get => _leltarAfa;
            internal set => Beallit(ref _leltarAfa, value, nameof(LeltarAfa));
        }
        public string LeltarMertekegyseg
        {
            get => _leltarMertekegyseg;
            // Normalized the same way as Mertekegyseg, so the two units compare directly.
            internal set => Beallit(ref _leltarMertekegyseg,
                (value ?? "").Trim().ToLowerInvariant(),
                nameof(LeltarMertekegyseg));
        }
        public string LeltarVonalkodok
        {
            get => _leltarVonalkodok;
            internal set => Beallit(ref _leltarVonalkodok, value ?? "",
                nameof(LeltarVonalkodok));
        }
        public string KorabbiNettoBeszerzesiAr
        {
            get => _korabbiNettoBeszerzesiAr;
            internal set => Beallit(ref _korabbiNettoBeszerzesiAr, value ?? "",
                nameof(KorabbiNettoBeszerzesiAr));
        }
        public bool VanKotottTermek => TermekId.HasValue;
        public bool ExcelImportSor => true;
        /// <summary>
        /// True only for a linked product whose link was not made by hand.
        /// </summary>
        public bool DirektAzonositott => TermekId.HasValue && !KezzelKotott;
        /// <summary>
        /// Shows the linked product's name when TermekId has a value, otherwise the imported one.
        /// Writes only reach TermekNev while unlinked; with a link they are ignored.
        /// </summary>
        public string FelsoSorTermekNev
        {
            get => TermekId.HasValue ? LeltarTermekNev : TermekNev;
            set
            {
                if (!TermekId.HasValue) TermekNev = value ?? "";
            }
        }
        public string FelsoSorCikkszam
        {
            get => TermekId.HasValue ? LeltarCikkszam : Cikkszam;
            // Same rule as FelsoSorTermekNev, applied to the item code.
            set
            {
                if (!TermekId.HasValue) Cikkszam = value ?? "";
            }
        }
        public string MegjelenitettTermekNev
        {
            get => TermekId.HasValue ? LeltarTermekNev : TermekNev;
            // Does nothing when the text equals what is already shown. A linked row writes
            // LeltarTermekNev, otherwise TermekNev is written and an extra notification is raised
            // for this property.
            set
            {
                var ertek = value ?? "";
                if (string.Equals(ertek, MegjelenitettTermekNev, StringComparison.Ordinal))
                    return;
                if (TermekId.HasValue) LeltarTermekNev = ertek;
                else
                {
                    TermekNev = ertek;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(
                        nameof(MegjelenitettTermekNev)));
                }
            }
        }
        public string JelenlegiBruttoEladasiAr
        {
            get => _jelenlegiBruttoEladasiAr;
            internal set => Beallit(ref _jelenlegiBruttoEladasiAr, value,
                nameof(JelenlegiBruttoEladasiAr));
        }
        public string Allapot { get => _allapot; internal set => Beallit(ref _allapot, value, nameof(Allapot)); }
        public bool KeziAzonositasSzukseges { get => _narancsKeret; internal set => Beallit(ref _narancsKeret, value, nameof(KeziAzonositasSzukseges)); }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Uses default equality for T and returns true only after storing a different value.
        /// Callers rely on this to raise dependent notifications only on real changes.
        /// </summary>
        private bool Beallit<T>(ref T mezo, T ertek, string nev)
        {
            if (EqualityComparer<T>.Default.Equals(mezo, ertek)) return false;
            mezo = ertek; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nev)); return true;
        }
        /// <summary>
        /// Accepts entries separated by ';' or line breaks. Blank and duplicate entries are dropped
        /// after normalization.
        /// </summary>
        private static IReadOnlyList<string> FeldarabolVonalkodokat(string vonalkodok)
            => (vonalkodok ?? "")
                .Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(LELTAR.Shared.VonalkodKezelo.Normalizal)
                .Where(kod => kod.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
    }
    internal static class ExcelBevetelezesFajlOlvaso
    {
        /// <summary>
        /// ExcelDataReader needs the code page encodings registered on .NET Core to read legacy
        /// .xls files, and this runs once before the first read.
        /// </summary>
        static ExcelBevetelezesFajlOlvaso()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        /// <summary>
        /// Throws FileNotFoundException for a blank path or missing file. Returns an empty result
        /// when no sheet has any non-blank cell.
        /// </summary>
        internal static ExcelBevetelezesForras Olvas(string fajlUt)
        {
            if (string.IsNullOrWhiteSpace(fajlUt) || !File.Exists(fajlUt))
            {
                throw new FileNotFoundException(
                    "A kiválasztott Excel-fájl nem található.", fajlUt);
            }

            // Csak olvasásban nyitjuk meg a fájlt, és osztott hozzáférést is engedünk,
            // így a munkafüzet közben más programban is nyitva maradhat.
            using var stream = File.Open(
                fajlUt,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            using var reader = ExcelReaderFactory.CreateReader(stream);
            // Header rows are not taken from the first row automatically; KeresFejlecSort scores
            // candidate rows instead.
            var ds = reader.AsDataSet(new ExcelDataSetConfiguration
            {
                ConfigureDataTable = _ => new ExcelDataReader.ExcelDataTableConfiguration
                {
                    UseHeaderRow = false
                }
            });

            DataTable? legjobb = null;
            int legjobbSor = -1;
            int legjobbPont = -1;
            foreach (var tabla in ds.Tables.Cast<DataTable>())
            {
                if (!VanAdat(tabla)) continue;
                var fejlecSor = KeresFejlecSort(tabla, out int pont);
                // The first sheet with data is always taken. Later sheets replace it only with a
                // strictly higher header score, so ties keep the earlier sheet.
                if (legjobb is null || pont > legjobbPont)
                {
                    legjobb = tabla;
                    legjobbSor = fejlecSor;
                    legjobbPont = pont;
                }
            }
            if (legjobb is null) return new ExcelBevetelezesForras();

            // Without an accepted header row, every row counts as data and columns are named by
            // position.
            int adatKezdo = legjobbSor >= 0 ? legjobbSor + 1 : 0;
            var eredmeny = new ExcelBevetelezesForras();
            for (int i = 0; i < legjobb.Columns.Count; i++)
            {
                var nev = legjobbSor >= 0
                    ? Cellaszoveg(legjobb.Rows[legjobbSor][i])
                    : "Oszlop " + (i + 1);
                // A blank header cell also gets the positional name, e.g. an empty third cell
                // becomes "Oszlop 3".
                if (string.IsNullOrWhiteSpace(nev)) nev = "Oszlop " + (i + 1);
                eredmeny.OszlopNevek.Add(nev.Trim());
            }
            for (int r = adatKezdo; r < legjobb.Rows.Count; r++)
            {
                var sor = new List<string>();
                bool vanErtek = false;
                for (int c = 0; c < legjobb.Columns.Count; c++)
                {
                    var ertek = Cellaszoveg(legjobb.Rows[r][c]);
                    sor.Add(ertek);
                    vanErtek |= !string.IsNullOrWhiteSpace(ertek);
                }
                // Rows whose cells are all blank are skipped. Each kept row has one entry per
                // column, matching OszlopNevek by index.
                if (vanErtek) eredmeny.Sorok.Add(sor);
            }
            return eredmeny;
        }

        /// <summary>
        /// True when the table has rows and columns and at least one cell has non-blank text.
        /// </summary>
        private static bool VanAdat(DataTable tabla)
            => tabla is { Rows.Count: > 0, Columns.Count: > 0 } &&
               tabla.Rows.Cast<DataRow>().Any(sor =>
                   sor.ItemArray.Any(ertek => !string.IsNullOrWhiteSpace(Cellaszoveg(ertek))));

        /// <summary>
        /// Scores each of the first 20 rows: distinct recognized fields, not counting Nincs or
        /// NemKell, plus 2 if TermekNev or Cikkszam is among them, plus 1 for Mennyiseg. A row with
        /// TermekNev and Mennyiseg scores 2+2+1=5. Ties keep the earlier row. A best score below 3
        /// returns -1, but the score itself is still reported for the sheet comparison.
        /// </summary>
        private static int KeresFejlecSort(DataTable tabla, out int legjobbPont)
        {
            int legjobb = -1;
            legjobbPont = 0;
            // Csak az első legfeljebb 20 sorban keresünk fejlécet.
            int vizsgaltSorok = Math.Min(tabla.Rows.Count, 20);
            for (int r = 0; r < vizsgaltSorok; r++)
            {
                // A set, so two columns mapping to the same field count once.
                var nemNullaMezok = new HashSet<ExcelBevetelezesMezo>();
                for (int c = 0; c < tabla.Columns.Count; c++)
                {
                    var mezo = ExcelBevetelezesImportKezelo.FelismerCelMezot(
                        Cellaszoveg(tabla.Rows[r][c]));
                    if (mezo is not ExcelBevetelezesMezo.Nincs and not ExcelBevetelezesMezo.NemKell)
                        nemNullaMezok.Add(mezo);
                }

                int pont = nemNullaMezok.Count;
                if (nemNullaMezok.Contains(ExcelBevetelezesMezo.TermekNev) ||
                    nemNullaMezok.Contains(ExcelBevetelezesMezo.Cikkszam))
                    pont += 2;
                if (nemNullaMezok.Contains(ExcelBevetelezesMezo.Mennyiseg)) pont += 1;
                if (pont <= legjobbPont) continue;
                legjobbPont = pont;
                legjobb = r;
            }
            // Túl alacsony pontszám esetén egyik sor sem számít fejlécnek.
            if (legjobbPont < 3) return -1;
            return legjobb;
        }

        /// <summary>
        /// Null and DBNull become "", and dates are written as yyyy.MM.dd. Other values use the
        /// current culture, so numbers carry the local decimal separator.
        /// </summary>
        private static string Cellaszoveg(object? ertek)
            => ertek is null || ertek == DBNull.Value ? ""
                : ertek is DateTime ido ? ido.ToString("yyyy.MM.dd", System.Globalization.CultureInfo.CurrentCulture)
                : System.Convert.ToString(ertek, System.Globalization.CultureInfo.CurrentCulture) ?? "";
    }
}
