/*
 * Reads stored daily stock-value rows out of a DataSet table, checks each live row and turns its
 * text codes into enums. MasolRendezesNelkul does the reading and checking in table order, and
 * Olvas only sorts that result by day. Any malformed row aborts the whole read with
 * InvalidDataException; it is not skipped.
 */
using System.Data;
using System.IO;

namespace LELTAR.Shared;

/// <summary>
/// A napi készletérték-sorok beolvasása a DataSet táblájából.
/// </summary>
public static class NapiKeszletertekSorKezelo
{
    public const string TablaNev = "napi_keszletertek";

    /// <summary>A tárolt sorok, kivágás nélkül, <c>nap</c> szerint növekvően rendezve.</summary>
    public static IReadOnlyList<NapiKeszletertekSor> Olvas(DataSet adatbazis)
        => MasolRendezesNelkul(adatbazis).OrderBy(sor => sor.Nap).ToArray().AsReadOnly();

    /// <summary>
    /// A tárolt sorok rendezés nélkül, a táblabeli sorrendben.
    /// </summary>
    public static IReadOnlyList<NapiKeszletertekSor> MasolRendezesNelkul(DataSet adatbazis)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);

        DataTable? tabla = adatbazis.Tables[TablaNev];
        if (tabla is null)
        {
            throw new InvalidDataException("Hiányzik a napi készletérték táblája.");
        }

        List<NapiKeszletertekSor> sorok = [];
        foreach (DataRow sor in tabla.Rows)
        {
            // Deleted rows are skipped because reading a field of a deleted DataRow through its
            // current version throws.
            if (sor.RowState == DataRowState.Deleted)
            {
                continue;
            }
            DateTime nap = sor.Field<DateTime>("nap");
            DateTime forrasnap = sor.Field<DateTime>("forras_nap");
            // Both values must be midnight dates, so a day of 2024-03-05 08:00 is rejected.
            if (nap != nap.Date || forrasnap != forrasnap.Date)
            {
                throw new InvalidDataException("A napi készletérték napja és forrásnapja csak dátum lehet.");
            }

            NapiKeszletertekEredet eredet = OlvasEredetet(sor.Field<string>("eredet"));
            // A carried-forward row must come from a strictly earlier source day, and every other
            // origin from the same day. Day 03-05 with source 03-04 passes as Tovabbvitt but fails
            // as Napi.
            if (eredet == NapiKeszletertekEredet.Tovabbvitt
                ? forrasnap >= nap
                : forrasnap != nap)
            {
                throw new InvalidDataException("A napi készletérték eredete és forrásnapja ellentmondásos.");
            }

            // The decimal and DateTime columns read with non-nullable types throw on DBNull. The
            // two nullable fields and the remark may be null.
            sorok.Add(new NapiKeszletertekSor(
                nap,
                sor.Field<decimal?>("netto_ertek"),
                sor.Field<decimal>("ismert_netto_ertek"),
                sor.Field<int?>("nem_ertekelheto_termekek_szama"),
                OlvasAdatallapotot(sor.Field<string>("adatallapot")),
                sor.Field<string>("adatallapot_megjegyzes"),
                eredet,
                forrasnap,
                sor.Field<DateTime>("forrasallapot_ekkor"),
                sor.Field<DateTime>("szamitva_ekkor")));
        }

        return sorok.ToArray().AsReadOnly();
    }

    /// <summary>
    /// Null or any unrecognised code throws, so a new stored code needs a case here.
    /// </summary>
    private static NapiKeszletertekEredet OlvasEredetet(string? szoveg)
        => szoveg switch
        {
            "torteneti" => NapiKeszletertekEredet.Torteneti,
            "napi" => NapiKeszletertekEredet.Napi,
            "tovabbvitt" => NapiKeszletertekEredet.Tovabbvitt,
            _ => throw new InvalidDataException("Ismeretlen tárolt napi készletérték-eredet: " + szoveg),
        };

    private static NapiKeszletertekAdatallapot OlvasAdatallapotot(string? szoveg)
        => szoveg switch
        {
            "teljes" => NapiKeszletertekAdatallapot.Teljes,
            "reszleges" => NapiKeszletertekAdatallapot.Reszleges,
            "forraslefedettseg_ismeretlen" => NapiKeszletertekAdatallapot.ForraslefedettsegIsmeretlen,
            _ => throw new InvalidDataException("Ismeretlen tárolt napi készletérték-adatállapot: " + szoveg),
        };
}
