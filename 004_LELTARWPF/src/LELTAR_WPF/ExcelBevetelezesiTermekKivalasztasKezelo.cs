/*
 * Ensures that a product row of the leltar table is both active and stock-managed. If both flags
 * already hold, it returns false without saving. Otherwise it sets both flags, updates the row's
 * leltarozando state and calls the save callback. If any of these steps throws, the row is
 * restored from a snapshot and the exception is rethrown.
 */
using System.Data;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal static class ExcelBevetelezesiTermekKivalasztasKezelo
{
	internal static bool BiztositBevetelezhetoAllapotot(DataSet adatbazis, DataRow termek, Action adatbazisMentese)
	{
		ArgumentNullException.ThrowIfNull(adatbazis);
		ArgumentNullException.ThrowIfNull(termek);
		ArgumentNullException.ThrowIfNull(adatbazisMentese);
		AdatbazisSemaKezelo.NormalizeDatabaseSchema(adatbazis);
		DataTable leltar = adatbazis.Tables["leltar"];
		// The schema is normalized first, and then the row must still belong to the current leltar
		// table and be neither deleted nor detached.
		if (leltar == null || !ReferenceEquals(termek.Table, leltar) ||
			termek.RowState == DataRowState.Deleted || termek.RowState == DataRowState.Detached)
		{
			throw new InvalidOperationException("A kiválasztott termék már nem található a terméktörzsben.");
		}
		bool aktiv = KeszletKorrekcioKezelo.TermekBoolErteke(termek, "aktiv", true);
		bool keszletkezelt = TermekKeszletkezelesKezelo.Keszletkezelt(termek);
		if (aktiv && keszletkezelt)
		{
			return false;
		}
		DataRowAllapotPillanatkep pillanatkep = DataRowAllapotKezelo.Rogzit(termek);
		try
		{
			termek["aktiv"] = true;
			termek["keszletkezelt"] = true;
			KeszletKorrekcioKezelo.FrissitLeltarozandoAllapotot(adatbazis, termek);
			adatbazisMentese();
		}
		catch
		{
			DataRowAllapotKezelo.Visszaallit(pillanatkep);
			throw;
		}
		return true;
	}
}
