/*
 * Moves one imported Excel row into the Szallitas, Csomagolas or Egyeb cost slot of a worksheet's
 * data and removes the row from the import state. If the target slot already has a net amount, it
 * calls foglaltSorTorlese, rechecks the worksheet and only removes the row. Otherwise it reads
 * quantity, net price and VAT from the row or its edit buffer, then builds, validates and totals
 * the new costs. It stores them before removing the row and restores the old costs if the removal
 * fails. The local Athelyezheto check runs on entry and again after the callback.
 */
using LELTAR.Shared;

namespace LELTAR_WPF;

internal static class ExcelBevetelezesJarulekosAtvitel
{
	internal static bool Atvisz(BevetelezesiMunkalapAdatok adatok, ExcelBevetelezesSorModel sor,
		ExcelJarulekosCel cel, Func<bool> foglaltSorTorlese, out string hiba)
	{
		hiba = string.Empty;
		// Captured once so that Athelyezheto can use ReferenceEquals to detect a replaced import
		// state.
		ExcelBevetelezesImportAllapot import = adatok?.ExcelImportAllapot;
		if (!Athelyezheto()) { hiba = "Ez az Excel-sor jelenleg nem helyezhető át."; return false; }
		BevetelezesJarulekosKoltsegek jelenlegi = adatok.JarulekosKoltsegek;
		// Any value other than Szallitas or Csomagolas selects Egyeb; Athelyezheto has already
		// rejected undefined values.
		BevetelezesJarulekosKoltseg jelenlegiCelResz =
			cel == ExcelJarulekosCel.Szallitas ? jelenlegi.Szallitas :
			cel == ExcelJarulekosCel.Csomagolas ? jelenlegi.Csomagolas : jelenlegi.Egyeb;
		if (jelenlegiCelResz.NettoOsszeg.HasValue)
		{
			// A missing callback, or one returning false, gives false with hiba left empty.
			if (foglaltSorTorlese == null || !foglaltSorTorlese()) return false;
			// The callback may have changed the worksheet, so the row is checked again and the
			// costs must still equal the snapshot taken before the call.
			if (!Athelyezheto() || !Equals(jelenlegi, adatok.JarulekosKoltsegek))
			{
				hiba = "A munkalap közben megváltozott; a sor megmaradt.";
				return false;
			}
			return import.KiveszSort(sor);
		}
		if (!string.IsNullOrEmpty(adatok.JarulekosKoltsegBeviteliHiba))
		{
			hiba = adatok.JarulekosKoltsegBeviteliHiba;
			return false;
		}
		string[] puffer = sor.SzerkesztesiPuffer;
		// Only indices 0, 1 and 3 are read, so a shorter buffer cannot be used.
		if (puffer != null && puffer.Length < 4) { hiba = "A sor félbehagyott szerkesztése nem olvasható."; return false; }
		string mennyisegSzoveg = puffer == null ? sor.Mennyiseg : puffer[0];
		string nettoAraSzoveg = puffer == null ? sor.NettoBeszerzesiAr : puffer[1];
		string afaSzoveg = puffer == null ? sor.Afa : puffer[3];
		// Quantity must be positive, while a net price of zero is accepted.
		if (!ExcelBevetelezesImportKezelo.TryDecimal(mennyisegSzoveg, out decimal mennyiseg) || mennyiseg <= 0m ||
			!ExcelBevetelezesImportKezelo.TryDecimal(nettoAraSzoveg, out decimal nettoAra) || nettoAra < 0m ||
			!ExcelBevetelezesImportKezelo.TryAfa(afaSzoveg, out decimal afa, out bool forditott))
		{
			hiba = "Az átvitelhez érvényes mennyiség, nettó beszerzési ár és ÁFA szükséges.";
			return false;
		}
		if (forditott) { hiba = "Fordított ÁFA-s tétel nem vihető át ezekbe a költségmezőkbe."; return false; }
		BevetelezesJarulekosKoltsegek mentendo;
		try
		{
			BevetelezesJarulekosKoltseg beallitando = new(
				BizonylatSorOsszevono.BeszerzesiSorErtekek(mennyiseg, nettoAra, afa, false, 2).Item1, afa);
			mentendo =
				cel == ExcelJarulekosCel.Szallitas ? jelenlegi with {Szallitas = beallitando} :
				cel == ExcelJarulekosCel.Csomagolas ? jelenlegi with {Csomagolas = beallitando} : jelenlegi with {Egyeb = beallitando};
			hiba = BevetelezesJarulekosKoltsegKezelo.Ellenoriz(mentendo);
			if (!string.IsNullOrEmpty(hiba)) { return false; }
			BevetelezesJarulekosKoltsegKezelo.Osszesit(mentendo);
		}
		catch (OverflowException) { hiba = "A költség összege túl nagy."; return false; }
		adatok.JarulekosKoltsegek = mentendo;
		// The costs are assigned first, so a failed removal must undo that assignment.
		if (import.KiveszSort(sor)) { return true; }
		adatok.JarulekosKoltsegek = jelenlegi;
		hiba = "Az Excel-sor közben megváltozott; nem történt átvitel.";
		return false;

		bool Athelyezheto()
		{
			// The check fails when adatok is null or closed, or the import state was swapped or is
			// busy. It also fails when the row is missing, another row shares its ForrasSor,
			// ForrasSor lies outside 1..ForrasSorok.Count, or cel is undefined.
			return adatok?.Lezart == false && ReferenceEquals(import, adatok.ExcelImportAllapot) && import != null &&
				!import.MappingNyitva && !import.AzonositasFolyamatban && sor != null && import.Sorok.Contains(sor) &&
				import.Sorok.Count(s => s.ForrasSor == sor.ForrasSor) == 1 && sor.ForrasSor > 0 &&
				sor.ForrasSor <= import.ForrasSorok.Count && Enum.IsDefined(cel);
		}
	}
}
