/*
 * Books a validated SZÁMLÁZÓ movement into the stock DataSet through NavKimenoKeszletKezelo.Ment,
 * after checking that it belongs to the given scope and tax number. The movement JSON is embedded
 * in an XML source document whose SHA-256 is stored with it, and OlvasMozgast parses that document
 * back and revalidates it.
 */
using System.Data;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace LELTAR.Shared;

/// <summary>Offline terméktörzsből származó készletmozgás könyvelése a NAV-exporttal azonos forrásszekrényben.</summary>
public static class OfflineSzamlaKeszletAtvetel
{
	public static int Atvesz(DataSet db, OfflineSzamlaMozgas mozgas, string hatokor, string adotorzs, Action mentes)
	{
		ArgumentNullException.ThrowIfNull(db);
		ArgumentNullException.ThrowIfNull(mentes);
		OfflineSzamlaAtadas.Ellenoriz(mozgas);
		// The scope is compared case-insensitively, matching its upper-cased folder name. The tax
		// number must match exactly.
		if (!string.Equals(hatokor, mozgas.Hatokor, StringComparison.OrdinalIgnoreCase) || adotorzs != mozgas.Adotorzs)
			throw new InvalidOperationException("A SZÁMLÁZÓ készletátadása másik adatbázishoz vagy kibocsátóhoz tartozik.");
		if (mozgas.Tipus is OfflineBizonylatTipus.Szamla or OfflineBizonylatTipus.SzamlaSztorno or
				OfflineBizonylatTipus.SzamlaVisszaru)
		{
			// Invoice types have their own number checked against the local invoices, and an
			// original invoice number is checked as well.
			NavKimenoKeszletKezelo.EllenorizHelyiSzamlat(db, mozgas.Szamlaszam, adotorzs, null);
		}
		if (mozgas.EredetiSzamlaszam is not null)
			NavKimenoKeszletKezelo.EllenorizHelyiSzamlat(db, mozgas.EredetiSzamlaszam, adotorzs, null);
		string kornyezet = LeltarProgramValtozatKezelo.Felhasznaloi ? "ELES" : "TESZT";
		var keszlet = mozgas.Tetelek.Select(KeszletTetel).ToArray();
		// Returns whatever Ment returns.
		return NavKimenoKeszletKezelo.Ment(db, Forras(mozgas, kornyezet), keszlet, mentes, null);
	}

	internal static NavKimenoKeszletForras Forras(OfflineSzamlaMozgas mozgas, string kornyezet)
	{
		// The XML is unformatted, so the same movement always yields the same text and hash.
		string xml = new XElement("SzamlazoKeszletAtadas", new XAttribute("verzio", 1),
				JsonSerializer.Serialize(mozgas)).ToString(SaveOptions.DisableFormatting);
		// Corrections are keyed by the original document number, with sequence 0 when there is
		// none.
		return new NavKimenoKeszletForras(kornyezet, mozgas.Adotorzs, mozgas.EredetiBizonylatszam ?? mozgas.Szamlaszam,
			mozgas.KorrekcioSorszam ?? 0, "", Hash(xml), xml, mozgas.SzamlaKelte)
		{
			Tipus = mozgas.Tipus
		};
	}

	/// <summary>
	/// Each item hash covers the item's JSON.
	/// </summary>
	internal static NavKimenoKeszletTetel KeszletTetel(OfflineMozgasTetel t)
		=> new(t.Sorszam, t.TermekId, t.Mennyiseg, t.Mertekegyseg, Hash(JsonSerializer.Serialize(t)), t.Keszletkezelt);

	internal static OfflineSzamlaMozgas OlvasMozgast(DataRow fejlec)
		=> OlvasMozgast(Convert.ToString(fejlec["forras_xml"])!);

	internal static OfflineSzamlaMozgas OlvasMozgast(string xml)
	{
		try
		{
			var gyoker = XElement.Parse(xml);
			var mozgas = JsonSerializer.Deserialize<OfflineSzamlaMozgas>(gyoker.Value);
			// The root name and version "1" are checked after the JSON has been deserialized.
			if (gyoker.Name != "SzamlazoKeszletAtadas" || (string?)gyoker.Attribute("verzio") != "1" || mozgas is null)
				throw new InvalidDataException("Hiányos vagy ismeretlen átadás.");
			OfflineSzamlaAtadas.Ellenoriz(mozgas);
			return mozgas;
		}
		catch (Exception e) when (e is System.Xml.XmlException or JsonException or InvalidDataException)
		{ throw new InvalidOperationException("A tárolt SZÁMLÁZÓ készletátadás forrása hibás.", e); }
	}

	/// <summary>
	/// Returns uppercase hex of the SHA-256 of the UTF-8 bytes.
	/// </summary>
	private static string Hash(string s)
		=> Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
}
