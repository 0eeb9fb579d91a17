/*
 * Holds the data-grid appearance settings as hex color strings and numeric sizes, groups a fixed
 * number of such styles with a selected index, and reads and writes that group as JSON. Loading
 * goes through LeltarDataGridStilusTarolo.Betolt. It accepts either a collection object or a
 * single bare style object, and wraps a bare style into a collection. Both paths end in the
 * collection's TryEllenorizEsNormalizal, which walks every style, rewrites its colors into
 * #AARRGGBB form and checks its sizes against fixed ranges. Validation changes the object it runs
 * on and stops at the first bad value, reporting through an out message rather than throwing.
 * Saving validates a deep copy made with Masolat and then writes through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LELTAR_WPF
{
    /// <summary>
    /// One complete appearance style. Every property is public with a setter so System.Text.Json
    /// can fill it, and a property absent from the JSON keeps the initializer shown here. Colors
    /// stay as entered until TryEllenorizEsNormalizal rewrites them into canonical form.
    /// </summary>
    internal sealed class LeltarDataGridStilusBeallitasok
    {
        /// <summary>
        /// Colors accept #RRGGBB or #AARRGGBB, as handled by TryNormalizalSzin. The defaults are
        /// already in the eight-digit uppercase form that normalization produces.
        /// </summary>
        public string CellaHatter { get; set; } = "#55FFFFFF";
        public string CellaKeret { get; set; } = "#FFAACC00";
        public string SzerkesztettCellaHatter { get; set; } = "#FFF3D58A";
        public string SzerkesztettCellaKeret { get; set; } = "#FF8A5B00";
        /// <summary>
        /// MigralRegiTablaSzovegeket overwrites the three row text colors and the two header text
        /// colors from UiSzinek whenever the matching group exists. In that case a change made only
        /// to these properties does not survive validation.
        /// </summary>
        public string NormalSorSzoveg { get; set; } = "#FF20252A";
        public string NormalSorFelso { get; set; } = "#2200AAFF";
        public string NormalSorAlso { get; set; } = "#2200AA00";
        public string EgerAlattiSorSzoveg { get; set; } = "#FF20252A";
        public string EgerAlattiSorFelso { get; set; } = "#AAFFFF00";
        public string EgerAlattiSorAlso { get; set; } = "#FF0000FF";
        public string KijeloltSorSzoveg { get; set; } = "#FFFFFFFF";
        public string KijeloltSorFelso { get; set; } = "#FF003333";
        public string KijeloltSorAlso { get; set; } = "#FFD52B00";
        public string FejlecSzoveg { get; set; } = "#FF20252A";
        public string FejlecFelso { get; set; } = "#FF44AA00";
        public string FejlecAlso { get; set; } = "#FF448844";
        public string FejlecEgerAlattiSzoveg { get; set; } = "#FF20252A";
        public string FejlecEgerAlattiFelso { get; set; } = "#FF44AA00";
        public string FejlecEgerAlattiAlso { get; set; } = "#FFFFFFE0";
        public string FejlecRendezettKiemeles { get; set; } = "#66FFFFFF";
        public string FejlecKeretFelso { get; set; } = "#FFAA8800";
        public string FejlecKeretAlso { get; set; } = "#FFBB9944";
        public string RacsHatter { get; set; } = "#FF33AA33";
        public string RacsKeret { get; set; } = "#FF228822";
        public string NavFelismertForrasHatter { get; set; } = "#FFB9E4E8";
        public string NavFelismertForrasSzoveg { get; set; } = "#FF123C40";
        public string NavBevetelezesKapcsolatHatter { get; set; } = "#FFFF8C00";
        public string NavMasodikSzintKapcsolatHatter { get; set; } = "#FF8FD88B";
        public string NavNyitottBevetelezesHatter { get; set; } = "#FFF6C5DE";
        public string NavKulonlegesSzamlaHatter { get; set; } = "#FFFFD08A";
        public string NavNyitottBevetelezesSzoveg { get; set; } = "#FF402035";
        public string NavKulonlegesSzamlaSzoveg { get; set; } = "#FF402035";

        /// <summary>
        /// The JSON key differs from the property name, so saved files carry
        /// NavTetelCikkszamEgyezesHatter. Changing the attribute would make existing files fall
        /// back to the default for this color.
        /// </summary>
        [JsonPropertyName("NavTetelCikkszamEgyezesHatter")]
        public string NavTetelEgyezesHatter { get; set; } = "#FFEBD6FF";
        public string NavTetelEgyezesSzoveg { get; set; } = "#FF20252A";

        /// <summary>
        /// Defaults to UiSzinBeallitasok.Eredeti() when the key is absent from the JSON. An
        /// explicit null leaves it null, which makes validation fail.
        /// </summary>
        public UiSzinBeallitasok UiSzinek { get; set; } = UiSzinBeallitasok.Eredeti();

        /// <summary>
        /// Validation range-checks these sizes but never changes them. Every range is inclusive and
        /// is listed in TryEllenorizEsNormalizal.
        /// </summary>
        public double AltalanosBetumeret { get; set; } = 14;
        public double GombBetumeret { get; set; } = 14;
        public double CimBetumeret { get; set; } = 20;
        /// <summary>
        /// Must be exactly Normal, SemiBold or Bold, compared case-sensitively by
        /// ErvenyesCimBetuvastagsag.
        /// </summary>
        public string CimBetuvastagsag { get; set; } = "SemiBold";
        public double Betumeret { get; set; } = 12;
        public double CellaKeretVastagsag { get; set; } = 5;
        public double CellaHezag { get; set; } = 4;
        public double CellaLekerekites { get; set; } = 4;
        public double FejlecMagassag { get; set; } = 35;
        public double FejlecKeretVastagsag { get; set; } = 5;
        public double OszlopFogantyuSzelesseg { get; set; } = 8;
        public double RacsKeretVastagsag { get; set; } = 15;
        public double RacsLekerekites { get; set; } = 15;

        /// <summary>
        /// Returns a fresh instance with every initializer default, so each caller gets its own
        /// object to change.
        /// </summary>
        internal static LeltarDataGridStilusBeallitasok Eredeti()
        {
            return new LeltarDataGridStilusBeallitasok();
        }

        /// <summary>
        /// Makes a deep copy: strings and doubles are assigned directly, and UiSzinek is duplicated
        /// through its own Masolat, with null staying null. A property added to the class must also
        /// be added here. Otherwise any copy, such as the one Ment saves or the one wrapped by
        /// RegiStilusbol, resets it to its default.
        /// </summary>
        internal LeltarDataGridStilusBeallitasok Masolat()
        {
            return new LeltarDataGridStilusBeallitasok
            {
                CellaHatter = CellaHatter,
                CellaKeret = CellaKeret,
                SzerkesztettCellaHatter = SzerkesztettCellaHatter,
                SzerkesztettCellaKeret = SzerkesztettCellaKeret,
                NormalSorSzoveg = NormalSorSzoveg,
                NormalSorFelso = NormalSorFelso,
                NormalSorAlso = NormalSorAlso,
                EgerAlattiSorSzoveg = EgerAlattiSorSzoveg,
                EgerAlattiSorFelso = EgerAlattiSorFelso,
                EgerAlattiSorAlso = EgerAlattiSorAlso,
                KijeloltSorSzoveg = KijeloltSorSzoveg,
                KijeloltSorFelso = KijeloltSorFelso,
                KijeloltSorAlso = KijeloltSorAlso,
                FejlecSzoveg = FejlecSzoveg,
                FejlecFelso = FejlecFelso,
                FejlecAlso = FejlecAlso,
                FejlecEgerAlattiSzoveg = FejlecEgerAlattiSzoveg,
                FejlecEgerAlattiFelso = FejlecEgerAlattiFelso,
                FejlecEgerAlattiAlso = FejlecEgerAlattiAlso,
                FejlecRendezettKiemeles = FejlecRendezettKiemeles,
                FejlecKeretFelso = FejlecKeretFelso,
                FejlecKeretAlso = FejlecKeretAlso,
                RacsHatter = RacsHatter,
                RacsKeret = RacsKeret,
                NavFelismertForrasHatter = NavFelismertForrasHatter,
                NavFelismertForrasSzoveg = NavFelismertForrasSzoveg,
                NavBevetelezesKapcsolatHatter = NavBevetelezesKapcsolatHatter,
                NavMasodikSzintKapcsolatHatter = NavMasodikSzintKapcsolatHatter,
                NavNyitottBevetelezesHatter = NavNyitottBevetelezesHatter,
                NavKulonlegesSzamlaHatter = NavKulonlegesSzamlaHatter,
                NavNyitottBevetelezesSzoveg = NavNyitottBevetelezesSzoveg,
                NavKulonlegesSzamlaSzoveg = NavKulonlegesSzamlaSzoveg,
                NavTetelEgyezesHatter = NavTetelEgyezesHatter,
                NavTetelEgyezesSzoveg = NavTetelEgyezesSzoveg,
                UiSzinek = UiSzinek?.Masolat(),
                AltalanosBetumeret = AltalanosBetumeret,
                GombBetumeret = GombBetumeret,
                CimBetumeret = CimBetumeret,
                CimBetuvastagsag = CimBetuvastagsag,
                Betumeret = Betumeret,
                CellaKeretVastagsag = CellaKeretVastagsag,
                CellaHezag = CellaHezag,
                CellaLekerekites = CellaLekerekites,
                FejlecMagassag = FejlecMagassag,
                FejlecKeretVastagsag = FejlecKeretVastagsag,
                OszlopFogantyuSzelesseg = OszlopFogantyuSzelesseg,
                RacsKeretVastagsag = RacsKeretVastagsag,
                RacsLekerekites = RacsLekerekites
            };
        }

        /// <summary>
        /// Runs the text-color migration first, so values taken from UiSzinek are checked and
        /// normalized like the rest. It then processes the colors in declaration order and writes
        /// each normalized value back before moving on. On the first failure it returns false with
        /// a message naming the field. Earlier colors are left rewritten and later ones untouched,
        /// so a caller that needs an unchanged object should validate a copy, as Ment does.
        /// </summary>
        internal bool TryEllenorizEsNormalizal(out string hiba)
        {
            MigralRegiTablaSzovegeket();

            // The single out variable szin is reused for every color, and each value is assigned
            // back only after its own check succeeds.
            if (!TrySzin(CellaHatter, "Cella háttere", out var szin, out hiba)) return false;
            CellaHatter = szin;
            if (!TrySzin(CellaKeret, "Cella kerete", out szin, out hiba)) return false;
            CellaKeret = szin;
            if (!TrySzin(SzerkesztettCellaHatter, "Szerkesztett cella háttere", out szin, out hiba)) return false;
            SzerkesztettCellaHatter = szin;
            if (!TrySzin(SzerkesztettCellaKeret, "Szerkesztett cella kerete", out szin, out hiba)) return false;
            SzerkesztettCellaKeret = szin;
            if (!TrySzin(NormalSorSzoveg, "Normál sor szövege", out szin, out hiba)) return false;
            NormalSorSzoveg = szin;
            if (!TrySzin(NormalSorFelso, "Normál sor felső színe", out szin, out hiba)) return false;
            NormalSorFelso = szin;
            if (!TrySzin(NormalSorAlso, "Normál sor alsó színe", out szin, out hiba)) return false;
            NormalSorAlso = szin;
            if (!TrySzin(EgerAlattiSorSzoveg, "Egér alatti sor szövege", out szin, out hiba)) return false;
            EgerAlattiSorSzoveg = szin;
            if (!TrySzin(EgerAlattiSorFelso, "Egér alatti sor felső színe", out szin, out hiba)) return false;
            EgerAlattiSorFelso = szin;
            if (!TrySzin(EgerAlattiSorAlso, "Egér alatti sor alsó színe", out szin, out hiba)) return false;
            EgerAlattiSorAlso = szin;
            if (!TrySzin(KijeloltSorSzoveg, "Kijelölt sor szövege", out szin, out hiba)) return false;
            KijeloltSorSzoveg = szin;
            if (!TrySzin(KijeloltSorFelso, "Kijelölt sor felső színe", out szin, out hiba)) return false;
            KijeloltSorFelso = szin;
            if (!TrySzin(KijeloltSorAlso, "Kijelölt sor alsó színe", out szin, out hiba)) return false;
            KijeloltSorAlso = szin;
            if (!TrySzin(FejlecSzoveg, "Fejléc szövege", out szin, out hiba)) return false;
            FejlecSzoveg = szin;
            if (!TrySzin(FejlecFelso, "Fejléc felső színe", out szin, out hiba)) return false;
            FejlecFelso = szin;
            if (!TrySzin(FejlecAlso, "Fejléc alsó színe", out szin, out hiba)) return false;
            FejlecAlso = szin;
            if (!TrySzin(FejlecEgerAlattiSzoveg, "Egér alatti fejléc szövege", out szin, out hiba)) return false;
            FejlecEgerAlattiSzoveg = szin;
            if (!TrySzin(FejlecEgerAlattiFelso, "Egér alatti fejléc felső színe", out szin, out hiba)) return false;
            FejlecEgerAlattiFelso = szin;
            if (!TrySzin(FejlecEgerAlattiAlso, "Egér alatti fejléc alsó színe", out szin, out hiba)) return false;
            FejlecEgerAlattiAlso = szin;
            if (!TrySzin(FejlecRendezettKiemeles, "Rendezett fejléc kiemelése", out szin, out hiba)) return false;
            FejlecRendezettKiemeles = szin;
            if (!TrySzin(FejlecKeretFelso, "Fejléc keretének felső színe", out szin, out hiba)) return false;
            FejlecKeretFelso = szin;
            if (!TrySzin(FejlecKeretAlso, "Fejléc keretének alsó színe", out szin, out hiba)) return false;
            FejlecKeretAlso = szin;
            if (!TrySzin(RacsHatter, "Rács háttere", out szin, out hiba)) return false;
            RacsHatter = szin;
            if (!TrySzin(RacsKeret, "Rács kerete", out szin, out hiba)) return false;
            RacsKeret = szin;
            if (!TrySzin(NavFelismertForrasHatter, "NAV – fel nem ismert forrás háttere", out szin, out hiba)) return false;
            NavFelismertForrasHatter = szin;
            if (!TrySzin(NavFelismertForrasSzoveg, "NAV – fel nem ismert forrás szövege", out szin, out hiba)) return false;
            NavFelismertForrasSzoveg = szin;
            if (!TrySzin(NavBevetelezesKapcsolatHatter, "NAV – bevételezéshez kapcsolt számla háttere", out szin, out hiba)) return false;
            NavBevetelezesKapcsolatHatter = szin;
            if (!TrySzin(NavMasodikSzintKapcsolatHatter, "NAV – második szinten összekapcsolt sorok háttere", out szin, out hiba)) return false;
            NavMasodikSzintKapcsolatHatter = szin;
            if (!TrySzin(NavNyitottBevetelezesHatter, "NAV – nyitott bevételezés háttere", out szin, out hiba)) return false;
            NavNyitottBevetelezesHatter = szin;
            if (!TrySzin(NavKulonlegesSzamlaHatter, "NAV – különleges számla háttere", out szin, out hiba)) return false;
            NavKulonlegesSzamlaHatter = szin;
            if (!TrySzin(NavNyitottBevetelezesSzoveg, "NAV – nyitott bevételezés szövege", out szin, out hiba)) return false;
            NavNyitottBevetelezesSzoveg = szin;
            if (!TrySzin(NavKulonlegesSzamlaSzoveg, "NAV – különleges számla szövege", out szin, out hiba)) return false;
            NavKulonlegesSzamlaSzoveg = szin;
            if (!TrySzin(NavTetelEgyezesHatter, "NAV – egyező tételek háttere", out szin, out hiba)) return false;
            NavTetelEgyezesHatter = szin;
            if (!TrySzin(NavTetelEgyezesSzoveg, "NAV – egyező tételek szövege", out szin, out hiba)) return false;
            NavTetelEgyezesSzoveg = szin;
            // Delegates the check of its own colors to UiSzinBeallitasok. A null UiSzinek fails
            // here.
            if (UiSzinek == null || !UiSzinek.TryEllenorizEsNormalizal(out hiba)) return false;
            if (!ErvenyesCimBetuvastagsag(CimBetuvastagsag))
            {
                hiba = "Cím betűvastagsága: Normal, SemiBold vagy Bold szükséges.";
                return false;
            }
            // Ranges are inclusive: for the table font size, 10 and 20 pass while 9.5 and 20.5
            // fail.
            if (!TryMeret(AltalanosBetumeret, 10, 24, "Általános szöveg betűmérete", out hiba)) return false;
            if (!TryMeret(GombBetumeret, 10, 24, "Gombszöveg betűmérete", out hiba)) return false;
            if (!TryMeret(CimBetumeret, 12, 36, "Cím betűmérete", out hiba)) return false;
            if (!TryMeret(Betumeret, 10, 20, "Táblázat betűmérete", out hiba)) return false;
            if (!TryMeret(CellaKeretVastagsag, 0, 12, "Cella keretvastagsága", out hiba)) return false;
            if (!TryMeret(CellaHezag, 0, 12, "Cellák közötti hézag", out hiba)) return false;
            if (!TryMeret(CellaLekerekites, 0, 20, "Cella lekerekítése", out hiba)) return false;
            if (!TryMeret(FejlecMagassag, 24, 80, "Fejléc magassága", out hiba)) return false;
            if (!TryMeret(FejlecKeretVastagsag, 0, 12, "Fejléc keretvastagsága", out hiba)) return false;
            if (!TryMeret(OszlopFogantyuSzelesseg, 2, 16, "Oszlopszélesség-állító szélessége", out hiba)) return false;
            if (!TryMeret(RacsKeretVastagsag, 0, 30, "Rács keretvastagsága", out hiba)) return false;
            if (!TryMeret(RacsLekerekites, 0, 30, "Rács lekerekítése", out hiba)) return false;
            return true;
        }

        /// <summary>
        /// Finds the first group whose key equals TablaSor (ordinal, case-sensitive). It copies
        /// that group's AlapSzoveg to the normal and hovered row text and its ErosSzoveg to the
        /// selected row text. A TablaFejlec group likewise sets the header text and the hovered
        /// header text. Null groups in the list are passed over by the null-conditional key access.
        /// Nothing is checked here; the TrySzin calls that follow reject malformed values.
        /// </summary>
        private void MigralRegiTablaSzovegeket()
        {
            var sor = UiSzinek?.Csoportok?.FirstOrDefault(csoport =>
                string.Equals(csoport?.Kulcs, "TablaSor", StringComparison.Ordinal));
            if (sor != null)
            {
                NormalSorSzoveg = sor.AlapSzoveg;
                EgerAlattiSorSzoveg = sor.AlapSzoveg;
                KijeloltSorSzoveg = sor.ErosSzoveg;
            }

            var fejlec = UiSzinek?.Csoportok?.FirstOrDefault(csoport =>
                string.Equals(csoport?.Kulcs, "TablaFejlec", StringComparison.Ordinal));
            if (fejlec != null)
            {
                FejlecSzoveg = fejlec.AlapSzoveg;
                FejlecEgerAlattiSzoveg = fejlec.ErosSzoveg;
            }
        }

        /// <summary>
        /// Wraps TryNormalizalSzin and builds a message that names the field. hiba is set to empty
        /// on success, so the out parameter always has a value.
        /// </summary>
        private static bool TrySzin(string ertek, string mezoNev, out string normalizalt, out string hiba)
        {
            if (!TryNormalizalSzin(ertek, out normalizalt))
            {
                hiba = $"{mezoNev}: #RRGGBB vagy #AARRGGBB formátumú szín szükséges.";
                return false;
            }
            hiba = "";
            return true;
        }

        /// <summary>
        /// Trims whitespace, drops one leading #, and widens six digits to eight by prefixing FF as
        /// the alpha channel. The rest must be exactly eight characters that parse as hexadecimal.
        /// For example " #aacc00 " becomes aacc00, then FFaacc00, and is returned as #FFAACC00.
        /// Null or empty input ends with length zero and fails, and normalizalt stays empty on
        /// every failure.
        /// </summary>
        internal static bool TryNormalizalSzin(string? ertek, out string normalizalt)
        {
            normalizalt = "";
            var tisztitott = ertek?.Trim() ?? "";
            if (tisztitott.StartsWith("#", StringComparison.Ordinal)) tisztitott = tisztitott[1..];
            if (tisztitott.Length == 6) tisztitott = "FF" + tisztitott;
            if (tisztitott.Length != 8 || !uint.TryParse(tisztitott, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
                return false;
            normalizalt = "#" + tisztitott.ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// Null and any other spelling, such as bold, return false.
        /// </summary>
        internal static bool ErvenyesCimBetuvastagsag(string? ertek)
        {
            return string.Equals(ertek, "Normal", StringComparison.Ordinal)
                || string.Equals(ertek, "SemiBold", StringComparison.Ordinal)
                || string.Equals(ertek, "Bold", StringComparison.Ordinal);
        }

        /// <summary>
        /// NaN and infinities are rejected explicitly because every comparison with NaN is false,
        /// so NaN would otherwise pass both bound checks. The bounds in the message are formatted
        /// with the current culture.
        /// </summary>
        private static bool TryMeret(double ertek, double minimum, double maximum, string mezoNev, out string hiba)
        {
            if (double.IsNaN(ertek) || double.IsInfinity(ertek) || ertek < minimum || ertek > maximum)
            {
                hiba = mezoNev + ": " + minimum.ToString(CultureInfo.CurrentCulture) + " és " + maximum.ToString(CultureInfo.CurrentCulture) + " közötti érték szükséges.";
                return false;
            }
            hiba = "";
            return true;
        }
    }

    /// <summary>
    /// The set of styles, with KivalasztottStilusIndex selecting one entry. Validation requires
    /// exactly StilusokSzama non-null entries, each of which must pass its own check.
    /// </summary>
    internal sealed class LeltarDataGridStilusGyujtemeny
    {
        /// <summary>
        /// Eredeti creates this many styles and validation rejects any other count. Changing this
        /// number therefore makes files saved with the previous count fail to load.
        /// </summary>
        internal const int StilusokSzama = 5;

        public int KivalasztottStilusIndex { get; set; }
        /// <summary>
        /// Has no initializer, so a JSON collection with "Stilusok": null leaves this null, and
        /// validation fails.
        /// </summary>
        public List<LeltarDataGridStilusBeallitasok> Stilusok { get; set; }

        /// <summary>
        /// Each slot gets its own default instance, so editing one style does not change the
        /// others. Index 0 is selected.
        /// </summary>
        internal static LeltarDataGridStilusGyujtemeny Eredeti()
        {
            return new LeltarDataGridStilusGyujtemeny
            {
                KivalasztottStilusIndex = 0,
                Stilusok = Enumerable.Range(0, StilusokSzama)
                    .Select(_ => LeltarDataGridStilusBeallitasok.Eredeti())
                    .ToList()
            };
        }

        /// <summary>
        /// Builds a default collection and replaces slot 0 with a copy of the given style, so later
        /// changes to the argument do not reach the collection. The selected index stays 0, which
        /// makes the wrapped style the selected one.
        /// </summary>
        internal static LeltarDataGridStilusGyujtemeny RegiStilusbol(LeltarDataGridStilusBeallitasok regiStilus)
        {
            if (regiStilus == null) throw new ArgumentNullException(nameof(regiStilus));
            var gyujtemeny = Eredeti();
            gyujtemeny.Stilusok[0] = regiStilus.Masolat();
            return gyujtemeny;
        }

        /// <summary>
        /// Copies the index and every style. A null list stays null and null entries stay null;
        /// TryEllenorizEsNormalizal reports these cases, so this method does not throw on them.
        /// </summary>
        internal LeltarDataGridStilusGyujtemeny Masolat()
        {
            return new LeltarDataGridStilusGyujtemeny
            {
                KivalasztottStilusIndex = KivalasztottStilusIndex,
                Stilusok = Stilusok?.Select(stilus => stilus?.Masolat()).ToList()!
            };
        }

        /// <summary>
        /// Checks the count before the index and the entries, then validates and normalizes each
        /// style in order, stopping at the first problem. Style errors carry a one-based prefix, so
        /// a bad color in the third entry yields Stílus 3: followed by that style's own message.
        /// </summary>
        internal bool TryEllenorizEsNormalizal(out string hiba)
        {
            if (Stilusok == null || Stilusok.Count != StilusokSzama)
            {
                hiba = "Pontosan öt megjelenési stílus szükséges.";
                return false;
            }
            if (KivalasztottStilusIndex < 0 || KivalasztottStilusIndex >= StilusokSzama)
            {
                hiba = "A kiválasztott megjelenési stílus sorszáma hibás.";
                return false;
            }

            for (var i = 0; i < Stilusok.Count; i++)
            {
                if (Stilusok[i] == null)
                {
                    hiba = $"A(z) Stílus {i + 1} hiányzik.";
                    return false;
                }
                if (!Stilusok[i].TryEllenorizEsNormalizal(out var stilusHiba))
                {
                    hiba = $"Stílus {i + 1}: {stilusHiba}";
                    return false;
                }
            }

            hiba = "";
            return true;
        }
    }
    /// <summary>
    /// Resolves one file path and loads or saves a style collection there as JSON.
    /// </summary>
    internal sealed class LeltarDataGridStilusTarolo
    {
        /// <summary>
        /// AppContext data name: a non-blank string stored under it replaces the default file
        /// location. A value of another type is dropped by the as string cast.
        /// </summary>
        internal const string FajlUtBeallitasKulcs = "LELTAR.MunkalapStilusFajlUt";

        private readonly string _fajlUt;

        /// <summary>
        /// Uses the override path when present, otherwise munkalap_datagrid_stilus.json under
        /// LeltarKozosUtvonalak.GyokerKonyvtarUt.
        /// </summary>
        internal static LeltarDataGridStilusTarolo LetrehozAlapertelmezettet()
        {
            var felulirtUt = AppContext.GetData(FajlUtBeallitasKulcs) as string;
            return new LeltarDataGridStilusTarolo(
                string.IsNullOrWhiteSpace(felulirtUt)
                    ? Path.Combine(LELTAR.Shared.LeltarKozosUtvonalak.GyokerKonyvtarUt, "munkalap_datagrid_stilus.json")
                    : felulirtUt);
        }

        /// <summary>
        /// The path is made absolute once here, so a relative path is resolved against the working
        /// directory at construction time, not at each load or save.
        /// </summary>
        internal LeltarDataGridStilusTarolo(string fajlUt)
        {
            if (string.IsNullOrWhiteSpace(fajlUt))
                throw new ArgumentException("A stílusbeállítás fájlútvonala kötelező.", nameof(fajlUt));
            _fajlUt = Path.GetFullPath(fajlUt);
        }

        /// <summary>
        /// A missing file yields the default collection and nothing is written. Otherwise the text
        /// is parsed once just to inspect its shape. A root object with a Stilusok property is read
        /// as a collection, and anything else is read as a single style. Malformed JSON throws from
        /// JsonDocument.Parse. Because the property lookup is case-sensitive, a lowercase stilusok
        /// key is read as the single-style shape.
        /// </summary>
        internal LeltarDataGridStilusGyujtemeny Betolt()
        {
            if (!File.Exists(_fajlUt))
                return LeltarDataGridStilusGyujtemeny.Eredeti();

            var json = File.ReadAllText(_fajlUt);
            using var dokumentum = JsonDocument.Parse(json);
            LeltarDataGridStilusGyujtemeny? gyujtemeny;
            if (dokumentum.RootElement.ValueKind == JsonValueKind.Object
                && dokumentum.RootElement.TryGetProperty("Stilusok", out _))
            {
                // The text is deserialized a second time into the typed model; the JsonDocument
                // served only to inspect its shape.
                gyujtemeny = JsonSerializer.Deserialize<LeltarDataGridStilusGyujtemeny>(json);
            }
            else
            {
                // Régi, egystílusos fájl: a mentett értékek bekerülnek az
                // első stílusba, a többi stílus az alapértelmezésből indul.
                var regiStilus = JsonSerializer.Deserialize<LeltarDataGridStilusBeallitasok>(json)
                    ?? throw new InvalidDataException("A mentett DataGrid-stílus üres.");
                gyujtemeny = LeltarDataGridStilusGyujtemeny.RegiStilusbol(regiStilus);
            }

            if (gyujtemeny == null)
                throw new InvalidDataException("A mentett megjelenésistílus-gyűjtemény üres.");
            // Validation normalizes the loaded colors in place. The returned collection therefore
            // holds canonical #AARRGGBB strings even if the file used six-digit or lowercase
            // values.
            if (!gyujtemeny.TryEllenorizEsNormalizal(out var hiba))
                throw new InvalidDataException(
                    "A mentett megjelenésistílus-gyűjtemény nem tölthető be ebben a programváltozatban.\r\n\r\n" + hiba);
            return gyujtemeny;
        }

        /// <summary>
        /// Validates and serializes a copy, so the caller's collection is not normalized as a side
        /// effect. An invalid collection throws InvalidDataException before anything touches the
        /// disk.
        /// </summary>
        internal void Ment(LeltarDataGridStilusGyujtemeny gyujtemeny)
        {
            if (gyujtemeny == null) throw new ArgumentNullException(nameof(gyujtemeny));
            var regi = gyujtemeny.Masolat();
            if (!regi.TryEllenorizEsNormalizal(out var hiba))
                throw new InvalidDataException(hiba);

            var konyvtar = Path.GetDirectoryName(_fajlUt);
            if (!string.IsNullOrWhiteSpace(konyvtar))
                Directory.CreateDirectory(konyvtar);

            // The temporary file sits beside the target under a unique suffix, which keeps it on
            // the same volume for File.Replace and File.Move.
            var ideiglenes = _fajlUt + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var tartalom = JsonSerializer.Serialize(regi, new JsonSerializerOptions { WriteIndented = true });
                // When the existing file already holds exactly the new text, nothing is written,
                // so neither the file nor its .bak copy changes. The finally block still runs but
                // finds no temporary file.
                if (File.Exists(_fajlUt) && File.ReadAllText(_fajlUt) == tartalom)
                    return;
                File.WriteAllText(ideiglenes, tartalom);
                if (File.Exists(_fajlUt))
                {
                    // Replace puts the new content in place and keeps the previous file as .bak,
                    // overwriting any earlier backup.
                    File.Replace(ideiglenes, _fajlUt, _fajlUt + ".bak");
                }
                else
                {
                    File.Move(ideiglenes, _fajlUt);
                }
            }
            finally
            {
                // Removes the temporary file if writing, replacing or moving failed partway. After
                // a successful Replace or Move the temporary file no longer exists.
                if (File.Exists(ideiglenes))
                    File.Delete(ideiglenes);
            }
        }
    }
}
