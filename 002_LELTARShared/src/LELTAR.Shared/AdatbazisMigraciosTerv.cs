/*
 * Plans and then runs step-by-step SQLite schema upgrades. KeszitTerv needs no database: it
 * validates the two versions, indexes the registered steps by source version and walks from the
 * database version to the program version, producing an immutable AdatbazisMigraciosTerv.
 * Vegrehajt takes that plan, opens the file read-write and rechecks the stored version inside one
 * transaction. It then runs each step in order, checks continuity, writes the new metadata and
 * commits. Any exception before Commit leaves the transaction uncommitted when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    public sealed class AdatbazisMigraciosTerv
    {
        /// <summary>
        /// Only code in this assembly can build a plan, so plans normally come from KeszitTerv.
        /// </summary>
        internal AdatbazisMigraciosTerv(int forrasVerzio, int celVerzio, IReadOnlyList<IAdatbazisMigracio> lepesek)
        {
            ForrasVerzio = forrasVerzio;
            CelVerzio = celVerzio;
            Lepesek = lepesek ?? throw new ArgumentNullException(nameof(lepesek));
        }

        public int ForrasVerzio { get; }
        public int CelVerzio { get; }
        public IReadOnlyList<IAdatbazisMigracio> Lepesek { get; }
        /// <summary>
        /// An empty plan means the database is already at the program's version.
        /// </summary>
        public bool Szukseges => Lepesek.Count > 0;
    }

    public static class AdatbazisMigracioKezelo
    {
        /// <summary>
        /// Meghatározza, melyik lépéseket kell végigfuttatni. Azelőtt dönt, hogy bármelyik
        /// adatbázishoz csatlakozna vagy bármelyik migrálógépet létrehozná; hiányzó vagy nem
        /// folytonos migrációnál a megnyitási pipeline-ban ismeretlen hibaok helyett tervezési
        /// hibát ad vissza.
        /// </summary>
        public static AdatbazisMigraciosTerv KeszitTerv(
            int adatbazisVerzio,
            int programVerzio,
            IEnumerable<IAdatbazisMigracio> elerhetoMigraciok)
        {
            if (adatbazisVerzio <= 0)
            {
                throw new InvalidDataException(
                    $"Érvénytelen adatbázis-sémaverzió: {adatbazisVerzio}.");
            }

            if (programVerzio <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(programVerzio),
                    "A program sémaverziójának pozitívnak kell lennie.");
            }

            // Downgrades are refused; only a forward path of steps can be planned.
            if (adatbazisVerzio > programVerzio)
            {
                throw new InvalidDataException(
                    $"Az adatbázis sémaverziója ({adatbazisVerzio}) újabb, mint amit ez a programverzió kezel ({programVerzio}). " +
                    "Régebbi program nem nyithat meg újabb adatbázist.");
            }

            // Equal versions yield an empty plan without looking at the registered steps at all.
            if (adatbazisVerzio == programVerzio)
            {
                return new AdatbazisMigraciosTerv(
                    adatbazisVerzio,
                    programVerzio,
                    Array.Empty<IAdatbazisMigracio>());
            }

            // Registration rejects null entries, steps that are not N -> N+1, and two steps from
            // the same source. A null sequence counts as empty, so an upgrade then fails as a
            // missing step.
            var migraciok = new Dictionary<int, IAdatbazisMigracio>();
            foreach (var migracio in elerhetoMigraciok ?? Enumerable.Empty<IAdatbazisMigracio>())
            {
                if (migracio == null)
                {
                    throw new InvalidOperationException("A migrációs nyilvántartás null elemet tartalmaz.");
                }

                if (migracio.CelVerzio != migracio.ForrasVerzio + 1)
                {
                    throw new InvalidOperationException(
                        $"Csak közvetlen N -> N+1 migráció regisztrálható: {migracio.ForrasVerzio} -> {migracio.CelVerzio}.");
                }

                if (migraciok.ContainsKey(migracio.ForrasVerzio))
                {
                    throw new InvalidOperationException(
                        $"Több migráció indul ugyanarról a sémaverzióról: {migracio.ForrasVerzio}.");
                }

                migraciok.Add(migracio.ForrasVerzio, migracio);
            }

            var lepesek = new List<IAdatbazisMigracio>();
            var aktualisVerzio = adatbazisVerzio;

            // With steps 10..17 registered, database 12 and program 18, the loop collects 12->13
            // through 17->18, six steps. A gap throws and names the missing version.
            while (aktualisVerzio < programVerzio)
            {
                if (!migraciok.TryGetValue(aktualisVerzio, out var migracio))
                {
                    throw new InvalidDataException(
                        $"Az adatbázis sémaverziója {adatbazisVerzio}, a program által elvárt verzió {programVerzio}, " +
                        $"de hiányzik a {aktualisVerzio} -> {aktualisVerzio + 1} migráció.");
                }

                lepesek.Add(migracio);
                aktualisVerzio = migracio.CelVerzio;
            }

            return new AdatbazisMigraciosTerv(
                adatbazisVerzio,
                programVerzio,
                lepesek.AsReadOnly());
        }

        /// <summary>
        /// Futtatja a végleges sorrendű migrációkat. A művelet egyetlen tranzakcióban fut;
        /// hiba esetén a rollback érintetlenül hagyja a migrálatlan adatbázist.
        /// </summary>
        public static void Vegrehajt(
            string adatbazisUt,
            AdatbazisMigraciosTerv terv,
            DataSet celSema)
        {
            if (string.IsNullOrWhiteSpace(adatbazisUt))
            {
                throw new ArgumentException("Az adatbázis útvonala kötelező.", nameof(adatbazisUt));
            }

            if (terv == null)
            {
                throw new ArgumentNullException(nameof(terv));
            }

            if (celSema == null)
            {
                throw new ArgumentNullException(nameof(celSema));
            }

            // An empty plan returns before the database file is opened.
            if (!terv.Szukseges)
            {
                return;
            }

            using var kapcsolat = SqliteKornyezet.LetrehozKapcsolat(adatbazisUt, SqliteOpenMode.ReadWrite);
            kapcsolat.Open();

            // The version is read inside the transaction, so a database that changed since
            // planning is rejected before any step runs.
            using var tranzakcio = kapcsolat.BeginTransaction();
            var valosVerzio = SqliteDataSetTarolo.OlvasSemaVerziot(kapcsolat, tranzakcio);
            if (valosVerzio != terv.ForrasVerzio)
            {
                throw new InvalidDataException(
                    $"A migrálandó adatbázis sémaverziója időközben megváltozott. Várt: {terv.ForrasVerzio}, talált: {valosVerzio}.");
            }

            var aktualisVerzio = valosVerzio;
            foreach (var migracio in terv.Lepesek)
            {
                // Rechecks each step against the running version, because the plan's step list is
                // not tied to the database.
                if (migracio.ForrasVerzio != aktualisVerzio ||
                    migracio.CelVerzio != aktualisVerzio + 1)
                {
                    throw new InvalidOperationException(
                        $"A migrációs terv nem folytonos a {aktualisVerzio} sémaverziónál.");
                }

                migracio.Vegrehajt(kapcsolat, tranzakcio);
                aktualisVerzio = migracio.CelVerzio;
            }

            if (aktualisVerzio != terv.CelVerzio)
            {
                throw new InvalidOperationException(
                    $"A migrációs terv nem érte el a célverziót. Várt: {terv.CelVerzio}, elért: {aktualisVerzio}.");
            }

            // The metadata and the final version are written in the same transaction as the steps,
            // so schema and recorded version change together.
            SqliteDataSetTarolo.FrissitMetaadatotMigracioUtan(
                kapcsolat,
                tranzakcio,
                celSema,
                aktualisVerzio);

            tranzakcio.Commit();
        }
    }
}
