/*
 * Converts an Excel receiving-import state to and from a versioned JSON snapshot built from
 * private plain classes. Szerializal copies the live state into a Pillanatkep, turning null
 * strings into empty ones and building new lists for the copied collections. Deszerializal and
 * OlvasTermekHivatkozasokat both read through OlvasPillanatkepet, which rejects unknown versions
 * and inconsistent row references before anything is used. Deszerializal then rebuilds the source
 * table, the column mappings and the row models, and hands them with the database to
 * ExcelBevetelezesImportAllapot.LetrehozMentettAllapotbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    internal static class ExcelBevetelezesImportAllapotSzerializalo
    {
        internal static string Szerializal(ExcelBevetelezesImportAllapot allapot)
        {
            // A null state throws; no empty snapshot is produced for it.
            if (allapot == null) throw new ArgumentNullException(nameof(allapot));
            // Verzio is not assigned here, so its initializer value 6 is written.
            // KivettForrasSorok is sorted, so {5, 2} is stored as [2, 5]. The target field is
            // stored as its enum name, which Deszerializal reads back with Enum.TryParse.
            var pillanatkep = new Pillanatkep
            {
                FajlNev = allapot.FajlNev ?? "",
                MappingNyitva = allapot.MappingNyitva,
                KivettForrasSorok = allapot.KivettForrasSorok.OrderBy(i => i).ToList(),
                ForrasOszlopNevek = new List<string>(allapot.ForrasOszlopNevek),
                ForrasSorok = allapot.ForrasSorok.Select(sor => new List<string>(sor)).ToList(),
                Mappingek = allapot.Mappingek.Select(mapping => new MappingPillanatkep
                {
                    ForrasIndex = mapping.ForrasIndex,
                    ForrasNev = mapping.ForrasNev ?? "",
                    Minta = mapping.Minta ?? "",
                    CelMezo = mapping.CelMezo.ToString()
                }).ToList(),
                Sorok = allapot.Sorok.Select(sor => new SorPillanatkep
                {
                    ForrasSor = sor.ForrasSor,
                    SzerkesztesiPuffer = sor.SzerkesztesiPuffer,
                    TermekNev = sor.TermekNev ?? "",
                    Cikkszam = sor.Cikkszam ?? "",
                    Vonalkod = sor.Vonalkod ?? "",
                    FuggoVonalkodok = new List<string>(sor.FuggoVonalkodok),
                    Mennyiseg = sor.Mennyiseg ?? "",
                    NettoBeszerzesiAr = sor.NettoBeszerzesiAr ?? "",
                    Afa = sor.Afa ?? "",
                    UjBruttoEladasiAr = sor.UjBruttoEladasiAr ?? "",
                    Mertekegyseg = sor.Mertekegyseg ?? "",
                    Csomag = sor.Csomag,
                    TermekId = sor.TermekId,
                    KezzelKotott = sor.KezzelKotott,
                    TermekKotesKezzelBontva = sor.TermekKotesKezzelBontva,
                    CikkszamTorzsbeAtveheto = sor.CikkszamTorzsbeAtveheto,
                    LeltarTermekNev = sor.LeltarTermekNev ?? "",
                    LeltarCikkszam = sor.LeltarCikkszam ?? "",
                    LeltarAfa = sor.LeltarAfa ?? "",
                    LeltarMertekegyseg = sor.LeltarMertekegyseg ?? "",
                    LeltarVonalkodok = sor.LeltarVonalkodok ?? "",
                    KorabbiNettoBeszerzesiAr = sor.KorabbiNettoBeszerzesiAr ?? "",
                    JelenlegiBruttoEladasiAr = sor.JelenlegiBruttoEladasiAr ?? "",
                    Allapot = sor.Allapot ?? "",
                    KeziAzonositasSzukseges = sor.KeziAzonositasSzukseges
                }).ToList()
            };
            // With default options the JSON property names are the C# property names unchanged, so
            // renaming a snapshot property breaks reading older snapshots.
            return JsonSerializer.Serialize(pillanatkep);
        }

        /// <summary>
        /// Runs the same validation as Deszerializal, so a damaged snapshot throws
        /// InvalidOperationException here too. Rows without a product id are skipped and repeats
        /// collapse: rows with TermekId 7, null, 7 and 3 give the two ids 7 and 3.
        /// </summary>
        internal static IReadOnlyCollection<int> OlvasTermekHivatkozasokat(string json)
        {
            var pillanatkep = OlvasPillanatkepet(json);
            return pillanatkep.Sorok
                .Where(s => s.TermekId.HasValue)
                .Select(s => s.TermekId!.Value)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Parsing is left to MunkalapAllapotJsonOlvaso.Olvas, which receives the names of Verzio
        /// and Sorok. The result is then checked, and the first failed check throws
        /// InvalidOperationException.
        /// </summary>
        private static Pillanatkep OlvasPillanatkepet(string json)
        {
            var pillanatkep = MunkalapAllapotJsonOlvaso.Olvas<Pillanatkep>(
                json, nameof(Pillanatkep.Verzio), nameof(Pillanatkep.Sorok));
            // Only versions 1 through 6 are accepted. Verzio 0 or 7 throws.
            if (pillanatkep.Verzio < 1 || pillanatkep.Verzio > 6) throw new InvalidOperationException("Ismeretlen vagy sérült Excel-bevételezési állapot.");
            // The row list must exist and contain no null entries. A null TermekId passes, because
            // the pattern "is <= 0" does not match null. A stored id of 0 or less throws.
            if (pillanatkep.Sorok == null || pillanatkep.Sorok.Any(s => s == null || s.TermekId is <= 0)) throw new InvalidOperationException("Sérült Excel-bevételezési termékhivatkozás.");
            // Each removed source row must lie between 1 and the number of ForrasSorok, must match
            // the ForrasSor of some row, and may appear only once. Snapshots older than version 6
            // must have an empty list. With three source rows, [2, 3] is valid when rows with
            // ForrasSor 2 and 3 exist, while [0], [4] or [2, 2] throw.
            if (pillanatkep.KivettForrasSorok == null ||
                pillanatkep.KivettForrasSorok.Any(i => i <= 0 || i > (pillanatkep.ForrasSorok?.Count ?? 0) || !pillanatkep.Sorok.Any(s => s.ForrasSor == i)) ||
                pillanatkep.KivettForrasSorok.Distinct().Count() != pillanatkep.KivettForrasSorok.Count ||
                (pillanatkep.Verzio < 6 && pillanatkep.KivettForrasSorok.Count != 0))
                throw new InvalidOperationException("Sérült Excel-bevételezési sorkivétel.");
            return pillanatkep;
        }

        /// <summary>
        /// Null, empty or whitespace JSON returns null before adatbazis is checked. Otherwise a
        /// null adatbazis throws. beszallitoId is passed unchanged to the rebuilt state.
        /// </summary>
        internal static ExcelBevetelezesImportAllapot? Deszerializal(string json, System.Data.DataSet adatbazis,
            int? beszallitoId = null)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (adatbazis == null) throw new ArgumentNullException(nameof(adatbazis));
            var pillanatkep = OlvasPillanatkepet(json);
            if (pillanatkep == null) return null;

            // The stored row lists are added as they are, without copying, and a missing column or
            // row list becomes empty.
            var forras = new ExcelBevetelezesForras();
            forras.OszlopNevek.AddRange(pillanatkep.ForrasOszlopNevek ?? new List<string>());
            foreach (var sor in pillanatkep.ForrasSorok ?? new List<List<string>>())
                forras.Sorok.Add(sor);

            // A stored target name that does not parse falls back to SzabadMegjegyzes. A stored
            // BruttoEladasiAr is read as JelenlegiBruttoEladasiAr, so a mapping to that field
            // never comes back from here.
            var mappingek = (pillanatkep.Mappingek ?? new List<MappingPillanatkep>()).Select(mapping =>
            {
                var mezo = Enum.TryParse(mapping.CelMezo, out ExcelBevetelezesMezo eredmeny)
                    ? eredmeny == ExcelBevetelezesMezo.BruttoEladasiAr ? ExcelBevetelezesMezo.JelenlegiBruttoEladasiAr : eredmeny
                    : ExcelBevetelezesMezo.SzabadMegjegyzes;
                return new ExcelBevetelezesOszlopMapping
                {
                    ForrasIndex = mapping.ForrasIndex,
                    ForrasNev = mapping.ForrasNev ?? "",
                    Minta = mapping.Minta ?? "",
                    CelMezo = mezo
                };
            }).ToList();

            // When the row has a product id and the dataset has a termek_cikkszamok table, the
            // stored LeltarCikkszam is ignored and the text is taken from the database. The
            // snapshot's value is used only when either of these is missing.
            var sorok = (pillanatkep.Sorok ?? new List<SorPillanatkep>()).Select(sor =>
            {
                var leltarCikkszam = sor.LeltarCikkszam ?? "";
                if (sor.TermekId is int termekId && adatbazis.Tables.Contains("termek_cikkszamok"))
                    leltarCikkszam = TermekCikkszamKezelo.EredetiCikkszamListaSzoveg(adatbazis, termekId);

                var model = new ExcelBevetelezesSorModel
                {
                    ForrasSor = sor.ForrasSor,
                    SzerkesztesiPuffer = sor.SzerkesztesiPuffer,
                    TermekNev = sor.TermekNev ?? "",
                    Cikkszam = sor.Cikkszam ?? "",
                    Vonalkod = sor.Vonalkod ?? "",
                    Mennyiseg = sor.Mennyiseg ?? "",
                    NettoBeszerzesiAr = sor.NettoBeszerzesiAr ?? "",
                    Afa = sor.Afa ?? "",
                    UjBruttoEladasiAr = sor.UjBruttoEladasiAr ?? "",
                    Mertekegyseg = sor.Mertekegyseg ?? "",
                    Csomag = sor.Csomag,
                    TermekId = sor.TermekId,
                    KezzelKotott = sor.KezzelKotott,
                    TermekKotesKezzelBontva = sor.TermekKotesKezzelBontva,
                    CikkszamTorzsbeAtveheto = sor.CikkszamTorzsbeAtveheto,
                    LeltarTermekNev = sor.LeltarTermekNev ?? "",
                    LeltarCikkszam = leltarCikkszam,
                    LeltarAfa = sor.LeltarAfa ?? "",
                    LeltarMertekegyseg = sor.LeltarMertekegyseg ?? "",
                    LeltarVonalkodok = sor.LeltarVonalkodok ?? "",
                    KorabbiNettoBeszerzesiAr = sor.KorabbiNettoBeszerzesiAr ?? "",
                    JelenlegiBruttoEladasiAr = sor.JelenlegiBruttoEladasiAr ?? "",
                    Allapot = sor.Allapot ?? "",
                    KeziAzonositasSzukseges = sor.KeziAzonositasSzukseges
                };
                // Pending barcodes are set through the model's method after construction rather
                // than in the initializer. A null list becomes an empty one.
                model.BeallitFuggoVonalkodokat(sor.FuggoVonalkodok ?? new List<string>());
                return model;
            }).ToList();

            // KivettForrasSorok has passed the checks in OlvasPillanatkepet, so every entry refers
            // to an existing row.
            return ExcelBevetelezesImportAllapot.LetrehozMentettAllapotbol(
                adatbazis, pillanatkep.FajlNev ?? "", pillanatkep.MappingNyitva, forras,
                mappingek, sorok, beszallitoId, pillanatkep.KivettForrasSorok);
        }

        /// <summary>
        /// The shape written to JSON. Verzio defaults to 6, the highest version OlvasPillanatkepet
        /// accepts, so each new snapshot is written as version 6.
        /// </summary>
        private sealed class Pillanatkep
        {
            public int Verzio { get; set; } = 6;
            /// <summary>
            /// Source row numbers removed from the import. OlvasPillanatkepet allows a non-empty
            /// list only in version 6.
            /// </summary>
            public List<int> KivettForrasSorok { get; set; } = new();
            public string FajlNev { get; set; } = "";
            public bool MappingNyitva { get; set; }
            public List<string> ForrasOszlopNevek { get; set; } = new();
            public List<List<string>> ForrasSorok { get; set; } = new();
            public List<MappingPillanatkep> Mappingek { get; set; } = new();
            public List<SorPillanatkep> Sorok { get; set; } = new();
        }

        /// <summary>
        /// CelMezo is kept as text so that names which no longer parse can still be read and
        /// replaced by the fallback field.
        /// </summary>
        private sealed class MappingPillanatkep
        {
            public int ForrasIndex { get; set; }
            public string ForrasNev { get; set; } = "";
            public string Minta { get; set; } = "";
            public string CelMezo { get; set; } = "";
        }

        private sealed class SorPillanatkep
        {
            public int ForrasSor { get; set; }
            public string[]? SzerkesztesiPuffer { get; set; }
            public string TermekNev { get; set; } = "";
            public string Cikkszam { get; set; } = "";
            public string Vonalkod { get; set; } = "";
            public List<string> FuggoVonalkodok { get; set; } = new();
            public string Mennyiseg { get; set; } = "";
            public string NettoBeszerzesiAr { get; set; } = "";
            public string Afa { get; set; } = "";
            public string UjBruttoEladasiAr { get; set; } = "";
            public string Mertekegyseg { get; set; } = "";
            public BevetelezesCsomagAdatok? Csomag { get; set; }
            public int? TermekId { get; set; }
            public bool KezzelKotott { get; set; }
            public bool TermekKotesKezzelBontva { get; set; }
            /// <summary>
            /// The initializer makes this true whenever no value is assigned, unlike the other
            /// flags, which default to false.
            /// </summary>
            public bool CikkszamTorzsbeAtveheto { get; set; } = true;
            public string LeltarTermekNev { get; set; } = "";
            public string LeltarCikkszam { get; set; } = "";
            public string LeltarAfa { get; set; } = "";
            public string LeltarMertekegyseg { get; set; } = "";
            public string LeltarVonalkodok { get; set; } = "";
            public string KorabbiNettoBeszerzesiAr { get; set; } = "";
            public string JelenlegiBruttoEladasiAr { get; set; } = "";
            public string Allapot { get; set; } = "";
            public bool KeziAzonositasSzukseges { get; set; }
        }
    }
}
