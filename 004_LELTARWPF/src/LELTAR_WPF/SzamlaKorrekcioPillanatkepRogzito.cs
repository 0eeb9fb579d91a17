/*
 * Fills the snapshot columns of a correction invoice's header row. If the original invoice already
 * has a recorded snapshot, the issuer, buyer, performance date and deadline are copied from it and
 * the source is marked KORREKCIO_OROKOLT. Otherwise the shared snapshot recorder runs with the
 * current issuer settings and the given buyer row, and the source is marked KORREKCIO_REGI_SZAMLA.
 * Every write goes through Beallit, which throws on a missing column, so the header table must
 * already carry the full snapshot schema.
 */
using System;
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    /// <summary>
    /// Korrekciós számla belső pillanatképének előállítása.
    ///
    /// Ha az eredeti számlán már van pillanatkép, a NAV-érvényes adatokat onnan
    /// örököljük, hogy a kibocsátói és vevői adatok ne szóródjanak szét. Régi számlánál
    /// marad a kompatibilis fallback.
    /// </summary>
    internal static class SzamlaKorrekcioPillanatkepRogzito
    {
        /// <summary>
        /// Stored in pillanatkep_forras when the snapshot was copied from the original invoice.
        /// </summary>
        internal const string OroklottForras = "KORREKCIO_OROKOLT";
        /// <summary>
        /// Stored in pillanatkep_forras when the original had no snapshot and the current issuer
        /// settings were used.
        /// </summary>
        internal const string RegiSzamlaFallbackForras = "KORREKCIO_REGI_SZAMLA";

        internal static void Rogzit(
            DataRow korrekcioFejlec,
            DataRow eredetiSzamlaFejlec,
            DataRow aktualisVevoSor,
            DateTime pillanatkepRogzitve)
        {
            if (korrekcioFejlec == null)
                throw new ArgumentNullException(nameof(korrekcioFejlec));
            if (eredetiSzamlaFejlec == null)
                throw new ArgumentNullException(nameof(eredetiSzamlaFejlec));

            // This check decides the whole branch. On the inherited path neither the current
            // issuer settings nor aktualisVevoSor is read.
            if (SzamlaPillanatkepFejlecOlvaso.VanRogzitettPillanatkep(eredetiSzamlaFejlec))
            {
                RogzitOroklottPillanatkepet(korrekcioFejlec, eredetiSzamlaFejlec, pillanatkepRogzitve);
                return;
            }

            SzamlakibocsatoBeallitasok jelenlegiKibocsato = SzamlakibocsatoBeallitasTarolo.Betolt();

            SzamlaPillanatkepRogzito.Rogzit(
                korrekcioFejlec,
                aktualisVevoSor,
                jelenlegiKibocsato,
                pillanatkepRogzitve);

            // These writes run after the shared recorder, so they win over anything it wrote to
            // these columns. If the original has no datum value, Datum throws after the recorder
            // has already written to the row.
            BeallitSzoveget(korrekcioFejlec, "vevo_afa_csoport_adoszam", "");
            Beallit(korrekcioFejlec, "teljesites_datum", Datum(eredetiSzamlaFejlec, "datum").Date);
            Beallit(korrekcioFejlec, "pillanatkep_forras", RegiSzamlaFallbackForras);
        }

        private static void RogzitOroklottPillanatkepet(
            DataRow korrekcioFejlec,
            DataRow eredetiSzamlaFejlec,
            DateTime pillanatkepRogzitve)
        {
            SzamlaPillanatkepFejlecAdatok eredeti =
                SzamlaPillanatkepFejlecOlvaso.Olvas(eredetiSzamlaFejlec);

            // Read before the deadline is chosen, so a correction row without datum throws even
            // when the original deadline would be reused.
            DateTime korrekcioKeltezese =
                Datum(korrekcioFejlec, "datum").Date;

            string eredetiFizetesiMod =
                Szoveg(eredetiSzamlaFejlec, "fizetesi_mod");

            string korrekcioFizetesiMod =
                Szoveg(korrekcioFejlec, "fizetesi_mod");

            // The original deadline is kept only when both payment-method strings are identical
            // after trimming, and two absent methods count as equal. If the correction uses a
            // different method, the deadline is recomputed from the correction's own date and that
            // method.
            DateTime korrekcioFizetesiHatarido =
                string.Equals(eredetiFizetesiMod, korrekcioFizetesiMod, StringComparison.Ordinal)
                    ? eredeti.FizetesiHatarido
                    : SzamlaFizetesiHataridoSzabaly.VeglegesHatarido(
                        korrekcioKeltezese,
                        korrekcioFizetesiMod,
                        null);

            // The performance date comes from the original, so a correction issued later still
            // carries the original performance date.
            Beallit(korrekcioFejlec, "teljesites_datum", eredeti.TeljesitesDatum);
            Beallit(korrekcioFejlec, "fizetesi_hatarido", korrekcioFizetesiHatarido);
            Beallit(korrekcioFejlec, "pillanatkep_rogzitve", pillanatkepRogzitve);
            Beallit(korrekcioFejlec, "pillanatkep_forras", OroklottForras);

            // Kibocsátó: NAV-érvényes forrás az eredeti számla pillanatképe.
            BeallitSzoveget(korrekcioFejlec, "kibocsato_nev", eredeti.KibocsatoNev);
            BeallitSzoveget(korrekcioFejlec, "kibocsato_orszag", eredeti.KibocsatoOrszag);
            BeallitSzoveget(korrekcioFejlec, "kibocsato_iranyitoszam", eredeti.KibocsatoIranyitoszam);
            BeallitSzoveget(korrekcioFejlec, "kibocsato_varos", eredeti.KibocsatoVaros);
            BeallitSzoveget(korrekcioFejlec, "kibocsato_cim", eredeti.KibocsatoCim);
            BeallitSzoveget(korrekcioFejlec, "kibocsato_adoszam", eredeti.KibocsatoAdoszam);
            BeallitSzoveget(korrekcioFejlec, "kibocsato_bankszamla", eredeti.KibocsatoBankszamla);
            BeallitSzoveget(korrekcioFejlec, "kibocsato_telefon", eredeti.KibocsatoTelefon);
            BeallitSzoveget(korrekcioFejlec, "kibocsato_email", eredeti.KibocsatoEmail);

            // Vevő: ugyanezt a dokumentumot hivatkozza vissza a NAV.
            BeallitSzoveget(korrekcioFejlec, "vevo_nev", eredeti.VevoNev);
            Beallit(korrekcioFejlec, "vevo_maganszemely", eredeti.VevoMaganszemely);
            BeallitSzoveget(korrekcioFejlec, "vevo_adoszam", eredeti.VevoAdoszam);
            BeallitSzoveget(korrekcioFejlec, "vevo_afa_csoport_adoszam", eredeti.VevoAfaCsoportAdoszam);
            BeallitSzoveget(korrekcioFejlec, "vevo_eu_adoszam", eredeti.VevoEuAdoszam);
            BeallitSzoveget(korrekcioFejlec, "vevo_orszag", eredeti.VevoOrszag);
            BeallitSzoveget(korrekcioFejlec, "vevo_iranyitoszam", eredeti.VevoIranyitoszam);
            BeallitSzoveget(korrekcioFejlec, "vevo_varos", eredeti.VevoVaros);
            BeallitSzoveget(korrekcioFejlec, "vevo_cim", eredeti.VevoCim);
            BeallitSzoveget(korrekcioFejlec, "vevo_email", eredeti.VevoEmail);
        }

        /// <summary>
        /// Throws instead of returning a default, so a missing table, column or DBNull value stops
        /// the snapshot rather than writing a wrong date.
        /// </summary>
        private static DateTime Datum(DataRow sor, string oszlopNev)
        {
            if (sor?.Table == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
                throw new InvalidOperationException(
                    "A korrekciós számlapillanatképhez hiányzik a(z) " + oszlopNev + " adat.");

            return Convert.ToDateTime(sor[oszlopNev]);
        }

        /// <summary>
        /// A missing table, missing column or DBNull all give an empty string.
        /// </summary>
        private static string Szoveg(DataRow sor, string oszlopNev)
        {
            if (sor?.Table == null || !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev))
                return "";

            return sor[oszlopNev]?.ToString()?.Trim() ?? "";
        }

        /// <summary>
        /// Blank or whitespace-only text is stored as DBNull, other text is stored trimmed.
        /// </summary>
        private static void BeallitSzoveget(DataRow sor, string oszlopNev, string ertek)
        {
            string normalizalt = (ertek ?? "").Trim();
            Beallit(sor, oszlopNev, normalizalt.Length == 0 ? (object)DBNull.Value : normalizalt);
        }

        private static void Beallit(DataRow sor, string oszlopNev, object ertek)
        {
            // Throws when the column is absent, so a schema gap is reported by column name. A null
            // value is written as DBNull.
            if (sor?.Table == null || !sor.Table.Columns.Contains(oszlopNev))
                throw new InvalidOperationException(
                    "A számlapillanatkép-sémából hiányzik a(z) " + oszlopNev + " oszlop.");

            sor[oszlopNev] = ertek ?? DBNull.Value;
        }
    }
}
