/*
 * Saves a worksheet's unfinished state as a draft (MunkalapPiszkozat) holding JSON, and rebuilds a
 * worksheet from such a draft. Rogzit captures settable properties by reflection, stores the item
 * table as DataSet DiffGram XML, and stores row references as indexes into that table. It also
 * stores a SHA-256 fingerprint of every row belonging to the source document. Olvas checks the
 * JSON's structure only. Visszaallit recomputes the fingerprint against the current DataSet,
 * rebuilds the table and worksheet, and re-validates every row index. Because references are plain
 * indexes, the table must be restored in exactly the saved row order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using LELTAR.Shared;

namespace LELTAR_WPF;

/// <summary>
/// Every public entry point either produces a JSON draft or consumes one; nothing here is kept
/// between calls except what is stored on the MunkalapAllapot passed in.
/// </summary>
internal static class MunkalapPiszkozatSzerializalo
{
    /// <summary>
    /// Draft type accepted by Olvas and OlvasTermekHivatkozasokat; Visszaallit has no branch for it
    /// and rejects it in its final else.
    /// </summary>
    internal const string NavJavitasTipus = "NavBevetelezesJavitas";
    // Excel-munkalapnál a tételtábla (XML) nem mentődik, az a kanonikus bevételezési rekordból töltődik vissza;
    // minden más munkalap tételtáblája DiffGramként mentődik.
    internal sealed class Allapot
    {
        /// <summary>
        /// Root of the serialized payload; Olvas rejects any Verzio other than 1 and requires Kulcs
        /// and Tipus to equal those on the outer MunkalapPiszkozat.
        /// </summary>
        public int Verzio { get; set; } = 1;
        public string Kulcs { get; set; }
        public string Tipus { get; set; }
        public string EladasId { get; set; }
        /// <summary>
        /// DiffGram XML produced by RogzitTablat; left null for Excel receipts and closed-receipt
        /// price edits, whose rows come from the database instead.
        /// </summary>
        public string Tabla { get; set; }
        /// <summary>
        /// Uppercase hex SHA-256 from ForrasUjjlenyomat; when ForrasId is set, Visszaallit
        /// recomputes it and refuses the draft on any mismatch.
        /// </summary>
        public string ForrasUjjlenyomat { get; set; }
        public int? ForrasId { get; set; }
        public Dictionary<string, JsonElement> Munkalap { get; set; } = [];
        public Dictionary<string, JsonElement> Adatok { get; set; } = [];
        /// <summary>
        /// Sorted copies of the sales worksheet's id sets, so the same set always serializes
        /// identically; Visszaallit unions them back.
        /// </summary>
        public int[] Torlendo { get; set; } = [];
        public int[] Modositott { get; set; } = [];
        public bool Excel { get; set; }
        /// <summary>
        /// Keys are row indexes into the item table; only non-Excel receipt drafts may carry
        /// entries.
        /// </summary>
        public Dictionary<int, string[]> SorPufferek { get; set; } = [];
        /// <summary>
        /// Keys are row indexes into the sales item table; only sales drafts may carry entries.
        /// </summary>
        public Dictionary<int, string> KeszletBevitelek { get; set; } = [];
        public string Fizetes { get; set; }
        public string SzamlaForma { get; set; }
        /// <summary>
        /// -1 means no row; Olvas rejects anything below -1, and EllenorizSorHivatkozasokat
        /// requires a real row when GyorsMezok is present on a receipt.
        /// </summary>
        public int GyorsSor { get; set; } = -1;
        public Dictionary<string, string> GyorsMezok { get; set; }
        public List<MezoPillanatkep> Mezok { get; set; } = [];
        public string Megjegyzes { get; set; }
        public int EladasReszletSor { get; set; } = -1;
        public string EladasUtolsoModositottOszlop { get; set; }
        public bool EladasSzazalekKezzelModositva { get; set; }
        public int EladasGyorsSor { get; set; } = -1;
        public Dictionary<string, string> EladasGyorsMezok { get; set; }
        /// <summary>
        /// When InputSor is 0 or more, the row at that index must hold InputTermekId in its sorsz
        /// (sales) or termek_id column.
        /// </summary>
        public int? InputTermekId { get; set; }
        public int InputSor { get; set; } = -1;
        /// <summary>
        /// Omitted from the JSON when null; Olvas requires it, with its mandatory members, for NAV
        /// correction drafts.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public NavJavitasAdatok NavJavitas { get; set; }
        /// <summary>
        /// Keyed by position in the closed receipt's Tetelek list, not by a table row.
        /// </summary>
        public Dictionary<int, ArBevitel> LezartArBevitelek { get; set; } = [];
    }

    /// <summary>
    /// One price edit on a closed receipt item; EredetiAr is the product price the edit started
    /// from and is compared with the live price on restore.
    /// </summary>
    internal sealed class ArBevitel
    {
        public int TermekId { get; set; }
        public decimal? EredetiAr { get; set; }
        public string Szoveg { get; set; }
    }

    /// <summary>
    /// Snapshot of one edited field; when CellaSor is set it must be a live row index and
    /// CellaOszlop an existing column of the item table.
    /// </summary>
    internal sealed class MezoPillanatkep
    {
        public string Hely { get; set; }
        public string Szoveg { get; set; }
        public string Tag { get; set; }
        public int? CellaSor { get; set; }
        public string CellaOszlop { get; set; }
    }

    /// <summary>
    /// Copies the table's schema and rows into a scratch table named "tetel" inside a DataSet named
    /// "Piszkozat", then writes a DiffGram. The DiffGram keeps row states and original values, so
    /// deleted or modified rows survive the round trip.
    /// </summary>
    internal static string RogzitTablat(DataTable tabla)
    {
        using DataSet segedDataset = new("Piszkozat");
        using DataTable megorzes = tabla.Clone();
        // Fixes the XML row element name regardless of the source table's name;
        // OlvasTermekHivatkozasokat rejects any row element not named "tetel".
        megorzes.TableName = "tetel";
        // ImportRow keeps each row's state and versions, and rows keep their order, so indexes
        // recorded elsewhere in the draft stay valid.
        foreach (DataRow sor in tabla.Rows) megorzes.ImportRow(sor);
        segedDataset.Tables.Add(megorzes);
        using StringWriter raw = new(CultureInfo.InvariantCulture);
        segedDataset.WriteXml(raw, XmlWriteMode.DiffGram);
        return raw.ToString();
    }

    /// <summary>
    /// Inverse of RogzitTablat. The target table's schema must match the one that was saved,
    /// because the DiffGram is read into a clone of it.
    /// </summary>
    internal static void VisszaallitTablat(DataTable tabla, string xml)
    {
        using DataSet segedDataset = new("Piszkozat");
        using DataTable megorzes = tabla.Clone();
        megorzes.TableName = "tetel";
        segedDataset.Tables.Add(megorzes);
        using StringReader raw = new(xml);
        // DTDs are refused, no external resolution is done, and input is capped at 32 × 1024 ×
        // 1024 = 33,554,432 characters.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 32L * 1024L * 1024L
        };
        using XmlReader reader = XmlReader.Create(raw, settings);
        // Reading happens before the target is cleared, so malformed XML throws here and leaves
        // the caller's table untouched.
        segedDataset.ReadXml(reader, XmlReadMode.DiffGram);
        tabla.Clear();
        // Rows are imported in DiffGram order, which reproduces the indexes used by SorPufferek,
        // KeszletBevitelek and the other row references.
        foreach (DataRow sor in megorzes.Rows) tabla.ImportRow(sor);
    }

    /// <summary>
    /// Builds the draft for one worksheet through one of three paths: closed-receipt price editing,
    /// Excel receipt editing, or a regular sales or receipt worksheet. Row references are converted
    /// to indexes, and the result is checked with EllenorizSorHivatkozasokat before being packaged.
    /// </summary>
    internal static MunkalapPiszkozat Rogzit(MunkalapAllapot munkalap, DataSet adatbazis)
    {
        EladasiMunkalapAdatok eladas = munkalap.EladasiAdatok;
        BevetelezesiMunkalapAdatok bevetelezes = munkalap.BevetelezesiAdatok;
        // A worksheet carrying neither sales nor receipt data but holding a closed receipt is a
        // price-editing session.
        if (eladas == null && bevetelezes == null && munkalap.LezartBevetelezes != null)
        {
            // Lezárt bevételezés árszerkesztése: csak a lezárt rekord ujjlenyomata, a szerkesztett árak
            // és a munkalap tulajdonságai mentődnek.
            BevetelezesListaElem lezart = munkalap.LezartBevetelezes;
            // The fingerprint is computed only on the first save and reused afterwards, so later
            // saves stay tied to the record as it was first seen.
            munkalap.PiszkozatForrasUjjlenyomat ??= ForrasUjjlenyomat(adatbazis, "BevetelezesAr", lezart.BevetelezesId);
            Allapot armodosito = new()
            {
                Kulcs = munkalap.Kulcs,
                Tipus = "BevetelezesAr",
                ForrasId = lezart.BevetelezesId,
                ForrasUjjlenyomat = munkalap.PiszkozatForrasUjjlenyomat,
                Munkalap = RogzitTulajdonsagokat(munkalap)
            };
            // Only items with an entered price text are stored, keyed by their position; restore
            // checks that the same product still sits at each position.
            for (int sor = 0; sor < lezart.Tetelek.Count; sor++)
            {
                if (lezart.Tetelek[sor].PiszkozatEladasiArBevitel != null)
                {
                    armodosito.LezartArBevitelek.Add(sor, new()
                    {
                        TermekId = lezart.Tetelek[sor].TermekId,
                        EredetiAr = lezart.Tetelek[sor].PiszkozatEladasiArEredeti,
                        Szoveg = lezart.Tetelek[sor].PiszkozatEladasiArBevitel
                    });
                }
            }

            return Csomagol(armodosito);
        }

        // A receipt counts as Excel editing whenever it has an ExcelImportAllapot, whatever else
        // it holds.
        bool excelSzerkesztes = bevetelezes?.ExcelImportAllapot != null;
        // Az Excel-munkalap csak a kanonikusan mentett bevételezési rekord alapján rögzíthető:
        // futó vagy hibás mentésnél nem.
        if (excelSzerkesztes)
        {
            if (bevetelezes.BevetelezesId == null)
            {
                throw new InvalidOperationException("Az Excel-bevételezés automatikus mentése még nem sikerült.");
            }

            // Either a recorded autosave error or unsaved receipt changes blocks the draft,
            // because the draft would not match the canonical record.
            if (!string.IsNullOrEmpty(bevetelezes.AutomatikusMentesHiba) ||
                MunkalapUzletiLogika.VanMentetlenBevetelezesValtozas(bevetelezes))
            {
                throw new InvalidOperationException("Az Excel-bevételezés kanonikus mentése még nem sikerült.");
            }
        }

        // Null for documents never saved to the database; such drafts get no fingerprint and skip
        // the source checks in Visszaallit.
        int? forrasId = eladas?.SzallitolevelId ?? bevetelezes?.BevetelezesId;
        // Any worksheet without sales data is recorded as "Bevetelezes", including Excel receipts.
        string forrasTipus = eladas != null ? "Eladas" : "Bevetelezes";
        // Kötött pillanatkép: több mentés között is a megnyitáskori rekord másolata marad.
        // Excel-szerkesztésnél a kanonikus rekord újabb mentése után újraszámolódik.
        if (munkalap.PiszkozatForrasUjjlenyomat == null ||
            (excelSzerkesztes &&
             (munkalap.PiszkozatExcelMentesIdopont != bevetelezes.Modositva ||
              munkalap.PiszkozatExcelMentettJson != bevetelezes.MentettExcelImportAllapotJson)))
        {
            // Recomputed on the first save, and for Excel receipts whenever the saved timestamp or
            // saved Excel JSON differs from the values recorded last time.
            munkalap.PiszkozatForrasUjjlenyomat = forrasId == null ? null : ForrasUjjlenyomat(adatbazis, forrasTipus, forrasId.Value);
            // Az ujjlenyomat az Excel-állapot mentési időpontjához és JSON-jához kötődik.
            if (excelSzerkesztes)
            {
                munkalap.PiszkozatExcelMentesIdopont = bevetelezes.Modositva;
                munkalap.PiszkozatExcelMentettJson = bevetelezes.MentettExcelImportAllapotJson;
            }
        }
        // The Tabla and Adatok captures are skipped for Excel receipts; their rows and properties
        // are reloaded from the database by BevetelezesFolytatasKezelo on restore.
        Allapot adat = new()
        {
            Kulcs = munkalap.Kulcs,
            Tipus = forrasTipus,
            EladasId = eladas?.Id,
            Tabla = excelSzerkesztes ? null :
                RogzitTablat(eladas?.TetelTabla ?? bevetelezes.TetelTabla),
            ForrasId = forrasId,
            ForrasUjjlenyomat = munkalap.PiszkozatForrasUjjlenyomat,
            Excel = excelSzerkesztes,
            Munkalap = RogzitTulajdonsagokat(munkalap),
            Adatok = excelSzerkesztes ? [] : RogzitTulajdonsagokat((object)eladas ?? bevetelezes),
            Torlendo = eladas?.TorlendoMentettSzallitolevelTetelAzonositok.Order().ToArray() ?? [],
            Modositott = eladas?.ModositottMentettSzallitolevelTetelAzonositok.Order().ToArray() ?? [],
            Fizetes = munkalap.EladasiLezarasiValasztas.FizetesiVagyRendezesiMod,
            SzamlaForma = munkalap.EladasiLezarasiValasztas.SzamlaKategoria,
            GyorsMezok = munkalap.FelkeszBevetelezesiMezok,
            GyorsSor = munkalap.FelkeszBevetelezesiSor == null ? -1 : RogzitSorHivatkozast(
                bevetelezes?.TetelTabla,
                munkalap.FelkeszBevetelezesiSor,
                nameof(Allapot.GyorsSor)),
            Mezok = [.. munkalap.PiszkozatMezok],
            EladasReszletSor = munkalap.PiszkozatEladasReszletSor,
            EladasUtolsoModositottOszlop = munkalap.PiszkozatEladasUtolsoOszlop,
            EladasSzazalekKezzelModositva = munkalap.PiszkozatEladasSzazalekKezzel,
            EladasGyorsSor = munkalap.PiszkozatEladasGyorsSor,
            EladasGyorsMezok = munkalap.PiszkozatEladasGyorsMezok,
            InputTermekId = munkalap.PiszkozatInputTermekId,
            InputSor = munkalap.PiszkozatInputSor
        };
        // Open row buffers are keyed by DataRow objects, which cannot be serialized, so each is
        // turned into an index or, for Excel, only verified.
        if (bevetelezes != null)
        {
            foreach (KeyValuePair<DataRow, string[]> par in munkalap.NyitottBevetelezesiSorPufferek)
            {
                if (excelSzerkesztes)
                {
                    // Excel-munkalapnál a puffer a kanonikus rekord szerkesztési sorához kötött, ezért nem mentődik
                    // külön; csak azt ellenőrizzük, hogy pontosan egy élő sorhoz tartozik és egyezik annak pufferével.
                    List<ExcelBevetelezesSorModel> sorok = bevetelezes.ExcelImportAllapot.Sorok
                        .Where(s => ReferenceEquals(s.SzerkesztesiSor, par.Key)).ToList();
                    // Rejects a buffer whose row matches zero or several Excel rows, or whose row
                    // is detached or deleted. It also rejects a non-null buffer whose Excel row
                    // has no buffer or a different one, element by element.
                    if (sorok.Count != 1 || par.Key.RowState is DataRowState.Detached or DataRowState.Deleted ||
                        (par.Value != null && (sorok[0].SzerkesztesiPuffer == null ||
                                               !par.Value.SequenceEqual(sorok[0].SzerkesztesiPuffer))))
                    {
                        throw HibasSorHivatkozas("Excel-sorpuffer", -1);
                    }
                }
                else
                {
                    // Throws rather than storing a buffer whose row is no longer in the table.
                    int index = RogzitSorHivatkozast(bevetelezes.TetelTabla, par.Key, nameof(Allapot.SorPufferek));
                    adat.SorPufferek.Add(index, par.Value);
                }
            }
        }
        if (eladas != null)
        {
            foreach (KeyValuePair<DataRow, string> par in munkalap.EladasKeszletBevitelek)
            {
                int index = RogzitSorHivatkozast(eladas.TetelTabla, par.Key, nameof(Allapot.KeszletBevitelek));
                adat.KeszletBevitelek.Add(index, par.Value);
            }
        }
        // Runs the same checks Visszaallit applies, so a draft that could not be restored is never
        // produced.
        EllenorizSorHivatkozasokat(adat, eladas?.TetelTabla ?? bevetelezes?.TetelTabla);
        return Csomagol(adat);
    }

    /// <summary>
    /// The index is -1 when the row could not be located at all.
    /// </summary>
    private static InvalidOperationException HibasSorHivatkozas(string nev, int index) =>
        new($"A piszkozat szerkesztett sora hiányzik, törölt vagy nem azonosítható biztonságosan ({nev}: {index}).");

    /// <summary>
    /// Rows.IndexOf returns -1 for a row not in the table, and a null table also yields -1; both
    /// cases, plus detached or deleted rows, throw.
    /// </summary>
    private static int RogzitSorHivatkozast(DataTable tabla, DataRow sor, string nev)
    {
        int index = tabla?.Rows.IndexOf(sor) ?? -1;
        if (index < 0 || sor.RowState is DataRowState.Detached or DataRowState.Deleted)
        {
            throw HibasSorHivatkozas(nev, index);
        }

        return index;
    }

    /// <summary>
    /// Validates every row index and cell column in the state against a concrete table. Both Rogzit
    /// and Visszaallit call it, the latter twice: once on the freshly restored table and once on
    /// the table attached to the finished worksheet.
    /// </summary>
    internal static void EllenorizSorHivatkozasokat(Allapot a, DataTable tabla)
    {
        // Buffers belong only to non-Excel receipts and stock inputs only to sales; any other
        // combination means the draft's type and contents disagree.
        if ((a.SorPufferek.Count > 0 && (a.Tipus != "Bevetelezes" || a.Excel)) || (a.KeszletBevitelek.Count > 0 && a.Tipus != "Eladas"))
        {
            // Excel-munkalapnál a sorpufferek a kanonikus rekordhoz kötöttek, ezért ilyen piszkozat
            // nem tartalmazhat mentett sorpuffert.
            throw new InvalidOperationException("A piszkozat sorpuffere nem ehhez a munkalaptípushoz tartozik.");
        }

        // A DataRow identitásokat csak azonos, nem mutált DataSeten szabad visszaolvasni. Ha az eredeti
        // bizonylat törlődött vagy módosult, a pillanatkép hash-ellenőrzésével előbb hibát kapunk.
        void EllenorizSort(int index, string nev, bool kotelezo = false)
        {
            // For optional references -1 means absent and passes; mandatory references treat -1 as
            // an error like any other out-of-range index.
            if (!kotelezo && index == -1) return;
            // A null table fails here first, so later code that reads tabla.Columns only runs with
            // a table present.
            if (index < 0 || tabla == null || index >= tabla.Rows.Count ||
                tabla.Rows[index].RowState is DataRowState.Detached or DataRowState.Deleted)
            {
                throw HibasSorHivatkozas(nev, index);
            }
        }
        foreach (int index in a.SorPufferek.Keys)
        {
            EllenorizSort(index, nameof(Allapot.SorPufferek), true);
        }
        foreach (int index in a.KeszletBevitelek.Keys)
        {
            EllenorizSort(index, nameof(Allapot.KeszletBevitelek), true);
        }
        // Mentett gyors szerkesztési mezőkhöz érvényes sor is kötelező.
        EllenorizSort(a.GyorsSor, nameof(Allapot.GyorsSor), a.Tipus == "Bevetelezes" && a.GyorsMezok != null);
        EllenorizSort(a.EladasReszletSor, nameof(Allapot.EladasReszletSor));
        // A saved quick-edit field set on a sales worksheet must point at a real row.
        EllenorizSort(a.EladasGyorsSor, nameof(Allapot.EladasGyorsSor), a.EladasGyorsMezok != null);
        EllenorizSort(a.InputSor, nameof(Allapot.InputSor));
        foreach (MezoPillanatkep mezo in a.Mezok.Where(m => m.CellaSor != null))
        {
            EllenorizSort(mezo.CellaSor.Value, nameof(MezoPillanatkep.CellaSor), true);

            // Reached only after EllenorizSort has passed with kotelezo set, so tabla is known to
            // be non-null.
            if (string.IsNullOrWhiteSpace(mezo.CellaOszlop) || !tabla.Columns.Contains(mezo.CellaOszlop))
            {
                throw new InvalidOperationException("A piszkozat szerkesztett cellájának oszlopa hiányzik.");
            }
        }
        // InputSor was already range-checked above. For example, a sales draft with InputSor 2 and
        // InputTermekId 57 passes only if row 2's sorsz is 57.
        if (a.InputSor >= 0)
        {
            string mezo = a.Tipus == "Eladas" ? "sorsz" : "termek_id";
            if (a.InputTermekId == null || !tabla.Columns.Contains(mezo) || tabla.Rows[a.InputSor].IsNull(mezo) ||
                Convert.ToInt32(tabla.Rows[a.InputSor][mezo]) != a.InputTermekId.Value)
            {
                throw new InvalidOperationException("A piszkozat szerkesztett sora és terméke nem egyezik.");
            }
        }
    }

    /// <summary>
    /// Kulcs and Tipus appear both in the wrapper and inside the JSON; Olvas uses this duplication
    /// to detect mismatched drafts.
    /// </summary>
    internal static MunkalapPiszkozat Csomagol(Allapot allapot)
        => new(allapot.Kulcs, allapot.Tipus, JsonSerializer.Serialize(allapot));

    /// <summary>
    /// NAV correction snapshot; SzamlaKulcs, SzamlaUjjlenyomat, Potlasok, JavitottSorok and
    /// KezzelJavitottPotlasok are required by Olvas, while the defaulted members may be absent.
    /// </summary>
    internal sealed record NavJavitasAdatok(
        string SzamlaKulcs,
        string SzamlaUjjlenyomat,
        Dictionary<int, int> Potlasok,
        Dictionary<int, int> JavitottSorok,
        int[] KezzelJavitottPotlasok,
        int[] KihagyottNavSorok = null,
        Dictionary<int, BevetelezesNavForras.CikkszamKotes[]> HozzaadottKodok = null,
        Dictionary<int, string[]> HozzaadottVonalkodok = null,
        Dictionary<int, int> ToroltSorok = null);

    /// <summary>
    /// Parses the JSON and performs structural checks only; it never touches the database or any
    /// item table.
    /// </summary>
    internal static Allapot Olvas(MunkalapPiszkozat piszkozat)
    {
        Allapot adat = MunkalapAllapotJsonOlvaso.Olvas<Allapot>(piszkozat.AllapotJson, nameof(Allapot.Verzio), nameof(Allapot.Kulcs), nameof(Allapot.Tipus));
        // Kulcs must be non-blank and Tipus one of the five known draft types.
        if (adat.Verzio != 1 || adat.Kulcs != piszkozat.Kulcs || adat.Tipus != piszkozat.Tipus ||
            string.IsNullOrWhiteSpace(adat.Kulcs) || adat.Tipus is not ("Eladas" or "Bevetelezes" or "Keszletkorrekcio" or "BevetelezesAr" or NavJavitasTipus))
        {
            throw new InvalidOperationException("Ismeretlen vagy sérült munkalappiszkozat.");
        }

        // Catches collections set to explicit JSON null, null field snapshots, negative indexes
        // and price entries without text. It also requires Tabla for every type whose rows are not
        // reloaded from the database: sales, stock correction, NAV correction and non-Excel
        // receipts.
        if (adat.Munkalap == null || adat.Adatok == null || adat.Torlendo == null || adat.Modositott == null ||
            adat.SorPufferek == null || adat.KeszletBevitelek == null || adat.Mezok == null || adat.LezartArBevitelek == null ||
            adat.Mezok.Any(m => m == null || m.Hely == null || m.Szoveg == null ||
                (m.CellaSor ?? 0) < 0) ||
            adat.LezartArBevitelek.Any(p => p.Key < 0 || p.Value == null || p.Value.Szoveg == null) ||
            adat.SorPufferek.Keys.Any(i => i < 0) || adat.KeszletBevitelek.Keys.Any(i => i < 0) ||
            adat.GyorsSor < -1 || adat.EladasReszletSor < -1 || adat.EladasGyorsSor < -1 || adat.InputSor < -1 ||
            ((adat.Tipus is "Eladas" or "Keszletkorrekcio" or NavJavitasTipus || (adat.Tipus == "Bevetelezes" && !adat.Excel)) &&
             string.IsNullOrWhiteSpace(adat.Tabla)))
        {
            throw new InvalidOperationException("Hiányos vagy sérült munkalappiszkozat-adatok.");
        }

        // A NAV correction must name a positive source id and carry both fingerprints and the
        // required NAV maps.
        if (adat.Tipus == NavJavitasTipus &&
            // NAV-javítás pillanatképe nélkül a piszkozatnak nem alapulhat érvényes bizonylat és NAV pár.
            (adat.ForrasId is not > 0 || string.IsNullOrWhiteSpace(adat.ForrasUjjlenyomat) ||
            adat.NavJavitas == null || adat.NavJavitas.Potlasok == null || adat.NavJavitas.JavitottSorok == null ||
            adat.NavJavitas.KezzelJavitottPotlasok == null || string.IsNullOrWhiteSpace(adat.NavJavitas.SzamlaKulcs) ||
            string.IsNullOrWhiteSpace(adat.NavJavitas.SzamlaUjjlenyomat)))
        {
            throw new InvalidOperationException("Hiányos NAV-javítási piszkozat.");
        }

        return adat;
    }

    /// <summary>
    /// Collects every product id a draft refers to, through the input field, closed-receipt price
    /// edits and both current and original row values. It inspects the raw DiffGram before loading
    /// it into a table.
    /// </summary>
    internal static IReadOnlyCollection<int> OlvasTermekHivatkozasokat(MunkalapPiszkozat piszkozat)
    {
        Allapot adat = Olvas(piszkozat);
        HashSet<int> ids = [];
        // Az árszerkesztés termékhivatkozásait is bejárjuk, hogy hiányzó termék ne maradjon érvényes piszkozatban.
        if (adat.InputTermekId != null) ids.Add(adat.InputTermekId.Value);
        foreach (ArBevitel bevitel in adat.LezartArBevitelek.Values) ids.Add(bevitel.TermekId);
        // Price-edit and Excel drafts have no Tabla, so only their direct references are
        // collected.
        if (!string.IsNullOrWhiteSpace(adat.Tabla))
        {
            using DataTable tabla = adat.Tipus switch
            {
                "Eladas" => MunkalapUzletiLogika.LetrehozUjEladasiMunkalapAdatokat().TetelTabla,
                "Bevetelezes" or NavJavitasTipus => MunkalapUzletiLogika.LetrehozBevetelezesTetelTablat(),
                "Keszletkorrekcio" => MunkalapUzletiLogika.LetrehozKeszletkorrekcioTetelTablat(),
                _ => throw new InvalidOperationException("Ismeretlen piszkozat-tételtábla.")
            };

            // Adds the delivery-note display columns the same way Visszaallit does, so a DiffGram
            // saved from a stored delivery note finds matching columns.
            if (adat.Tipus == "Eladas" && adat.ForrasId != null)
            {
                MunkalapUzletiLogika.BiztositSzallitolevelMegjelenitesiOszlopokat(tabla);
            }

            using StringReader raw = new(adat.Tabla);
            XmlReaderSettings settings = new()
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 32L * 1024L * 1024L
            };
            using XmlReader reader = XmlReader.Create(raw, settings);
            XDocument dokumentum = XDocument.Load(reader);
            XNamespace diffgram = "urn:schemas-microsoft-com:xml-diffgram-v1";
            // The root must be the DiffGram element, and its children may only be the "Piszkozat"
            // data set or the "before" section holding original values.
            if (dokumentum.Root?.Name != diffgram + "diffgram" ||
                dokumentum.Root.Elements().Any(e => e.Name != "Piszkozat" && e.Name != diffgram + "before"))
            {
                throw new InvalidOperationException("Sérült piszkozat-DiffGram.");
            }

            foreach (XElement set in dokumentum.Root.Elements())
            foreach (XElement sor in set.Elements())
            {
                // Each row must be a "tetel" element with at most one child per column. Each child
                // must match an element-mapped column, comparing against the XmlConvert-encoded
                // column name and namespace; unknown or repeated fields are rejected.
                if (sor.Name != "tetel" || sor.Elements().Any(e => !tabla.Columns.Cast<DataColumn>().Any(c => c.ColumnMapping == MappingType.Element && e.Name == XName.Get(XmlConvert.EncodeLocalName(c.ColumnName), c.Namespace))) ||
                    sor.Elements().GroupBy(e => e.Name).Any(g => g.Count() != 1))
                {
                    throw new InvalidOperationException("Ismeretlen piszkozat-DiffGram adat.");
                }
            }

            // Only after the XML shape passes is it loaded, then the draft's row references are
            // checked against the result.
            VisszaallitTablat(tabla, adat.Tabla);
            EllenorizSorHivatkozasokat(adat, tabla);
            // Sales rows carry the product in sorsz, all other item tables in termek_id.
            string mezo = adat.Tipus == "Eladas" ? "sorsz" : "termek_id";
            foreach (DataRow sor in tabla.Rows)
            {
                // A DiffGram az eredeti értéket is hordozhatja, például termék cseréjénél.
                foreach (DataRowVersion verzio in new[] { DataRowVersion.Current, DataRowVersion.Original })
                {
                    // Termékhez nem kötött sorban a mező NULL lehet.
                    if (sor.HasVersion(verzio) && !sor.IsNull(tabla.Columns[mezo], verzio))
                    {
                        ids.Add(Convert.ToInt32(sor[mezo, verzio]));
                    }
                }
            }
        }

        // A zero or negative id anywhere makes the whole draft invalid.
        if (ids.Any(id => id <= 0)) throw new InvalidOperationException("Sérült piszkozat-termékhivatkozás.");
        return ids;
    }

    /// <summary>
    /// Rebuilds a worksheet from a draft in a fixed order: structural read, source fingerprint
    /// check, type-specific reconstruction, property restore, type and lock-state checks, then
    /// field restore and a final row check. Any failure throws before PiszkozatFolytatando is set.
    /// </summary>
    internal static MunkalapAllapot Visszaallit(MunkalapPiszkozat piszkozat, DataSet adatbazis)
    {
        Allapot adat = Olvas(piszkozat);
        // A draft tied to a saved document is refused if the fingerprint is missing or the
        // document's rows changed since saving. ForrasUjjlenyomat also throws when the document no
        // longer exists.
        if (adat.ForrasId != null && (
            adat.ForrasUjjlenyomat == null ||
            adat.ForrasUjjlenyomat != ForrasUjjlenyomat(adatbazis, adat.Tipus, adat.ForrasId.Value)))
        {
            throw new InvalidOperationException("A piszkozat alapjául szolgáló bizonylat megváltozott vagy már nem található.");
        }

        MunkalapAllapot munkalap;
        if (adat.Tipus == "BevetelezesAr")
        {
            // A lezárt rekord és az árak ellenőrzése a munkalap létrehozása előtt történik,
            // így hiba esetén nem nyílik munkalap.
            BevetelezesListaElem lezart = BevetelezesListaKezelo.KeszitReszletet(adatbazis, adat.ForrasId!.Value, true);
            // Price editing can only resume on an existing, non-invalidated, closed receipt.
            if (lezart == null || lezart.Ervenytelenitve || !lezart.Lezart)
            {
                throw new InvalidOperationException("A bevételezés árszerkesztése nem folytatható.");
            }

            VisszaallitLezartArBeviteleket(adat, lezart.Tetelek, adatbazis);
            munkalap = new MunkalapAllapot { Tipus = MunkalapTipus.LezartBevetelezes, LezartBevetelezes = lezart };
        }
        else if (adat.Tipus == "Eladas")
        {
            // A fresh empty sales table provides the schema the DiffGram is read into.
            DataTable tabla = MunkalapUzletiLogika.LetrehozUjEladasiMunkalapAdatokat().TetelTabla;
            if (adat.ForrasId != null)
            {
                MunkalapUzletiLogika.BiztositSzallitolevelMegjelenitesiOszlopokat(tabla);
            }

            VisszaallitTablat(tabla, adat.Tabla);
            EllenorizSorHivatkozasokat(adat, tabla);
            EladasiMunkalapAdatok eladas = new(tabla, adat.EladasId, null, null, "");
            VisszaallitTulajdonsagokat(eladas, adat.Adatok);
            // Mentett szállítólevélnél az utólagos befizetések és az aktuális tartozás a jelenlegi adatbázisból töltődnek.
            if (eladas.SzallitolevelId is int szallitolevelId)
            {
                eladas.SzallitolevelUtolagosBefizetesOsszeg = SzallitolevelBefizetesTarolo.Osszeg(adatbazis, szallitolevelId);
                eladas.SzallitolevelAktualisTartozas = MunkalapUzletiLogika.SzallitolevelAktualisTartozasMunkalapon(eladas);
            }
            // The saved id sets are added to whatever the new EladasiMunkalapAdatok already holds.
            eladas.TorlendoMentettSzallitolevelTetelAzonositok.UnionWith(adat.Torlendo);
            eladas.ModositottMentettSzallitolevelTetelAzonositok.UnionWith(adat.Modositott);
            munkalap = MunkalapUzletiLogika.LetrehozEladasMunkalapot(eladas, 0);
            foreach (KeyValuePair<int, string> par in adat.KeszletBevitelek)
            {
                // Indexes were validated just above, so each maps to a live row of the restored
                // table.
                munkalap.EladasKeszletBevitelek.Add(tabla.Rows[par.Key], par.Value);
            }

            eladas.PiszkozatKulcs = adat.Kulcs;
        }
        else if (adat.Tipus == "Bevetelezes")
        {
            BevetelezesiMunkalapAdatok bevetelezes;
            if (adat.Excel)
            {
                if (adat.ForrasId == null)
                {
                    throw new InvalidOperationException("Hiányzó Excel-bevételezés.");
                }

                BevetelezesFolytatasEredmeny eredmeny = BevetelezesFolytatasKezelo.Betolt(adatbazis, adat.ForrasId.Value, true);
                if (!eredmeny.Sikeres || eredmeny.Adatok?.ExcelImportAllapot == null || eredmeny.Adatok.Lezart)
                {
                    // The loader's own message is reported when the Excel receipt cannot be
                    // reopened, has no Excel state, or is already closed.
                    throw new InvalidOperationException(eredmeny.Uzenet);
                }

                bevetelezes = eredmeny.Adatok;
            }
            else
            {
                DataTable tabla = MunkalapUzletiLogika.LetrehozBevetelezesTetelTablat();
                VisszaallitTablat(tabla, adat.Tabla);
                bevetelezes = new BevetelezesiMunkalapAdatok(tabla);
                VisszaallitTulajdonsagokat(bevetelezes, adat.Adatok);
                // Lezárt bevételezésnél a NAV-ból pótolt díjak a mentett rekordból töltődnek vissza.
                if (bevetelezes.Lezart && adat.ForrasId != null)
                {
                    // Rows.Find relies on the table's primary key; the fingerprint check already
                    // proved this row exists.
                    DataRow rekord = adatbazis.Tables["bevetelezesek"].Rows.Find(adat.ForrasId);
                    BevetelezesJarulekosKoltsegek eredeti = BevetelezesJarulekosKoltsegKezelo.Olvas(rekord, true);
                    // Only NavPotoltDijak is replaced, in both the current and the saved cost
                    // records; the other cost values keep what the JSON restored.
                    bevetelezes.JarulekosKoltsegek = bevetelezes.JarulekosKoltsegek with
                    {
                        NavPotoltDijak = eredeti.NavPotoltDijak
                    };
                    bevetelezes.MentettJarulekosKoltsegek = bevetelezes.MentettJarulekosKoltsegek with
                    {
                        NavPotoltDijak = eredeti.NavPotoltDijak
                    };
                }
            }

            // For Excel drafts this also enforces that SorPufferek is empty, so the loop below
            // adds nothing for them.
            EllenorizSorHivatkozasokat(adat, bevetelezes.TetelTabla);
            bevetelezes.PiszkozatKulcs = adat.Kulcs;
            munkalap = MunkalapUzletiLogika.LetrehozBevetelezesMunkalapot(bevetelezes, 0);
            foreach (KeyValuePair<int, string[]> par in adat.SorPufferek)
            {
                munkalap.NyitottBevetelezesiSorPufferek.Add(bevetelezes.TetelTabla.Rows[par.Key], par.Value);
            }

            if (adat.GyorsSor >= 0)
            {
                munkalap.FelkeszBevetelezesiSor = bevetelezes.TetelTabla.Rows[adat.GyorsSor];
            }

            // A closed receipt also gets its read-only detail view attached.
            if (bevetelezes.Lezart && bevetelezes.BevetelezesId != null)
            {
                munkalap.LezartBevetelezes = BevetelezesListaKezelo.KeszitReszletet(adatbazis, bevetelezes.BevetelezesId.Value, true);
            }
        }
        else
        {
            // Stock correction and NAV correction drafts are not rebuilt by this method.
            throw new InvalidOperationException("A készletkorrekció külön munkafelület.");
        }

        // Applied after construction, so saved values override those set while building the
        // worksheet, including the enum Tipus that is checked next.
        VisszaallitTulajdonsagokat(munkalap, adat.Munkalap);
        if (munkalap.Tipus != (adat.Tipus == "Eladas" ? MunkalapTipus.Eladas :
            adat.Tipus == "BevetelezesAr" ? MunkalapTipus.LezartBevetelezes : MunkalapTipus.Bevetelezes))
        {
            throw new InvalidOperationException("A piszkozat munkalaptípusa ellentmondásos.");
        }

        if (adat.ForrasId != null)
        {
            // The header must exist, since the fingerprint computed above would have thrown
            // otherwise.
            DataRow fejlec = adatbazis.Tables[adat.Tipus == "Eladas" ? "szallitolevelek" : "bevetelezesek"]
                .Rows.Find(adat.ForrasId);
            // A missing column or a null value counts as false.
            bool Jelzo(string nev) => fejlec.Table.Columns.Contains(nev) && !fejlec.IsNull(nev) && Convert.ToBoolean(fejlec[nev]);
            // A forrásbizonylat érvénytelenítési és lezárási állapotának egyeznie kell a munkalapéval.
            if (Jelzo("ervenytelenitve") || Jelzo("lezart") != ((munkalap.BevetelezesiAdatok?.Lezart ?? false) || adat.Tipus == "BevetelezesAr"))
            {
                throw new InvalidOperationException("A piszkozat forrásbizonylata már nem szerkeszthető ebben az állapotban.");
            }
        }

        munkalap.Kulcs = adat.Kulcs;
        munkalap.PiszkozatForrasUjjlenyomat = adat.ForrasUjjlenyomat;
        // The payment and invoice-form choices go through the selection object's methods rather
        // than the property restore.
        munkalap.EladasiLezarasiValasztas.ValasztMasodikDontest(adat.Fizetes);
        munkalap.EladasiLezarasiValasztas.ValasztSzamlaFormat(adat.SzamlaForma);
        munkalap.FelkeszBevetelezesiMezok = adat.GyorsMezok;
        munkalap.PiszkozatMezok.AddRange(adat.Mezok);
        munkalap.PiszkozatEladasReszletSor = adat.EladasReszletSor;
        munkalap.PiszkozatEladasUtolsoOszlop = adat.EladasUtolsoModositottOszlop;
        munkalap.PiszkozatEladasSzazalekKezzel = adat.EladasSzazalekKezzelModositva;
        munkalap.PiszkozatEladasGyorsSor = adat.EladasGyorsSor;
        munkalap.PiszkozatEladasGyorsMezok = adat.EladasGyorsMezok;
        munkalap.PiszkozatInputTermekId = adat.InputTermekId;
        munkalap.PiszkozatInputSor = adat.InputSor;
        DataTable tetelTabla = munkalap.EladasiAdatok?.TetelTabla ?? munkalap.BevetelezesiAdatok?.TetelTabla;
        // Re-checks against the table actually attached to the finished worksheet, which for Excel
        // receipts comes from the database.
        EllenorizSorHivatkozasokat(adat, tetelTabla);
        // Product existence is checked only when the DataSet has a "leltar" table.
        if (adat.InputTermekId != null && adatbazis.Tables.Contains("leltar") && adatbazis.Tables["leltar"].Rows.Find(adat.InputTermekId) == null)
        {
            throw new InvalidOperationException("A piszkozat szerkesztett terméke hiányzik.");
        }
        munkalap.PiszkozatFolytatando = true;
        return munkalap;
    }

    /// <summary>
    /// Validates every saved price edit against the closed receipt's items and the live product
    /// prices. Edits are applied only after all of them pass, so a failure leaves the items
    /// unchanged.
    /// </summary>
    internal static void VisszaallitLezartArBeviteleket(Allapot a, IReadOnlyList<BevetelezesTetelElem> tetelek, DataSet adatbazis)
    {
        List<KeyValuePair<int, ArBevitel>> modosulok = [];
        foreach (KeyValuePair<int, ArBevitel> par in a.LezartArBevitelek)
        {
            // The same product must still sit at the same item position.
            if (par.Key < 0 || par.Key >= tetelek.Count || tetelek[par.Key].TermekId != par.Value.TermekId)
            {
                throw new InvalidOperationException("A bevételezés árszerkesztésének tételsora megváltozott.");
            }

            DataRow termek = adatbazis.Tables["leltar"]?.Rows.Find(par.Value.TermekId);
            if (termek == null) throw new InvalidOperationException("Az árszerkesztés terméke már nem található.");
            // A null price column is treated as no price, which compares equal only to a null
            // EredetiAr.
            decimal? aktualisAr = termek.IsNull("ar") ? null : Convert.ToDecimal(termek["ar"]);
            // Ha a bevitt ár már rögzítve van, a sor nem kerül vissza szerkesztettként.
            if (MunkalapKezelo.TryParseDecimalBevitel(par.Value.Szoveg, out decimal bevitel) &&
                aktualisAr == bevitel)
            {
                continue;
            }

            // Otherwise the live price must still equal the starting price. For example, EredetiAr
            // 1000 with a current price of 1100 throws.
            if (aktualisAr != par.Value.EredetiAr)
            {
                throw new InvalidOperationException("Az árszerkesztés termékára időközben megváltozott.");
            }

            modosulok.Add(par);
        }

        foreach (KeyValuePair<int, ArBevitel> mod in modosulok)
        {
            tetelek[mod.Key].PiszkozatEladasiArBevitel = mod.Value.Szoveg;
            tetelek[mod.Key].PiszkozatEladasiArEredeti = mod.Value.EredetiAr;
        }
    }

    /// <summary>
    /// Whitelist of property types captured by reflection: primitives, enums, strings, string
    /// arrays and two cost records.
    /// </summary>
    private static bool ErtekTipus(Type tipus)
    {
        // Unwraps Nullable<T>, so int? or decimal? qualify the same as their base types.
        tipus = Nullable.GetUnderlyingType(tipus) ?? tipus;
        return tipus.IsEnum || tipus == typeof(string) || tipus == typeof(bool) || tipus == typeof(int) ||
               tipus == typeof(decimal) || tipus == typeof(DateTime) || tipus == typeof(string[]) || tipus == typeof(BevetelezesSzamlaVegosszegek) ||
               tipus == typeof(BevetelezesJarulekosKoltsegek);
    }

    /// <summary>
    /// Takes readable properties with any setter, public or not, whose type is whitelisted. Four
    /// draft and autosave bookkeeping properties are excluded. Ordinal sorting keeps the JSON key
    /// order stable.
    /// </summary>
    private static PropertyInfo[] ErtekTulajdonsagok(object obj) => obj.GetType()
        .GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        .Where(p => p.CanRead && p.SetMethod != null && ErtekTipus(p.PropertyType) &&
                    p.Name is not ("PiszkozatKulcs" or "PiszkozatForrasUjjlenyomat" or "AutomatikusMentesAllapot" or "AutomatikusMentesHiba"))
        .OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Each value is serialized with the property's declared type.
    /// </summary>
    internal static Dictionary<string, JsonElement> RogzitTulajdonsagokat(object obj) => ErtekTulajdonsagok(obj)
        .ToDictionary(p => p.Name, p => JsonSerializer.SerializeToElement(p.GetValue(obj), p.PropertyType));

    /// <summary>
    /// Properties with no saved key keep their current value, and saved keys without a matching
    /// property are ignored.
    /// </summary>
    internal static void VisszaallitTulajdonsagokat(object obj, Dictionary<string, JsonElement> ertekek)
    {
        foreach (PropertyInfo p in ErtekTulajdonsagok(obj))
        {
            if (ertekek.TryGetValue(p.Name, out JsonElement ertek)) p.SetValue(obj, JsonSerializer.Deserialize(ertek, p.PropertyType));
        }
    }

    /// <summary>
    /// Hashes every row tied to one document: its header row, rows whose id column equals the id,
    /// and its bizonylat_tetelek rows. Any edit to these rows changes the result.
    /// </summary>
    internal static string ForrasUjjlenyomat(DataSet ds, string tipus, int id)
    {
        string fejlecTabla = tipus == "Eladas" ? "szallitolevelek" : "bevetelezesek";
        string idMezo = tipus == "Eladas" ? "szallitolevel_id" : "bevetelezes_id";
        // Throws when the header table is absent or has no row with this id.
        DataRow fejlec = ds.Tables[fejlecTabla]?.Rows.Find(id) ??
            throw new InvalidOperationException("A piszkozat eredeti bizonylata hiányzik.");
        List<object> rogzites = [];
        // A befizetések kimaradnak, így egy későbbi befizetés nem teszi érvénytelenné a piszkozatot.
        foreach (DataTable tabla in ds.Tables.Cast<DataTable>()
                     .Where(t => t.TableName != "szallitolevel_befizetesek")
                     .OrderBy(t => t.TableName, StringComparer.Ordinal))
        {
            foreach (DataRow sor in tabla.Rows)
            {
                if (sor.RowState is DataRowState.Detached or DataRowState.Deleted) continue;
                // Shared item rows belong to this document only when both the document type string
                // and the id match.
                bool bizonylatTetel = tabla.TableName == "bizonylat_tetelek" &&
                    Convert.ToString(sor["bizonylat_tipus"]) == (tipus == "Eladas" ? "szallitolevel" : "bevetelezes") &&
                    Convert.ToInt32(sor["bizonylat_id"]) == id;
                bool bizonylat = ReferenceEquals(sor, fejlec) || (tabla.Columns.Contains(idMezo) &&
                    !sor.IsNull(idMezo) && Convert.ToInt32(sor[idMezo]) == id) || bizonylatTetel;
                if (!bizonylat) continue;
                // Az üres NAV-oszlopok kimaradnak, így ezek megléte nem változtatja az ujjlenyomatot.
                int uresNavOszlop = bizonylatTetel && tabla.Columns.Contains("nav_forras_kulcs") && sor.IsNull("nav_forras_kulcs")
                    ? tabla.Columns["nav_forras_kulcs"].Ordinal : -1;
                int uresForrasOszlop = tabla.TableName == "bizonylat_tetelek" && tabla.Columns.Contains("nav_tetel_forras") && sor.IsNull("nav_tetel_forras")
                    ? tabla.Columns["nav_tetel_forras"].Ordinal : -1;
                int uresPiszkozatOszlop = tabla.TableName == "bevetelezes_tetelek" && tabla.Columns.Contains("nav_forras_adat") && sor.IsNull("nav_forras_adat")
                    ? tabla.Columns["nav_forras_adat"].Ordinal : -1;
                // DBNull becomes null so that it serializes as JSON null.
                rogzites.Add(new
                {
                    Tabla = tabla.TableName,
                    Ertekek = sor.ItemArray.Where((_, i) => i != uresNavOszlop && i != uresForrasOszlop &&
                        i != uresPiszkozatOszlop).Select(v => v == DBNull.Value ? null : v).ToArray()
                });
            }
        }

        // The serialized list is UTF-8 encoded, hashed with SHA-256 and returned as 64 uppercase
        // hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(rogzites))));
    }
}
