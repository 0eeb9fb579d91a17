using System.IO;
using System.Text.Json;

namespace LELTAR_WPF.Licenc;

internal sealed partial class AsztaliLicenc
{
    /// <summary>A licenckiszolgáló címét felülíró környezeti változó (futtatáshoz és tesztekhez a helyi csere-szerverre).</summary>
    internal const string SzerverCimValtozo = "LELTAR_LICENC_URL";

    /// <summary>A kiadás beágyazott nyilvános kulcskészletének erőforrásneve (JSON: kulcsazonosító → PEM).</summary>
    internal const string KulcsErforrasNev = "LELTAR.LicencKulcsok";

    /// <summary>
    /// A kiadásba ágyazott megbízható nyilvános kulcsok. Hiányzó vagy hibás kulcskészletnél null: ekkor a
    /// licenc állapota BeallitasiHiba, és semmilyen művelet nem ad érvényes licencet.
    /// </summary>
    private static LicencEllenorzo? OlvasBeagyazottKulcsokat()
    {
        try
        {
            using var folyam = typeof(AsztaliLicenc).Assembly.GetManifestResourceStream(KulcsErforrasNev);
            if (folyam is null)
                return null;
            // The resource is read with a 65,536-byte limit. A missing resource, JSON null, or one
            // of the listed exceptions gives null; any other exception propagates.
            var kulcsok = JsonSerializer.Deserialize<Dictionary<string, string>>(
                LicencFormatum.OlvasKorlatozva(folyam, 65_536));
            return kulcsok is null ? null : new LicencEllenorzo(kulcsok);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidDataException
            or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>A <see cref="SzerverCimValtozo"/> értéke (záró perjellel), ha meg van adva; különben a kód saját címe.</summary>
    internal static Uri LicencSzerverCim(Uri alapertelmezett)
    {
        var cim = Environment.GetEnvironmentVariable(SzerverCimValtozo);
        if (string.IsNullOrWhiteSpace(cim))
            return alapertelmezett;
        // The trailing slash makes relative request paths resolve below the given path. Without
        // it, base "…/v1" plus "x" would resolve to "…/x". A malformed or relative value throws
        // here.
        return new Uri(cim.EndsWith('/') ? cim : cim + "/", UriKind.Absolute);
    }
}
