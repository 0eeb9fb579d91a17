/*
 * Stores a DataSet as a snapshot in a SQLite file and reads it back. Each DataTable becomes a
 * table with an extra integer order key as its primary key, and a single-row meta table holds the
 * format version, schema version, DataSet name and XSD schema. Ment writes every table into a file
 * that has none of these tables yet; Betolt rebuilds the DataSet from the XSD and reads rows back
 * in order-key order. MentTablakatAtomikusan writes only the changed rows of chosen tables in one
 * transaction, after checking that the file still holds the rows the DataSet was loaded with.
 * KeresFizikaiSemaElterest and KeresElterest return the first difference they find as a message,
 * or null when there is none.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared
{
    /// <summary>
    /// Az applikáció DataSet-alapú normalizált állapotát egy natív SQLite-fájlba
    /// pillanatképként tárolja.
    ///
    ///   Ment(...)               JOURNAL_MODE = DELETE,
    ///                           SYNCHRONOUS = FULL
    /// </summary>
    public static class SqliteDataSetTarolo
    {
        /// <summary>
        /// Reserved name of the meta table; EllenorizFenntartottNeveket rejects a DataSet table
        /// with this name, ignoring case.
        /// </summary>
        private const string MetaTablaNev = "__leltar_meta";
        /// <summary>
        /// Reserved order-key column added to every data table. Betolt reads rows ordered by it, so
        /// its values carry the DataTable row order between a save and a load.
        /// </summary>
        private const string SorrendOszlopNev = "__leltar_sorrend";
        /// <summary>
        /// Format version written into the meta table. OlvasMetaadatot rejects any other value, and
        /// the same number is the schema version assumed when the sema_verzio column is missing.
        /// </summary>
        private const int TarolasiFormatumVerzio = 1;

        /// <summary>
        /// Opens an existing file without creating it. It checks every listed table against the
        /// disk before any write, writes only the changed rows, and lets the optional extension
        /// save inside the same transaction. An exception before Commit leaves the transaction
        /// uncommitted, and disposing it rolls back every step, including earlier tables.
        /// </summary>
        public static void MentTablakatAtomikusan(
            DataSet adatbazis,
            string fajlUt,
            IEnumerable<string> tablaNevek,
            string muveletNev,
            bool decimalSkalaValtozasatIsMenti = false,
            ISqliteMentesKiegeszites? kiegeszites = null)
        {
            ArgumentNullException.ThrowIfNull(adatbazis);
            if (string.IsNullOrWhiteSpace(fajlUt)) throw new ArgumentException("Hiányzik az SQLite-adatbázis elérési útja.", nameof(fajlUt));
            // The names are materialized once, so the validation loop and the save loop see the
            // same sequence. A null sequence throws ArgumentNullException.
            var mentendo = tablaNevek?.ToArray() ?? throw new ArgumentNullException(nameof(tablaNevek));
            if (mentendo.Length == 0) throw new ArgumentException("Legalább egy mentendő táblát meg kell adni.", nameof(tablaNevek));
            foreach (var tablaNev in mentendo)
            {
                // Every name is checked before the file is opened, so a missing table fails
                // without touching the disk. muveletNev only feeds the error messages.
                if (string.IsNullOrWhiteSpace(tablaNev) || adatbazis.Tables[tablaNev] == null)
                    throw new InvalidOperationException("Hiányzik az atomikus " + muveletNev + " mentéséhez szükséges tábla: " + tablaNev + '.');
            }

            using var kapcsolat = SqliteKornyezet.LetrehozKapcsolat(fajlUt, SqliteOpenMode.ReadWrite);
            kapcsolat.Open();
            // Elokeszit runs before BeginTransaction, so whatever it does is not part of the
            // rollback.
            kiegeszites?.Elokeszit(kapcsolat);
            using var tranzakcio = kapcsolat.BeginTransaction();
            var mentendoBaselineSorrendek = new Dictionary<string, Dictionary<DataRow, long>>(StringComparer.Ordinal);
            // Distinct stops a repeated name from making Dictionary.Add throw. All tables are
            // verified in this loop before the next loop deletes anything, so a stale table aborts
            // the save with nothing written.
            foreach (var tablaNev in mentendo.Distinct(StringComparer.Ordinal))
                mentendoBaselineSorrendek.Add(tablaNev, EllenorizLemezesBaselineValtozatlan(kapcsolat, tranzakcio, adatbazis.Tables[tablaNev]!, muveletNev));
            foreach (var baseline in mentendoBaselineSorrendek)
                MentValtozottSorokat(kapcsolat, tranzakcio, adatbazis.Tables[baseline.Key]!, baseline.Value, decimalSkalaValtozasatIsMenti);
            // The extension receives the same transaction, so its writes commit or roll back
            // together with the table rows.
            kiegeszites?.Ment(kapcsolat, tranzakcio);
            tranzakcio.Commit();
        }

        /// <summary>
        /// Works on a Copy, so the source DataSet is unchanged. Non-persisted columns are dropped
        /// before the helpers normalize the schema. The final AcceptChanges removes Deleted rows
        /// and marks every remaining row Unchanged, so the copy carries no pending changes.
        /// </summary>
        public static DataSet KeszitMentendoMasolatot(DataSet forras)
        {
            var masolat = forras.Copy();
            EltavolitNemPerzisztaltOszlopokat(masolat);
            AdatbazisSemaKezelo.NormalizeDatabaseSchema(masolat);
            SajatVonalkodKezelo.BiztositHianyzoSajatVonalkodokat(masolat);
            DataSetCleanupHelper.CleanEmptyRowsFromDataSet(masolat);
            AdatbazisSemaKezelo.EnsureDatabasePrimaryKey(masolat);
            masolat.DataSetName = "LeltarDataSet";
            masolat.AcceptChanges();
            return masolat;
        }

        public static void Ment(DataSet adatbazis, string fajlUt)
        {
            using var kapcsolat = SqliteKornyezet.LetrehozKapcsolat(fajlUt, SqliteOpenMode.ReadWriteCreate);
            kapcsolat.Open();
            Vegrehajt(kapcsolat, null, "PRAGMA journal_mode = DELETE;");
            Vegrehajt(kapcsolat, null, "PRAGMA synchronous = FULL;");
            MentUresKapcsolatba(adatbazis, kapcsolat);
        }

        /// <summary>
        /// Everything happens in one transaction: the meta row first, then each table is created
        /// and filled with its non-deleted rows, numbered 0, 1, 2 in row order. The own-barcode
        /// index comes last, once the rows are in place.
        /// </summary>
        private static void MentUresKapcsolatba(DataSet adatbazis, SqliteConnection kapcsolat)
        {
            using var tranzakcio = kapcsolat.BeginTransaction();
            LetrehozMetaTablat(kapcsolat, tranzakcio, adatbazis);
            foreach (DataTable tabla in adatbazis.Tables)
            {
                LetrehozTablat(kapcsolat, tranzakcio, tabla);
                MentSorokat(kapcsolat, tranzakcio, tabla);
            }
            BiztositSajatVonalkodEgyediIndexet(kapcsolat, tranzakcio, adatbazis);
            tranzakcio.Commit();
        }

        /// <summary>
        /// The XSD gives the exact columns and types, and BetoltSorokat converts each stored value
        /// back to its column type. Constraints are off while the tables fill, so rows can arrive
        /// in any table order. Turning them back on validates all rows at once. AcceptChanges marks
        /// every row Unchanged, which MentTablakatAtomikusan relies on, because it treats every
        /// non-Added row as one that exists on disk.
        /// </summary>
        public static DataSet Betolt(string fajlUt)
        {
            using var kapcsolat = SqliteKornyezet.LetrehozKapcsolat(fajlUt, SqliteOpenMode.ReadOnly);
            kapcsolat.Open();
            var metaadat = OlvasMetaadatot(kapcsolat, null);
            var datasetNev = metaadat.DataSetNev;
            var schemaXsd = metaadat.SchemaXsd;

            var adatbazis = new DataSet();
            using (var schemaOlvaso = new StringReader(schemaXsd))
                adatbazis.ReadXmlSchema(schemaOlvaso);
            // Runs after the schema is read and before any row is loaded, so repeated kod values
            // in the vonalkod table neither fail the load nor the re-enabled constraints.
            FeloldVonalkodEgyedisegiKorlatozast(adatbazis);
            adatbazis.DataSetName = datasetNev;
            adatbazis.EnforceConstraints = false;
            foreach (DataTable tabla in adatbazis.Tables)
                BetoltSorokat(kapcsolat, tabla);
            adatbazis.EnforceConstraints = true;
            adatbazis.AcceptChanges();
            return adatbazis;
        }

        /// <summary>
        /// Does nothing if the DataSet, the vonalkod table or its kod column is missing. It clears
        /// the primary key when kod is part of it, drops every unique constraint that covers kod,
        /// and then clears the column's Unique flag. The ToList copy lets constraints be removed
        /// while iterating.
        /// </summary>
        private static void FeloldVonalkodEgyedisegiKorlatozast(DataSet adatbazis)
        {
            var vonalkodTabla = adatbazis?.Tables["vonalkod"];
            var kodOszlop = vonalkodTabla?.Columns["kod"];
            if (vonalkodTabla == null || kodOszlop == null)
                return;

            if (vonalkodTabla.PrimaryKey.Any(oszlop => ReferenceEquals(oszlop, kodOszlop)))
                vonalkodTabla.PrimaryKey = Array.Empty<DataColumn>();

            foreach (var egyedi in vonalkodTabla.Constraints.OfType<UniqueConstraint>().Where(egyedi => egyedi.Columns.Any(oszlop => ReferenceEquals(oszlop, kodOszlop))).ToList())
                vonalkodTabla.Constraints.Remove(egyedi);

            kodOszlop.Unique = false;
        }

        /// <summary>
        /// Opens the file read-only and compares in a fixed order: first the set of tables, which
        /// must equal the meta table plus the expected table names exactly with ordinal comparison;
        /// then the meta columns; then each data table's columns, order key and required indexes.
        /// The first difference found is returned.
        /// </summary>
        public static string? KeresFizikaiSemaElterest(string fajlUt, DataSet elvartSema)
        {
            if (string.IsNullOrWhiteSpace(fajlUt)) throw new ArgumentException("Az SQLite-adatbázis elérési útja kötelező.", nameof(fajlUt));
            ArgumentNullException.ThrowIfNull(elvartSema);

            using var kapcsolat = SqliteKornyezet.LetrehozKapcsolat(fajlUt, SqliteOpenMode.ReadOnly);
            kapcsolat.Open();
            var kapottTablak = OlvasFizikaiTablaNeveket(kapcsolat);
            var elvartTablak = new List<string> { MetaTablaNev };
            elvartTablak.AddRange(elvartSema.Tables.Cast<DataTable>().Select(tabla => tabla.TableName));

            foreach (var elvartTabla in elvartTablak)
            {
                if (!kapottTablak.Contains(elvartTabla, StringComparer.Ordinal))
                    return $"Hiányzó tábla: {elvartTabla}. (fizikai SQLite-séma)";
            }
            foreach (var kapottTabla in kapottTablak)
            {
                if (!elvartTablak.Contains(kapottTabla, StringComparer.Ordinal))
                    return $"Váratlan fizikai SQLite-tábla: {kapottTabla}.";
            }

            var metaEltres = KeresMetaTablaFizikaiElterest(kapcsolat);
            if (metaEltres != null) return metaEltres;

            foreach (DataTable tabla in elvartSema.Tables)
            {
                var tablaEltres = KeresAdatTablaFizikaiElterest(kapcsolat, tabla);
                if (tablaEltres != null) return tablaEltres;
            }
            return null;
        }

        private static List<string> OlvasFizikaiTablaNeveket(SqliteConnection kapcsolat)
        {
            var eredmeny = new List<string>();
            using var parancs = kapcsolat.CreateCommand();
            // Names starting with sqlite_ are SQLite's internal tables. Excluding them keeps them
            // from being reported as unexpected.
            parancs.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT GLOB 'sqlite_*' ORDER BY name;";
            using var olvaso = parancs.ExecuteReader();
            while (olvaso.Read()) eredmeny.Add(olvaso.GetString(0));
            return eredmeny;
        }

        private static string? KeresMetaTablaFizikaiElterest(SqliteConnection kapcsolat)
        {
            // Only names and declared types are compared for the meta table. It has no order key,
            // so sorrendKulcsKotelezo is false.
            SqliteFizikaiOszlop[] elvartOszlopok =
            [
                new("formatum_verzio", "INTEGER"),
                new("sema_verzio", "INTEGER"),
                new("dataset_nev", "TEXT"),
                new("schema_xsd", "TEXT")
            ];
            return KeresFizikaiOszlopElterest(kapcsolat, MetaTablaNev, elvartOszlopok, sorrendKulcsKotelezo: false);
        }

        private static string? KeresAdatTablaFizikaiElterest(SqliteConnection kapcsolat, DataTable elvartTabla)
        {
            // The expected list uses the same SqliteTipus mapping and the same persisted-column
            // filter as LetrehozTablat, so a file written by Ment matches. COLLATE, NOT NULL and
            // UNIQUE clauses on data columns are not compared.
            var elvartOszlopok = new List<SqliteFizikaiOszlop>
            {
                new(SorrendOszlopNev, "INTEGER")
            };
            foreach (var oszlop in PerzisztaltOszlopok(elvartTabla))
                elvartOszlopok.Add(new(oszlop.ColumnName, SqliteTipus(oszlop.DataType)));

            var oszlopEltres = KeresFizikaiOszlopElterest(
                kapcsolat,
                elvartTabla.TableName,
                elvartOszlopok,
                sorrendKulcsKotelezo: true);
            if (oszlopEltres != null) return oszlopEltres;

            // The two unique indexes are checked through their helpers with no transaction. The
            // leltar index is required only when the expected table has a sajat_vonalkod column.
            if (string.Equals(elvartTabla.TableName, "szamlak", StringComparison.Ordinal)
                && !SzamlaBizonylatszamEgyedisegKezelo.LetezikEgyediIndex(kapcsolat, null))
                return "Hiányzó fizikai SQLite-egyediségi index: ux_szamlak_bizonylatszam.";
            if (string.Equals(elvartTabla.TableName, "leltar", StringComparison.Ordinal)
                && elvartTabla.Columns.Contains("sajat_vonalkod")
                && !SajatVonalkodKezelo.LetezikEgyediIndex(kapcsolat, null))
                return "Hiányzó vagy hibás fizikai SQLite-egyediségi index: ux_leltar_sajat_vonalkod.";
            return null;
        }

        /// <summary>
        /// Checks in both directions: every expected column must exist with the same declared type
        /// (case ignored, whole string compared, so INT differs from INTEGER), and every actual
        /// column must be expected. Names are compared ordinally.
        /// </summary>
        private static string? KeresFizikaiOszlopElterest(
            SqliteConnection kapcsolat,
            string tablaNev,
            IReadOnlyList<SqliteFizikaiOszlop> elvartOszlopok,
            bool sorrendKulcsKotelezo)
        {
            var kapottOszlopok = OlvasFizikaiOszlopokat(kapcsolat, tablaNev);
            foreach (var elvart in elvartOszlopok)
            {
                var kapott = kapottOszlopok.FirstOrDefault(oszlop => string.Equals(oszlop.Nev, elvart.Nev, StringComparison.Ordinal));
                if (kapott == null) return $"Hiányzó fizikai SQLite-oszlop: {tablaNev}.{elvart.Nev}.";
                if (!string.Equals(kapott.Tipus, elvart.Tipus, StringComparison.OrdinalIgnoreCase))
                    return $"Eltérő fizikai SQLite-oszloptípus: {tablaNev}.{elvart.Nev} (várt: {elvart.Tipus}, kapott: {kapott.Tipus}).";
            }
            foreach (var kapott in kapottOszlopok)
            {
                if (!elvartOszlopok.Any(elvart => string.Equals(elvart.Nev, kapott.Nev, StringComparison.Ordinal)))
                    return $"Váratlan fizikai SQLite-oszlop: {tablaNev}.{kapott.Nev}.";
            }
            if (sorrendKulcsKotelezo)
            {
                // First cannot miss here: the only caller passing true puts the order key in the
                // expected list, and the loop above has already found it.
                var sorrendOszlop = kapottOszlopok.First(oszlop => oszlop.Nev == SorrendOszlopNev);
                // In table_info, pk holds the column's 1-based position in the primary key and 0
                // when the column is not part of it, so 1 means the key starts with this column.
                if (!sorrendOszlop.NotNull || sorrendOszlop.PrimaryKeyPozicio != 1)
                    return $"Eltérő fizikai SQLite-sorrendkulcs: {tablaNev}.{SorrendOszlopNev} oszlopnak NOT NULL PRIMARY KEY-nek kell lennie.";
            }
            return null;
        }

        private static List<SqliteFizikaiOszlop> OlvasFizikaiOszlopokat(SqliteConnection kapcsolat, string tablaNev)
        {
            var oszlopok = new List<SqliteFizikaiOszlop>();
            using var parancs = kapcsolat.CreateCommand();
            parancs.CommandText = "PRAGMA table_info(" + Id(tablaNev) + ");";
            using var olvaso = parancs.ExecuteReader();
            while (olvaso.Read())
            {
                oszlopok.Add(new(
                    olvaso.GetString(1),
                    olvaso.IsDBNull(2) ? "" : olvaso.GetString(2),
                    !olvaso.IsDBNull(3) && olvaso.GetInt32(3) != 0,
                    olvaso.IsDBNull(5) ? 0 : olvaso.GetInt32(5)));
            }
            return oszlopok;
        }

        /// <summary>
        /// Public read-only entry point that opens the file and reads only the meta row's schema
        /// version.
        /// </summary>
        public static int OlvasSemaVerziot(string fajlUt)
        {
            if (string.IsNullOrWhiteSpace(fajlUt)) throw new ArgumentException("Az SQLite-adatbázis elérési útja kötelező.", nameof(fajlUt));
            using var kapcsolat = SqliteKornyezet.LetrehozKapcsolat(fajlUt, SqliteOpenMode.ReadOnly);
            kapcsolat.Open();
            return OlvasSemaVerziot(kapcsolat, null);
        }

        internal static int OlvasSemaVerziot(SqliteConnection kapcsolat, SqliteTransaction? tranzakcio)
            => OlvasMetaadatot(kapcsolat, tranzakcio).SemaVerzio;

        /// <summary>
        /// Older files may lack sema_verzio. ADD COLUMN with a NOT NULL DEFAULT of the format
        /// version gives the existing row that value before the UPDATE sets the real one. The XSD
        /// of celSema is stored exactly as passed. Anything other than exactly one updated row
        /// throws, so the meta row must still carry the current format version.
        /// </summary>
        internal static void FrissitMetaadatotMigracioUtan(
            SqliteConnection kapcsolat,
            SqliteTransaction? tranzakcio,
            DataSet celSema,
            int semaVerzio)
        {
            if (!MetaOszlopLetezik(kapcsolat, tranzakcio, "sema_verzio"))
            {
                Vegrehajt(kapcsolat, tranzakcio,
                    "ALTER TABLE " + Id(MetaTablaNev) + " ADD COLUMN " + Id("sema_verzio") + " INTEGER NOT NULL DEFAULT " + TarolasiFormatumVerzio + ";");
            }

            using var sema = new StringWriter(CultureInfo.InvariantCulture);
            celSema.WriteXmlSchema(sema);
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = "UPDATE " + Id(MetaTablaNev)
                + " SET " + Id("sema_verzio") + " = $sema_verzio, "
                + Id("dataset_nev") + " = $dataset_nev, "
                + Id("schema_xsd") + " = $schema_xsd WHERE " + Id("formatum_verzio") + " = $formatum_verzio;";
            parancs.Parameters.AddWithValue("$sema_verzio", semaVerzio);
            parancs.Parameters.AddWithValue("$dataset_nev", celSema.DataSetName ?? "");
            parancs.Parameters.AddWithValue("$schema_xsd", sema.ToString());
            parancs.Parameters.AddWithValue("$formatum_verzio", TarolasiFormatumVerzio);
            if (parancs.ExecuteNonQuery() != 1)
                throw new InvalidDataException("A migráció után nem frissíthető egyértelműen az adatbázis metaadata.");
        }

        /// <summary>
        /// The SELECT list shifts when sema_verzio is missing. With the column present, the name
        /// and XSD are read from columns 2 and 3. Without it they come from columns 1 and 2, and
        /// the schema version falls back to TarolasiFormatumVerzio. Zero rows or more than one row
        /// throws InvalidDataException.
        /// </summary>
        private static SqliteAdatbazisMetaadat OlvasMetaadatot(SqliteConnection kapcsolat, SqliteTransaction? tranzakcio)
        {
            var vanSemaVerzioOszlop = MetaOszlopLetezik(kapcsolat, tranzakcio, "sema_verzio");
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = "SELECT " + Id("formatum_verzio") + ", "
                + (vanSemaVerzioOszlop ? Id("sema_verzio") + ", " : "")
                + Id("dataset_nev") + ", " + Id("schema_xsd") + " FROM " + Id(MetaTablaNev) + ";";
            using var olvaso = parancs.ExecuteReader();
            if (!olvaso.Read()) throw new InvalidDataException("Hiányzik az SQLite-adatbázis metaadata.");
            var formatumVerzio = olvaso.GetInt32(0);
            if (formatumVerzio != TarolasiFormatumVerzio)
                throw new InvalidDataException($"Ismeretlen SQLite-adatbázis-formátum: {formatumVerzio}.");
            var semaVerzio = vanSemaVerzioOszlop ? olvaso.GetInt32(1) : TarolasiFormatumVerzio;
            var datasetNevOszlop = vanSemaVerzioOszlop ? 2 : 1;
            var schemaOszlop = vanSemaVerzioOszlop ? 3 : 2;
            var eredmeny = new SqliteAdatbazisMetaadat
            {
                SemaVerzio = semaVerzio,
                DataSetNev = olvaso.GetString(datasetNevOszlop),
                SchemaXsd = olvaso.GetString(schemaOszlop)
            };
            if (olvaso.Read()) throw new InvalidDataException("Az SQLite-adatbázis metaadata nem egyértelmű.");
            return eredmeny;
        }

        private static bool MetaOszlopLetezik(SqliteConnection kapcsolat, SqliteTransaction? tranzakcio, string oszlopNev)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = "PRAGMA table_info(" + Id(MetaTablaNev) + ");";
            using var olvaso = parancs.ExecuteReader();
            while (olvaso.Read()) if (string.Equals(olvaso.GetString(1), oszlopNev, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The XSD is written from a Clone, which holds schema without rows, with the non-persisted
        /// columns removed. BetoltSorokat later selects every column that schema declares, so a
        /// column missing from the table would make loading fail.
        /// </summary>
        private static void LetrehozMetaTablat(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, DataSet adatbazis)
        {
            Vegrehajt(kapcsolat, tranzakcio,
                "CREATE TABLE " + Id(MetaTablaNev) + " ("
                + Id("formatum_verzio") + " INTEGER NOT NULL, "
                + Id("sema_verzio") + " INTEGER NOT NULL, "
                + Id("dataset_nev") + " TEXT NOT NULL, "
                + Id("schema_xsd") + " TEXT NOT NULL); ");
            using var sema = new StringWriter(CultureInfo.InvariantCulture);
            var semaMasolat = adatbazis.Clone();
            EltavolitNemPerzisztaltOszlopokat(semaMasolat);
            semaMasolat.WriteXmlSchema(sema);
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = "INSERT INTO " + Id(MetaTablaNev) + " VALUES ($formatum_verzio, $sema_verzio, $dataset_nev, $schema_xsd);";
            parancs.Parameters.AddWithValue("$formatum_verzio", TarolasiFormatumVerzio);
            parancs.Parameters.AddWithValue("$sema_verzio", 53);
            parancs.Parameters.AddWithValue("$dataset_nev", adatbazis.DataSetName ?? "");
            parancs.Parameters.AddWithValue("$schema_xsd", sema.ToString());
            parancs.ExecuteNonQuery();
        }

        /// <summary>
        /// The order key is declared first, followed by the persisted columns in DataTable order.
        /// The szamlak index is created inside the same transaction as its table.
        /// </summary>
        private static void LetrehozTablat(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, DataTable tabla)
        {
            var oszlopok = new List<string>
            {
                Id(SorrendOszlopNev) + " INTEGER NOT NULL PRIMARY KEY"
            };
            foreach (DataColumn oszlop in tabla.Columns)
            {
                if (!NemPerzisztaltOszlop(oszlop))
                    oszlopok.Add(SqliteOszlopDeklaracio(oszlop));
            }
            Vegrehajt(kapcsolat, tranzakcio, "CREATE TABLE " + Id(tabla.TableName) + " (" + string.Join(", ", oszlopok) + ");");
            if (string.Equals(tabla.TableName, "szamlak", StringComparison.Ordinal))
                SzamlaBizonylatszamEgyedisegKezelo.BiztositEgyediIndexet(kapcsolat, tranzakcio);
        }

        /// <summary>
        /// Baseline rows are those not Added or Detached; Deleted rows are included because they
        /// still exist on disk. Disk rows, ordered by key, are paired by position with baseline
        /// rows in DataTable order. Each persisted value is compared against the Original version
        /// for Modified or Deleted rows, and against Current otherwise. Any difference in count or
        /// value throws DBConcurrencyException. The result maps each baseline row to its disk order
        /// key.
        /// </summary>
        private static Dictionary<DataRow, long> EllenorizLemezesBaselineValtozatlan(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            DataTable tabla,
            string muveletNev)
        {
            var mentendoBaselineSorrendek = new Dictionary<DataRow, long>();
            var baselineSorok = tabla.Rows.Cast<DataRow>().Where(sor => sor.RowState != DataRowState.Added && sor.RowState != DataRowState.Detached).ToList();
            var oszlopok = PerzisztaltOszlopok(tabla);
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = "SELECT " + string.Join(", ", oszlopok.Select(oszlop => Id(oszlop.ColumnName)))
                + ", " + Id(SorrendOszlopNev) + " FROM " + Id(tabla.TableName) + " ORDER BY " + Id(SorrendOszlopNev) + ";";
            using var olvaso = parancs.ExecuteReader();
            var index = 0;
            while (olvaso.Read())
            {
                // A disk row with no baseline row left to pair with means rows were added to the
                // file. For example, three baseline rows against four disk rows throws when index
                // reaches 3.
                if (index >= baselineSorok.Count)
                    DobStaleBaselineHibat(tabla.TableName, muveletNev);
                var baselineSor = baselineSorok[index];
                var baselineVerzio = baselineSor.RowState == DataRowState.Modified || baselineSor.RowState == DataRowState.Deleted
                    ? DataRowVersion.Original
                    : DataRowVersion.Current;
                for (var parameterIndex = 0; parameterIndex < oszlopok.Length; parameterIndex++)
                {
                    var oszlop = oszlopok[parameterIndex];
                    var elvart = baselineSor[oszlop, baselineVerzio];
                    // The disk value is first converted to the column type. Stored text "1.50"
                    // becomes 1.50m, and AzonosErtek then treats it as equal to 1.5m, because
                    // decimal equality ignores scale.
                    var kapott = olvaso.IsDBNull(parameterIndex) ? (object)DBNull.Value : DataSetErtek(olvaso.GetValue(parameterIndex), oszlop.DataType);
                    if (!AzonosErtek(elvart, kapott))
                        DobStaleBaselineHibat(tabla.TableName, muveletNev);
                }
                // The order key is the last selected column, at index oszlopok.Length.
                mentendoBaselineSorrendek.Add(baselineSor, olvaso.GetInt64(oszlopok.Length));
                index++;
            }
            // Fewer disk rows than baseline rows means rows were removed from the file.
            if (index != baselineSorok.Count)
                DobStaleBaselineHibat(tabla.TableName, muveletNev);
            return mentendoBaselineSorrendek;
        }

        /// <summary>
        /// Walks rows in DataTable order and gives every kept row a key above the previous kept
        /// row's key. A row keeps its baseline key when that key is already high enough; otherwise
        /// it is renumbered. Example: A(0), B(1, Deleted), C(2), N(Added). A keeps 0, B's key 1 is
        /// deleted, C gets max(1, 2) = 2 and stays untouched, and N gets max(3, 0) = 3 and is
        /// inserted.
        /// </summary>
        private static void MentValtozottSorokat(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            DataTable tabla,
            Dictionary<DataRow, long> eredetiSorrendek,
            bool decimalSkalaValtozasatIsMenti)
        {
            var oszlopok = PerzisztaltOszlopok(tabla);
            var ujraszamozottSorok = new List<KeyValuePair<DataRow, long>>();
            using var torlesParancs = kapcsolat.CreateCommand();
            torlesParancs.Transaction = tranzakcio;
            torlesParancs.CommandText = "DELETE FROM " + Id(tabla.TableName) + " WHERE " + Id(SorrendOszlopNev) + " = $sorrend;";
            var torlesSorrend = torlesParancs.Parameters.Add("$sorrend", SqliteType.Integer);
            torlesParancs.Prepare();

            // Starting at -1 lets the first kept row take max(0, baseline key).
            long kovetkezoSorrend = -1;
            foreach (DataRow sor in tabla.Rows)
            {
                var volt = eredetiSorrendek.TryGetValue(sor, out var baselineSorrend);
                var torolni = sor.RowState == DataRowState.Deleted;
                var ujSorrend = torolni
                    ? -1
                    : Math.Max(checked(kovetkezoSorrend + 1L), volt ? baselineSorrend : 0L);
                var ujraszamoz = !volt || torolni || ujSorrend != baselineSorrend;
                // A row is written when it is new, deleted, renumbered, or when a Modified or
                // currently edited row differs from its Original value in some persisted column.
                // Added rows short-circuit on !volt, so their Original version is never read.
                var irasKell = !volt
                               || torolni
                               || ujraszamoz
                               || ((sor.RowState == DataRowState.Modified || sor.HasVersion(DataRowVersion.Proposed))
                                   && oszlopok.Any(oszlop =>
                                   {
                                       if (!AzonosErtek(sor[oszlop, DataRowVersion.Original], sor[oszlop])) return true;
                                       // AzonosErtek ignores decimal scale, so a change from 1.5
                                       // to 1.50 is written only when the flag is set. The GetBits
                                       // comparison catches it.
                                       return decimalSkalaValtozasatIsMenti
                                           && sor[oszlop, DataRowVersion.Original] is decimal eredeti
                                           && sor[oszlop] is decimal uj
                                           && !decimal.GetBits(eredeti).SequenceEqual(decimal.GetBits(uj));
                                   }));
                // An existing row is rewritten as a delete by its old key followed by a later
                // insert, never as an UPDATE.
                if (volt && irasKell)
                {
                    torlesSorrend.Value = baselineSorrend;
                    torlesParancs.ExecuteNonQuery();
                }
                // Deleted rows do not advance kovetkezoSorrend. Kept rows keep their baseline key,
                // and new keys strictly increase along the row order, so the reinserted keys
                // cannot clash with rows left in place.
                if (!torolni)
                {
                    kovetkezoSorrend = ujSorrend;
                    if (irasKell)
                        ujraszamozottSorok.Add(new KeyValuePair<DataRow, long>(sor, ujSorrend));
                }
            }

            // Inserts run only after every delete above, so a new key never meets an old key still
            // waiting to be removed.
            if (ujraszamozottSorok.Count > 0)
                MentSorokat(kapcsolat, tranzakcio, tabla, ujraszamozottSorok);
        }

        /// <summary>
        /// Always throws. Callers invoke it as a statement, and control does not continue past it.
        /// </summary>
        private static void DobStaleBaselineHibat(string tablaNev, string muveletNev)
            => throw new DBConcurrencyException(
                $"A(z) {muveletNev} mentése nem hajtható végre, mert a(z) {tablaNev} tábla a művelet megnyitása óta megváltozott. Az adatokat újra kell tölteni; az elavult állapot nem írható vissza az adatbázisra.");

        /// <summary>
        /// Builds a single INSERT and prepares it once, then rebinds the values for each row.
        /// Parameters are named after each column's DataTable Ordinal, which is unique even when
        /// non-persisted columns are skipped. Without reszlegesSorok, every non-deleted row is
        /// written with consecutive keys: rows [X, Deleted Y, Z] give X = 0 and Z = 1.
        /// </summary>
        private static void MentSorokat(
            SqliteConnection kapcsolat,
            SqliteTransaction tranzakcio,
            DataTable tabla,
            IEnumerable<KeyValuePair<DataRow, long>>? reszlegesSorok = null)
        {
            var oszlopok = new List<string> { Id(SorrendOszlopNev) };
            var parameterek = new List<string> { "$sorrend" };
            var perzisztaltOszlopok = PerzisztaltOszlopok(tabla);
            foreach (DataColumn oszlop in perzisztaltOszlopok)
            {
                oszlopok.Add(Id(oszlop.ColumnName));
                parameterek.Add("$p" + oszlop.Ordinal);
            }
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = "INSERT INTO " + Id(tabla.TableName) + " (" + string.Join(", ", oszlopok) + ") VALUES ("
                + string.Join(", ", parameterek) + ");";
            var sorrendParam = parancs.CreateParameter();
            sorrendParam.ParameterName = "$sorrend";
            parancs.Parameters.Add(sorrendParam);
            var oszlopParameterek = new Dictionary<DataColumn, SqliteParameter>();
            foreach (DataColumn oszlop in perzisztaltOszlopok)
            {
                var paramObj = parancs.CreateParameter();
                paramObj.ParameterName = "$p" + oszlop.Ordinal;
                parancs.Parameters.Add(paramObj);
                oszlopParameterek.Add(oszlop, paramObj);
            }
            parancs.Prepare();
            foreach (var sorEsSorrend in reszlegesSorok ?? tabla.Rows.Cast<DataRow>().Where(sor => sor.RowState != DataRowState.Deleted).Select((sor, index) => new KeyValuePair<DataRow, long>(sor, index)))
            {
                var sor = sorEsSorrend.Key;
                sorrendParam.Value = sorEsSorrend.Value;
                foreach (DataColumn oszlop in perzisztaltOszlopok)
                    oszlopParameterek[oszlop].Value = SqliteErtek(sor[oszlop], oszlop.DataType);
                parancs.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// In the vonalkod and termek_cikkszamok tables, a Unique string column gets COLLATE NOCASE
        /// and UNIQUE, and NOT NULL when the column disallows nulls. leltar.sajat_vonalkod gets
        /// NOCASE when it is a string and NOT NULL when nulls are disallowed, but no UNIQUE clause
        /// here. All other columns get only their type.
        /// </summary>
        private static string SqliteOszlopDeklaracio(DataColumn oszlop)
        {
            var deklaracio = Id(oszlop.ColumnName) + " " + SqliteTipus(oszlop.DataType);
            var vonalkodEgyedi = string.Equals(oszlop.Table?.TableName, "vonalkod", StringComparison.Ordinal)
                || string.Equals(oszlop.Table?.TableName, "termek_cikkszamok", StringComparison.Ordinal);
            var sajatVonalkod = string.Equals(oszlop.Table?.TableName, "leltar", StringComparison.Ordinal)
                && string.Equals(oszlop.ColumnName, "sajat_vonalkod", StringComparison.Ordinal);
            if (oszlop.DataType == typeof(string) && ((vonalkodEgyedi && oszlop.Unique) || sajatVonalkod))
                deklaracio += " COLLATE NOCASE";
            if ((vonalkodEgyedi || sajatVonalkod) && !oszlop.AllowDBNull)
                deklaracio += " NOT NULL";
            if (vonalkodEgyedi && oszlop.Unique) deklaracio += " UNIQUE";
            return deklaracio;
        }

        /// <summary>
        /// When the helper reports invalid or repeated own codes, the index is skipped without an
        /// error. A leltar table with a sajat_vonalkod column is then reported by
        /// KeresAdatTablaFizikaiElterest as missing its index.
        /// </summary>
        private static void BiztositSajatVonalkodEgyediIndexet(SqliteConnection kapcsolat, SqliteTransaction tranzakcio, DataSet adatbazis)
        {
            if (!SajatVonalkodKezelo.MindenSajatKodErvenyesEsEgyedi(adatbazis))
                return;

            SajatVonalkodKezelo.BiztositEgyediIndexet(kapcsolat, tranzakcio);
        }

        private static DataColumn[] PerzisztaltOszlopok(DataTable tabla)
            => tabla.Columns.Cast<DataColumn>().Where(oszlop => !NemPerzisztaltOszlop(oszlop)).ToArray();

        /// <summary>
        /// A column is skipped only when its extended property holds a boxed true. A null column, a
        /// missing property or a non-bool value all count as persisted.
        /// </summary>
        private static bool NemPerzisztaltOszlop(DataColumn oszlop)
            => oszlop?.ExtendedProperties["LELTAR_NEM_PERZISZTALT_OSZLOP"] is bool nemPerzisztalt && nemPerzisztalt;

        /// <summary>
        /// ToList copies the matches first, because the collection cannot change while it is being
        /// enumerated.
        /// </summary>
        private static void EltavolitNemPerzisztaltOszlopokat(DataSet? adatbazis)
        {
            if (adatbazis == null) return;
            foreach (DataTable tabla in adatbazis.Tables)
                foreach (DataColumn oszlop in tabla.Columns.Cast<DataColumn>().Where(NemPerzisztaltOszlop).ToList())
                    tabla.Columns.Remove(oszlop);
        }

        /// <summary>
        /// Selects every DataTable column by name, in Columns order, so reader ordinals equal
        /// column ordinals. BeginLoadData suspends notifications, index maintenance and constraints
        /// until EndLoadData. The new rows stay Added until Betolt calls AcceptChanges.
        /// </summary>
        private static void BetoltSorokat(SqliteConnection kapcsolat, DataTable tabla)
        {
            var oszlopok = string.Join(", ", tabla.Columns.Cast<DataColumn>().Select(oszlop => Id(oszlop.ColumnName)));
            using var parancs = kapcsolat.CreateCommand();
            parancs.CommandText = "SELECT " + oszlopok + " FROM " + Id(tabla.TableName) + " ORDER BY " + Id(SorrendOszlopNev) + ";";
            using var olvaso = parancs.ExecuteReader();
            tabla.BeginLoadData();
            while (olvaso.Read())
            {
                var ujSor = tabla.NewRow();
                foreach (DataColumn oszlop in tabla.Columns)
                    ujSor[oszlop] = olvaso.IsDBNull(oszlop.Ordinal) ? DBNull.Value : DataSetErtek(olvaso.GetValue(oszlop.Ordinal), oszlop.DataType);
                tabla.Rows.Add(ujSor);
            }
            tabla.EndLoadData();
        }

        /// <summary>
        /// Compares tables by name, columns by ordinal position (name and type must both match),
        /// row counts, and then values row by row with AzonosErtek. The first difference is
        /// returned as a message, and null means the two DataSets are equal.
        /// </summary>
        public static string? KeresElterest(DataSet vart, DataSet kapott)
        {
            if (vart.Tables.Count != kapott.Tables.Count) return "Eltér a táblák száma.";
            foreach (DataTable vartTabla in vart.Tables)
            {
                var kapottTabla = kapott.Tables[vartTabla.TableName];
                if (kapottTabla == null) return "Hiányzó tábla: " + vartTabla.TableName;
                if (vartTabla.Columns.Count != kapottTabla.Columns.Count) return "Eltérő oszlopszám: " + vartTabla.TableName;
                foreach (DataColumn vartOszlop in vartTabla.Columns)
                {
                    DataColumn kapottOszlop = kapottTabla.Columns[vartOszlop.Ordinal];
                    if (vartOszlop.ColumnName != kapottOszlop.ColumnName || vartOszlop.DataType != kapottOszlop.DataType)
                        return "Eltérő oszlopséma: " + vartTabla.TableName + '.' + vartOszlop.ColumnName;
                }
                if (vartTabla.Rows.Count != kapottTabla.Rows.Count) return "Eltérő sorszám: " + vartTabla.TableName;
                for (var sor = 0; sor < vartTabla.Rows.Count; sor++)
                    foreach (DataColumn oszlop in vartTabla.Columns)
                    {
                        var elvart = vartTabla.Rows[sor][oszlop];
                        var kapottErtek = kapottTabla.Rows[sor][oszlop.ColumnName];
                        if (!AzonosErtek(elvart, kapottErtek))
                            return $"Eltérő érték: {vartTabla.TableName}, sor {sor}, oszlop {oszlop.ColumnName}.";
                    }
            }
            return null;
        }

        /// <summary>
        /// null and DBNull count as equal to each other. DateTime is compared through ToBinary,
        /// which includes Kind, so the same ticks with a different Kind differ. Byte arrays are
        /// compared by content. Everything else uses Equals, which ignores decimal scale and treats
        /// boxed values of different types, such as int and long, as unequal.
        /// </summary>
        private static bool AzonosErtek(object? vart, object? kapott)
        {
            var vartNull = vart == null || vart == DBNull.Value;
            var kapottNull = kapott == null || kapott == DBNull.Value;
            if (vartNull || kapottNull) return vartNull && kapottNull;
            if (vart is DateTime elvartIdo && kapott is DateTime kapottIdo) return elvartIdo.ToBinary() == kapottIdo.ToBinary();
            if (vart is byte[] elvartBajtok && kapott is byte[] kapottBajtok) return elvartBajtok.SequenceEqual(kapottBajtok);
            return Equals(vart, kapott);
        }

        /// <summary>
        /// decimal is stored as invariant text that keeps its scale, so 2.50m becomes "2.50".
        /// DateTime uses the round-trip "O" format, which keeps ticks and Kind. bool becomes 1 or
        /// 0. string, int and byte[] pass through unchanged, and any other type throws
        /// NotSupportedException.
        /// </summary>
        private static object SqliteErtek(object? ertek, Type tipus)
        {
            if (ertek == null || ertek == DBNull.Value) return DBNull.Value;
            if (tipus == typeof(decimal))
                return ((decimal)ertek).ToString(CultureInfo.InvariantCulture);
            if (tipus == typeof(DateTime))
                return ((DateTime)ertek).ToString("O", CultureInfo.InvariantCulture);
            if (tipus == typeof(bool)) return (bool)ertek ? 1 : 0;
            if (tipus == typeof(string) || tipus == typeof(int) || tipus == typeof(byte[])) return ertek;
            throw NemTamogatottTipus(tipus);
        }

        /// <summary>
        /// The inverse of SqliteErtek. Decimal text is parsed with invariant culture, and
        /// RoundtripKind restores the DateTime Kind. bool is true for any non-zero integer. Blobs
        /// are copied with ToArray. Convert.ToInt32 throws OverflowException for stored integers
        /// outside the int range.
        /// </summary>
        private static object DataSetErtek(object ertek, Type tipus)
        {
            if (tipus == typeof(string)) return Convert.ToString(ertek, CultureInfo.InvariantCulture)!;
            if (tipus == typeof(int)) return Convert.ToInt32(ertek, CultureInfo.InvariantCulture);
            if (tipus == typeof(decimal)) return decimal.Parse(Convert.ToString(ertek, CultureInfo.InvariantCulture)!, NumberStyles.Number, CultureInfo.InvariantCulture);
            if (tipus == typeof(DateTime)) return DateTime.ParseExact(Convert.ToString(ertek, CultureInfo.InvariantCulture)!, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (tipus == typeof(bool)) return Convert.ToInt64(ertek, CultureInfo.InvariantCulture) != 0L;
            if (tipus == typeof(byte[])) return ((byte[])ertek).ToArray();
            throw NemTamogatottTipus(tipus);
        }

        /// <summary>
        /// decimal and DateTime map to TEXT, so their values go through the text conversions above
        /// rather than floating point. Types outside the six handled ones throw.
        /// </summary>
        private static string SqliteTipus(Type tipus)
        {
            if (tipus == typeof(int) || tipus == typeof(bool)) return "INTEGER";
            if (tipus == typeof(string) || tipus == typeof(decimal) || tipus == typeof(DateTime)) return "TEXT";
            if (tipus == typeof(byte[])) return "BLOB";
            throw NemTamogatottTipus(tipus);
        }

        private static Exception NemTamogatottTipus(Type tipus) => new NotSupportedException("Nem támogatott DataSet-oszloptípus: " + tipus.FullName);

        /// <summary>
        /// The meta table name is matched ignoring case. A table that has a column named like the
        /// order key is rejected, since LetrehozTablat adds that column to every table itself.
        /// </summary>
        public static void EllenorizFenntartottNeveket(DataSet adatbazis)
        {
            foreach (DataTable tabla in adatbazis.Tables)
                if (string.Equals(tabla.TableName, MetaTablaNev, StringComparison.OrdinalIgnoreCase) || tabla.Columns.Contains(SorrendOszlopNev))
                    throw new InvalidOperationException("A DataSet SQLite-tároló számára fenntartott nevet használ: " + tabla.TableName + '.');
        }

        private static void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction? tranzakcio, string sql)
        {
            using var parancs = kapcsolat.CreateCommand();
            parancs.Transaction = tranzakcio;
            parancs.CommandText = sql;
            parancs.ExecuteNonQuery();
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any inner quote, so a"b becomes "a""b".
        /// Identifiers cannot be bound as parameters, so every table and column name in the SQL
        /// passes through here.
        /// </summary>
        private static string Id(string nev) => '"' + nev.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';

        private sealed class SqliteFizikaiOszlop
        {
            internal SqliteFizikaiOszlop(string nev, string tipus, bool notNull = false, int primaryKeyPozicio = 0)
            {
                Nev = nev;
                Tipus = tipus;
                NotNull = notNull;
                PrimaryKeyPozicio = primaryKeyPozicio;
            }

            internal string Nev { get; }
            internal string Tipus { get; }
            internal bool NotNull { get; }
            internal int PrimaryKeyPozicio { get; }
        }

        /// <summary>
        /// Holds the values of the single meta row, read by OlvasMetaadatot.
        /// </summary>
        private sealed class SqliteAdatbazisMetaadat
        {
            internal int SemaVerzio { get; set; }
            internal string DataSetNev { get; set; } = "";
            internal string SchemaXsd { get; set; } = "";
        }
    }
}
