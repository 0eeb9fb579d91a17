/*
 * Overwrites leltar.netto with the net unit purchase price from each product's most recent
 * qualifying receipt. The WHERE EXISTS guard leaves products without such a receipt unchanged.
 */
using Microsoft.Data.Sqlite;

namespace LELTAR.Shared;

// A leltár nettó beszerzési árának helyreállítása a legutóbbi lezárt bevételezések alapján.
public sealed class AdatbazisMigracio_31_32_BeszerzesiArCacheHelyreallitas : IAdatbazisMigracio
{
    public int ForrasVerzio => 31;
    public int CelVerzio => 32;

    public void Vegrehajt(SqliteConnection kapcsolat, SqliteTransaction tranzakcio)
    {
        using SqliteCommand parancs = kapcsolat.CreateCommand();
        parancs.Transaction = tranzakcio;
        // nettositett groups transaction rows by product, receipt and price. It keeps closed,
        // non-voided receipts whose stock change sums positive. Its time is the arrival date, or
        // the latest transaction time when that date is null, empty or starts with 0001-01-01.
        // rangsorolt ranks each product's groups newest first, with ties going to the higher
        // transaction id, and rn = 1 supplies the price.
        parancs.CommandText = @"
WITH nettositett AS (
	SELECT
		t.""termek_id"",
		t.""kapcsolt_id"",
		t.""netto_beszerzesi_egysegar"" AS ""netto"",
		CASE
			WHEN b.""aru_beerkezese"" IS NULL OR b.""aru_beerkezese"" = '' OR b.""aru_beerkezese"" LIKE '0001-01-01%' THEN MAX(t.""idopont"")
			ELSE b.""aru_beerkezese""
		END AS ""hatas_idopontja"",
		MAX(t.""tranzakcio_id"") AS ""sorrend""
	FROM ""tranzakciok"" t
	INNER JOIN ""bevetelezesek"" b ON b.""bevetelezes_id"" = t.""kapcsolt_id""
	WHERE
		LOWER(t.""kapcsolt_tipus"") = 'bevetelezes' AND
		b.""lezart"" = 1 AND
		COALESCE(b.""ervenytelenitve"", 0) = 0 AND
		t.""netto_beszerzesi_egysegar"" IS NOT NULL
	GROUP BY t.""termek_id"", t.""kapcsolt_id"", t.""netto_beszerzesi_egysegar""
	HAVING SUM(t.""keszletvaltozas"") > 0
),
rangsorolt AS (
	SELECT
		""termek_id"",
		""netto"",
		ROW_NUMBER() OVER (PARTITION BY ""termek_id"" ORDER BY ""hatas_idopontja"" DESC, ""sorrend"" DESC) AS ""rn""
	FROM nettositett
)
UPDATE ""leltar""
SET ""netto"" = (
	SELECT r.""netto""
	FROM rangsorolt r
	WHERE r.""termek_id"" = ""leltar"".""azonosito"" AND r.""rn"" = 1
)
WHERE EXISTS (
	SELECT 1
	FROM rangsorolt r
	WHERE r.""termek_id"" = ""leltar"".""azonosito"" AND r.""rn"" = 1
);";
        _ = parancs.ExecuteNonQuery();
    }
}
