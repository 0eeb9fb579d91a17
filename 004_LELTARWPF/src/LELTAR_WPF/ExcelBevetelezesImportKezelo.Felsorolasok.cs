/*
 * Adds two private enums to ExcelBevetelezesImportKezelo, with implicit values counting up from
 * zero.
 */
namespace LELTAR_WPF;

internal static partial class ExcelBevetelezesImportKezelo
{
	private enum CikkszamTalalatTipus
	{
		PontosBejovoCikkszam,
		TorzsCikkszamABejovoCikkszamban,
	}

	private enum NevMeretEgyezes
	{
		NemOsszehasonlithato,
		Eltero,
		Elsodleges,
		Teljes,
	}
}
