/*
 * Defines the in-memory ADO.NET schema of the inventory data set and keeps loaded data sets in
 * line with it: it builds a reference DataSet, adds missing tables, columns, defaults, keys and
 * unique constraints to a loaded set, and reports the first difference between a loaded set and
 * the reference. CreateDatabaseBuildTarget creates a few base tables and then runs
 * NormalizeDatabaseSchema, so the reference is exactly what normalization produces from them.
 * KeresKompatibilitasiHibat builds a fresh reference on each call and compares it table by table
 * and column by column. The Ensure helpers in this file check before they add anything, fill nulls
 * in live rows with defaults before they forbid nulls, and set primary keys last.
 */
using System;
using System.Data;
using System.Text.Json;
using System.IO.Compression;
using ExcelDataReader;
using LELTAR.Szamlazas;

namespace LELTAR.Shared;

/// <summary>
/// Every member is static and works only on the DataSet or DataTable passed in, so all schema state
/// lives in the caller's data set.
/// </summary>
public static class AdatbazisSemaKezelo
{
    /// <summary>
    /// Table names shared with other code; the Ensure methods below create and look up these tables
    /// through the same constants, so changing a value also changes the expected schema.
    /// </summary>
    public const string OfflineSzallitolevelAtvetelekTabla = "offline_szallitolevel_atvetelek";
    public const string BizonylatTetelTabla = "bizonylat_tetelek";
    public const string MigracioElteresTabla = "migracio_elteresek";

// --- 1. ADATBÁZIS LÉTREHOZÁS ---
    public static DataSet CreateDatabaseBuildTarget()
    {
        // Only tables, columns, defaults and keys are compared later; the DataSet name itself
        // plays no part in the compatibility check.
        var ds = new DataSet("LeltarDataSet");

        // --- LELTÁR TÁBLA ---
        var leltarTabla = new DataTable("leltar");
        // Unique here, together with the primary key set below, gives each row one non-null,
        // distinct azonosito; a loaded leltar table must carry exactly these flags to pass the
        // check.
        leltarTabla.Columns.Add(new DataColumn("azonosito", typeof(int)) { AllowDBNull = false, Unique = true });
        leltarTabla.Columns.Add("regi_id", typeof(string));
        // The own-barcode column is required but defaults to the empty string, so a row created
        // without a value still satisfies the non-null rule.
        var sajatVonalkodColumn = leltarTabla.Columns.Add("sajat_vonalkod", typeof(string));
        sajatVonalkodColumn.AllowDBNull = false;
        sajatVonalkodColumn.DefaultValue = "";
        leltarTabla.Columns.Add("nev", typeof(string));
        // Tags are stored as JSON text whose default is an empty JSON array, so a row created
        // without tags holds "[]" instead of null.
        var cimkekColumn = leltarTabla.Columns.Add("cimkek_json", typeof(string));
        cimkekColumn.AllowDBNull = false;
        cimkekColumn.DefaultValue = "[]";
        leltarTabla.Columns.Add("ar", typeof(decimal)); // Bruttó
        leltarTabla.Columns.Add("afa", typeof(string));
        // Flag columns go through CreateBoolColumn, which makes them non-nullable with the given
        // default; for example aktiv starts true while hasznalva starts false.
        leltarTabla.Columns.Add(CreateBoolColumn("fad", false));
        leltarTabla.Columns.Add("mennyi", typeof(decimal));
        leltarTabla.Columns.Add("minimum_keszlet", typeof(decimal));
        leltarTabla.Columns.Add("me", typeof(string));
        leltarTabla.Columns.Add("kat_str", typeof(string));
        leltarTabla.Columns.Add("logikai_termek", typeof(string));
        leltarTabla.Columns.Add("netto", typeof(decimal));
        leltarTabla.Columns.Add("log", typeof(string));
        leltarTabla.Columns.Add(CreateBoolColumn("aktiv", true));
        leltarTabla.Columns.Add(CreateBoolColumn("hasznalva", false));
        leltarTabla.Columns.Add(CreateBoolColumn("leltarozando", false));
        leltarTabla.Columns.Add(CreateBoolColumn("keszletkezelt", true));
        leltarTabla.Columns.Add(CreateBoolColumn("nem_kivanatos", false));

        // Kulcs beállítása
        leltarTabla.PrimaryKey = new DataColumn[] { leltarTabla.Columns["azonosito"] };
        // The key is assigned before the table joins the set; the compatibility check finds tables
        // by name, so the order of tables in the set does not matter.
        ds.Tables.Add(leltarTabla);

        // --- VONALKÓD TÁBLA ---
        var vonalkodTabla = new DataTable("vonalkod");
        // In this base definition kod and sorsz are required without defaults; EnsureVonalkodTable
        // later gives them the defaults "" and 0, and that normalized state is what the reference
        // expects.
        vonalkodTabla.Columns.Add("kod", typeof(string)).AllowDBNull = false;
        vonalkodTabla.Columns.Add("sorsz", typeof(int)).AllowDBNull = false;
        ds.Tables.Add(vonalkodTabla);

        // --- AZONOS ÉRTÉKŰ TERMÉK CIKKSZÁMAI ---
        var cikkszamTabla = new DataTable("termek_cikkszamok");
        // The row id is required and unique and becomes the primary key below; beszallito_id is
        // the only column of this table left nullable.
        var cikkszamAzonositoColumn = cikkszamTabla.Columns.Add("termek_cikkszam_id", typeof(int));
        cikkszamAzonositoColumn.AllowDBNull = false;
        cikkszamAzonositoColumn.Unique = true;
        cikkszamTabla.Columns.Add("termek_id", typeof(int)).AllowDBNull = false;
        cikkszamTabla.Columns.Add("eredeti_cikkszam", typeof(string)).AllowDBNull = false;
        cikkszamTabla.Columns.Add("beszallito_id", typeof(int));
        cikkszamTabla.PrimaryKey = [cikkszamAzonositoColumn];
        ds.Tables.Add(cikkszamTabla);

        // --- KATEGÓRIA TÁBLA ---
        var kategoriaTabla = new DataTable("kategoria");
        // kategoria has a single nullable text column and no primary key, so the reference expects
        // an empty key for it.
        kategoriaTabla.Columns.Add("kat_str", typeof(string));
        ds.Tables.Add(kategoriaTabla);

        // --- PARTNER TÁBLA ---
        var partnerTabla = new DataTable("partnerek");
        // The sequence number is required and unique from the start and becomes the key below;
        // partner_tipus, rovid_nev and the other later columns are added by
        // NormalizeDatabaseSchema, not here.
        var partnerSorszamColumn = new DataColumn("sorszam", typeof(int))
        {
            AllowDBNull = false,
            Unique = true
        };
        partnerTabla.Columns.Add(partnerSorszamColumn);
        partnerTabla.Columns.Add("nev", typeof(string));
        partnerTabla.Columns.Add(CreateBoolColumn("maganszemely", false));
        partnerTabla.Columns.Add("adoszam", typeof(string));
        partnerTabla.Columns.Add("afa_csoport_adoszam", typeof(string));
        partnerTabla.Columns.Add("eu_adoszam", typeof(string));
        partnerTabla.Columns.Add("orszag", typeof(string));
        partnerTabla.Columns.Add("irsz", typeof(string));
        partnerTabla.Columns.Add("varos", typeof(string));
        partnerTabla.Columns.Add("cim", typeof(string));
        partnerTabla.Columns.Add("telefon", typeof(string));
        partnerTabla.Columns.Add("kapcsolattarto", typeof(string));
        partnerTabla.Columns.Add("email", typeof(string));
        partnerTabla.Columns.Add("weboldal", typeof(string));
        partnerTabla.Columns.Add("bankszamla", typeof(string));
        partnerTabla.Columns.Add("kedvezmeny_szazalek", typeof(decimal));
        partnerTabla.Columns.Add(CreateBoolColumn("aktiv", true));
        // Unlike in leltar, hasznalva on a partner defaults to true.
        partnerTabla.Columns.Add(CreateBoolColumn("hasznalva", true));
        partnerTabla.PrimaryKey = new DataColumn[] { partnerSorszamColumn };
        ds.Tables.Add(partnerTabla);

        // --- BESZÁLLÍTÓ TÁBLA ---
        var beszallitoTabla = new DataTable("beszallitok");
        // beszallitok starts with no required column and no key; normalization later adds a
        // nullable partner_id.
        beszallitoTabla.Columns.Add("beszallito_id", typeof(int));
        beszallitoTabla.Columns.Add("beszallito_nev", typeof(string));
        beszallitoTabla.Columns.Add("adoszam", typeof(string));
        ds.Tables.Add(beszallitoTabla);

        // --- BEFORRÁS TÁBLA ---
        var beforrTabla = new DataTable("beforr");
        // beforr and logi are plain two-column tables with nullable values and no primary key.
        beforrTabla.Columns.Add("sorsz", typeof(int));
        beforrTabla.Columns.Add("beforr", typeof(string));
        ds.Tables.Add(beforrTabla);

        // --- LOGI TÁBLA ---
        var logiTabla = new DataTable("logi");
        logiTabla.Columns.Add("log", typeof(string));
        logiTabla.Columns.Add("log_int", typeof(int));
        ds.Tables.Add(logiTabla);

        // Running normalization on the freshly built tables completes the reference. Every table
        // and column the Ensure methods add becomes part of what KeresKompatibilitasiHibat
        // demands, so changing any Ensure method changes the expected schema.
        NormalizeDatabaseSchema(ds);
        return ds;
    }
    /// <summary>
    /// Returns null when the loaded set matches the reference, otherwise a message about the first
    /// difference only. The checks run in a fixed order: missing tables, extra tables, and then,
    /// per table, missing columns, extra columns, column properties in reference order, and finally
    /// the primary key.
    /// </summary>
    public static string? KeresKompatibilitasiHibat(DataSet? database)
    {
        if (database == null)
        {
            // A null set yields a message rather than an exception, so callers can handle it like
            // any other incompatibility.
            return "Az adatbázis nem tölthető be DataSetként.";
        }

        // A new reference is built on every call, which is also why its time-dependent datum
        // defaults never equal those of the loaded set.
        var elvart = CreateDatabaseBuildTarget();

        foreach (DataTable tabla in elvart.Tables)
        {
            if (database.Tables[tabla.TableName] == null)
            {
                return $"Hiányzó tábla: {tabla.TableName}.";
            }
        }

        // This reverse pass rejects any table that the reference lacks, so the loaded set must
        // have exactly the reference's table names, not a superset of them.
        foreach (DataTable tabla in database.Tables)
        {
            if (elvart.Tables[tabla.TableName] == null)
            {
                return $"Váratlan tábla: {tabla.TableName}.";
            }
        }

        foreach (DataTable elvartTabla in elvart.Tables)
        {
            // The null-forgiving lookup relies on the first loop, which has already returned if
            // any reference table was absent.
            DataTable kapottTabla = database.Tables[elvartTabla.TableName]!;
            foreach (DataColumn elvartOszlop in elvartTabla.Columns)
            {
                if (kapottTabla.Columns[elvartOszlop.ColumnName] == null)
                {
                    return $"Hiányzó oszlop: {elvartTabla.TableName}.{elvartOszlop.ColumnName}.";
                }
            }

            foreach (DataColumn kapottOszlop in kapottTabla.Columns)
            {
                // A column whose LELTAR_NEM_PERZISZTALT_OSZLOP extended property is the boolean
                // true may exist without a match in the reference. Any other value does not exempt
                // the column; the string "true", for example, fails the pattern.
                bool nemPerzisztalt = kapottOszlop.ExtendedProperties["LELTAR_NEM_PERZISZTALT_OSZLOP"] is bool nemPerzisztaltJelzes
                                      && nemPerzisztaltJelzes;
                if (!nemPerzisztalt
                    && elvartTabla.Columns[kapottOszlop.ColumnName] == null)
                {
                    return $"Váratlan oszlop: {elvartTabla.TableName}.{kapottOszlop.ColumnName}.";
                }
            }

            foreach (DataColumn elvartOszlop in elvartTabla.Columns)
            {
                // This lookup cannot be null, because the missing-column loop above returns on the
                // first absent column.
                DataColumn kapottOszlop = kapottTabla.Columns[elvartOszlop.ColumnName]!;
                string oszlopAzonosito = $"{elvartTabla.TableName}.{elvartOszlop.ColumnName}";

                // Types must match exactly. For example, a decimal column stored as double in the
                // loaded set fails here even if its values would convert.
                if (kapottOszlop.DataType != elvartOszlop.DataType)
                {
                    return $"Eltérő oszloptípus: {oszlopAzonosito} (várt: {elvartOszlop.DataType.Name}, kapott: {kapottOszlop.DataType.Name}).";
                }

                // Nullability, uniqueness, auto-increment and read-only are compared one flag at a
                // time. For example, a loaded szamlak.partner_id that forbids nulls is reported
                // here, because the reference allows them.
                if (kapottOszlop.AllowDBNull != elvartOszlop.AllowDBNull)
                {
                    return $"Eltérő nullázhatóság: {oszlopAzonosito} (várt: {elvartOszlop.AllowDBNull}, kapott: {kapottOszlop.AllowDBNull}).";
                }

                if (kapottOszlop.Unique != elvartOszlop.Unique)
                {
                    return $"Eltérő egyediség: {oszlopAzonosito} (várt: {elvartOszlop.Unique}, kapott: {kapottOszlop.Unique}).";
                }

                if (kapottOszlop.AutoIncrement != elvartOszlop.AutoIncrement)
                {
                    return $"Eltérő AutoIncrement-beállítás: {oszlopAzonosito}.";
                }

                if (kapottOszlop.ReadOnly != elvartOszlop.ReadOnly)
                {
                    return $"Eltérő ReadOnly-beállítás: {oszlopAzonosito}.";
                }

                // MaxLength is compared only for string columns, because for other types
                // DataColumn keeps its default of -1 and the value carries no meaning.
                if (kapottOszlop.DataType == typeof(string) && kapottOszlop.MaxLength != elvartOszlop.MaxLength)
                {
                    return $"Eltérő maximális szöveghossz: {oszlopAzonosito} (várt: {elvartOszlop.MaxLength}, kapott: {kapottOszlop.MaxLength}).";
                }

                // Defaults go through AzonosSemaAlapertek so that the time-dependent datum
                // defaults and the null and DBNull variants are judged correctly.
                if (!AzonosSemaAlapertek(elvartOszlop, kapottOszlop))
                {
                    return $"Eltérő alapérték: {oszlopAzonosito} (várt: {SemaAlapertekSzoveg(elvartOszlop.DefaultValue)}, kapott: {SemaAlapertekSzoveg(kapottOszlop.DefaultValue)}).";
                }
            }

            // The key is checked only after every column of the table has passed, so a table that
            // differs in both its columns and its key reports the column difference.
            string? primaryKeyHiba = KeresElsodlegesKulcsElterest(elvartTabla, kapottTabla);
            if (primaryKeyHiba != null)
            {
                return primaryKeyHiba;
            }
        }

        // Null means no difference was found in tables, columns, column flags, defaults or primary
        // keys. Row data and unique constraints over several columns, such as
        // offline_szallitolevel_forras, are outside this check.
        return null;
    }

    /// <summary>
    /// Null and DBNull count as the same empty default, and an empty default matches only another
    /// empty default. Otherwise object.Equals decides, which also needs the same boxed type, so an
    /// int 0 does not equal a decimal 0.
    /// </summary>
    private static bool AzonosSemaAlapertek(DataColumn elvart, DataColumn kapott)
    {
        // A nyugták és számlák dátumának alapértéke a séma létrehozásának pillanata,
        // ezért ott csak azt vizsgáljuk, hogy dátum-e az alapérték.
        if (DinamikusBizonylatDatumAlapertek(elvart))
        {
            // Example: the reference built at 10:00:05 carries that moment as its default, while
            // the loaded set's default comes from an earlier moment. Any DateTime default
            // therefore passes, but a DBNull default fails.
            return kapott.DefaultValue is DateTime;
        }

        object? elvartErtek = elvart.DefaultValue;
        object? kapottErtek = kapott.DefaultValue;
        bool elvartNull = elvartErtek == null || elvartErtek == DBNull.Value;
        bool kapottNull = kapottErtek == null || kapottErtek == DBNull.Value;

        if (elvartNull || kapottNull)
        {
            // If exactly one side is empty the defaults differ; if both are empty they match.
            return elvartNull && kapottNull;
        }

        return Equals(elvartErtek, kapottErtek);
    }

    /// <summary>
    /// Matches only a DateTime column named exactly datum in nyugtak or szamlak, using ordinal
    /// comparison, so any other datum column gets the strict comparison.
    /// </summary>
    private static bool DinamikusBizonylatDatumAlapertek(DataColumn? oszlop)
    {
        if (oszlop == null || oszlop.DataType != typeof(DateTime) || oszlop.ColumnName != "datum")
        {
            return false;
        }

        // The table name comes from the column's owning table; a column that belongs to no table
        // has none and yields false.
        string? tablaNev = oszlop.Table?.TableName;
        return string.Equals(tablaNev, "nyugtak", StringComparison.Ordinal)
               || string.Equals(tablaNev, "szamlak", StringComparison.Ordinal);
    }

    /// <summary>
    /// Formats a default for a message: null and DBNull print as NULL, and anything else prints
    /// through its ToString.
    /// </summary>
    private static string SemaAlapertekSzoveg(object? ertek)
    {
        return ertek == null || ertek == DBNull.Value
            ? "NULL"
            : ertek.ToString()!;
    }

    /// <summary>
    /// Compares key length first, then the column names position by position with ordinal
    /// comparison, so the same columns in another order or casing count as a different key.
    /// Example: a reference key of azonosito against a loaded table with no key gives "várt:
    /// azonosito, kapott: &lt;nincs&gt;".
    /// </summary>
    private static string? KeresElsodlegesKulcsElterest(DataTable elvart, DataTable kapott)
    {
        DataColumn[] elvartKulcs = elvart.PrimaryKey;
        DataColumn[] kapottKulcs = kapott.PrimaryKey;

        if (elvartKulcs.Length != kapottKulcs.Length)
        {
            return $"Eltérő elsődleges kulcs: {elvart.TableName} (várt: {KulcsSzoveg(elvartKulcs)}, kapott: {KulcsSzoveg(kapottKulcs)}).";
        }

        for (int oszlopIndex = 0; oszlopIndex < elvartKulcs.Length; oszlopIndex++)
        {
            if (!string.Equals(elvartKulcs[oszlopIndex].ColumnName, kapottKulcs[oszlopIndex].ColumnName, StringComparison.Ordinal))
            {
                return $"Eltérő elsődleges kulcs: {elvart.TableName} (várt: {KulcsSzoveg(elvartKulcs)}, kapott: {KulcsSzoveg(kapottKulcs)}).";
            }
        }

        return null;
    }

    private static string KulcsSzoveg(DataColumn[] oszlopok)
    {
        // Both null and an empty array print as <nincs>, the marker for a table without a primary
        // key.
        if (oszlopok == null || oszlopok.Length == 0)
        {
            return "<nincs>";
        }

        string[] oszlopNevek = new string[oszlopok.Length];
        for (int index = 0; index < oszlopok.Length; index++)
        {
            oszlopNevek[index] = oszlopok[index].ColumnName;
        }

        // A composite key prints its names comma-separated in key order.
        return string.Join(", ", oszlopNevek);
    }

    /// <summary>
    /// Builds a non-nullable bool column with the given default that belongs to no table yet; the
    /// caller adds it to a table.
    /// </summary>
    private static DataColumn CreateBoolColumn(string columnName, bool defaultValue)
    {
        return new DataColumn(columnName, typeof(bool))
        {
            DefaultValue = defaultValue,
            AllowDBNull = false
        };
    }

    /// <summary>
    /// Brings a built or loaded set up to the current layout in place. The column fixes on leltar,
    /// partnerek and beszallitok come first and take effect only if those tables already exist,
    /// because the helpers skip a null table; the Ensure*Table calls after them create their tables
    /// when missing.
    /// </summary>
    public static void NormalizeDatabaseSchema(DataSet database)
    {
        // A null set is ignored rather than rejected, so this method raises no error for a missing
        // data set.
        if (database == null)
        {
            return;
        }

        // Each flag is filled with its default in live rows before nulls are forbidden, so a set
        // that lacks these columns ends up with aktiv and keszletkezelt true on every existing
        // item.
        EnsureBoolColumn(database.Tables["leltar"], "aktiv", true);
        EnsureBoolColumn(database.Tables["leltar"], "hasznalva", false);
        EnsureBoolColumn(database.Tables["leltar"], "fad", false);
        EnsureBoolColumn(database.Tables["leltar"], "leltarozando", false);
        EnsureBoolColumn(database.Tables["leltar"], "keszletkezelt", true);
        EnsureBoolColumn(database.Tables["leltar"], "nem_kivanatos", false);
        EnsureNullableColumn(database.Tables["leltar"], "minimum_keszlet", typeof(decimal));
        EnsureNullableStringColumn(database.Tables["leltar"], "logikai_termek");
        EnsureBoolColumn(database.Tables["partnerek"], "aktiv", true);
        EnsureBoolColumn(database.Tables["partnerek"], "hasznalva", true);
        EnsureBoolColumn(database.Tables["partnerek"], "maganszemely", false);
        // partner_tipus becomes required, and existing partners without a value are filled with
        // vevo.
        EnsureRequiredColumn(database.Tables["partnerek"], "partner_tipus", typeof(string), "vevo");
        EnsureNullableStringColumn(database.Tables["beszallitok"], "adoszam");
        EnsureNullableColumn(database.Tables["beszallitok"], "partner_id", typeof(int));
        EnsureNullableStringColumn(database.Tables["partnerek"], "rovid_nev");
        EnsureNullableStringColumn(database.Tables["partnerek"], "afa_csoport_adoszam");
        EnsureNullableColumn(database.Tables["partnerek"], "kedvezmeny_szazalek", typeof(decimal));
        // The helpers of other classes called here and below run inside normalization, so whatever
        // they add to the set also becomes part of the reference schema.
        LeltarKibocsatoAdatbazis.BiztositTablat(database);

        EnsureIdSzamlalokTable(database);
        EnsureVonalkodTable(database);
        SajatVonalkodKezelo.BiztositSajatVonalkodOszlopot(database);
        EnsureTermekCikkszamokTable(database);

        EnsureNyugtakTable(database);
        EnsureSzamlakTable(database);
        EnsureNavTranzakciokTable(database);
        EnsureSzallitolevelekTable(database);
        EnsureOfflineSzallitolevelAtvetelekTable(database);

        EnsureTranzakciokTable(database);
        EnsureImportaltTranzakciokTable(database);
        EnsureBevetelezesekTable(database);
        EnsureBevetelezesTetelekTable(database);
        EnsureLeltarkampanyokTable(database);
        EnsureKeszletkorrekciokTable(database);
        EnsureKeszletkorrekcioTetelekTable(database);
        EnsureBizonylatTetelekTable(database);
        EnsureMigracioElteresekTable(database);
        EnsureNapiKeszletertekTable(database);
        EnsureMunkalapPiszkozatokTable(database);
        EnsureSzallitolevelBefizetesekTable(database);
        EnsureNavKimenoKeszletTables(database);

        // This loop must stay after EnsureNyugtakTable and EnsureSzamlakTable. On a set without
        // those tables the lookup returns null and EnsureNullableColumn returns early, so the
        // column would not be added.
        foreach (string bizonylatTabla in new[] { "nyugtak", "szamlak" })
        {
            EnsureNullableColumn(database.Tables[bizonylatTabla], "korabban_fizetett_osszeg", typeof(decimal));
        }
    }

    /// <summary>
    /// Makes five text columns and szallitolevel_id required and azonosito the key.
    /// EnsureNullableColumn first marks each column nullable and the next line tightens it, so an
    /// existing row with a null in one of these columns makes the tightening throw.
    /// </summary>
    private static void EnsureOfflineSzallitolevelAtvetelekTable(DataSet database)
    {
        DataTable? reszlet = database.Tables[OfflineSzallitolevelAtvetelekTabla];
        if (reszlet == null)
        {
            reszlet = new DataTable(OfflineSzallitolevelAtvetelekTabla);
            database.Tables.Add(reszlet);
        }
        foreach (string oszlop in new[] { "azonosito", "hatokor", "adotorzs", "bizonylatszam", "sha256" })
        {
            EnsureNullableColumn(reszlet, oszlop, typeof(string));
            reszlet.Columns[oszlop]!.AllowDBNull = false;
        }
        EnsureNullableColumn(reszlet, "szallitolevel_id", typeof(int));
        reszlet.Columns["szallitolevel_id"]!.AllowDBNull = false;
        reszlet.PrimaryKey = new[] { reszlet.Columns["azonosito"]! };
        // The constraint is looked up by name so that repeated normalization does not add it
        // twice. It rejects a second row with the same adotorzs and bizonylatszam pair, and adding
        // it throws if existing rows already hold such a duplicate.
        if (!reszlet.Constraints.Contains("offline_szallitolevel_forras"))
        {
            reszlet.Constraints.Add(new UniqueConstraint("offline_szallitolevel_forras",
                new[] { reszlet.Columns["adotorzs"]!, reszlet.Columns["bizonylatszam"]! }));
        }
    }

    /// <summary>
    /// Builds two tables in which every column is required. nav_kimeno_keszletek keeps the tuple
    /// (kornyezet, kibocsato_adoszam, szamlaszam, koteg_index) unique, so two rows with the same
    /// environment, issuer tax number and invoice number need different koteg_index values.
    /// nav_kimeno_tetelkotesek keeps (nav_kimeno_keszlet_id, nav_sorszam) unique.
    /// </summary>
    private static void EnsureNavKimenoKeszletTables(DataSet database)
    {
        DataTable keszlet = BiztositKotelezoTablat("nav_kimeno_keszletek", "nav_kimeno_keszlet_id", [
            ("nav_kimeno_keszlet_id", typeof(int)), ("kornyezet", typeof(string)),
            ("kibocsato_adoszam", typeof(string)), ("szamlaszam", typeof(string)),
            ("koteg_index", typeof(int)), ("nav_tranzakcio_id", typeof(string)),
            ("forras_sha256", typeof(string)), ("forras_xml", typeof(string)),
            ("szamla_kelte", typeof(DateTime)), ("rogzitve", typeof(DateTime))]);
        if (!keszlet.Constraints.Contains("nav_kimeno_szamla_azonossag"))
        {
            keszlet.Constraints.Add(new UniqueConstraint("nav_kimeno_szamla_azonossag",
                [keszlet.Columns["kornyezet"]!, keszlet.Columns["kibocsato_adoszam"]!,
                    keszlet.Columns["szamlaszam"]!, keszlet.Columns["koteg_index"]!]));
        }

        DataTable tetel = BiztositKotelezoTablat("nav_kimeno_tetelkotesek", "nav_kimeno_tetelkotes_id", [
            ("nav_kimeno_tetelkotes_id", typeof(int)), ("nav_kimeno_keszlet_id", typeof(int)),
            ("nav_sorszam", typeof(int)), ("forras_tetel_sha256", typeof(string)),
            ("tranzakcio_id", typeof(int)), ("rogzitve", typeof(DateTime))]);
        if (!tetel.Constraints.Contains("nav_kimeno_tetel_azonossag"))
        {
            tetel.Constraints.Add(new UniqueConstraint("nav_kimeno_tetel_azonossag",
                [tetel.Columns["nav_kimeno_keszlet_id"]!, tetel.Columns["nav_sorszam"]!]));
        }
        // The Unique flag on a single column allows each tranzakcio_id in at most one row, and it
        // is one of the flags the compatibility check compares.
        tetel.Columns["tranzakcio_id"]!.Unique = true;

        // A táblát kötelező (nem nullázható) oszlopokkal és elsődleges kulccsal biztosítja.
        DataTable BiztositKotelezoTablat(string nev, string id, (string n, Type t)[] oszlopok)
        {
            DataTable? t = database.Tables[nev];
            if (t == null)
            {
                t = new DataTable(nev);
                database.Tables.Add(t);
            }
            // CaseSensitive true makes string comparisons in this table's constraints
            // case-sensitive, so szamlaszam values that differ only in letter case count as
            // distinct.
            t.CaseSensitive = true;
            foreach (var ct in oszlopok)
            {
                EnsureNullableColumn(t, ct.n, ct.t);
                t.Columns[ct.n]!.AllowDBNull = false;
            }
            // Setting the single-column primary key also makes the id column non-null and unique,
            // which are the flags the reference carries for it.
            t.PrimaryKey = [t.Columns[id]!];
            return t;
        }
    }

    /// <summary>
    /// Keeps szallitolevel_befizetesek keyed by the text azonosito. visszavonva is the only
    /// nullable column, and none of the four required columns gets a default, so every new row must
    /// supply them.
    /// </summary>
    private static void EnsureSzallitolevelBefizetesekTable(DataSet database)
    {
        DataTable? befizetes = database.Tables["szallitolevel_befizetesek"];
        if (befizetes == null)
        {
            befizetes = new DataTable("szallitolevel_befizetesek");
            database.Tables.Add(befizetes);
        }
        // Columns are first ensured as nullable and tightened in the loop, so the same code serves
        // a new table and a loaded one; existing rows need values in the tightened columns.
        EnsureNullableColumn(befizetes, "azonosito", typeof(string));
        EnsureNullableColumn(befizetes, "szallitolevel_id", typeof(int));
        EnsureNullableColumn(befizetes, "datum", typeof(DateTime));
        EnsureNullableColumn(befizetes, "osszeg", typeof(decimal));
        EnsureNullableColumn(befizetes, "visszavonva", typeof(DateTime));
        foreach (string oszlop in new[] { "azonosito", "szallitolevel_id", "datum", "osszeg" })
        {
            befizetes.Columns[oszlop]!.AllowDBNull = false;
        }

        befizetes.PrimaryKey = new[] { befizetes.Columns["azonosito"]! };
    }

    /// <summary>
    /// munkalap_piszkozatok is keyed by kulcs, and tipus, allapot_json and modositva are required
    /// as well, so no column here accepts null.
    /// </summary>
    private static void EnsureMunkalapPiszkozatokTable(DataSet database)
    {
        DataTable? piszkozat = database.Tables["munkalap_piszkozatok"];
        if (piszkozat == null)
        {
            piszkozat = new DataTable("munkalap_piszkozatok");
            database.Tables.Add(piszkozat);
        }

        foreach (string oszlop in new[] { "kulcs", "tipus", "allapot_json" })
        {
            EnsureNullableColumn(piszkozat, oszlop, typeof(string));
            piszkozat.Columns[oszlop]!.AllowDBNull = false;
        }
        EnsureNullableColumn(piszkozat, "modositva", typeof(DateTime));
        piszkozat.Columns["modositva"]!.AllowDBNull = false;
        piszkozat.PrimaryKey = new[] { piszkozat.Columns["kulcs"]! };
    }

    /// <summary>
    /// napi_keszletertek holds one row per nap value, which is the key. netto_ertek,
    /// nem_ertekelheto_termekek_szama and adatallapot_megjegyzes stay nullable, while the seven
    /// columns listed below become required.
    /// </summary>
    private static void EnsureNapiKeszletertekTable(DataSet database)
    {
        DataTable? ertek = database.Tables["napi_keszletertek"];
        if (ertek == null)
        {
            ertek = new DataTable("napi_keszletertek");
            database.Tables.Add(ertek);
        }

        EnsureNullableColumn(ertek, "nap", typeof(DateTime));
        EnsureNullableColumn(ertek, "netto_ertek", typeof(decimal));
        EnsureNullableColumn(ertek, "ismert_netto_ertek", typeof(decimal));
        EnsureNullableColumn(ertek, "nem_ertekelheto_termekek_szama", typeof(int));
        EnsureNullableColumn(ertek, "adatallapot", typeof(string));
        EnsureNullableColumn(ertek, "adatallapot_megjegyzes", typeof(string));
        EnsureNullableColumn(ertek, "eredet", typeof(string));
        EnsureNullableColumn(ertek, "forras_nap", typeof(DateTime));
        EnsureNullableColumn(ertek, "forrasallapot_ekkor", typeof(DateTime));
        EnsureNullableColumn(ertek, "szamitva_ekkor", typeof(DateTime));
        foreach (string oszlop in new[]
                 {
                     "nap", "ismert_netto_ertek", "adatallapot", "eredet",
                     "forras_nap", "forrasallapot_ekkor", "szamitva_ekkor"
                 })
        {
            ertek.Columns[oszlop]!.AllowDBNull = false;
        }

        ertek.PrimaryKey = new[] { ertek.Columns["nap"]! };
    }

    /// <summary>
    /// Most columns of bizonylat_tetelek are required with neutral defaults, so a live row without
    /// a value gets 0, 0m, the empty string or, for tetel_jelleg, EGYEB; eredeti_brutto_egysegar
    /// and the two nav_ columns stay nullable.
    /// </summary>
    private static void EnsureBizonylatTetelekTable(DataSet database)
    {
        DataTable tetels;
        if (database.Tables.Contains(BizonylatTetelTabla))
        {
            tetels = database.Tables[BizonylatTetelTabla]!;
        }
        else
        {
            tetels = new DataTable(BizonylatTetelTabla);
            database.Tables.Add(tetels);
        }

        EnsureRequiredColumn(tetels, "bizonylat_tetel_id", typeof(int), 0);
        EnsureRequiredColumn(tetels, "bizonylat_tipus", typeof(string), "");
        EnsureRequiredColumn(tetels, "bizonylat_id", typeof(int), 0);
        EnsureRequiredColumn(tetels, "sorszam", typeof(int), 0);
        EnsureRequiredColumn(tetels, "termek_id", typeof(int), 0);
        EnsureRequiredColumn(tetels, "termek_nev", typeof(string), "");
        EnsureRequiredColumn(tetels, "me", typeof(string), "");
        EnsureRequiredColumn(tetels, "mennyiseg", typeof(decimal), 0m);
        EnsureNullableColumn(tetels, "eredeti_brutto_egysegar", typeof(decimal));
        EnsureRequiredColumn(tetels, "netto_egysegar", typeof(decimal), 0m);
        EnsureRequiredColumn(tetels, "brutto_egysegar", typeof(decimal), 0m);
        EnsureRequiredColumn(tetels, "afa", typeof(decimal), 0m);
        EnsureRequiredColumn(tetels, "afa_jelleg", typeof(string), "");
        EnsureRequiredColumn(tetels, "netto_sorosszeg", typeof(decimal), 0m);
        EnsureRequiredColumn(tetels, "afa_osszeg", typeof(decimal), 0m);
        EnsureRequiredColumn(tetels, "brutto_sorosszeg", typeof(decimal), 0m);
        EnsureBoolColumn(tetels, "arkulonbozet", false);
        EnsureBoolColumn(tetels, "kedvezmeny_egyedi", false);
        EnsureRequiredColumn(tetels, "tetel_jelleg", typeof(string), "EGYEB");
        EnsureNullableColumn(tetels, "nav_forras_kulcs", typeof(string));
        EnsureNullableColumn(tetels, "nav_tetel_forras", typeof(string));

        // Existing ids must already be distinct, otherwise setting Unique throws. Rows whose id
        // was null all received 0 above, so at most one such row can be present.
        tetels.Columns["bizonylat_tetel_id"]!.Unique = true;
        tetels.PrimaryKey = [tetels.Columns["bizonylat_tetel_id"]!];

    }

    /// <summary>
    /// Most columns of migracio_elteresek are required and only rogzitve stays nullable. No key or
    /// unique flag is set here, so the reference expects this table to have no primary key.
    /// </summary>
    private static void EnsureMigracioElteresekTable(DataSet database)
    {
        DataTable eltérések;
        if (database.Tables.Contains(MigracioElteresTabla))
        {
            eltérések = database.Tables[MigracioElteresTabla]!;
        }
        else
        {
            eltérések = new DataTable(MigracioElteresTabla);
            database.Tables.Add(eltérések);
        }

        EnsureRequiredColumn(eltérések, "migracio_elteres_id", typeof(int), 0);
        EnsureNullableColumn(eltérések, "rogzitve", typeof(DateTime));
        EnsureRequiredColumn(eltérések, "sema_verzio", typeof(int), 0);
        EnsureRequiredColumn(eltérések, "bizonylat_tipus", typeof(string), "");
        EnsureRequiredColumn(eltérések, "bizonylat_id", typeof(int), 0);
        EnsureRequiredColumn(eltérések, "mezo", typeof(string), "");
        EnsureRequiredColumn(eltérések, "tarolt_ertek", typeof(decimal), 0m);
        EnsureRequiredColumn(eltérések, "szamitott_ertek", typeof(decimal), 0m);
        EnsureRequiredColumn(eltérések, "kulonbseg", typeof(decimal), 0m);
    }

    /// <summary>
    /// vonalkod gets required kod and sorsz with the defaults "" and 0. No key is set, so the table
    /// itself accepts repeated kod values.
    /// </summary>
    private static void EnsureVonalkodTable(DataSet? database)
    {
        DataTable? tablazat = database?.Tables["vonalkod"];
        if (tablazat == null)
        {
            tablazat = new DataTable("vonalkod");
            database!.Tables.Add(tablazat);
        }

        EnsureRequiredColumn(tablazat, "kod", typeof(string), "");
        EnsureRequiredColumn(tablazat, "sorsz", typeof(int), 0);
    }

    /// <summary>
    /// termek_cikkszamok follows the same pattern: required columns filled with 0 or "", a nullable
    /// beszallito_id, and termek_cikkszam_id as the unique key, matching the base definition in
    /// CreateDatabaseBuildTarget.
    /// </summary>
    private static void EnsureTermekCikkszamokTable(DataSet? database)
    {
        DataTable? tablazat = database?.Tables["termek_cikkszamok"];
        if (tablazat == null)
        {
            tablazat = new DataTable("termek_cikkszamok");
            database!.Tables.Add(tablazat);
        }

        EnsureRequiredColumn(tablazat, "termek_cikkszam_id", typeof(int), 0);
        EnsureRequiredColumn(tablazat, "termek_id", typeof(int), 0);
        EnsureRequiredColumn(tablazat, "eredeti_cikkszam", typeof(string), "");
        EnsureNullableColumn(tablazat, "beszallito_id", typeof(int));

        tablazat.Columns["termek_cikkszam_id"]!.Unique = true;
        tablazat.PrimaryKey = [tablazat.Columns["termek_cikkszam_id"]!];
    }

    /// <summary>
    /// Adds a nullable text column only when it is missing and, unlike EnsureNullableColumn, leaves
    /// an existing column's nullability alone. For a null table the comparison is null, not false,
    /// so nothing happens.
    /// </summary>
    private static void EnsureNullableStringColumn(DataTable table, string columnName)
    {
        if (table?.Columns.Contains(columnName) == false)
        {
            table.Columns.Add(columnName, typeof(string));
        }
    }

    /// <summary>
    /// In leltarkampanyok, live rows without letrehozva receive DateTime.MinValue, lezarva stays
    /// nullable and leltarkampany_id is the unique key.
    /// </summary>
    private static void EnsureLeltarkampanyokTable(DataSet database)
    {
        DataTable? kampanyok = database.Tables["leltarkampanyok"];
        if (kampanyok == null)
        {
            kampanyok = new DataTable("leltarkampanyok");
            database.Tables.Add(kampanyok);
        }
        EnsureRequiredColumn(kampanyok, "leltarkampany_id", typeof(int), 0);
        EnsureRequiredColumn(kampanyok, "letrehozva", typeof(DateTime), DateTime.MinValue);
        EnsureNullableColumn(kampanyok, "lezarva", typeof(DateTime));
        kampanyok.Columns["leltarkampany_id"]!.Unique = true;
        kampanyok.PrimaryKey = new[] { kampanyok.Columns["leltarkampany_id"]! };

    }

    /// <summary>
    /// automatikus_nullazas is a required bool added through EnsureRequiredColumn, which gives the
    /// same non-null false default that EnsureBoolColumn would. rogzitette_szemely_id and
    /// visszavonja_keszletkorrekcio_id stay nullable.
    /// </summary>
    private static void EnsureKeszletkorrekciokTable(DataSet database)
    {
        DataTable? korrekcio = database.Tables["keszletkorrekciok"];
        if (korrekcio == null)
        {
            korrekcio = new DataTable("keszletkorrekciok");
            database.Tables.Add(korrekcio);
        }
        EnsureRequiredColumn(korrekcio, "keszletkorrekcio_id", typeof(int), 0);
        EnsureNullableStringColumn(korrekcio, "bizonylatszam");
        EnsureNullableColumn(korrekcio, "rogzitette_szemely_id", typeof(int));
        EnsureRequiredColumn(korrekcio, "letrehozva", typeof(DateTime), DateTime.MinValue);
        EnsureRequiredColumn(korrekcio, "megjegyzes", typeof(string), "");
        EnsureRequiredColumn(korrekcio, "automatikus_nullazas", typeof(bool), false);
        EnsureNullableColumn(korrekcio, "visszavonja_keszletkorrekcio_id", typeof(int));
        korrekcio.Columns["keszletkorrekcio_id"]!.Unique = true;
        korrekcio.PrimaryKey = new[] { korrekcio.Columns["keszletkorrekcio_id"]! };

    }
    /// <summary>
    /// All eight columns of keszletkorrekcio_tetelek are required, and live rows lacking a value
    /// get 0, 0m or the empty string; keszletkorrekcio_tetel_id is the unique key.
    /// </summary>
    private static void EnsureKeszletkorrekcioTetelekTable(DataSet database)
    {
        DataTable? tetel = database.Tables["keszletkorrekcio_tetelek"];
        if (tetel == null)
        {
            tetel = new DataTable("keszletkorrekcio_tetelek");
            database.Tables.Add(tetel);
        }
        EnsureRequiredColumn(tetel, "keszletkorrekcio_tetel_id", typeof(int), 0);
        EnsureRequiredColumn(tetel, "keszletkorrekcio_id", typeof(int), 0);
        EnsureRequiredColumn(tetel, "termek_id", typeof(int), 0);
        EnsureRequiredColumn(tetel, "termek_nev", typeof(string), "");
        EnsureRequiredColumn(tetel, "me", typeof(string), "");
        EnsureRequiredColumn(tetel, "nyilvantartott_mennyiseg", typeof(decimal), 0m);
        EnsureRequiredColumn(tetel, "szamolt_mennyiseg", typeof(decimal), 0m);
        EnsureRequiredColumn(tetel, "keszletvaltozas", typeof(decimal), 0m);
        tetel.Columns["keszletkorrekcio_tetel_id"]!.Unique = true;
        tetel.PrimaryKey = new[] { tetel.Columns["keszletkorrekcio_tetel_id"]! };

    }

    /// <summary>
    /// Adds the column if missing, fills nulls in live rows, and then sets the default and forbids
    /// nulls. Filling must come first, because forbidding nulls while a row still holds DBNull
    /// throws. An existing column keeps its type. Example: a table lacking afa_jelleg gets the
    /// column, every live row receives "", and later rows default to it.
    /// </summary>
    private static void EnsureRequiredColumn(DataTable table, string columnName, Type dataType, object defaultValue)
    {
        if (table == null)
        {
            return;
        }

        if (!table.Columns.Contains(columnName))
        {
            DataColumn column = table.Columns.Add(columnName, dataType);
            column.DefaultValue = defaultValue;
        }

        foreach (DataRow row in table.Rows)
        {
            // Deleted rows are skipped because their current values cannot be read or written.
            if (row.RowState != DataRowState.Deleted && row.IsNull(columnName))
            {
                row[columnName] = defaultValue;
            }
        }

        table.Columns[columnName]!.DefaultValue = defaultValue;
        table.Columns[columnName]!.AllowDBNull = false;
    }

    /// <summary>
    /// Adds a column of the given type when it is missing and marks it nullable either way. An
    /// existing column keeps its type, so any type difference is left for KeresKompatibilitasiHibat
    /// to report.
    /// </summary>
    private static void EnsureNullableColumn(DataTable table, string columnName, Type dataType)
    {
        if (table == null)
        {
            return;
        }

        var column = table.Columns.Contains(columnName)
            ? table.Columns[columnName]!
            : table.Columns.Add(columnName, dataType);
        // This also loosens an existing required column; the table methods that need the column
        // required tighten it again right after this call.
        column.AllowDBNull = true;
    }

    /// <summary>
    /// id_szamlalok is keyed by the unique, required id_tipus, and kovetkezo_id is required without
    /// a default. Columns that already exist are left untouched.
    /// </summary>
    private static void EnsureIdSzamlalokTable(DataSet database)
    {
        DataTable table;
        if (database.Tables.Contains("id_szamlalok"))
        {
            table = database.Tables["id_szamlalok"]!;
        }
        else
        {
            table = new DataTable("id_szamlalok");
            database.Tables.Add(table);
        }

        if (!table.Columns.Contains("id_tipus"))
        {
            var column = table.Columns.Add("id_tipus", typeof(string));
            column.AllowDBNull = false;
            column.Unique = true;
        }

        if (!table.Columns.Contains("kovetkezo_id"))
        {
            table.Columns.Add("kovetkezo_id", typeof(int)).AllowDBNull = false;
        }

        table.PrimaryKey = new[] { table.Columns["id_tipus"]! };
    }

    /// <summary>
    /// Adds the header columns shared by nyugtak and szamlak, using the given id column name, and
    /// makes that id the key. Defaults are set only on columns added here, while nulls in existing
    /// columns are filled row by row below, so a loaded column keeps its own default.
    /// </summary>
    private static void EnsureBizonylatFejlecAlapOszlopok(DataTable table, string idOszlopNev)
    {
        if (!table.Columns.Contains(idOszlopNev))
        {
            table.Columns.Add(idOszlopNev, typeof(int)).DefaultValue = 0;
        }
        if (!table.Columns.Contains("bizonylatszam"))
        {
            table.Columns.Add("bizonylatszam", typeof(string));
        }
        if (!table.Columns.Contains("datum"))
        {
            // DateTime.Now is read when the column is created, so the reference's datum default
            // differs on every build; this is why AzonosSemaAlapertek checks only its type.
            table.Columns.Add("datum", typeof(DateTime)).DefaultValue = DateTime.Now;
        }
        EnsureNullableColumn(table, "rogzitette_szemely_id", typeof(int));
        if (!table.Columns.Contains("netto_vegosszeg"))
        {
            table.Columns.Add("netto_vegosszeg", typeof(decimal)).DefaultValue = 0m;
        }
        if (!table.Columns.Contains("brutto_vegosszeg"))
        {
            table.Columns.Add("brutto_vegosszeg", typeof(decimal)).DefaultValue = 0m;
        }
        EnsureNullableColumn(table, "afa_vegosszeg", typeof(decimal));
        EnsureNullableColumn(table, "fizetendo_osszeg", typeof(decimal));
        EnsureNullableColumn(table, "szamitasi_szabaly_verzio", typeof(int));
        if (!table.Columns.Contains("elso_tranzakcio_id"))
        {
            table.Columns.Add("elso_tranzakcio_id", typeof(int)).DefaultValue = 0;
        }
        if (!table.Columns.Contains("utolso_tranzakcio_id"))
        {
            table.Columns.Add("utolso_tranzakcio_id", typeof(int)).DefaultValue = 0;
        }
        // bizonylat_forras becomes required, and LELTAR is filled into live rows that lack a
        // value.
        EnsureRequiredColumn(table, "bizonylat_forras", typeof(string), "LELTAR");

        // Nulls are filled before the columns are tightened below, because forbidding nulls on a
        // column that still holds them throws. A row with a null datum receives the time of
        // normalization.
        foreach (DataRow row in table.Rows)
        {
            if (row.RowState == DataRowState.Deleted)
            {
                continue;
            }
            // A row with a null id gets 0; because the id becomes the primary key, only one such
            // row can exist without the key assignment throwing.
            if (row.IsNull(idOszlopNev))
            {
                row[idOszlopNev] = 0;
            }
            if (row.IsNull("datum"))
            {
                row["datum"] = DateTime.Now;
            }
            if (row.IsNull("netto_vegosszeg"))
            {
                row["netto_vegosszeg"] = 0m;
            }
            if (row.IsNull("brutto_vegosszeg"))
            {
                row["brutto_vegosszeg"] = 0m;
            }
            if (row.IsNull("elso_tranzakcio_id"))
            {
                row["elso_tranzakcio_id"] = 0;
            }
            if (row.IsNull("utolso_tranzakcio_id"))
            {
                row["utolso_tranzakcio_id"] = 0;
            }
        }

        table.Columns[idOszlopNev]!.AllowDBNull = false;
        table.Columns["datum"]!.AllowDBNull = false;
        table.Columns["netto_vegosszeg"]!.AllowDBNull = false;
        table.Columns["brutto_vegosszeg"]!.AllowDBNull = false;
        table.Columns["elso_tranzakcio_id"]!.AllowDBNull = false;
        table.Columns["utolso_tranzakcio_id"]!.AllowDBNull = false;
        table.PrimaryKey = new[] { table.Columns[idOszlopNev]! };
    }
    /// <summary>
    /// fizetesi_mod and szallitolevel_id are both added as nullable, and fizetesi_mod gets an
    /// empty-string default only when it is newly created here.
    /// </summary>
    private static void EnsureBizonylatFejlecKapcsolatOszlopok(DataTable table)
    {
        if (!table.Columns.Contains("fizetesi_mod"))
        {
            table.Columns.Add("fizetesi_mod", typeof(string)).DefaultValue = "";
        }
        if (!table.Columns.Contains("szallitolevel_id"))
        {
            table.Columns.Add("szallitolevel_id", typeof(int));
        }
    }
    /// <summary>
    /// The state columns become required with ismeretlen as their fill value. nav_allapot is added
    /// only when szamla is true, so nyugtak has no such column.
    /// </summary>
    private static void EnsureBizonylatKimenetiAllapotOszlopok(DataTable table, bool szamla)
    {
        EnsureRequiredColumn(table, "dokumentum_allapot", typeof(string), "ismeretlen");
        EnsureRequiredColumn(table, "nyomtatasi_allapot", typeof(string), "ismeretlen");
        if (szamla)
        {
            EnsureRequiredColumn(table, "nav_allapot", typeof(string), "ismeretlen");
        }
    }
    /// <summary>
    /// korrekcio_teljes_brutto, korrekcio_korabban_fizetett and eredeti_bizonylat_id stay nullable,
    /// while korrekcio_tipus, korrekcio_sorszam and korrekcio_ok are required with empty or zero
    /// defaults.
    /// </summary>
    private static void EnsureBizonylatKorrekcioOszlopok(DataTable table)
    {
        EnsureNullableColumn(table, "korrekcio_teljes_brutto", typeof(decimal));
        EnsureNullableColumn(table, "korrekcio_korabban_fizetett", typeof(decimal));
        EnsureRequiredColumn(table, "korrekcio_tipus", typeof(string), "");
        EnsureNullableColumn(table, "eredeti_bizonylat_id", typeof(int));
        EnsureRequiredColumn(table, "korrekcio_sorszam", typeof(int), 0);
        EnsureRequiredColumn(table, "korrekcio_ok", typeof(string), "");
    }

    /// <summary>
    /// nyugtak is built from the shared header helpers with nyugta_id as key, plus nine nullable
    /// text columns formed from a prefix and the suffixes below, for example
    /// kibocsato_iranyitoszam.
    /// </summary>
    private static void EnsureNyugtakTable(DataSet database)
    {
        DataTable table;
        if (database.Tables.Contains("nyugtak"))
        {
            table = database.Tables["nyugtak"]!;
        }
        else
        {
            table = new DataTable("nyugtak");
            database.Tables.Add(table);
        }

        EnsureBizonylatFejlecAlapOszlopok(table, "nyugta_id");
        EnsureBizonylatFejlecKapcsolatOszlopok(table);
        EnsureBizonylatKimenetiAllapotOszlopok(table, false);
        EnsureBizonylatKorrekcioOszlopok(table);

        foreach (string suffix in new[] { "nev", "orszag", "iranyitoszam", "varos", "cim", "adoszam", "bankszamla", "telefon", "email" })
        {
            EnsureNullableColumn(table, "kibocsato_" + suffix, typeof(string));
        }
    }

    /// <summary>
    /// szamlak uses szamla_id as key. Besides the shared helpers it adds a nullable partner_id, a
    /// required szamla_kategoria filled with NORMAL, a required technikai_nav_rendezes_zarolt
    /// filled with false, and the columns of the two szamla-only helpers.
    /// </summary>
    private static void EnsureSzamlakTable(DataSet database)
    {
        DataTable table;
        if (database.Tables.Contains("szamlak"))
        {
            table = database.Tables["szamlak"]!;
        }
        else
        {
            table = new DataTable("szamlak");
            database.Tables.Add(table);
        }

        EnsureBizonylatFejlecAlapOszlopok(table, "szamla_id");
        // partner_id is left nullable, so a szamlak row without a partner is accepted.
        if (!table.Columns.Contains("partner_id"))
        {
            table.Columns.Add("partner_id", typeof(int)).AllowDBNull = true;
        }
        EnsureRequiredColumn(table, "szamla_kategoria", typeof(string), "NORMAL");
        EnsureRequiredColumn(table, "technikai_nav_rendezes_zarolt", typeof(bool), false);
        EnsureBizonylatFejlecKapcsolatOszlopok(table);
        EnsureBizonylatKimenetiAllapotOszlopok(table, true);
        EnsureBizonylatKorrekcioOszlopok(table);
        EnsureSzamlaPillanatkepOszlopok(table);
        EnsureSzamlaEmailKompatibilitasiOszlopok(table);
    }

    /// <summary>
    /// Every column added here is nullable: the kibocsato_ columns use the same names as in
    /// nyugtak, and the vevo_ columns are text except for the bool vevo_maganszemely.
    /// </summary>
    private static void EnsureSzamlaPillanatkepOszlopok(DataTable szamlak)
    {
        EnsureNullableColumn(szamlak, "teljesites_datum", typeof(DateTime));
        EnsureNullableColumn(szamlak, "fizetesi_hatarido", typeof(DateTime));
        EnsureNullableColumn(szamlak, "pillanatkep_rogzitve", typeof(DateTime));
        EnsureNullableColumn(szamlak, "pillanatkep_forras", typeof(string));
        EnsureNullableColumn(szamlak, "kibocsato_nev", typeof(string));
        EnsureNullableColumn(szamlak, "kibocsato_orszag", typeof(string));
        EnsureNullableColumn(szamlak, "kibocsato_iranyitoszam", typeof(string));
        EnsureNullableColumn(szamlak, "kibocsato_varos", typeof(string));
        EnsureNullableColumn(szamlak, "kibocsato_cim", typeof(string));
        EnsureNullableColumn(szamlak, "kibocsato_adoszam", typeof(string));
        EnsureNullableColumn(szamlak, "kibocsato_bankszamla", typeof(string));
        EnsureNullableColumn(szamlak, "kibocsato_telefon", typeof(string));
        EnsureNullableColumn(szamlak, "kibocsato_email", typeof(string));
        EnsureNullableColumn(szamlak, "vevo_nev", typeof(string));
        EnsureNullableColumn(szamlak, "vevo_maganszemely", typeof(bool));
        EnsureNullableColumn(szamlak, "vevo_adoszam", typeof(string));
        EnsureNullableColumn(szamlak, "vevo_afa_csoport_adoszam", typeof(string));
        EnsureNullableColumn(szamlak, "vevo_eu_adoszam", typeof(string));
        EnsureNullableColumn(szamlak, "vevo_orszag", typeof(string));
        EnsureNullableColumn(szamlak, "vevo_iranyitoszam", typeof(string));
        EnsureNullableColumn(szamlak, "vevo_varos", typeof(string));
        EnsureNullableColumn(szamlak, "vevo_cim", typeof(string));
        EnsureNullableColumn(szamlak, "vevo_email", typeof(string));
    }

    /// <summary>
    /// email_allapot is required and filled with nem_kuldott for live rows that lack it, while
    /// email_cim, email_kuldve and email_hiba stay nullable.
    /// </summary>
    private static void EnsureSzamlaEmailKompatibilitasiOszlopok(DataTable szamlak)
    {
        EnsureRequiredColumn(szamlak, "email_allapot", typeof(string), "nem_kuldott");
        EnsureNullableColumn(szamlak, "email_cim", typeof(string));
        EnsureNullableColumn(szamlak, "email_kuldve", typeof(DateTime));
        EnsureNullableColumn(szamlak, "email_hiba", typeof(string));
    }

    /// <summary>
    /// nav_tranzakciok is keyed by nav_tranzakcio_id. Nearly every column is required with an empty
    /// or neutral fill value, for example kornyezet TESZT and allapot ismeretlen, while the three
    /// bekuldes_keres_ columns, including the byte-array one, stay nullable.
    /// </summary>
    private static void EnsureNavTranzakciokTable(DataSet database)
    {
        if (database == null)
        {
            return;
        }
        DataTable? tranzakció = database.Tables["nav_tranzakciok"];
        if (tranzakció == null)
        {
            tranzakció = new DataTable("nav_tranzakciok");
            database.Tables.Add(tranzakció);
        }

        EnsureRequiredColumn(tranzakció, "nav_tranzakcio_id", typeof(int), 0);
        EnsureRequiredColumn(tranzakció, "szamla_id", typeof(int), 0);
        EnsureRequiredColumn(tranzakció, "transaction_id", typeof(string), "");
        EnsureRequiredColumn(tranzakció, "request_id", typeof(string), "");
        EnsureRequiredColumn(tranzakció, "technical_user", typeof(string), "");
        EnsureRequiredColumn(tranzakció, "kornyezet", typeof(string), "TESZT");
        EnsureRequiredColumn(tranzakció, "muvelet", typeof(string), "");
        EnsureRequiredColumn(tranzakció, "letrehozva", typeof(DateTime), DateTime.MinValue);
        EnsureRequiredColumn(tranzakció, "frissitve", typeof(DateTime), DateTime.MinValue);
        EnsureRequiredColumn(tranzakció, "allapot", typeof(string), "ismeretlen");
        EnsureRequiredColumn(tranzakció, "validacios_uzenetek", typeof(string), "");
        EnsureRequiredColumn(tranzakció, "bekuldes_valasz_xml", typeof(string), "");
        EnsureNullableColumn(tranzakció, "bekuldes_keres_utf8", typeof(byte[]));
        EnsureNullableColumn(tranzakció, "bekuldes_keres_sha256", typeof(string));
        EnsureNullableColumn(tranzakció, "bekuldes_keres_rogzitve", typeof(DateTime));
        EnsureRequiredColumn(tranzakció, "statusz_valasz_xml", typeof(string), "");
        EnsureRequiredColumn(tranzakció, "technikai_hiba", typeof(string), "");

        tranzakció.Columns["nav_tranzakcio_id"]!.Unique = true;
        tranzakció.PrimaryKey = [tranzakció.Columns["nav_tranzakcio_id"]!];
    }

    /// <summary>
    /// bevetelezesek is keyed by bevetelezes_id. The dates are filled with DateTime.MinValue and
    /// the two bool flags with false in live rows lacking them, while the amounts, ids and JSON
    /// text columns stay nullable.
    /// </summary>
    private static void EnsureBevetelezesekTable(DataSet database)
    {
        if (database == null)
        {
            return;
        }

        DataTable bevetelezések = database.Tables["bevetelezesek"];
        if (bevetelezések == null)
        {
            bevetelezések = new DataTable("bevetelezesek");
            database.Tables.Add(bevetelezések);
        }

        EnsureRequiredColumn(bevetelezések, "bevetelezes_id", typeof(int), 0);
        EnsureNullableStringColumn(bevetelezések, "bizonylatszam");
        EnsureNullableColumn(bevetelezések, "rogzitette_szemely_id", typeof(int));
        EnsureNullableColumn(bevetelezések, "beszallito_id", typeof(int));
        EnsureNullableColumn(bevetelezések, "szamla_szam", typeof(string));
        EnsureRequiredColumn(bevetelezések, "aru_beerkezese", typeof(DateTime), DateTime.MinValue);
        EnsureRequiredColumn(bevetelezések, "szamla_kelte", typeof(DateTime), DateTime.MinValue);
        EnsureRequiredColumn(bevetelezések, "megjegyzes", typeof(string), "");
        EnsureRequiredColumn(bevetelezések, "letrehozva", typeof(DateTime), DateTime.MinValue);
        EnsureRequiredColumn(bevetelezések, "modositva", typeof(DateTime), DateTime.MinValue);
        EnsureRequiredColumn(bevetelezések, "lezart", typeof(bool), false);
        EnsureNullableColumn(bevetelezések, "lezarva", typeof(DateTime));
        EnsureRequiredColumn(bevetelezések, "ervenytelenitve", typeof(bool), false);
        EnsureNullableColumn(bevetelezések, "ervenytelenitve_ideje", typeof(DateTime));
        EnsureNullableStringColumn(bevetelezések, "ervenytelenitve_oka");
        EnsureNullableStringColumn(bevetelezések, "excel_import_allapot_json");
        // Each name listed by BevetelezesJarulekosKoltsegKezelo.Oszlopok becomes a nullable
        // decimal column, so changing that list also changes this table's reference schema.
        foreach (string oszlop in BevetelezesJarulekosKoltsegKezelo.Oszlopok)
        {
            EnsureNullableColumn(bevetelezések, oszlop, typeof(decimal));
        }
        EnsureNullableStringColumn(bevetelezések, "nav_eloleg_levonasok_json");
        EnsureNullableColumn(bevetelezések, "szamla_szerinti_netto_vegosszeg", typeof(decimal));
        EnsureNullableColumn(bevetelezések, "szamla_szerinti_brutto_vegosszeg", typeof(decimal));
        EnsureNullableColumn(bevetelezések, "netto_vegosszeg", typeof(decimal));
        EnsureNullableColumn(bevetelezések, "afa_vegosszeg", typeof(decimal));
        EnsureNullableColumn(bevetelezések, "brutto_vegosszeg", typeof(decimal));
        EnsureNullableColumn(bevetelezések, "szamitasi_szabaly_verzio", typeof(int));
        bevetelezések.Columns["bevetelezes_id"]!.Unique = true;
        bevetelezések.PrimaryKey = [bevetelezések.Columns["bevetelezes_id"]!];

    }

    /// <summary>
    /// bevetelezes_tetelek is keyed by bevetelezes_tetel_id. The ids, termek_nev and afa_jelleg are
    /// required, while quantity, prices and afa are nullable decimals; two helpers of other classes
    /// run before the key is set.
    /// </summary>
    private static void EnsureBevetelezesTetelekTable(DataSet database)
    {
        if (database == null)
        {
            return;
        }

        DataTable tételek = database.Tables["bevetelezes_tetelek"];
        if (tételek == null)
        {
            tételek = new DataTable("bevetelezes_tetelek");
            database.Tables.Add(tételek);
        }

        EnsureRequiredColumn(tételek, "bevetelezes_tetel_id", typeof(int), 0);
        EnsureRequiredColumn(tételek, "bevetelezes_id", typeof(int), 0);
        EnsureRequiredColumn(tételek, "termek_id", typeof(int), 0);
        EnsureRequiredColumn(tételek, "termek_nev", typeof(string), "");
        EnsureNullableColumn(tételek, "mennyiseg", typeof(decimal));
        EnsureNullableColumn(tételek, "netto_beszerzesi_egysegar", typeof(decimal));
        EnsureNullableColumn(tételek, "afa", typeof(decimal));
        EnsureRequiredColumn(tételek, "afa_jelleg", typeof(string), "");
        EnsureNullableColumn(tételek, "korabbi_netto_beszerzesi_egysegar", typeof(decimal));
        EnsureNullableColumn(tételek, "regi_brutto_eladasi_egysegar", typeof(decimal));
        EnsureNullableColumn(tételek, "uj_brutto_eladasi_egysegar", typeof(decimal));
        BevetelezesCsomagAdatok.BiztositOszlopokat(tételek);
        BevetelezesNavForras.BiztositOszlop(tételek);
        tételek.Columns["bevetelezes_tetel_id"]!.Unique = true;
        tételek.PrimaryKey = [tételek.Columns["bevetelezes_tetel_id"]!];
    }

    /// <summary>
    /// szallitolevelek is keyed by szallitolevel_id. Unlike EnsureRequiredColumn, the required
    /// columns added inline here get no default and no row fill, so rows must supply
    /// szallitolevel_id, partner_id and letrehozva themselves.
    /// </summary>
    private static void EnsureSzallitolevelekTable(DataSet database)
    {
        DataTable szallitolevelek;
        if (database.Tables.Contains("szallitolevelek"))
        {
            szallitolevelek = database.Tables["szallitolevelek"]!;
        }
        else
        {
            szallitolevelek = new DataTable("szallitolevelek");
            database.Tables.Add(szallitolevelek);
        }

        if (!szallitolevelek.Columns.Contains("szallitolevel_id"))
        {
            var column = szallitolevelek.Columns.Add("szallitolevel_id", typeof(int));
            column.AllowDBNull = false;
            column.Unique = true;
        }
        if (!szallitolevelek.Columns.Contains("partner_id"))
        {
            szallitolevelek.Columns.Add("partner_id", typeof(int)).AllowDBNull = false;
        }
        if (!szallitolevelek.Columns.Contains("letrehozva"))
        {
            szallitolevelek.Columns.Add("letrehozva", typeof(DateTime)).AllowDBNull = false;
        }
        if (!szallitolevelek.Columns.Contains("bizonylatszam"))
        {
            szallitolevelek.Columns.Add("bizonylatszam", typeof(string));
        }
        EnsureNullableColumn(szallitolevelek, "rogzitette_szemely_id", typeof(int));
        if (!szallitolevelek.Columns.Contains("megjegyzes"))
        {
            szallitolevelek.Columns.Add("megjegyzes", typeof(string));
        }
        // lezart goes through EnsureBoolColumn, so live rows without a value become false and the
        // column becomes non-nullable.
        EnsureBoolColumn(szallitolevelek, "lezart", false);
        EnsureNullableColumn(szallitolevelek, "osszevonas_elozmeny_json", typeof(string));
        if (!szallitolevelek.Columns.Contains("lezarva"))
        {
            szallitolevelek.Columns.Add("lezarva", typeof(DateTime)).AllowDBNull = true;
        }
        if (!szallitolevelek.Columns.Contains("nyugta_id"))
        {
            szallitolevelek.Columns.Add("nyugta_id", typeof(int)).AllowDBNull = true;
        }
        if (!szallitolevelek.Columns.Contains("szamla_id"))
        {
            szallitolevelek.Columns.Add("szamla_id", typeof(int)).AllowDBNull = true;
        }
        EnsureNullableColumn(szallitolevelek, "altalanos_kedvezmeny_szazalek", typeof(decimal));
        EnsureNullableColumn(szallitolevelek, "netto_vegosszeg", typeof(decimal));
        EnsureNullableColumn(szallitolevelek, "afa_vegosszeg", typeof(decimal));
        EnsureNullableColumn(szallitolevelek, "brutto_vegosszeg", typeof(decimal));
        EnsureNullableColumn(szallitolevelek, "szamitasi_szabaly_verzio", typeof(int));
        szallitolevelek.PrimaryKey = [szallitolevelek.Columns["szallitolevel_id"]!];
    }

    /// <summary>
    /// tranzakciok is keyed by tranzakcio_id. As in szallitolevelek, the required columns added
    /// inline have no default, so each row must set kapcsolt_tipus, kapcsolt_id, idopont, termek_id
    /// and keszletvaltozas; of the columns defined here, only afa_jelleg and the two bools are
    /// backfilled.
    /// </summary>
    private static void EnsureTranzakciokTable(DataSet database)
    {
        DataTable tr;
        if (database.Tables.Contains("tranzakciok"))
        {
            tr = database.Tables["tranzakciok"]!;
        }
        else
        {
            tr = new DataTable("tranzakciok");
            database.Tables.Add(tr);
        }
        if (!tr.Columns.Contains("tranzakcio_id"))
        {
            var column = tr.Columns.Add("tranzakcio_id", typeof(int));
            column.AllowDBNull = false;
            column.Unique = true;
        }

        if (!tr.Columns.Contains("kapcsolt_tipus"))
        {
            tr.Columns.Add("kapcsolt_tipus", typeof(string)).AllowDBNull = false;
        }

        if (!tr.Columns.Contains("kapcsolt_id"))
        {
            tr.Columns.Add("kapcsolt_id", typeof(int)).AllowDBNull = false;
        }

        if (!tr.Columns.Contains("idopont"))
        {
            tr.Columns.Add("idopont", typeof(DateTime)).AllowDBNull = false;
        }

        if (!tr.Columns.Contains("termek_id"))
        {
            tr.Columns.Add("termek_id", typeof(int)).AllowDBNull = false;
        }

        if (!tr.Columns.Contains("termek_nev"))
        {
            tr.Columns.Add("termek_nev", typeof(string));
        }

        if (!tr.Columns.Contains("keszletvaltozas"))
        {
            tr.Columns.Add("keszletvaltozas", typeof(decimal)).AllowDBNull = false;
        }

        if (!tr.Columns.Contains("mennyiseg"))
        {
            tr.Columns.Add("mennyiseg", typeof(decimal)).AllowDBNull = true;
        }

        if (!tr.Columns.Contains("me"))
        {
            tr.Columns.Add("me", typeof(string));
        }

        if (!tr.Columns.Contains("afa"))
        {
            tr.Columns.Add("afa", typeof(decimal));
        }
        EnsureRequiredColumn(tr, "afa_jelleg", typeof(string), "");

        if (!tr.Columns.Contains("netto_egysegar"))
        {
            tr.Columns.Add("netto_egysegar", typeof(decimal));
        }

        if (!tr.Columns.Contains("netto_beszerzesi_egysegar"))
        {
            tr.Columns.Add("netto_beszerzesi_egysegar", typeof(decimal));
        }

        if (!tr.Columns.Contains("bizonylat_sor_id"))
        {
            tr.Columns.Add("bizonylat_sor_id", typeof(int));
        }

        if (!tr.Columns.Contains("brutto_egysegar"))
        {
            tr.Columns.Add("brutto_egysegar", typeof(decimal));
        }

        if (!tr.Columns.Contains("megjegyzes"))
        {
            tr.Columns.Add("megjegyzes", typeof(string));
        }

        if (!tr.Columns.Contains("elviteli_rendezes"))
        {
            tr.Columns.Add("elviteli_rendezes", typeof(string));
        }

        EnsureNullableColumn(tr, "eredeti_brutto_egysegar", typeof(decimal));
        EnsureBoolColumn(tr, "kedvezmeny_egyedi", false);
        EnsureNullableColumn(tr, "fizetett_osszeg", typeof(decimal));
        EnsureBoolColumn(tr, "arkulonbozet", false);
        // The same helper is called for bevetelezes_tetelek, so whatever it ensures applies to
        // both tables.
        BevetelezesCsomagAdatok.BiztositOszlopokat(tr);

        tr.PrimaryKey = [tr.Columns["tranzakcio_id"]!];
    }

    /// <summary>
    /// importalt_tranzakciok has four required columns and is keyed by importalt_tranzakcio_id;
    /// idopont is filled with DateTime.MinValue and forras_sor with 0 in live rows that lack them.
    /// </summary>
    private static void EnsureImportaltTranzakciokTable(DataSet database)
    {
        DataTable? tableImp = database.Tables["importalt_tranzakciok"];
        if (tableImp == null)
        {
            tableImp = new DataTable("importalt_tranzakciok");
            database.Tables.Add(tableImp);
        }

        EnsureRequiredColumn(tableImp, "importalt_tranzakcio_id", typeof(int), 0);
        EnsureRequiredColumn(tableImp, "termek_id", typeof(int), 0);
        EnsureRequiredColumn(tableImp, "idopont", typeof(DateTime), DateTime.MinValue);
        EnsureRequiredColumn(tableImp, "forras_sor", typeof(int), 0);
        tableImp.Columns["importalt_tranzakcio_id"]!.Unique = true;
        tableImp.PrimaryKey = [tableImp.Columns["importalt_tranzakcio_id"]!];
    }

    /// <summary>
    /// Bool counterpart of EnsureRequiredColumn: a missing column is created through
    /// CreateBoolColumn, live rows holding null get the default, and only then are nulls forbidden;
    /// an existing column has its default reset as well.
    /// </summary>
    private static void EnsureBoolColumn(DataTable table, string columnName, bool defaultValue)
    {
        if (table == null)
        {
            return;
        }

        if (!table.Columns.Contains(columnName))
        {
            var column = CreateBoolColumn(columnName, defaultValue);
            table.Columns.Add(column);
        }

        foreach (DataRow row in table.Rows)
        {
            if (row.RowState == DataRowState.Deleted)
            {
                continue;
            }

            if (row.IsNull(columnName))
            {
                row[columnName] = defaultValue;
            }
        }

        table.Columns[columnName]!.DefaultValue = defaultValue;
        table.Columns[columnName]!.AllowDBNull = false;
    }


    /// <summary>
    /// Reapplies the primary keys of leltar, partnerek and termek_cikkszamok when those tables and
    /// key columns exist, and does nothing otherwise; it creates no tables or columns. Setting a
    /// key throws if the column holds duplicates or nulls.
    /// </summary>
    public static void EnsureDatabasePrimaryKey(DataSet? database)
    {
        if (database?.Tables["leltar"] is { } leltár && leltár.Columns.Contains("azonosito"))
        {
            leltár.PrimaryKey = [leltár.Columns["azonosito"]!];
        }

        if (database?.Tables["partnerek"] is { } partnerek && partnerek.Columns.Contains("sorszam"))
        {
            partnerek.PrimaryKey = [partnerek.Columns["sorszam"]!];
        }
        if (database?.Tables["termek_cikkszamok"] is { } cikkszamok
            && cikkszamok.Columns.Contains("termek_cikkszam_id"))
        {
            cikkszamok.PrimaryKey = [cikkszamok.Columns["termek_cikkszam_id"]!];
        }
    }
}
