/*
 * Links Excel import rows to product rows in the "leltar" table, checks them, and turns them into
 * rows of a receiving item table. The transfer also writes incoming names, article numbers,
 * barcodes and new gross prices back to the product master. First, every row is validated and
 * nothing is changed; any early return leaves the data untouched. Then items are created and
 * master rows are changed, and every change is tracked. An exception in that second phase removes
 * the created rows and restores the snapshotted master rows. The parsing helpers (decimals,
 * ÁFA/FAD, identifiers, name words, sizes) are shared by the linking and validation code.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal static partial class ExcelBevetelezesImportKezelo
{
	/// <summary>
	/// A null profile gives an empty list. Otherwise the certain bare sizes come first, followed by
	/// the uncertain ones.
	/// </summary>
	private static List<decimal> MindenCsupaszMeret(NevMeretProfil? profil)
	{
		if (profil == null)
			return [];

		return profil.CsupaszMeretek
			.Concat(profil.BizonytalanCsupaszMeretek)
			.ToList();
	}
	/// <summary>
	/// Null groups or groups of different length never match. With the flag set, a two-element
	/// group also matches when swapped, e.g. torzs [8, 120] against bejovo [120, 8].
	/// </summary>
	private static bool MeretcsoportTeljesenEgyezik(decimal[]? torzs, decimal[]? bejovo, bool fafuroMeretSzemantika)
	{
		if (torzs == null || bejovo == null || torzs.Length != bejovo.Length)
			return false;

		if (torzs.AsSpan().SequenceEqual(bejovo))
			return true;

		return fafuroMeretSzemantika
			&& torzs.Length == 2
			&& torzs[0] == bejovo[1]
			&& torzs[1] == bejovo[0];
	}
	private static bool TryOlvasMeretSzamot(string szoveg, out decimal ertek)
	{
		// Commas become dots so that "6,5" parses as 6.5 under the invariant culture. A null input
		// becomes empty and fails to parse.
		string tisztitott = (szoveg ?? "").Replace(',', '.');
		return decimal.TryParse(
			tisztitott,
			NumberStyles.Number,
			CultureInfo.InvariantCulture,
			out ertek);
	}

	/// <summary>
	/// CM is multiplied by 10 and M by 1000, e.g. 2.5 CM gives 25. MM and any unknown unit pass
	/// through unchanged. If the decimal multiplication overflows, the result is 0 and false.
	/// </summary>
	private static bool TryMillimeterben(decimal ertek, string egyseg, out decimal millimeter)
	{
		try
		{
			millimeter = egyseg switch
			{
				"MM" => ertek,
				"CM" => ertek * 10m,
				"M" => ertek * 1000m,
				_ => ertek
			};
			return true;
		}
		catch (OverflowException)
		{
			millimeter = 0m;
			return false;
		}
	}

	private static bool ErvenyesMeret(decimal ertek)
	{
		// Accepts values in the range (0, int.MaxValue]; zero and negatives are rejected.
		return ertek > 0m && ertek <= int.MaxValue;
	}

	/// <summary>
	/// Returns distinct uppercase words built from runs of letters and digits, in first-seen order.
	/// A word is kept only if it has at least three characters, contains a letter and does not
	/// match NevMeretTokenMinta. For example, "ab-cd, abc abc" yields only "ABC", because "AB" and
	/// "CD" are too short and the repeat is dropped.
	/// </summary>
	private static List<string> NevLexikaiSzavak(string szoveg)
	{
		string normalizalt = DiakritikaNelkul(szoveg).ToUpperInvariant();
		// When the name matches KorfureszlapNev, KorfureszlapFogszamMinta matches are replaced by
		// spaces, so they split words before tokenising.
		if (KorfureszlapNev(normalizalt))
			normalizalt = KorfureszlapFogszamMinta.Replace(normalizalt, " ");
		StringBuilder aktualis = new();
		HashSet<string> marHozzaadott = new(StringComparer.Ordinal);
		List<string> eredmeny = new();

		// Flushes the current run of characters. The ordinal HashSet drops repeats while the list
		// keeps the original order.
		void Lezar()
		{
			if (aktualis.Length == 0)
				return;

			string szo = aktualis.ToString();
			if (szo.Length >= 3
				&& szo.Any(char.IsLetter)
				&& !NevMeretTokenMinta.IsMatch(szo)
				&& marHozzaadott.Add(szo))
			{
				eredmeny.Add(szo);
			}

			aktualis.Clear();
		}

		foreach (char karakter in normalizalt)
		{
			if (char.IsLetterOrDigit(karakter))
				aktualis.Append(karakter);
			else
				Lezar();
		}

		// The last run has no separator after it, so it must be flushed explicitly.
		Lezar();
		return eredmeny;
	}

	internal static void KapcsolTermekhez(DataSet adatbazis, ExcelBevetelezesSorModel sor, DataRow termek, bool kezzel)
	{
		// With kezzel set, CikkszamTorzsbeAtveheto becomes true before the availability check. It
		// stays true even if the product is rejected below.
		if (sor == null || termek == null) return;
		if (kezzel) sor.CikkszamTorzsbeAtveheto = true;
		if (!ElerhetoTermek(termek)) { BeallitNemAzonitott(sor, "A kiválasztott termék nem aktív vagy nem készletkezelt."); return; }
		sor.TermekId = TermekId(termek);
		// The master fields must be refreshed first, because the default new gross price below is
		// copied from JelenlegiBruttoEladasiAr, which this call sets.
		FrissitKapcsoltTermekTorzsadatait(adatbazis, sor, termek);
		sor.KorabbiNettoBeszerzesiAr = KorabbiNettoBeszerzesiAr(adatbazis, sor.TermekId.Value);
		decimal? ar = DecimalErtek(termek, "ar");
		// A new gross price the user already entered is kept. Only an empty one takes the current
		// price, and only when the product has an "ar" value.
		if (string.IsNullOrWhiteSpace(sor.UjBruttoEladasiAr) && ar.HasValue)
			sor.UjBruttoEladasiAr = sor.JelenlegiBruttoEladasiAr;
		// A parsable ÁFA is rewritten as "FAD" or as a formatted number with "%". An unparsable
		// non-empty value is left as typed, so TryEllenorizSor will reject it later. An empty
		// value takes the product's ÁFA.
		if (TryAfa(sor.Afa, out decimal afa, out bool fad))
			sor.Afa = fad ? "FAD" : PenzugyiErtekKezelo.FormazMegjelenitesre(afa) + "%";
		else if (string.IsNullOrWhiteSpace(sor.Afa))
			sor.Afa = sor.LeltarAfa;
		sor.Mertekegyseg = sor.LeltarMertekegyseg;
		sor.Allapot = kezzel ? "Kézzel összekötve" : "Azonosítva";
		// Automatic linking clears the manual-identification flag. Manual linking leaves it as it
		// was.
		if (!kezzel)
			sor.KeziAzonositasSzukseges = false;
		sor.TermekKotesKezzelBontva = false;
		sor.KezzelKotott = kezzel;
	}

	internal static void FrissitKapcsoltTermekTorzsadatait(DataSet adatbazis, ExcelBevetelezesSorModel? sor, DataRow? termek)
	{
		// Does nothing unless the row already has a TermekId and a product row is given. The
		// Leltar* fields show the master data next to the imported values.
		if (sor?.TermekId is not int termekId || termek == null) return;

		sor.LeltarTermekNev = Szoveg(termek, "nev");
		sor.LeltarCikkszam = TermekCikkszamKezelo.EredetiCikkszamListaSzoveg(adatbazis, termekId);
		// A missing or null "fad" column counts as false.
		bool termekFad = termek.Table.Columns.Contains("fad")
			&& !termek.IsNull("fad")
			&& Convert.ToBoolean(termek["fad"]);
		sor.LeltarAfa = termekFad ? "FAD" : Szoveg(termek, "afa");
		sor.LeltarMertekegyseg = Szoveg(termek, "me");
		sor.LeltarVonalkodok = TermekVonalkodok(adatbazis, termekId);
		decimal? bruttoAr = DecimalErtek(termek, "ar");
		// The "0.####" format keeps up to four decimals and drops trailing zeros, e.g. 1250.50
		// becomes "1250.5" or "1250,5" depending on the current culture.
		sor.JelenlegiBruttoEladasiAr = bruttoAr.HasValue
			? bruttoAr.Value.ToString("0.####", CultureInfo.CurrentCulture)
			: "";
	}

	internal static void BontTermekKapcsolatot(ExcelBevetelezesSorModel sor)
	{
		if (sor == null) return;
		// This must be evaluated before BeallitNemAzonitott, which empties
		// JelenlegiBruttoEladasiAr. If the new price equals the current one (the default copied by
		// KapcsolTermekhez), it is cleared below. A price the user changed is kept.
		bool arValtozatlan = TryDecimal(sor.JelenlegiBruttoEladasiAr, out decimal jelenlegi)
			&& TryDecimal(sor.UjBruttoEladasiAr, out decimal uj)
			&& jelenlegi == uj;
		sor.KezzelKotott = false;
		BeallitNemAzonitott(sor, "Nincs termékhez kötve.");
		// This is set after BeallitNemAzonitott so the row is marked as unlinked by hand rather
		// than merely unidentified.
		sor.TermekKotesKezzelBontva = true;
		if (arValtozatlan)
			sor.UjBruttoEladasiAr = "";
	}

	private static string TermekVonalkodok(DataSet adatbazis, int termekId)
	{
		// A missing table or a missing "kod" or "sorsz" column gives an empty string.
		DataTable? kodok = adatbazis?.Tables["vonalkod"];
		if (kodok == null || !kodok.Columns.Contains("kod") || !kodok.Columns.Contains("sorsz"))
			return "";

		// Barcodes whose "sorsz" equals the product id are normalised, with empty results dropped.
		// They are deduplicated and sorted case-insensitively, then joined with "; ".
		return string.Join("; ", kodok.Rows.Cast<DataRow>()
			.Where(sor => sor.RowState != DataRowState.Deleted
				&& sor.RowState != DataRowState.Detached
				&& !sor.IsNull("sorsz")
				&& Convert.ToInt32(sor["sorsz"]) == termekId
				&& !sor.IsNull("kod"))
			.Select(sor => VonalkodKezelo.Normalizal(Convert.ToString(sor["kod"])))
			.Where(kod => kod.Length > 0)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(kod => kod, StringComparer.OrdinalIgnoreCase));
	}

	private static string KorabbiNettoBeszerzesiAr(DataSet adatbazis, int termekId)
	{
		// Rows.Find needs a primary key on "leltar". A missing row, column or value gives an empty
		// string.
		DataRow? eredeti = adatbazis?.Tables["leltar"]?.Rows.Find(termekId);
		decimal? netto = eredeti != null && eredeti.Table.Columns.Contains("netto") && !eredeti.IsNull("netto")
			? Convert.ToDecimal(eredeti["netto"])
			: null;
		return netto.HasValue ? netto.Value.ToString("0.####", CultureInfo.CurrentCulture) : "";
	}

	internal static bool TryEllenorizSor(ExcelBevetelezesSorModel sor, out string hiba)
	{
		// Checks run in a fixed order, and the first failure wins. The hiba fragment is later
		// embedded in a sentence by TryAtadBevetelezesbe. A zero net price is allowed, but the
		// quantity must be positive. The new gross price is optional, but if present it must be
		// positive.
		hiba = "";
		if (sor?.TermekId == null) { hiba = "nincs termékhez kötve"; return false; }
		if (string.IsNullOrWhiteSpace(sor.MegjelenitettTermekNev)) { hiba = "a terméknév üres"; return false; }
		if (!TryDecimal(sor.Mennyiseg, out decimal mennyiseg) || mennyiseg <= 0) { hiba = "a mennyiség hibás vagy nem pozitív"; return false; }
		if (!TryDecimal(sor.NettoBeszerzesiAr, out decimal netto) || netto < 0) { hiba = "a nettó beszerzési ár hibás"; return false; }
		if (!TryAfa(sor.Afa, out _, out _)) { hiba = "az ÁFA/FAD érték hibás"; return false; }
		if (!string.IsNullOrWhiteSpace(sor.UjBruttoEladasiAr) && (!TryDecimal(sor.UjBruttoEladasiAr, out decimal bruttoAr) || bruttoAr <= 0m)) { hiba = "az új bruttó eladási ár hibás"; return false; }
		return true;
	}

	internal static bool TryAtadBevetelezesbe(DataSet adatbazis, DataTable tetelTabla, IEnumerable<ExcelBevetelezesSorModel> sorok, int? beszallitoId, Action termekTorzsMentese, out string hiba, out bool termekTorzsValtozott)
	{
		hiba = "";
		termekTorzsValtozott = false;
		// The input is materialised once so it can be indexed and walked twice. A null input
		// becomes an empty list and is rejected below.
		List<ExcelBevetelezesSorModel> importSorok = (sorok ?? Enumerable.Empty<ExcelBevetelezesSorModel>()).ToList();
		if (adatbazis?.Tables["leltar"] == null || adatbazis.Tables["termek_cikkszamok"] == null || adatbazis.Tables["vonalkod"] == null || tetelTabla == null)
		{
			hiba = "A terméktörzs vagy a bevételezési tételtábla nem érhető el.";
			return false;
		}

		if (importSorok.Count == 0)
		{
			hiba = "Nincs importálható tételsor.";
			return false;
		}

		// This validation pass changes no data except the Allapot of a row whose product is
		// missing. Positions in messages are 1-based.
		for (int sorszam = 0; sorszam < importSorok.Count; sorszam++)
		{
			if (importSorok[sorszam].SzerkesztesiPuffer != null)
			{
				hiba = "A(z) " + (sorszam + 1) + ". importált sor mentett szerkesztési piszkozatot tartalmaz. Nyisd meg a sort, és alkalmazd vagy vesd el a módosításait az átvétel előtt.";
				return false;
			}
			if (!TryEllenorizSor(importSorok[sorszam], out string sorHiba))
			{
				hiba = "A(z) " + (sorszam + 1) + ". importált sor " + sorHiba + ".";
				return false;
			}
			ExcelBevetelezesSorModel importSor = importSorok[sorszam];
			// Deleted product rows are skipped, so a product deleted since linking is reported
			// here instead of failing halfway through the writes.
			bool termekMegvan = adatbazis.Tables["leltar"].Rows.Cast<DataRow>()
				.Any(termek => termek.RowState != DataRowState.Deleted
					&& TermekId(termek) == importSor.TermekId!.Value);
			if (!termekMegvan)
			{
				string forrasSor = importSor.ForrasSor > 0 ? $"Excel {importSor.ForrasSor}. sora" : $"{sorszam + 1}. importált sor";
				hiba = $"{forrasSor}: „{importSor.MegjelenitettTermekNev}”.\n"
					+ $"A korábban hozzárendelt termék nem található az aktuális terméktörzsben (#{importSor.TermekId}).\n\n"
					+ $"Válaszd ki újra a megfelelő terméket a sor termékkeresőjében, majd próbáld újra az átvételt. "
					+ $"Ha még nincs a törzsben, előbb vedd fel új termékként. "
					+ $"A bevitt adatok megmaradtak; egyetlen sort sem vettünk át.";
				importSor.Allapot = "Hiányzó törzstermék – válassz terméket újra";
				return false;
			}
			// A null result means the row's FAD flag agrees with the product master.
			string fadHiba = BevetelezesFadEllenorzo.ExcelSorHiba(adatbazis.Tables["leltar"], importSorok[sorszam]);
			if (fadHiba != null)
			{
				hiba = fadHiba
					+ "\nA termék besorolását a jogszabály határozza meg. A bejövő számla ellenőrizendő bizonylat, nem besorolási tekintély. "
					+ "Ne tekintsd automatikusan helyesnek a beszállító FAD-besorolását, és ne igazítsd hozzá ellenőrzés nélkül a terméktörzset. "
					+ "Ha a beszállító hibásan számlázott, kérj tőle módosítást. "
					+ "A véglegesítéshez a tétel és a terméktörzs FAD-jelölésének egyeznie kell.";
				return false;
			}
		}

		DataTable termekTabla = adatbazis.Tables["leltar"];
		// These lists record every created row and every snapshot so that the catch block can undo
		// the transfer.
		List<DataRow> letrehozottTetelek = new();
		List<DataRow> letrehozottCikkszamok = new();
		List<DataRow> letrehozottVonalkodok = new();
		List<DataRowAllapotPillanatkep> modositottTermekek = new();
		List<TermekCikkszamAllapot> modositottCikkszamallapotok = new();
		HashSet<int> modositottTermekazonositok = new();
		HashSet<int> erintettTermekek = new();
		try
		{
			// Both sessions are created once, before the loop, and every row's article-number and
			// barcode calls go through them.
			TermekCikkszamHozzaadasiMunkamenet cikkszamkidolgozas = TermekCikkszamKezelo.LetrehozHozzaadasiMunkamenetet(adatbazis);
			VonalkodHozzaadasiMunkamenet vonalkodkidolgozas = VonalkodKezelo.LetrehozHozzaadasiMunkamenetet(adatbazis);
			for (int sorszam = 0; sorszam < importSorok.Count; sorszam++)
			{
				ExcelBevetelezesSorModel forrasSor = importSorok[sorszam];
				int termekId = forrasSor.TermekId!.Value;
				erintettTermekek.Add(termekId);
				// This throw, like every exception in this block, lands in the catch block and
				// triggers the rollback.
				DataRow termek = termekTabla.Rows.Cast<DataRow>()
					.FirstOrDefault(egyTermek => egyTermek.RowState != DataRowState.Deleted
						&& TermekId(egyTermek) == termekId)
					?? throw new InvalidOperationException("A kiválasztott termék már nem található: #" + termekId);

				// The parse results are ignored because the first pass already validated these
				// values.
				TryDecimal(forrasSor.Mennyiseg, out decimal mennyiseg);
				TryDecimal(forrasSor.NettoBeszerzesiAr, out decimal netto);
				TryAfa(forrasSor.Afa, out decimal afa, out bool fad);

				DataRow tetelSor = MunkalapUzletiLogika.HozzaadBevetelezesiTetelt(tetelTabla, termek)
					?? throw new InvalidOperationException("A bevételezési sor nem hozható létre: " + forrasSor.MegjelenitettTermekNev);
				letrehozottTetelek.Add(tetelSor);
				// The package data is checked on the source row before it is written onto the new
				// item.
				forrasSor.EllenorizCsomagAlapokat();
				BevetelezesCsomagAdatok.Ir(tetelSor, forrasSor.Csomag);
				tetelSor["Mennyiség"] = mennyiseg;
				tetelSor["Nettó beszerzési ár"] = netto;
				tetelSor["FAD"] = fad;
				tetelSor["Áfa"] = afa;
				// Recalculates the item's derived values after quantity, price and ÁFA are set.
				MunkalapUzletiLogika.FrissitBevetelezesiSorErtekeket(tetelSor);

				bool termekTorzsetModositottEbben = false;
				DataRow cikkszamallapot = TermekCikkszamKezelo.BiztositTermekBeszallitoKapcsolatot(adatbazis, termekId, beszallitoId);
				// An Added state means the supplier link was created just now, so it must be
				// tracked for removal. The Contains check keeps a link reused by several rows of
				// the same product from being listed twice.
				if (cikkszamallapot?.RowState == DataRowState.Added)
				{
					if (!letrehozottCikkszamok.Contains(cikkszamallapot)) letrehozottCikkszamok.Add(cikkszamallapot);
					termekTorzsetModositottEbben = true;
				}

				string bejovoNev = (forrasSor.MegjelenitettTermekNev ?? "").Trim();
				string regiNev = Szoveg(termek, "nev").Trim();
				// The comparison is ordinal after trimming, so a difference in case alone renames
				// the product.
				bool termeknevElter = !string.Equals(bejovoNev, regiNev, StringComparison.Ordinal);
				if (termeknevElter) termekTorzsetModositottEbben = true;
				IReadOnlyList<string> letezoCikkszamok = TermekCikkszamKezelo.EredetiCikkszamok(cikkszamkidolgozas, termekId, beszallitoId);
				// Only incoming article numbers that AzonositoEgyezik finds in none of the
				// existing ones are candidates. They count as a master change only if
				// CikkszamTorzsbeAtveheto is set.
				List<string> bejovoRegiCikkszamok = forrasSor.BejovoCikkszamok
					.Where(forrasCikkszam => !letezoCikkszamok.Any(cikkszam => AzonositoEgyezik(cikkszam, forrasCikkszam)))
					.ToList();
				if (forrasSor.CikkszamTorzsbeAtveheto && bejovoRegiCikkszamok.Count > 0) termekTorzsetModositottEbben = true;
				foreach (string egyVonalkod in forrasSor.MindenVonalkod)
				{
					DataRow? korabbiKapcsolat = VonalkodKezelo.KeresKapcsolatot(adatbazis, egyVonalkod);
					DataRow? ujKapcsolat = VonalkodKezelo.Hozzarendel(vonalkodkidolgozas, egyVonalkod, termekId);
					// A barcode counts as a change, and is tracked for removal, only if it had no
					// link before and Hozzarendel returned a row.
					if (korabbiKapcsolat == null && ujKapcsolat != null)
					{
						letrehozottVonalkodok.Add(ujKapcsolat);
						termekTorzsetModositottEbben = true;
					}
				}

				decimal bruttoar = 0m;
				// If parsing fails, importaltBruttoAr is false and bruttoar is not used.
				bool importaltBruttoAr = !string.IsNullOrWhiteSpace(forrasSor.UjBruttoEladasiAr) && TryDecimal(forrasSor.UjBruttoEladasiAr, out bruttoar);
				decimal? registeresBruttoAr = DecimalErtek(termek, "ar");
				if (importaltBruttoAr && tetelSor.Table.Columns.Contains("Új bruttó eladási ár"))
					tetelSor["Új bruttó eladási ár"] = bruttoar;
				// The master changes when it has no price or a different one, e.g. registered 1990
				// and imported 2190. An equal price leaves the master untouched.
				if (importaltBruttoAr && (!registeresBruttoAr.HasValue || registeresBruttoAr.Value != bruttoar))
					termekTorzsetModositottEbben = true;
				if (termekTorzsetModositottEbben)
				{
					// The snapshot is taken once per product, before its first change. A rollback
					// therefore restores the state from before the transfer, even when several
					// rows touch the same product.
					if (modositottTermekazonositok.Add(termekId))
					{
						modositottTermekek.Add(DataRowAllapotKezelo.Rogzit(termek));
						modositottCikkszamallapotok.Add(TermekCikkszamKezelo.RogzitAllapotot(adatbazis, termekId));
					}
					if (termeknevElter) termek["nev"] = bejovoNev;
					if (forrasSor.CikkszamTorzsbeAtveheto)
						foreach (string cikkszam in bejovoRegiCikkszamok)
							TermekCikkszamKezelo.Hozzaad(cikkszamkidolgozas, termekId, cikkszam, beszallitoId);
					if (importaltBruttoAr) termek["ar"] = bruttoar;
					termekTorzsValtozott = true;
				}
				// The item name always takes the incoming name, even when the master name is
				// unchanged.
				tetelSor["Termék"] = bejovoNev;
			}

			// Only after all rows are written can each touched product be checked for at least one
			// article number or barcode. A product with neither throws, which undoes the whole
			// transfer.
			foreach (int termekId in erintettTermekek)
			{
				if (!TermekCikkszamKezelo.VanCikkszamaVagyVonalkodja(adatbazis, termekId))
					throw new InvalidOperationException($"A(z) #{termekId} termékhez nincs cikkszám; legalább egy vonalkód kötelező.");
			}

			// Display columns and item descriptions are refreshed only when the master changed.
			// After that the save callback runs. A null callback, or an exception from the save,
			// also rolls everything back.
			if (termekTorzsValtozott)
			{
				TermekCikkszamKezelo.FrissitMegjelenitesiOszlopokat(adatbazis, modositottTermekazonositok);
				foreach (DataRow tetelSor in letrehozottTetelek)
				{
					if (tetelSor.IsNull("termek_id")) continue;
					DataRow termekSor = termekTabla.Rows.Find(Convert.ToInt32(tetelSor["termek_id"]));
					MunkalapUzletiLogika.FrissitBevetelezesiTetelTorzsLeiroAdatokat(tetelSor, termekSor);
				}
				if (termekTorzsMentese == null) throw new InvalidOperationException("A terméktörzs módosításai nem menthetők.");
				termekTorzsMentese();
			}
		}
		catch (Exception ex)
		{
			// Created rows are removed in reverse creation order. After that, product and
			// article-number snapshots are restored and the master-changed flag is reset.
			for (int i = letrehozottTetelek.Count - 1; i >= 0; i--) DataRowAllapotKezelo.EltavolitMuveletSor(letrehozottTetelek[i]);
			for (int i = letrehozottVonalkodok.Count - 1; i >= 0; i--) DataRowAllapotKezelo.EltavolitMuveletSor(letrehozottVonalkodok[i]);
			for (int i = letrehozottCikkszamok.Count - 1; i >= 0; i--) DataRowAllapotKezelo.EltavolitMuveletSor(letrehozottCikkszamok[i]);
			foreach (DataRowAllapotPillanatkep allapot in modositottTermekek) DataRowAllapotKezelo.Visszaallit(allapot);
			foreach (TermekCikkszamAllapot allapot in modositottCikkszamallapotok) TermekCikkszamKezelo.VisszaallitAllapotot(adatbazis, allapot);
			termekTorzsValtozott = false;
			hiba = ex.Message;
			return false;
		}

		return true;
	}

	internal static bool TryDecimal(string? szoveg, out decimal ertek)
	{
		// Non-breaking and ordinary spaces are removed so that grouped numbers parse. The current
		// culture is tried first, then the invariant culture with commas turned into dots. For
		// example, "1 234,5" gives 1234.5 when the current culture uses a decimal comma.
		string tisztitott = (szoveg ?? "").Replace("\u00A0", "").Replace(" ", "").Trim();
		return decimal.TryParse(tisztitott, NumberStyles.Number, CultureInfo.CurrentCulture, out ertek)
			|| decimal.TryParse(tisztitott.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out ertek);
	}

	internal static bool TryAfa(string szoveg, out decimal afa, out bool fad)
	{
		afa = 0;
		fad = false;
		string eredeti = (szoveg ?? "").Trim();
		// "FAD" in any case, or a key whose NormalizalKulcs form contains "forditott", means FAD,
		// with afa left at 0.
		if (string.Equals(eredeti, "FAD", StringComparison.CurrentCultureIgnoreCase)
			|| NormalizalKulcs(eredeti).Contains("forditott")
			|| string.Equals(eredeti, "FAD", StringComparison.OrdinalIgnoreCase))
		{
			fad = true;
			return true;
		}

		string tisztitott = eredeti.Replace("%", "").Trim();
		if (!TryDecimal(tisztitott, out decimal szam))
			return false;

		// A fraction between 0 and 1 is read as a rate, e.g. "0,27" becomes 27.
		if (szam > 0m && szam < 1m)
			szam *= 100m;

		// Only 0, 5, 18 and 27 are accepted, so "20%" fails even though it parses.
		if (szam is 0m or 5m or 18m or 27m)
		{
			afa = szam;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Labels shown for the column-mapping options. BruttoEladasiAr and any value not listed show
	/// "Nem importáljuk".
	/// </summary>
	internal static string MezoFelirat(ExcelBevetelezesMezo mezo) => mezo switch
	{
		ExcelBevetelezesMezo.Nincs => "Nincs kötve",
		ExcelBevetelezesMezo.NemKell => "Nem kell",
		ExcelBevetelezesMezo.TermekNev => "Megnevezés",
		ExcelBevetelezesMezo.Cikkszam => "Cikkszám",
		ExcelBevetelezesMezo.Vonalkod => "Vonalkód",
		ExcelBevetelezesMezo.Mennyiseg => "Mennyiség",
		ExcelBevetelezesMezo.NettoBeszerzesiAr => "Nettó beszerzési egységár",
		ExcelBevetelezesMezo.BruttoBeszerzesiAr => "Bruttó beszerzési egységár",
		ExcelBevetelezesMezo.NettoSorErtek => "Nettó sorérték",
		ExcelBevetelezesMezo.Afa => "ÁFA / FAD",
		ExcelBevetelezesMezo.BruttoEladasiAr => "Nem importáljuk",
		ExcelBevetelezesMezo.Mertekegyseg => "Mértékegység",
		_ => "Nem importáljuk"
	};

	internal static bool ElerhetoTermek(DataRow sor)
	{
		// A missing or null "aktiv" value counts as active. Only an explicit false rejects the
		// product before the stock-management check.
		if (sor == null || sor.RowState == DataRowState.Deleted) return false;
		if (sor.Table.Columns.Contains("aktiv") && !sor.IsNull("aktiv") && !Convert.ToBoolean(sor["aktiv"])) return false;
		return TermekKeszletkezelesKezelo.Keszletkezelt(sor);
	}

	private static void BeallitNemAzonitott(ExcelBevetelezesSorModel sor, string allapot)
	{
		// Clears the link and every Leltar* display field, and asks for manual identification. It
		// also sets CikkszamTorzsbeAtveheto back to true.
		sor.TermekId = null;
		sor.CikkszamTorzsbeAtveheto = true;
		sor.LeltarTermekNev = sor.LeltarCikkszam = sor.LeltarAfa = sor.LeltarMertekegyseg = sor.LeltarVonalkodok = sor.KorabbiNettoBeszerzesiAr = sor.JelenlegiBruttoEladasiAr = "";
		sor.Allapot = allapot;
		sor.KeziAzonositasSzukseges = true;
	}

	private static bool SorTartalmazLenyegiAdatot(ExcelBevetelezesSorModel sor)
	{
		// ÁFA, unit or price fields on their own do not make a row count as having data.
		return sor != null && (!string.IsNullOrWhiteSpace(sor.TermekNev)
			|| !string.IsNullOrWhiteSpace(sor.Cikkszam)
			|| !string.IsNullOrWhiteSpace(sor.Vonalkod)
			|| !string.IsNullOrWhiteSpace(sor.Mennyiseg)
			|| !string.IsNullOrWhiteSpace(sor.NettoBeszerzesiAr));
	}

	private static string Ertek(IList<string> sor, IReadOnlyDictionary<ExcelBevetelezesMezo, int> mapping, ExcelBevetelezesMezo mezo)
	{
		// Returns the trimmed cell of the mapped column. An unmapped field, a negative index or a
		// short row gives an empty string.
		return sor != null && mapping != null && mapping.TryGetValue(mezo, out int oszlopIndex) && oszlopIndex >= 0 && oszlopIndex < sor.Count
			? (sor[oszlopIndex] ?? "").Trim()
			: "";
	}

	private static string KeresMintaErteket(ExcelBevetelezesForras forras, int oszlopIndex)
	{
		// Returns the first non-blank value in the column, untrimmed, or an empty string if there
		// is none.
		return forras.Sorok
			.Where(sor => sor != null && oszlopIndex >= 0 && oszlopIndex < sor.Count)
			.Select(sor => sor[oszlopIndex] ?? "")
			.FirstOrDefault(ertek => !string.IsNullOrWhiteSpace(ertek)) ?? "";
	}

	internal static bool AzonositoEgyezik(string bal, string jobb)
	{
		string a = NormalizalAzonosito(bal);
		string b = NormalizalAzonosito(jobb);
		// An empty normalised value never matches, so two blank identifiers are not considered
		// equal.
		return a.Length > 0 && string.Equals(a, b, StringComparison.Ordinal);
	}

	internal static string NormalizalAzonosito(string? ertek)
	{
		if (string.IsNullOrWhiteSpace(ertek)) return "";
		// After NFKC normalisation, a single leading apostrophe is removed. For example, "'00123"
		// normalises to "00123".
		string nyers = ertek.Normalize(NormalizationForm.FormKC).Trim();
		if (nyers.Length > 1 && nyers[0] == '\'') nyers = nyers[1..].Trim();
		StringBuilder sb = new(nyers.Length);
		// Only letters and digits are kept, uppercased, e.g. "ab-12 c" becomes "AB12C".
		foreach (char c in nyers)
			if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
		string nemKulonbozoSZJeloles = nyers.Replace("\u00A0", "").Replace(" ", "");
		// A number ending in ",0" or ".0" returns its integer part, e.g. "12345.0" becomes "12345"
		// rather than "123450". "1 234.0" also becomes "1234" because spaces are removed first.
		if (nemKulonbozoSZJeloles.Length > 2
			&& (nemKulonbozoSZJeloles.EndsWith(",0", StringComparison.Ordinal)
				|| nemKulonbozoSZJeloles.EndsWith(".0", StringComparison.Ordinal)))
		{
			string egesz = nemKulonbozoSZJeloles[..^2];
			if (egesz.All(char.IsDigit)) return egesz;
		}

		return sb.ToString();
	}

	private static int TermekId(DataRow sor)
	{
		// Returns 0 when the row, the "azonosito" column or its value is missing.
		return sor?.Table == null || !sor.Table.Columns.Contains("azonosito") || sor.IsNull("azonosito") ? 0 : Convert.ToInt32(sor["azonosito"]);
	}

	private static string Szoveg(DataRow sor, string oszlop)
	{
		return sor?.Table == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop) ? "" : Convert.ToString(sor[oszlop]) ?? "";
	}

	private static decimal? DecimalErtek(DataRow sor, string oszlop)
	{
		// A value that cannot be converted gives null rather than an exception.
		if (sor?.Table == null || !sor.Table.Columns.Contains(oszlop) || sor.IsNull(oszlop)) return null;
		try { return Convert.ToDecimal(sor[oszlop]); }
		catch { return null; }
	}

	private static bool BetonfuroNev(string nev)
	{
		string normalizalt = DiakritikaNelkul(nev).ToUpperInvariant();
		// Matches whole words in the diacritic-free uppercase name.
		return Regex.IsMatch(normalizalt, @"\b(?:BETONFURO|KOZETFURO)\b", RegexOptions.CultureInvariant);
	}

	private static string RangsorolasiNev(string nev, string kategoria = "")
	{
		// Spaced forms of KORFURESZ LAP are joined, and KOZETFURO is rewritten to BETONFURO, so
		// both spellings rank alike. All other names go to FemCsigafuroRangsorolasiNev.
		if (KorfureszlapNev(nev))
		{
			string alap = DiakritikaNelkul(nev).ToUpperInvariant();
			return Regex.Replace(alap, @"\bKORFURESZ\s*LAP\b", "KORFURESZLAP", RegexOptions.CultureInvariant);
		}
		if (BetonfuroNev(nev))
		{
			string alap = DiakritikaNelkul(nev).ToUpperInvariant();
			return Regex.Replace(alap, @"\bKOZETFURO\b", "BETONFURO", RegexOptions.CultureInvariant);
		}
		return FemCsigafuroRangsorolasiNev(nev, kategoria);
	}

	private static bool KorfureszlapNev(string nev)
	{
		string normalizalt = DiakritikaNelkul(nev).ToUpperInvariant();
		// Optional whitespace is allowed between KORFURESZ and LAP.
		return Regex.IsMatch(normalizalt, @"\bKORFURESZ\s*LAP\b", RegexOptions.CultureInvariant);
	}
}
