/*
 * Keeps the per-worksheet state of a goods-receipt import from a spreadsheet, and auto-saves
 * worksheets that have unsaved receipt changes. ExcelBevetelezesImportAllapot reads the file when
 * it is created and builds an automatic column mapping. It rebuilds the row models whenever the
 * mapping changes, carrying over manual product links, manual unlinks, pending barcodes and
 * removed source rows. Product identification for rows that are not handled manually runs inside a
 * depth-counted scope, so AzonositasBefejezodott fires only after the outermost pass. The
 * auto-save handler skips any worksheet whose import state belongs to another DataSet or is in the
 * middle of identification.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;

namespace LELTAR_WPF
{
    internal sealed class ExcelBevetelezesAutomatikusMentesKezelo
    {
        /// <summary>
        /// Re-entrancy guard: a call that arrives while a pass is running, including one made from
        /// inside the save callback, returns at once without saving anything.
        /// </summary>
        private bool folyamatban;

        internal void MentValtozottakat(DataSet adatbazis, IEnumerable<BevetelezesiMunkalapAdatok> munkalapok, Func<BevetelezesiMunkalapAdatok, BevetelezesFelretetelEredmeny> mentes)
        {
            if (folyamatban || adatbazis == null || munkalapok == null || mentes == null)
                return;

            folyamatban = true;
            try
            {
                // The loop runs over a snapshot, so changes to the passed collection during a save
                // do not break the enumeration.
                foreach (BevetelezesiMunkalapAdatok munkalap in munkalapok.ToArray())
                {
                    // A worksheet is skipped if it has no import state, is closed, or has state
                    // tied to a different DataSet (compared by reference, not by content). It is
                    // also skipped while identification is running or when nothing is unsaved.
                    if (munkalap?.ExcelImportAllapot == null || munkalap.Lezart ||
                        !ReferenceEquals(munkalap.ExcelImportAllapot.Adatbazis, adatbazis) ||
                        munkalap.ExcelImportAllapot.AzonositasFolyamatban ||
                        !MunkalapUzletiLogika.VanMentetlenBevetelezesValtozas(munkalap))
                        continue;

                    // Each worksheet has its own try, so one failing save does not stop the rest.
                    // Every outcome writes a status line, with detail text as the second argument.
                    try
                    {
                        BevetelezesFelretetelEredmeny eredmeny = mentes(munkalap);
                        // A null result counts as a failure, the same as Sikeres being false. A
                        // missing message falls back to a generic text.
                        if (eredmeny?.Sikeres == true)
                        {
                            munkalap.BeallitAutomatikusMentesAllapotot(
                                "Automatikus mentés: mentve " + DateTime.Now.ToString("HH:mm:ss"), "");
                        }
                        else
                        {
                            string rogzitesiHiba = eredmeny?.Uzenet ?? "A mentés nem fejeződött be.";
                            munkalap.BeallitAutomatikusMentesAllapotot(
                                "Automatikus mentés: sikertelen – részletek az egérmutató alatt",
                                rogzitesiHiba);
                        }
                    }
                    catch (Exception ex)
                    {
                        munkalap.BeallitAutomatikusMentesAllapotot(
                            "Automatikus mentés: sikertelen – részletek az egérmutató alatt",
                            ex.Message);
                    }
                }
            }
            finally
            {
                // Runs even if setting the status in the catch block throws, so the guard never
                // stays stuck at true.
                folyamatban = false;
            }
        }
    }

    /// <summary>
    /// Egy munkalaphoz kötött Excel-bevételezési állapot. A mapping, a beszállítóválaszték
    /// és az Excel-sorok kezelése szándékosan forma-függetlenné épül.
    /// </summary>
    internal sealed class ExcelBevetelezesImportAllapot
    {
        /// <summary>
        /// Raised only when the outermost identification scope ends, not after each nested pass.
        /// </summary>
        internal event EventHandler AzonositasBefejezodott;

        private readonly DataSet _adatbazis;
        private readonly ExcelBevetelezesForras _forras;
        private readonly List<ExcelBevetelezesOszlopMapping> _mappingek;
        private readonly ObservableCollection<ExcelBevetelezesSorModel> _sorok = new();
        /// <summary>
        /// Source row numbers the user removed. UjraepitSorokat skips these rows, so a mapping
        /// change never brings them back.
        /// </summary>
        private readonly HashSet<int> _kivettForrasSorok = new();
        private int? _beszallitoId;
        /// <summary>
        /// Nesting depth of VegezSorAzonositast. Any value above zero means identification is
        /// running.
        /// </summary>
        private int _azonositasMelyseg;

        internal bool AzonositasFolyamatban => _azonositasMelyseg > 0;

        /// <summary>Megőrzi a munkalapon eltávolított Excel-sorok forrássorszámait.</summary>
        internal IReadOnlyCollection<int> KivettForrasSorok => _kivettForrasSorok.ToArray();

        /// <summary>
        /// Returns false for a null row, a row not in the list, or a source row number already
        /// recorded. The number is recorded before the row is removed, so once removed, a later
        /// rebuild drops every row with that number.
        /// </summary>
        internal bool KiveszSort(ExcelBevetelezesSorModel sor)
        {
            if (sor == null || !_sorok.Contains(sor) || !_kivettForrasSorok.Add(sor.ForrasSor)) return false;
            _sorok.Remove(sor);
            return true;
        }

        /// <summary>
        /// The supplier id is set before UjraepitSorokat because the first row build and
        /// identification use it. The mapping starts open for the user to confirm.
        /// </summary>
        internal ExcelBevetelezesImportAllapot(DataSet adatbazis, string fajlUt, int? beszallitoId = null)
        {
            _adatbazis = adatbazis ?? throw new ArgumentNullException(nameof(adatbazis));
            _beszallitoId = beszallitoId;
            _forras = ExcelBevetelezesFajlOlvaso.Olvas(fajlUt);
            _mappingek = ExcelBevetelezesImportKezelo.KeszitAutomatikusMappinget(_forras).ToList();
            FajlNev = Path.GetFileName(fajlUt ?? "");
            MappingNyitva = true;
            UjraepitSorokat();
        }

        /// <summary>
        /// Restore path: takes the given rows as they are, without rebuilding or identifying them.
        /// </summary>
        private ExcelBevetelezesImportAllapot(
            DataSet adatbazis,
            string fajlNev,
            bool mappingNyitva,
            ExcelBevetelezesForras forras,
            List<ExcelBevetelezesOszlopMapping> mappingek,
            List<ExcelBevetelezesSorModel> sorok,
            int? beszallitoId)
        {
            _adatbazis = adatbazis ?? throw new ArgumentNullException(nameof(adatbazis));
            _beszallitoId = beszallitoId;
            _forras = forras ?? new ExcelBevetelezesForras();
            _mappingek = mappingek ?? new List<ExcelBevetelezesOszlopMapping>();
            FajlNev = fajlNev ?? "";
            MappingNyitva = mappingNyitva;
            foreach (ExcelBevetelezesSorModel sor in sorok ?? Enumerable.Empty<ExcelBevetelezesSorModel>()) _sorok.Add(sor);
        }

        /// <summary>
        /// Copies the mapping and row lists into new lists, so later adds or removes do not touch
        /// the caller's lists. The rows and mappings themselves are still shared objects.
        /// </summary>
        internal static ExcelBevetelezesImportAllapot LetrehozMentettAllapotbol(
            DataSet adatbazis,
            string fajlNev,
            bool mappingNyitva,
            ExcelBevetelezesForras forras,
            IReadOnlyList<ExcelBevetelezesOszlopMapping> mappingek,
            IReadOnlyList<ExcelBevetelezesSorModel> sorok,
            int? beszallitoId = null,
            IReadOnlyCollection<int> kivettForrasSorok = null)
        {
            var allapot = new ExcelBevetelezesImportAllapot(
                adatbazis,
                fajlNev,
                mappingNyitva,
                forras,
                new List<ExcelBevetelezesOszlopMapping>(mappingek ?? Enumerable.Empty<ExcelBevetelezesOszlopMapping>()),
                new List<ExcelBevetelezesSorModel>(sorok ?? Enumerable.Empty<ExcelBevetelezesSorModel>()),
                beszallitoId);
            // Removed rows are recorded after construction. They do not filter the restored rows
            // and only take effect on the next rebuild.
            foreach (int kivettSor in kivettForrasSorok ?? Array.Empty<int>())
                allapot._kivettForrasSorok.Add(kivettSor);
            return allapot;
        }

        internal string FajlNev { get; }
        internal bool MappingNyitva { get; set; }
        internal IReadOnlyList<ExcelBevetelezesOszlopMapping> Mappingek => _mappingek;
        internal ObservableCollection<ExcelBevetelezesSorModel> Sorok => _sorok;
        internal IReadOnlyList<string> ForrasOszlopNevek => _forras.OszlopNevek;
        internal IReadOnlyList<IList<string>> ForrasSorok => _forras.Sorok;
        internal int? BeszallitoId => _beszallitoId;
        internal DataSet Adatbazis => _adatbazis;

        /// <summary>
        /// Counts columns bound to a real target field. Unbound (Nincs) and ignored (NemKell)
        /// columns are excluded.
        /// </summary>
        internal int FelismertMappingekSzama =>
            _mappingek.Count(mapping => mapping.CelMezo != ExcelBevetelezesMezo.Nincs &&
                                        mapping.CelMezo != ExcelBevetelezesMezo.NemKell);

        internal string AllapotSzoveg
        {
            get
            {
                // Example: 10 rows, 2 without a product id and 3 failing validation give "Sorok:
                // 10 | nincs összekötve: 2 | javítandó: 3".
                int nincsKotve = _sorok.Count(sor => !sor.TermekId.HasValue);
                int javitando = _sorok.Count(sor => !ExcelBevetelezesImportKezelo.TryEllenorizSor(sor, out _));
                return $"Sorok: {_sorok.Count}   |   nincs összekötve: {nincsKotve}   |   javítandó: {javitando}";
            }
        }

        /// <summary>
        /// Rows are rebuilt only when BeallitMappingErteket reports a real change.
        /// </summary>
        internal void BeallitMappinget(ExcelBevetelezesOszlopMapping mapping, ExcelBevetelezesMezo ujMezo)
        {
            if (!BeallitMappingErteket(mapping, ujMezo)) return;
            UjraepitSorokat();
        }

        /// <summary>
        /// Csak a mapping értékét állítja be, a sorokat nem építi újra.
        /// </summary>
        internal void BeallitMappingetEloNezetben(ExcelBevetelezesOszlopMapping mapping, ExcelBevetelezesMezo ujMezo)
        {
            BeallitMappingErteket(mapping, ujMezo);
        }

        /// <summary>
        /// Unbound columns are checked first to give a specific message. MappingKezdetbenNyitott
        /// then also checks the required fields. Only on success does the mapping close and the
        /// rows rebuild.
        /// </summary>
        internal bool TryBefejezMappinget(out string hiba)
        {
            if (_mappingek.Any(mapping => mapping != null && mapping.CelMezo == ExcelBevetelezesMezo.Nincs))
            {
                hiba = "Maradt „Nincs kötve” Excel-oszlop. Minden oszlopot köss egy mezőhöz, vagy jelöld „nem kell”-nek.";
                return false;
            }
            if (MappingKezdetbenNyitott(_mappingek))
            {
                hiba = "Az oszlopegyeztetés még hiányos. Legalább egy termékazonosító (megnevezés, cikkszám vagy vonalkód), a mennyiség és legalább egy beszerzési árforrás oszlopát meg kell adni.";
                return false;
            }
            MappingNyitva = false;
            UjraepitSorokat();
            hiba = null;
            return true;
        }

        /// <summary>
        /// A real target field may belong to one column only. Example: if column A is Mennyiseg and
        /// column B is set to Mennyiseg, A is reset to Nincs and the method returns true even if B
        /// already had that value. Nincs and NemKell may be shared by many columns. Returns false
        /// for an unknown mapping or when nothing changed.
        /// </summary>
        private bool BeallitMappingErteket(ExcelBevetelezesOszlopMapping mapping, ExcelBevetelezesMezo ujMezo)
        {
            if (mapping == null || !_mappingek.Contains(mapping)) return false;

            bool valtozas = mapping.CelMezo != ujMezo;
            if (ujMezo != ExcelBevetelezesMezo.Nincs && ujMezo != ExcelBevetelezesMezo.NemKell)
            {
                foreach (ExcelBevetelezesOszlopMapping regi in _mappingek)
                {
                    if (ReferenceEquals(regi, mapping) || regi.CelMezo != ujMezo) continue;
                    regi.CelMezo = ExcelBevetelezesMezo.Nincs;
                    valtozas = true;
                }
            }

            mapping.CelMezo = ujMezo;
            return valtozas;
        }

        internal void UjraepitSorokat()
        {
            // Old rows are indexed by source row number before Clear. When a number appears twice,
            // the first row wins.
            var regiKotesek = _sorok.GroupBy(sor => sor.ForrasSor).ToDictionary(csoport => csoport.Key, csoport => csoport.First());
            List<ExcelBevetelezesSorModel> ujSorok = ExcelBevetelezesImportKezelo.KeszitSorokat(_forras, _mappingek, _adatbazis, _beszallitoId);
            _sorok.Clear();
            // A munkalapról korábban kivett sorokat a mapping újrafelépítése sem hozza vissza.
            foreach (ExcelBevetelezesSorModel sor in ujSorok)
            {
                // Removed source rows are dropped before any carry-over.
                if (_kivettForrasSorok.Contains(sor.ForrasSor)) continue;
                // Pending barcodes carry over to the new row. A row that was unlinked by hand
                // stays unlinked, with VAT and unit of measure reset to the raw spreadsheet values
                // and the earlier gross sale price kept.
                if (regiKotesek.TryGetValue(sor.ForrasSor, out ExcelBevetelezesSorModel regi))
                {
                    sor.BeallitFuggoVonalkodokat(regi.FuggoVonalkodok);
                    if (regi.TermekKotesKezzelBontva)
                    {
                        ExcelBevetelezesImportKezelo.BontTermekKapcsolatot(sor);
                        sor.Afa = EredetiForrasErtek(sor, ExcelBevetelezesMezo.Afa);
                        sor.Mertekegyseg = EredetiForrasErtek(sor, ExcelBevetelezesMezo.Mertekegyseg);
                        sor.UjBruttoEladasiAr = regi.UjBruttoEladasiAr;
                    }
                }
                _sorok.Add(sor);
            }
            // Second pass over the rebuilt list. A manual link is restored only if the product
            // still exists in the "leltar" table. Otherwise the new row is left to automatic
            // identification.
            foreach (ExcelBevetelezesSorModel sor in _sorok)
            {
                if (!regiKotesek.TryGetValue(sor.ForrasSor, out ExcelBevetelezesSorModel regi)) continue;
                if (regi.KezzelKotott && regi.TermekId.HasValue && KeresTermeket(regi.TermekId.Value) is DataRow termek)
                {
                    ExcelBevetelezesImportKezelo.KapcsolTermekhez(_adatbazis, sor, termek, true);
                    sor.CikkszamTorzsbeAtveheto = regi.CikkszamTorzsbeAtveheto;
                    sor.LeltarTermekNev = regi.LeltarTermekNev;
                }
            }
            // Finally identifies every row that is neither manually linked nor manually unlinked.
            UjraazonositAutomatikusSorokat();
        }


        internal void FrissitAutomatikusKoteseketUjranyitaskor()
        {
            UjraazonositAutomatikusSorokat();
        }

        /// <summary>
        /// Unchanged supplier (null equal to null included) returns false and skips
        /// re-identification.
        /// </summary>
        internal bool BeallitBeszallitoKontextust(int? beszallitoId)
        {
            if (_beszallitoId == beszallitoId) return false;
            _beszallitoId = beszallitoId;
            UjraazonositAutomatikusSorokat();
            return true;
        }

        /// <summary>
        /// For a manual row, only the other automatic rows are re-identified and the row keeps its
        /// state. Otherwise every automatic row is re-identified, this one included.
        /// </summary>
        internal void Ujraazonosit(ExcelBevetelezesSorModel sor)
        {
            if (sor == null || !_sorok.Contains(sor)) return;
            if (sor.KezzelKotott || sor.TermekKotesKezzelBontva)
            {
                UjraazonositAutomatikusSorokat(sor);
                return;
            }
            UjraazonositAutomatikusSorokat();
        }

        /// <summary>
        /// Identifies a single row outside VegezSorAzonositast, so the depth does not rise and
        /// AzonositasBefejezodott is not raised.
        /// </summary>
        internal void AzonositHaAutomatikus(ExcelBevetelezesSorModel sor)
        {
            if (sor == null || sor.KezzelKotott || sor.TermekKotesKezzelBontva || !_sorok.Contains(sor))
                return;
            ExcelBevetelezesImportKezelo.AzonositTermeket(_adatbazis, sor, false,
                                                          _beszallitoId, _sorok);
        }

        internal IReadOnlyList<DataRow> ValoszinuTalalatok(ExcelBevetelezesSorModel sor)
        {
            return ExcelBevetelezesImportKezelo.KeresValoszinuTermekeket(_adatbazis, sor, 8, _beszallitoId, _sorok);
        }

        /// <summary>
        /// Linking and re-identification share one scope. The inner pass nests to depth 2, so the
        /// event fires once, after both steps.
        /// </summary>
        internal void KapcsolTermekhez(ExcelBevetelezesSorModel sor, DataRow termek)
        {
            if (sor == null || termek == null || !_sorok.Contains(sor)) return;
            VegezSorAzonositast(() =>
            {
                ExcelBevetelezesImportKezelo.KapcsolTermekhez(_adatbazis, sor, termek, true);
                UjraazonositAutomatikusSorokat(sor);
            });
        }

        /// <summary>
        /// Raw VAT and unit are read before unlinking and written back afterwards. The row is
        /// excluded from the following re-identification, so it is not linked again at once.
        /// Returns false when the row has no product.
        /// </summary>
        internal bool BontTermekKapcsolatot(ExcelBevetelezesSorModel sor)
        {
            if (sor == null || !_sorok.Contains(sor) || !sor.TermekId.HasValue) return false;
            string eredetiAfa = EredetiForrasErtek(sor, ExcelBevetelezesMezo.Afa);
            string eredetiMertekegyseg = EredetiForrasErtek(sor, ExcelBevetelezesMezo.Mertekegyseg);
            ExcelBevetelezesImportKezelo.BontTermekKapcsolatot(sor);
            sor.Afa = eredetiAfa;
            sor.Mertekegyseg = eredetiMertekegyseg;
            UjraazonositAutomatikusSorokat(sor);
            return true;
        }

        /// <summary>
        /// Does nothing if the product is not found. Otherwise the matching rows are snapshotted
        /// before their master data is refreshed.
        /// </summary>
        internal void FrissitTermekTorzsAdatokat(int termekId)
        {
            if (KeresTermeket(termekId) is not DataRow termek) return;
            foreach (ExcelBevetelezesSorModel sor in _sorok.Where(sor => sor.TermekId == termekId).ToList())
                ExcelBevetelezesImportKezelo.FrissitKapcsoltTermekTorzsadatait(_adatbazis, sor, termek);
        }

        /// <summary>
        /// Visszaadja az Excel-import azon sorait, amelyek valamelyik vonalkódja megegyezik a keresettel.
        /// </summary>
        internal IReadOnlyList<ExcelBevetelezesSorModel> SorokVonalkoddal(string vonalkod)
        {
            // The search term is normalised first. An empty result returns no rows, and matching
            // against each row's barcodes ignores case.
            string keresett = LELTAR.Shared.VonalkodKezelo.Normalizal(vonalkod);
            if (keresett.Length == 0) return Array.Empty<ExcelBevetelezesSorModel>();
            return _sorok.Where(sor => sor.MindenVonalkod.Any(kod => string.Equals(kod, keresett,
                                         StringComparison.OrdinalIgnoreCase))).ToList();
        }

        internal IReadOnlyList<ExcelBevetelezesSorModel> SorokTermekkel(int termekId)
            => _sorok.Where(sor => sor.TermekId == termekId).ToList();

        internal bool HozzaadFuggoVonalkodot(ExcelBevetelezesSorModel sor, string vonalkod)
            => sor != null && _sorok.Contains(sor) && sor.HozzaadFuggoVonalkodot(vonalkod);

        /// <summary>
        /// Setting the supplier may already re-identify the automatic rows. Each automatic row is
        /// then identified once more before the hand-over, so the rows reflect the given supplier.
        /// </summary>
        internal bool TryAtadBevetelezesbe(DataTable tetelTabla, int? beszallitoId, Action termekTorzsMentese, out string hiba)
        {
            BeallitBeszallitoKontextust(beszallitoId);
            foreach (ExcelBevetelezesSorModel sor in _sorok)
                AzonositHaAutomatikus(sor);
            return ExcelBevetelezesImportKezelo.TryAtadBevetelezesbe(_adatbazis, tetelTabla, _sorok, beszallitoId,
                                                                     termekTorzsMentese, out hiba, out _);
        }

        /// <summary>
        /// The optional row is left out of the pass, along with every manually linked or unlinked
        /// row.
        /// </summary>
        private void UjraazonositAutomatikusSorokat(ExcelBevetelezesSorModel kivetel = null)
        {
            VegezSorAzonositast(() =>
                ExcelBevetelezesImportKezelo.AzonositTermekeket(_adatbazis, _sorok.Where(sor => !ReferenceEquals(sor, kivetel) &&
                                                                                                !sor.KezzelKotott &&
                                                                                                !sor.TermekKotesKezzelBontva),
                                                                _beszallitoId, _sorok));
        }

        /// <summary>
        /// The depth counter makes nested calls share one completion event. The finally block
        /// lowers the depth even when identification throws, and the event is still raised at depth
        /// zero.
        /// </summary>
        private void VegezSorAzonositast(Action azonositas)
        {
            _azonositasMelyseg++;
            try
            {
                azonositas();
            }
            finally
            {
                _azonositasMelyseg--;
                if (_azonositasMelyseg == 0)
                    AzonositasBefejezodott?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// ForrasSor is one-based. Example: ForrasSor 3 reads _forras.Sorok[2] at the first column
        /// mapped to the field. A null row, a row out of range, no mapped column or a column index
        /// past the row's cells all give "".
        /// </summary>
        private string EredetiForrasErtek(ExcelBevetelezesSorModel sor, ExcelBevetelezesMezo mezo)
        {
            int forrasSor = (sor?.ForrasSor ?? 0) - 1;
            ExcelBevetelezesOszlopMapping mapping = _mappingek.FirstOrDefault(elem => elem != null && elem.CelMezo == mezo);
            if (forrasSor < 0 || forrasSor >= _forras.Sorok.Count || mapping == null ||
                mapping.ForrasIndex < 0 || mapping.ForrasIndex >= _forras.Sorok[forrasSor].Count)
                return "";
            return (_forras.Sorok[forrasSor][mapping.ForrasIndex] ?? "").Trim();
        }

        private DataRow KeresTermeket(int termekId)
        {
            // Returns null when the "leltar" table is missing. Deleted and detached rows, and rows
            // without an "azonosito" value, are ignored.
            DataTable termekek = _adatbazis.Tables["leltar"];
            return termekek?.Rows.Cast<DataRow>().FirstOrDefault(sor =>
                sor.RowState != DataRowState.Deleted &&
                sor.RowState != DataRowState.Detached &&
                sor.Table.Columns.Contains("azonosito") &&
                !sor.IsNull("azonosito") &&
                Convert.ToInt32(sor["azonosito"]) == termekId);
        }

        /// <summary>
        /// Igaz, ha maradt kötetlen oszlop, vagy hiányzik a termékazonosító, a mennyiség
        /// vagy a beszerzési árforrás oszlopa.
        /// </summary>
        internal static bool MappingKezdetbenNyitott(IEnumerable<ExcelBevetelezesOszlopMapping> mappingek)
        {
            // Example: columns mapped to Cikkszam, Mennyiseg and NemKell have an identifier and a
            // quantity but no purchase price source, so the method returns true.
            HashSet<ExcelBevetelezesMezo> kotottMezok = new(
                (mappingek ?? Enumerable.Empty<ExcelBevetelezesOszlopMapping>())
                    .Where(mapping => mapping != null)
                    .Select(mapping => mapping.CelMezo));

            if ((mappingek ?? Enumerable.Empty<ExcelBevetelezesOszlopMapping>()).Any(mapping =>
                    mapping != null && mapping.CelMezo == ExcelBevetelezesMezo.Nincs))
                return true;

            bool termekAzonosito = kotottMezok.Contains(ExcelBevetelezesMezo.Cikkszam) ||
                                    kotottMezok.Contains(ExcelBevetelezesMezo.Vonalkod) ||
                                    kotottMezok.Contains(ExcelBevetelezesMezo.TermekNev);
            bool mennyiseg = kotottMezok.Contains(ExcelBevetelezesMezo.Mennyiseg);
            bool bevetelesiArForras = kotottMezok.Contains(ExcelBevetelezesMezo.NettoSorErtek) ||
                                      kotottMezok.Contains(ExcelBevetelezesMezo.NettoBeszerzesiAr) ||
                                      kotottMezok.Contains(ExcelBevetelezesMezo.BruttoBeszerzesiAr);
            return !(termekAzonosito && mennyiseg && bevetelesiArForras);
        }
    }
}
