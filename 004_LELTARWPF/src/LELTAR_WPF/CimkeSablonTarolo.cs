/*
 * Loads and saves the label template collection as a JSON file, by default in a shared settings
 * folder. Loading first rewrites older objects that carry a "tipus" key so they carry "$tipus"
 * instead. It then deserializes with a Guid converter that rejects non-string or unparsable ids,
 * checks the version and runs the shared normalize-and-validate pass. Saving runs the same version
 * check and pass, writes a uniquely named temporary file beside the target, moves it over the
 * target and raises the static Valtozott event, which all instances share.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LELTAR.Shared;

namespace LELTAR_WPF;

internal sealed class CimkeSablonTarolo : ICimkeSablonTarolo
{
    /// <summary>
    /// This is the only version accepted by both Betolt and Ment; any other value in the file or in
    /// the collection throws InvalidDataException.
    /// </summary>
    internal const int AktualisVerzio = 1;

    private readonly string fajlUt;

    /// <summary>
    /// Because the event is static, subscribers hear about saves made through any instance; it is
    /// raised only after the file has been replaced.
    /// </summary>
    internal static event Action? Valtozott;

    /// <summary>
    /// Only reading uses the custom Guid converter; writing uses default options with indentation.
    /// </summary>
    private static JsonSerializerOptions BeolvasasiBeallitasok()
    {
        return new JsonSerializerOptions
        {
            Converters = { new SablonGuidKonverter() }
        };
    }

    /// <summary>
    /// Works on the JSON tree before typed deserialization, so the key rename is done before any
    /// object is read.
    /// </summary>
    private static string NormalizalRegiObjektumTipusokat(string json)
    {
        JsonNode? gyoker = JsonNode.Parse(json);
        // If the root has no "Sablonok" array, the text is returned re-serialized, or unchanged
        // when parsing yields null (for example the literal null), and deserialization reports the
        // problem.
        if (gyoker?["Sablonok"] is not JsonArray sablonok)
        {
            return gyoker?.ToJsonString() ?? json;
        }

        // A korábbi JSON a 'tipus' mezőt használta; csak ott normalizálunk, ahol '$tipus' még nincs.
        foreach (JsonNode? sablonNode in sablonok)
        {
            if (sablonNode?["Objektumok"] is not JsonArray objektumok)
            {
                continue;
            }

            foreach (JsonNode? objektumNode in objektumok)
            {
                if (objektumNode is not JsonObject objektum || objektum.ContainsKey("$tipus"))
                {
                    continue;
                }

                // Only string values are moved, so a numeric "tipus" stays as it is. Example:
                // {"tipus":"A","X":1} becomes {"$tipus":"A","X":1}, with the new key placed first
                // in the object.
                if (objektum["tipus"] is JsonValue tipusNode && tipusNode.TryGetValue<string>(out string? tipus))
                {
                    objektum.Remove("tipus");
                    objektum.Insert(0, "$tipus", JsonValue.Create(tipus));
                }
            }
        }

        // gyoker is not null here, because the array test above succeeded.
        return gyoker.ToJsonString();
    }

    internal CimkeSablonTarolo(string? fajlUt = null)
    {
        this.fajlUt = fajlUt ??
            Path.Combine(LeltarKozosUtvonalak.KozosBeallitasKonyvtarUt, "cimkesablonok.json");
    }

    public CimkeSablonGyujtemeny Betolt()
    {
        // A missing file is not an error and yields a newly constructed collection.
        if (!File.Exists(fajlUt))
        {
            return new CimkeSablonGyujtemeny();
        }

        CimkeSablonGyujtemeny gyujtemeny = JsonSerializer.Deserialize<CimkeSablonGyujtemeny>(
            NormalizalRegiObjektumTipusokat(File.ReadAllText(fajlUt)), BeolvasasiBeallitasok()) ??
            throw new JsonException("A címkesablonfájl nem tartalmaz gyűjteményt.");

        if (gyujtemeny.Verzio != AktualisVerzio)
        {
            throw new InvalidDataException($"Nem támogatott címkesablon-verzió: {gyujtemeny.Verzio}.");
        }

        // Sablonok is null when the key is absent or null in the file, and validation enumerates
        // it.
        gyujtemeny.Sablonok ??= new List<CimkeSablon>();
        NormalizalEsEllenoriz(gyujtemeny);
        return gyujtemeny;
    }

    public void Ment(CimkeSablonGyujtemeny gyujtemeny)
    {
        if (gyujtemeny == null)
        {
            throw new ArgumentNullException(nameof(gyujtemeny));
        }

        // Saving applies the same version rule and validation as loading, so what is written
        // passes the same checks when it is read back.
        if (gyujtemeny.Verzio != AktualisVerzio)
        {
            throw new InvalidDataException($"Nem támogatott címkesablon-verzió: {gyujtemeny.Verzio}.");
        }

        gyujtemeny.Sablonok ??= new List<CimkeSablon>();
        // Runs before any file work, so an invalid collection throws and leaves the existing file
        // untouched. It also mutates the caller's templates.
        NormalizalEsEllenoriz(gyujtemeny);

        string? konyvtar = Path.GetDirectoryName(fajlUt);
        if (!string.IsNullOrEmpty(konyvtar))
        {
            Directory.CreateDirectory(konyvtar);
        }

        // The random suffix keeps concurrent saves from sharing a temporary file, and the target
        // is replaced only after the whole text has been written.
        string ideiglenesFajlUt = fajlUt + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(ideiglenesFajlUt,
                JsonSerializer.Serialize(gyujtemeny, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(ideiglenesFajlUt, fajlUt, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone; this removes only what is left
            // over when writing or moving threw.
            if (File.Exists(ideiglenesFajlUt))
            {
                File.Delete(ideiglenesFajlUt);
            }
        }

        // Not reached when writing fails, so listeners are told only about completed saves.
        Valtozott?.Invoke();
    }

    /// <summary>
    /// Works on the templates in place: null sizes and object lists become new empty ones, and
    /// names are rebuilt. Throws on null templates, on duplicate template ids, and on unbound text
    /// fields whose KotetlenAzonosito is empty or repeated within one template.
    /// </summary>
    private static void NormalizalEsEllenoriz(CimkeSablonGyujtemeny gyujtemeny)
    {
        if (gyujtemeny.Sablonok.Any(s => s == null))
        {
            throw new InvalidDataException("A címkesablon-gyűjtemény null sablont tartalmaz.");
        }

        if (gyujtemeny.Sablonok.GroupBy(s => s.Azonosito).Any(csoport => csoport.Count() > 1))
        {
            throw new InvalidDataException("A címkesablon-azonosítók nem egyediek.");
        }

        foreach (CimkeSablon sablon in gyujtemeny.Sablonok)
        {
            sablon.CimkeMeret ??= new CimkeMeret();
            // The stored name is rebuilt from CimkeMeret and from Nevresz applied to the current
            // name, so the name depends on the size as well.
            sablon.Nev = CimkeSablonNevKezelo.Keszit(
                sablon.CimkeMeret, CimkeSablonNevKezelo.Nevresz(sablon.Nev));
            sablon.Objektumok ??= new List<CimkeObjektum>();
            CimkeSzovegObjektum[] kotetlenMezok = sablon.Objektumok
                .OfType<CimkeSzovegObjektum>()
                .Where(s => s.Adatforras == CimkeAdatforras.Kotetlen)
                .ToArray();
            // Duplicates are checked only within one template, so the same id in two different
            // templates passes.
            if (kotetlenMezok.Any(s => s.KotetlenAzonosito == Guid.Empty) ||
                kotetlenMezok.GroupBy(s => s.KotetlenAzonosito)
                    .Any(c => c.Count() > 1))
            {
                throw new InvalidDataException("A kötetlen szövegmezők azonosítói hiányoznak vagy nem egyediek.");
            }
        }
    }

    private sealed class SablonGuidKonverter : JsonConverter<Guid>
    {
        public override Guid Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Numbers, nulls and malformed strings all end in a JsonException, which stops the
            // whole load.
            if (reader.TokenType == JsonTokenType.String &&
                Guid.TryParse(reader.GetString(), out Guid azonosito))
            {
                return azonosito;
            }

            throw new JsonException("Érvénytelen címkesablon-azonosító.");
        }

        public override void Write(
            Utf8JsonWriter writer, Guid value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }
}
