/*
 * Immutable record for one offline billing document and its line items, serialized with
 * System.Text.Json; the optional reference fields to an original document are left out of the JSON
 * while null.
 */
using System.Text.Json.Serialization;

namespace LELTAR.Shared;

public sealed record OfflineSzamlaMozgas(
    string Hatokor,
    string Adotorzs,
    string Szamlaszam,
    DateTime SzamlaKelte,
    OfflineMozgasTetel[] Tetelek,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] OfflineBizonylatTipus Tipus = OfflineBizonylatTipus.Szamla,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? EredetiNyugtaszam = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTime? EredetiNyugtaKelte = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? EredetiSzamlaszam = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTime? EredetiSzamlaKelte = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? KorrekcioSorszam = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? EredetiMozgasSha256 = null)
{
    /// <summary>
    /// Derived from Tipus and never serialized: true for either reversal type.
    /// </summary>
    [JsonIgnore]
    public bool Sztorno => Tipus is OfflineBizonylatTipus.SzamlaSztorno or OfflineBizonylatTipus.NyugtaSztorno;

    [JsonIgnore]
    public bool Visszaru => Tipus is OfflineBizonylatTipus.SzamlaVisszaru or OfflineBizonylatTipus.NyugtaVisszaru;

    /// <summary>
    /// Uses the invoice number when it is non-null, otherwise the receipt number.
    /// </summary>
    [JsonIgnore]
    public string? EredetiBizonylatszam => EredetiSzamlaszam ?? EredetiNyugtaszam;

    /// <summary>
    /// Same fallback as the document number, applied to the dates.
    /// </summary>
    [JsonIgnore]
    public DateTime? EredetiBizonylatKelte => EredetiSzamlaKelte ?? EredetiNyugtaKelte;
}
