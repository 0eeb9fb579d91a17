/*
 * Ties the issuer (kibocsato) record of the loaded LELTÁR DataSet to a shared company store.
 * BetoltottAdatbazis must run first: it sets the current DataSet and records a state error when
 * the historical issuer tax bases disagree. While that error is set, local saves, business saves
 * and reconciliation are refused. Local issuer edits go through MentHelyben, which checks the tax
 * base against history, writes and persists, and rolls the row back on failure. EgyeztetesMegnyit
 * captures a snapshot that Egyeztet uses to adopt the shared profile or push the local one. Static
 * helpers migrate earlier company data and resolve an existing binding.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using LELTAR.Shared;

namespace LELTAR_WPF
{
    internal sealed class LeltarKozosCegKapcsolat
    {
        /// <summary>
        /// The factory is invoked on each use, so each call works with whatever store it returns at
        /// that moment.
        /// </summary>
        private readonly System.Func<KozosCegAdattar> tarolo;
        /// <summary>
        /// Persists the whole DataSet after a local issuer write; if it throws, MentHelyben
        /// restores the kibocsato row before rethrowing.
        /// </summary>
        private readonly System.Action<DataSet> mentes;
        /// <summary>
        /// Set only by BetoltottAdatbazis; while null, Zarolt is false and MentHelyben throws.
        /// </summary>
        private DataSet? adatbazis;
        /// <summary>
        /// Non-empty when the loaded history holds conflicting or blank issuer tax bases;
        /// MentHelyben, EllenorizUzletiMentest and Egyeztet throw with this text.
        /// </summary>
        internal string AllapotHiba { get; private set; } = "";

        internal LeltarKozosCegKapcsolat(
            System.Func<KozosCegAdattar> tarolo,
            System.Action<DataSet> mentes)
        {
            this.tarolo = tarolo;
            this.mentes = mentes;
        }

        /// <summary>
        /// True once the database holds an issuer record, which BetoltSzerkesztesre then returns
        /// instead of a blank form.
        /// </summary>
        internal bool Zarolt =>
            LeltarKibocsatoAdatbazis.Olvas(adatbazis) is not null;

        /// <summary>
        /// An empty Guid becomes a null CegAzonosito, and Kozos maps null back to Guid.Empty, so
        /// the two conversions round-trip the identifier.
        /// </summary>
        internal static SzamlakibocsatoBeallitasok Beallitas(KozosCegAdatok? a) =>
            a is null
                ? new SzamlakibocsatoBeallitasok()
                : new SzamlakibocsatoBeallitasok
                {
                    Nev = a.Nev, Adoszam = a.Adoszam, Iranyitoszam = a.Iranyitoszam,
                    Varos = a.Varos, Cim = a.Cim, Bankszamla = a.Bankszamla,
                    Orszag = a.Orszag, Telefon = a.Telefon, Email = a.Email,
                    CegAzonosito = a.Azonosito == System.Guid.Empty ? null : a.Azonosito,
                    Revizio = a.Revizio
                };

        internal static KozosCegAdatok Kozos(SzamlakibocsatoBeallitasok a) =>
            new(a.CegAzonosito ?? System.Guid.Empty, a.Nev, a.Adoszam, a.Iranyitoszam,
                a.Varos, a.Cim, a.Bankszamla, a.Orszag, a.Telefon, a.Email, a.Revizio);

        internal SzamlakibocsatoBeallitasok Betolt() =>
            Beallitas(LeltarKibocsatoAdatbazis.Olvas(adatbazis));

        /// <summary>
        /// Without a stored issuer, only the tax number is prefilled: a history of exactly one
        /// base, e.g. ["12345678"], becomes Adoszam; no bases or several bases leave it empty.
        /// </summary>
        internal SzamlakibocsatoBeallitasok BetoltSzerkesztesre()
        {
            if (Zarolt) return Betolt();
            var torzsek = TortenetiAdotorzsek(adatbazis);
            var torzs = torzsek.Length == 1 ? torzsek[0] : "";
            return new SzamlakibocsatoBeallitasok { Adoszam = torzs };
        }

        internal void Ment(SzamlakibocsatoBeallitasok adat) => MentHelyben(Kozos(adat));

        private void MentHelyben(KozosCegAdatok adat)
        {
            if (adatbazis is null)
                throw new InvalidOperationException("A LELTÁR-adatbázis még nem érhető el.");
            if (!string.IsNullOrEmpty(AllapotHiba))
                throw new InvalidOperationException(AllapotHiba);
            // The history must contain only this base; an empty history passes, because All is
            // true on an empty sequence.
            var torzs = LeltarKibocsatoAdatbazis.Adotorzs(adat.Adoszam);
            if (!EgyezikATortenelemmel(adatbazis, torzs))
                throw new InvalidOperationException(
                    "Az adótörzsszám nem egyezik az adatbázisban igazolt vállalkozással.");
            // The kibocsato row with key 1 is captured before writing, so a failed write or a
            // failed persist can restore it.
            var előtte = DataRowAllapotKezelo.RogzitKulcsosSort(adatbazis.Tables["kibocsato"], 1);
            try
            {
                LeltarKibocsatoAdatbazis.Ir(adatbazis, adat);
                mentes(adatbazis);
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(előtte);
                throw;
            }
        }

        /// <summary>
        /// Clears the error and then recomputes it. It is set when history holds more than one
        /// base, holds an empty base, or differs from the stored issuer's base. For example, a
        /// stored issuer with base 12345678 and history ["12345678"] passes, but history
        /// ["12345678","87654321"] fails.
        /// </summary>
        internal void BetoltottAdatbazis(DataSet db)
        {
            adatbazis = db;
            AllapotHiba = "";
            var helyi = LeltarKibocsatoAdatbazis.Olvas(db);
            var torzsek = TortenetiAdotorzsek(db);
            if (torzsek.Length > 1
                || torzsek.Contains("")
                || helyi is not null
                    && torzsek.Any(t => t != LeltarKibocsatoAdatbazis.Adotorzs(helyi.Adoszam)))
            {
                AllapotHiba =
                    "Az adatbázisban eltérő vagy hiányos vállalkozási azonosító szerepel. " +
                    "A kibocsátóhoz kötött új műveletekhez előbb tisztázni kell az adatokat.";
            }
        }

        /// <summary>
        /// Skipped when there is no earlier data or its required fields are incomplete. The earlier
        /// data is written with Revizio 0 only if its tax base has 8 characters and the working
        /// copy's history holds exactly that one base.
        /// </summary>
        internal static void MigralHelyiAdatokat(string munkamasolat, KozosCegAdatok? korabbi)
        {
            if (korabbi is null || !Beallitas(korabbi).KotelezoAdatokKitoltve) return;
            using var db = SqliteDataSetTarolo.Betolt(munkamasolat);
            var torzs = LeltarKibocsatoAdatbazis.Adotorzs(korabbi.Adoszam);
            var torzsek = TortenetiAdotorzsek(db);
            if (torzs.Length != 8 || !torzsek.SequenceEqual([torzs])) return;
            LeltarKibocsatoAdatbazis.Ir(db, korabbi with { Revizio = 0 });
            SqliteAdatbazisService.MentMigraciosKibocsatotAtomikusan(db, munkamasolat);
        }
        private static bool EgyezikATortenelemmel(DataSet? db, string torzs) =>
            TortenetiAdotorzsek(db).All(t => t == torzs);

        /// <summary>
        /// Returns null when the key has no binding, otherwise the bound company. For a pending
        /// (Fuggo) binding, the durable data is loaded and disposed after the check. The store is
        /// told to reconcile only when the company's base has 8 characters and matches the history,
        /// and it is passed whether any own invoices exist.
        /// </summary>
        internal static KozosCegAdatok? KorabbiKotes(
            KozosCegAdattar tarolo,
            string kulcs,
            Func<DataSet> tartosAdatok)
        {
            var kotes = tarolo.Kotes(kulcs);
            if (kotes is null) return null;
            var ceg = tarolo.Ceg(kotes.CegAzonosito)!;
            if (kotes.Fuggo)
                using (var db = tartosAdatok())
                {
                    var torzs = LeltarKibocsatoAdatbazis.Adotorzs(ceg.Adoszam);
                    if (torzs.Length == 8 && EgyezikATortenelemmel(db, torzs))
                        tarolo.EgyeztetLeltart(kulcs, SajatSzamlak(db).Any(),
                            kotes.CegAzonosito);
                }
            return ceg;
        }

        /// <summary>
        /// Counts only committed rows whose pillanatkep_forras is one of the three listed sources;
        /// a missing table or column yields an empty result.
        /// </summary>
        private static IEnumerable<DataRow> SajatSzamlak(DataSet? db) =>
            db?.Tables["szamlak"] is { } t
                ? t.Rows.Cast<DataRow>().Where(sor =>
                    sor.RowState is not (DataRowState.Detached or DataRowState.Added or
                        DataRowState.Deleted)
                    && sor.Table.Columns.Contains("pillanatkep_forras")
                    && sor.Field<string?>("pillanatkep_forras") is "LEZARASKOR"
                        or "KORREKCIO_OROKOLT" or "KORREKCIO_REGI_SZAMLA")
                : Enumerable.Empty<DataRow>();

        /// <summary>
        /// Gathers the distinct issuer tax bases from own invoices, every committed outgoing NAV
        /// set, and committed receipts with a non-null issuer tax number. Added, deleted and
        /// detached rows are skipped, so only already committed rows count as history.
        /// </summary>
        private static string[] TortenetiAdotorzsek(DataSet? db)
        {
            var szamlak = db?.Tables["nav_kimeno_keszletek"]?.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState is not (DataRowState.Detached or DataRowState.Added or
                    DataRowState.Deleted));
            var nyugtak = db?.Tables["nyugtak"]?.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState is not (DataRowState.Detached or DataRowState.Added or
                    DataRowState.Deleted) && sor.Table.Columns.Contains("kibocsato_adoszam")
                    && !sor.IsNull("kibocsato_adoszam"));
            return SajatSzamlak(db)
                .Concat(szamlak ?? [])
                .Concat(nyugtak ?? [])
                .Select(sor => LeltarKibocsatoAdatbazis.Adotorzs(
                    sor.Field<string?>("kibocsato_adoszam")))
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Returns false, meaning nothing to check, when db is not the loaded DataSet or none of
        /// the listed tables has added rows. Ujak ignores tables that are not in tablak. Otherwise
        /// it throws on a state error or a missing issuer, and checks every new invoice.
        /// </summary>
        internal bool EllenorizUzletiMentest(DataSet db, string[] tablak)
        {
            DataRow[] Ujak(string tabla) => tablak.Contains(tabla)
                && db.Tables[tabla] is { } t
                    ? t.Select(null, null, DataViewRowState.Added)
                    : [];
            if (!ReferenceEquals(adatbazis, db)) return false;
            var szamlak = Ujak("szamlak");
            if (szamlak.Length == 0 && Ujak("nyugtak").Length == 0
                && Ujak("tranzakciok").Length == 0 && Ujak("szallitolevelek").Length == 0
                && Ujak("bevetelezesek").Length == 0 && Ujak("szallitolevel_befizetesek").Length == 0
                && Ujak("nav_kimeno_keszletek").Length == 0)
                return false;
            if (!string.IsNullOrEmpty(AllapotHiba)) throw new InvalidOperationException(AllapotHiba);
            var ceg = LeltarKibocsatoAdatbazis.Olvas(db)
                ?? throw new InvalidOperationException(
                    "Előbb rögzítsd a vállalkozás adatait a Beállítások / Számlakibocsátó " +
                    "adatai ablakban.");
            foreach (var sor in szamlak)
            {
                var p = SzamlaPillanatkepFejlecOlvaso.Olvas(sor);
                // A new invoice passes if its snapshot issuer fields equal the current issuer, or
                // if it is an inherited correction whose original carries the same issuer.
                if (PillanatkepCege(p, ceg) != ceg && !OrokoltKibocsato(db, sor, p, ceg))
                    throw new InvalidOperationException(
                        "A kibocsátó adatai megváltoztak a számlatervezet óta. " +
                        "Új előnézet szükséges.");
            }
            return true;
        }

        /// <summary>
        /// The identifier and Revizio come from ceg, so record equality compares only the
        /// snapshot's name, tax number, address, bank and contact fields.
        /// </summary>
        private static KozosCegAdatok PillanatkepCege(SzamlaPillanatkepFejlecAdatok p,
            KozosCegAdatok ceg) =>
            new(ceg.Azonosito, p.KibocsatoNev, p.KibocsatoAdoszam, p.KibocsatoIranyitoszam,
                p.KibocsatoVaros, p.KibocsatoCim, p.KibocsatoBankszamla, p.KibocsatoOrszag,
                p.KibocsatoTelefon, p.KibocsatoEmail, ceg.Revizio);

        /// <summary>
        /// Applies only to KORREKCIO_OROKOLT rows with an eredeti_bizonylat_id. The original must
        /// be found by primary key, must not be added or deleted, and must have a recorded
        /// snapshot. Its tax base must equal the current issuer's, and its snapshot must match the
        /// correction's field by field.
        /// </summary>
        private static bool OrokoltKibocsato(
            DataSet db, DataRow sor, SzamlaPillanatkepFejlecAdatok p, KozosCegAdatok ceg)
        {
            if (p.PillanatkepForras != "KORREKCIO_OROKOLT" || sor.IsNull("eredeti_bizonylat_id"))
                return false;
            var eredeti = db.Tables["szamlak"].Rows.Find(sor["eredeti_bizonylat_id"]);
            if (eredeti is null or { RowState: DataRowState.Added or DataRowState.Deleted }
                || !SzamlaPillanatkepFejlecOlvaso.VanRogzitettPillanatkep(eredeti))
                return false;
            var o = SzamlaPillanatkepFejlecOlvaso.Olvas(eredeti);
            return LeltarKibocsatoAdatbazis.Adotorzs(o.KibocsatoAdoszam) ==
                   LeltarKibocsatoAdatbazis.Adotorzs(ceg.Adoszam) && PillanatkepCege(o, ceg) == PillanatkepCege(p, ceg);
        }

        /// <summary>
        /// Throws when no local issuer is stored. Otherwise it captures the DataSet, the local
        /// issuer and the shared profile with the same tax base, for Egyeztet to check against.
        /// </summary>
        internal EgyeztetesAdatok EgyeztetesMegnyit()
        {
            var helyi = LeltarKibocsatoAdatbazis.Olvas(adatbazis)
                ?? throw new System.InvalidOperationException(
                    "Az egyeztetés előtt mentsd a LELTÁR cégadatait.");
            return new EgyeztetesAdatok(adatbazis!, helyi,
                tarolo().AdotorzsSzerint(LeltarKibocsatoAdatbazis.Adotorzs(helyi.Adoszam)));
        }

        /// <summary>
        /// Returns true when the shared profile was adopted locally, and false when the local
        /// profile was written to the store.
        /// </summary>
        internal bool Egyeztet(EgyeztetesAdatok adatok, bool atveszi)
        {
            // Checks the write license first when an active gate exists; with no gate the check is
            // skipped.
            LELTAR_WPF.Licenc.BizonylatLicencKapu.Aktiv?.EllenorizIrasiJogot();
            // The loaded DataSet and the stored issuer must still equal the snapshot, or the
            // reconciliation must be reopened.
            if (!ReferenceEquals(adatbazis, adatok.Adatbazis)
                || LeltarKibocsatoAdatbazis.Olvas(adatbazis) != adatok.Helyi)
                throw new System.InvalidOperationException(
                    "A LELTÁR cégadatai időközben megváltoztak. Nyisd meg újra az egyeztetést.");
            if (!string.IsNullOrEmpty(AllapotHiba)) throw new System.InvalidOperationException(AllapotHiba);
            var tarolo = this.tarolo();
            var aktualis = tarolo.AdotorzsSzerint(
                LeltarKibocsatoAdatbazis.Adotorzs(adatok.Helyi.Adoszam));
            // The shared profile is re-read, and any change since the snapshot, including
            // appearing or disappearing, aborts.
            if (aktualis != adatok.Kozos)
                throw new System.InvalidOperationException(
                    "A közös profil időközben megváltozott. Nyisd meg újra az egyeztetést.");
            if (atveszi)
            {
                if (aktualis is null)
                    throw new System.InvalidOperationException(
                        "A közös cégtárban nincs átvehető profil.");
                // Adopting the shared data keeps the local Revizio on the written record.
                MentHelyben(aktualis with { Revizio = adatok.Helyi.Revizio });
                return true;
            }
            // With no shared profile, a new one is created with Revizio 0; otherwise the local
            // data is saved under the shared identifier and revision.
            var mentett = aktualis is null
                ? tarolo.Uj(adatok.Helyi with { Revizio = 0 })
                : tarolo.Ment(adatok.Helyi with
                {
                    Azonosito = aktualis.Azonosito,
                    Revizio = aktualis.Revizio
                });
            // When the store's identifier differs from the local one, the local issuer is
            // rewritten with it, so both sides carry the same identifier.
            if (mentett.Azonosito != adatok.Helyi.Azonosito)
                MentHelyben(adatok.Helyi with { Azonosito = mentett.Azonosito });
            return false;
        }

        /// <summary>
        /// Carries the state captured by EgyeztetesMegnyit into Egyeztet for its change checks.
        /// </summary>
        internal sealed record EgyeztetesAdatok(
            DataSet Adatbazis, KozosCegAdatok Helyi, KozosCegAdatok? Kozos);
    }
}
