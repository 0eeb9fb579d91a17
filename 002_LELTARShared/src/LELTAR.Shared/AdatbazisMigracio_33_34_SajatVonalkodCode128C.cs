/*
 * Converts existing own barcodes to Code128 Set C through a DataSet loaded by the 25→26
 * migration's loader. SajatVonalkodKezelo converts the data, the changed own codes are written
 * back, new external codes are appended, and BiztositEgyediIndexet runs last. The vonalkod row
 * count is taken before the conversion because MentUjKulsoKodokat inserts only the rows from that
 * index onward.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// A meglévő saját vonalkódok Code128 Set C képpé alakítása.
public sealed class AdatbazisMigracio_33_34_SajatVonalkodCode128C : IAdatbazisMigracio
{
    public int ForrasVerzio => 33;
    public int CelVerzio => 34;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        var azonositoAdatok = AdatbazisMigracio_25_26_SajatVonalkod.BetoltAzonositoAdatokat(
            kapcsolat,
            tranzakcio);
        var regiKulsoKodSzamok = azonositoAdatok.Tables["vonalkod"].Rows.Count;
        SajatVonalkodKezelo.AtallitCode128CKodokra(azonositoAdatok);
        AdatbazisMigracio_25_26_SajatVonalkod.FrissitSajatKodokat(kapcsolat, tranzakcio, azonositoAdatok);
        MentUjKulsoKodokat(kapcsolat, tranzakcio, azonositoAdatok.Tables["vonalkod"], regiKulsoKodSzamok);
        SajatVonalkodKezelo.BiztositEgyediIndexet(kapcsolat, tranzakcio);
    }

    // Az átalakítás során keletkezett új külső kódok mentése a vonalkod táblába.
    private static void MentUjKulsoKodokat(
        SqliteConnection kapcsolat,
        SqliteTransaction tranzakcio,
        DataTable kulsoKodok,
        int regiDarab)
    {
        // An unchanged row count means the conversion added no external codes, so nothing is
        // inserted.
        if (kulsoKodok.Rows.Count == regiDarab)
        {
            return;
        }

        using var maxParancs = kapcsolat.CreateCommand();
        maxParancs.Transaction = tranzakcio;
        // COALESCE yields -1 for an empty table, so the first pre-increment gives 0. With an
        // existing maximum of 41, the new rows get 42, 43 and so on.
        maxParancs.CommandText = "SELECT COALESCE(MAX(\"__leltar_sorrend\"), -1) FROM \"vonalkod\";";
        var kovetkezoSorrend = System.Convert.ToInt64(maxParancs.ExecuteScalar());
        using var parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        parancs.CommandText =
            "INSERT INTO \"vonalkod\" (\"__leltar_sorrend\", \"kod\", \"sorsz\") " +
            "VALUES ($sorrend, $kod, $termek_id);";
        var sorrendParameter = parancs.Parameters.Add("$sorrend", SqliteType.Integer);
        var kodParameter = parancs.Parameters.Add("$kod", SqliteType.Text);
        var termekIdParameter = parancs.Parameters.Add("$termek_id", SqliteType.Integer);
        // The command is prepared once, and only the parameter values change per row in the loop.
        parancs.Prepare();
        for (var index = regiDarab; index < kulsoKodok.Rows.Count; index++)
        {
            var sor = kulsoKodok.Rows[index];
            // checked makes an overflow past long.MaxValue throw instead of wrapping to a negative
            // key.
            sorrendParameter.Value = checked(++kovetkezoSorrend);
            kodParameter.Value = sor["kod"];
            termekIdParameter.Value = sor["sorsz"];
            parancs.ExecuteNonQuery();
        }
    }
}
