/*
 * Stores product master copies and stock movement records for the LELTÁR side as JSON files under
 * a root directory. Each file is wrapped in a versioned envelope that carries the SHA-256 of its
 * payload. Writers validate the data, write a temp file, flush it and move it into place. Readers
 * check the envelope hash, deserialize and validate again. Movement files sit under
 * adotorzs/HATOKOR/mozgasok. Their names are derived from the invoice number's hash and the
 * document type, and MozgasOlvas rejects any file whose name does not match its content.
 */
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LELTAR.Szamlazas;

namespace LELTAR.Shared;

/// <summary>Helyfüggetlen SZÁMLÁZÓ → LELTÁR készletátadás.</summary>
public static class OfflineSzamlaAtadas
{
	/// <summary>
	/// These four extensions are used both in MozgasNev and in MozgasFajlok, so both must stay in
	/// step.
	/// </summary>
	private const string NyugtaSztornoKiterjesztes = ".nyugtasztorno";
	private const string SzamlaSztornoKiterjesztes = ".szamlasztorno";
	private const string SzamlaKorrekcioKiterjesztes = ".szamlakorrekcio";
	private const string NyugtaKorrekcioKiterjesztes = ".nyugtakorrekcio";
	/// <summary>
	/// A null root falls back to the Szamlazo-atadas folder under the shared local data directory.
	/// </summary>
	internal static string Gyoker(string? gyoker)
		=> gyoker ?? Path.Combine(LeltarKozosUtvonalak.HelyiAdatKonyvtarCelUt, "Szamlazo-atadas");

	/// <summary>A SZÁMLÁZÓ saját verziótól elkülönített helyi átadásgyökere.</summary>
	public static string SzamlazoGyoker(bool fejlesztoi)
		=> fejlesztoi == LeltarProgramValtozatKezelo.Fejlesztoi
			? Gyoker(null)
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), fejlesztoi ? "LELTAR_DEV" : "LELTAR", "Szamlazo-atadas");

	/// <summary>
	/// Requires exactly 8 ASCII digits, such as "12345678". Null fails because null?.Length is not
	/// 8.
	/// </summary>
	private static bool AdotorzsErvenyes(string? s)
		=> s?.Length == 8 && s.All(char.IsAsciiDigit);

	internal static void EllenorizHatokort(string? hatokor, string? adotorzs)
	{
		// The scope must be 64 hex characters in either letter case. Together with the tax number
		// check, this guards every path that is built from these values.
		if (hatokor?.Length != 64 || !hatokor.All(Uri.IsHexDigit) || !AdotorzsErvenyes(adotorzs))
			throw new InvalidDataException("Hiányzó vagy hibás készletadatbázis-azonosító vagy kibocsátói adótörzs.");
	}

	private static string TermektorUt(string? gyoker, string adotorzs)
		=> Path.Combine(Gyoker(gyoker), adotorzs, "termektor.json");

	/// <summary>
	/// Upper-casing the scope maps "ab…" and "AB…" to the same folder.
	/// </summary>
	private static string MozgasKonyvtar(string? gyoker, string hatokor, string adotorzs)
		=> Path.Combine(Gyoker(gyoker), adotorzs, hatokor.ToUpperInvariant(), "mozgasok");

	/// <summary>Exportált készletátadás lenyomata. Ez azonosítja a bizonylathoz tartozó átadást.</summary>
	public static string MozgasLenyomat(OfflineSzamlaMozgas mozgas)
		=> Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(mozgas)));

	private static string MozgasNev(OfflineSzamlaMozgas mozgas)
	{
		// Hashing the invoice number keeps its raw characters out of the file path.
		string reszlet = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mozgas.Szamlaszam)));
		// Corrections get a ten-digit zero-padded prefix, so sequence 3 becomes
		// "0000000003-<hash>.szamlakorrekcio". The padding lets an ordinal sort follow numeric
		// order.
		if (mozgas.KorrekcioSorszam is { } sorszam)
			return sorszam.ToString("D10", CultureInfo.InvariantCulture) + "-" + reszlet +
				(mozgas.EredetiNyugtaszam is null ? SzamlaKorrekcioKiterjesztes : NyugtaKorrekcioKiterjesztes);

		// Any type other than these four, when no correction sequence is set, has no file name and
		// throws.
		return reszlet + mozgas.Tipus switch
		{
			OfflineBizonylatTipus.Szamla => ".json",
			OfflineBizonylatTipus.Nyugta => ".nyugta",
			OfflineBizonylatTipus.NyugtaSztorno => NyugtaSztornoKiterjesztes,
			OfflineBizonylatTipus.SzamlaSztorno => SzamlaSztornoKiterjesztes,
			_ => throw new InvalidDataException("Ismeretlen készletátadási bizonylattípus.")
		};
	}

	public static void TermektorIr(OfflineTermektor masolat, string? gyoker = null)
	{
		Ellenoriz(masolat);
		// Overwrite is allowed, so the newest product copy replaces the previous one.
		Ir(TermektorUt(gyoker, masolat.Adotorzs), masolat, true);
	}

	/// <summary>A kibocsátó legutóbbi ellenőrzött terméktörzsmásolata, ha ilyen készült még.</summary>
	public static OfflineTermektor? TermektorOlvas(string adotorzs, string? gyoker = null)
	{
		// An invalid tax number returns null instead of throwing. A missing file or folder also
		// returns null, while other I/O errors propagate.
		if (!AdotorzsErvenyes(adotorzs)) return null;
		OfflineTermektor? masolat;
		try { masolat = Olvas<OfflineTermektor>(TermektorUt(gyoker, adotorzs)); }
		catch (FileNotFoundException) { return null; }
		catch (DirectoryNotFoundException) { return null; }
		Ellenoriz(masolat);
		// The stored tax number must equal the one requested, so a file placed under the wrong
		// folder is rejected.
		if (masolat.Adotorzs != adotorzs) throw new InvalidDataException("A terméktörzsmásolat másik kibocsátóhoz tartozik.");
		return masolat;
	}

	private static void Ellenoriz(OfflineTermektor? m)
	{
		ArgumentNullException.ThrowIfNull(m);
		EllenorizHatokort(m.Hatokor, m.Adotorzs);
		// Requires a set timestamp, a non-null list, positive and unique product IDs, non-blank
		// names and units, and a non-negative price and VAT rate.
		if (m.Keszult == default || m.Termekek is null || m.Termekek.Any(t => t is null || t.TermekId <= 0 || string.IsNullOrWhiteSpace(t.Megnevezes) ||
				string.IsNullOrWhiteSpace(t.Mertekegyseg) || t.BruttoEgysegar < 0 || t.AfaSzazalek < 0) || m.Termekek.Select(t => t.TermekId).Distinct().Count() != m.Termekek.Length)
			throw new InvalidDataException("A terméktörzsmásolat időpontja vagy valamelyik terméke hibás.");
	}

	public static void Ellenoriz(OfflineSzamlaMozgas m)
	{
		ArgumentNullException.ThrowIfNull(m);
		EllenorizHatokort(m.Hatokor, m.Adotorzs);
		// An empty item list is allowed only for a storno whose correction sequence is above 1. A
		// null sequence makes "> 1" false, so it fails.
		if (!Enum.IsDefined(m.Tipus) || string.IsNullOrWhiteSpace(m.Szamlaszam) || m.SzamlaKelte == default ||
				m.Tetelek is null || (m.Tetelek.Length == 0 && !(m.Sztorno && m.KorrekcioSorszam > 1)) ||
				m.Tetelek.Any(t => t is null || t.Sorszam <= 0 || t.TermekId <= 0 || t.Mennyiseg <= 0 || string.IsNullOrWhiteSpace(t.Mertekegyseg)) ||
				m.Tetelek.Select(t => t.Sorszam).Distinct().Count() != m.Tetelek.Length)
			throw new InvalidDataException("A készletátadás bizonylatadata vagy valamelyik tételsora hibás.");
		// Only receipt-correction types may reference an original receipt, and only
		// invoice-correction types may reference an original invoice.
		bool nyugta = m.Tipus is OfflineBizonylatTipus.NyugtaSztorno or OfflineBizonylatTipus.NyugtaVisszaru;
		if (!nyugta && (m.EredetiNyugtaszam is not null || m.EredetiNyugtaKelte is not null))
			throw new InvalidDataException("Eredeti nyugtára csak nyugtakorrekció hivatkozhat.");
		bool szamla = m.Tipus is OfflineBizonylatTipus.SzamlaSztorno or OfflineBizonylatTipus.SzamlaVisszaru;
		if (!szamla && (m.EredetiSzamlaszam is not null || m.EredetiSzamlaKelte is not null))
			throw new InvalidDataException("Eredeti számlára csak számlakorrekció hivatkozhat.");
		// A correction needs an original number that differs from its own, plus an original date
		// that is set and not later than its own date.
		if ((nyugta || szamla) && (string.IsNullOrWhiteSpace(m.EredetiBizonylatszam) || m.EredetiBizonylatszam == m.Szamlaszam ||
				m.EredetiBizonylatKelte.GetValueOrDefault() == default || m.EredetiBizonylatKelte > m.SzamlaKelte))
			throw new InvalidDataException("A korrekció készletátadásához az eredeti bizonylat száma és kelte szükséges.");
		if (m.KorrekcioSorszam is not null || m.EredetiMozgasSha256 is not null || m.Visszaru)
		{
			// If any correction marker is present, the type must be a correction, the sequence
			// must be at least 1, and a storno cannot use sequence 1. The original movement hash
			// must also be 64 hex characters.
			if (!(szamla || nyugta) || !(m.KorrekcioSorszam >= 1) || m.Sztorno && m.KorrekcioSorszam == 1 ||
					m.EredetiMozgasSha256?.Length != 64 || !m.EredetiMozgasSha256.All(Uri.IsHexDigit))
				throw new InvalidDataException("A korrekció sorszáma vagy az eredeti készletmozgás lenyomata hibás.");
		}
		// Each return quantity is written invariantly with up to 28 decimals and checked against
		// the input precision allowed for quantities.
		if (m.Visszaru && m.Tetelek.Any(t => !BeviteliPontossag.ErvenyesTizedesszam(t.Mennyiseg.ToString("0.############################",
				CultureInfo.InvariantCulture), BeviteliMezoosztaly.Mennyiseg)))
			throw new InvalidDataException(BeviteliPontossag.TulSokTizedesUzenet(BeviteliMezoosztaly.Mennyiseg));
	}

	public static void MozgasIr(OfflineSzamlaMozgas mozgas, string? gyoker = null)
	{
		Ellenoriz(mozgas);
		// No overwrite is done here. An existing file with the same name is accepted only if its
		// content is identical (see Ir).
		Ir(Path.Combine(MozgasKonyvtar(gyoker, mozgas.Hatokor, mozgas.Adotorzs), MozgasNev(mozgas)), mozgas, false);
	}

	/// <summary>Csak érvényesen feltöltődött (ideiglenes .tmp nélküli) mozgásfájlok.</summary>
	public static IEnumerable<string> MozgasFajlok(string hatokor, string adotorzs, string? gyoker = null)
	{
		EllenorizHatokort(hatokor, adotorzs);
		string konyvtar = MozgasKonyvtar(gyoker, hatokor, adotorzs);
		try
		{
			// Extensions are grouped case-insensitively. Temp files and unknown extensions fall
			// into no requested group and are skipped. The order is invoices, receipts, receipt
			// stornos, invoice stornos, then both correction kinds sorted ordinally by path.
			var csoportok = Directory.GetFiles(konyvtar).ToLookup(ut => Path.GetExtension(ut), StringComparer.OrdinalIgnoreCase);
			return csoportok[".json"]
				.Concat(csoportok[".nyugta"]).Concat(csoportok[NyugtaSztornoKiterjesztes])
				.Concat(csoportok[SzamlaSztornoKiterjesztes]).Concat(csoportok[SzamlaKorrekcioKiterjesztes].OrderBy(ut => ut, StringComparer.Ordinal))
				.Concat(csoportok[NyugtaKorrekcioKiterjesztes].OrderBy(ut => ut, StringComparer.Ordinal));
		}
		catch (DirectoryNotFoundException) { return Array.Empty<string>(); }
	}

	public static OfflineSzamlaMozgas MozgasOlvas(string ut)
	{
		var m = Olvas<OfflineSzamlaMozgas>(ut);
		Ellenoriz(m);
		// The file name must equal the one derived from the content, so a renamed file is
		// rejected.
		if (!string.Equals(Path.GetFileName(ut), MozgasNev(m), StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("Az átadófájl neve eltér a bizonylat típusától vagy azonosítójától.");
		return m;
	}

	/// <summary>Hasznos adat + tartalmilag levezetett SHA-256; így nem összevonható több átadás és nem szerkeszthető utólag.</summary>
	private sealed record Boritek(int Verzio, string Sha256, byte[] Adat);

	internal static T Olvas<T>(string ut)
	{
		try
		{
			// FileShare.Delete lets another process delete the file while it is being read.
			using var be = new FileStream(ut, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
			var boritek = JsonSerializer.Deserialize<Boritek>(be);
			// The hash is compared as an exact string with the uppercase hex that Ir writes.
			if (boritek?.Verzio != 1 || boritek.Adat is null || Convert.ToHexString(SHA256.HashData(boritek.Adat)) != boritek.Sha256)
				throw new InvalidDataException("Ismeretlen vagy sérült SZÁMLÁZÓ-átadófájl.");
			return JsonSerializer.Deserialize<T>(boritek.Adat) ??
				throw new InvalidDataException("Üres SZÁMLÁZÓ-átadófájl.");
		}
		catch (JsonException because) { throw new InvalidDataException("Sérült SZÁMLÁZÓ-átadófájl.", because); }
	}

	internal static void Ir<T>(string ut, T adat, bool felulir)
	{
		byte[] utf8 = JsonSerializer.SerializeToUtf8Bytes(adat);
		var boritek = new Boritek(1, Convert.ToHexString(SHA256.HashData(utf8)), utf8);
		// A GUID suffix keeps concurrent writers of the same target from sharing a temp file.
		string ideiglenes = ut + "." + Guid.NewGuid().ToString("N") + ".tmp";
		Directory.CreateDirectory(Path.GetDirectoryName(ut)!);
		try
		{
			using (var ki = new FileStream(ideiglenes, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				JsonSerializer.Serialize(ki, boritek);
				// Flushing to disk before the move means the visible file is complete.
				ki.Flush(true);
			}
			try { File.Move(ideiglenes, ut, felulir); }
			catch (IOException) when (!felulir && File.Exists(ut))
			{
				var meglevo = Olvas<T>(ut);
				if (!utf8.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(meglevo)))
					throw new InvalidDataException("Ehhez a bizonylathoz már eltérő készletátadás tartozik.");
			}
		}
		finally { File.Delete(ideiglenes); }
	}
}
