/*
 * Keeps, for one company, tax number and NAV environment, an M2M account registration and the
 * tax-account statements downloaded with it, stored as JSON passed through
 * NavHitelesitesiFajlTarolo.Vedi on write and Felold on read. RegisztralAsync checks the key,
 * writes a pending record, activates it through NavAdozoApiKliens, and only then moves it to the
 * active profile; FolytatAktivaciotAsync retries a pending record. Every later call passes a
 * NavAdozoProfil that Aktualis compares with the active file. A lock file guards every write of
 * the profile and of statements. Kapcsolat runs queries one at a time and logs each call to a
 * per-account journal.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Diagnostics;

namespace LELTAR.NAV;

/// <summary>NAV M2M-profil és védett adószámla-mentés.</summary>
public sealed class NavAdozoApiLekerdezo
{
    /// <summary>
    /// Written into every record; Betolt rejects any record whose version differs.
    /// </summary>
    private const int Verzio = 1;
    private readonly Guid ceg;
    private readonly string cegAdoszam;
    private readonly NavKornyezet kornyezet;
    private readonly string mappa;
    private readonly Func<HttpClient> http;
    /// <summary>
    /// The active profile and the pending activation are separate files, so a half-finished
    /// activation never replaces a working profile.
    /// </summary>
    private string ProfilUt => Path.Combine(mappa, "aktiv.dpapi");
    private string FuggoUt => Path.Combine(mappa, "aktivacio.dpapi");
    private string NaploUt(Guid fiok) => Path.Combine(mappa, "naplo", fiok.ToString("N") + ".jsonl");

    /// <summary>
    /// Runs after the internal constructor, so the tax number is already checked before the
    /// environment must match the stored active one.
    /// </summary>
    public NavAdozoApiLekerdezo(string gyoker, Guid ceg, string cegAdoszam, NavKornyezet kornyezet)
        : this(gyoker, ceg, cegAdoszam, kornyezet, UjHttp)
    {
        if (kornyezet != NavAdatszolgaltatasiBeallitasTarolo.BetoltAktivKornyezet())
            throw new InvalidOperationException("Az Adózó API kapcsolata a LELTÁR rögzített NAV-környezetét használja.");
    }

    internal NavAdozoApiLekerdezo(string gyoker, Guid ceg, string cegAdoszam,
        NavKornyezet kornyezet, Func<HttpClient> http)
    {
        this.ceg = ceg;
        // The value returned by the check is kept, so the folder path below is built from it.
        this.cegAdoszam = NavHitelesitesiFajlTarolo.EllenorizAdoszamTorzsszamot(cegAdoszam);
        this.kornyezet = kornyezet;
        this.http = http;
        // Checked before the path is built, because the name of an undefined enum value would
        // become a numeric folder name.
        if (!Enum.IsDefined(kornyezet)) throw new ArgumentOutOfRangeException(nameof(kornyezet));
        // Example layout: gyoker/NAV-Adoszamla/<environment>/<tax number>/<company id without
        // dashes>.
        mappa = Path.Combine(gyoker, "NAV-Adoszamla", kornyezet.ToString(), this.cegAdoszam, ceg.ToString("N"));
    }

    public NavAdozoProfil? BetoltProfil() => Betolt(ProfilUt)?.Profil;
    public bool VanFuggoAktivacio => File.Exists(FuggoUt);

    public async Task<NavAdozoProfil> RegisztralAsync(string clientId, string clientSecret, string apiKey,
        NavAdozoSzerep szerep, string azonosito, CancellationToken ct)
    {
        var adoalany = Adoalany(szerep, azonosito);
        // The key must have exactly four non-empty ASCII letter-or-digit parts separated by '-';
        // "a-b-c-d" passes, while "a--c-d" or "a-b-c" throw.
        var kulcsReszek = apiKey.Trim().Split('-');
        if (kulcsReszek.Length != 4 || kulcsReszek.Any(r => r.Length == 0 || !r.All(char.IsAsciiLetterOrDigit)))
            throw new ArgumentException("Az ÜPO-tól kapott, négy részből álló M2M API-key szükséges.");
        // The lock is held through both network calls, so no other instance can write the profile
        // meanwhile.
        using var zar = Lefoglal();
        // A leftover pending record must be resumed with FolytatAktivaciotAsync or removed with
        // KapcsolatTorlese first.
        if (VanFuggoAktivacio)
            throw new InvalidOperationException("Egy korábbi NAV-aktiválás folytatható.");
        var kliensHttp = http();
        try
        {
            // The first two key parts go in directly; the last two go to KulcsKiegesziteseAsync in
            // reverse order, and the account it returns replaces this one.
            var fiok = new NavM2mFiok(clientId.Trim(), clientSecret.Trim(), kulcsReszek[0], kulcsReszek[1], "");
            // Fresh account and profile ids; the account id names the journal file and feeds the
            // statement scope hash.
            var regisztracio = new Rogzites(Verzio, ceg, cegAdoszam, kornyezet, Guid.NewGuid(), Guid.NewGuid(),
                szerep, adoalany, fiok);
            var kulcsolt = await Kliens(kliensHttp, regisztracio).KulcsKiegesziteseAsync(kulcsReszek[3], kulcsReszek[2], ct)
                .ConfigureAwait(false);
            var rogzitett = regisztracio with { Fiok = kulcsolt };
            // Saved before activation, so a failed or cancelled activation can be resumed without
            // the key again.
            Ir(FuggoUt, rogzitett);
            return await AktivalAsync(kliensHttp, rogzitett, ct).ConfigureAwait(false);
        }
        finally { kliensHttp?.Dispose(); }
    }

    public async Task<NavAdozoProfil> FolytatAktivaciotAsync(CancellationToken ct)
    {
        using var zar = Lefoglal();
        var rogzitett = Betolt(FuggoUt) ?? throw new InvalidOperationException("Nincs folytatható NAV-aktiválás.");
        var kliensHttp = http();
        try { return await AktivalAsync(kliensHttp, rogzitett, ct).ConfigureAwait(false); }
        finally { kliensHttp?.Dispose(); }
    }

    private async Task<NavAdozoProfil> AktivalAsync(HttpClient kliensHttp, Rogzites uj, CancellationToken ct)
    {
        await Kliens(kliensHttp, uj).AktivalAsync(ct).ConfigureAwait(false);
        // Overwrites any earlier active profile and removes the pending file in the same step.
        File.Move(FuggoUt, ProfilUt, true);
        return uj.Profil;
    }

    /// <summary>
    /// Changes the role and tax subject without a new activation. A new profile id makes profiles
    /// handed out earlier fail Aktualis, and the new scope hash puts statements in a different
    /// folder.
    /// </summary>
    public NavAdozoProfil HatokortMent(NavAdozoSzerep szerep, string azonosito)
    {
        using var zar = Lefoglal();
        var rogzitett = Betolt(ProfilUt) ?? throw new InvalidOperationException("Előbb aktiváld a NAV M2M-kapcsolatot.");
        var adoalany = Adoalany(szerep, azonosito);
        // An unchanged role and subject return the current profile and keep its id.
        if (rogzitett.Szerep == szerep && rogzitett.Adoalany == adoalany) return rogzitett.Profil;
        rogzitett = rogzitett with { ProfilAzon = Guid.NewGuid(), Szerep = szerep, Adoalany = adoalany };
        Ir(ProfilUt, rogzitett);
        return rogzitett.Profil;
    }

    public void KapcsolatTorlese()
    {
        using var zar = Lefoglal();
        // Missing files are not an error, so this works on either state.
        File.Delete(ProfilUt);
        File.Delete(FuggoUt);
    }

    /// <summary>
    /// Takes no lock and opens the file with ReadWrite sharing, so Naploz can keep appending while
    /// it reads. Falls back to the pending record's account when no active profile exists.
    /// </summary>
    public string NaploOlvasasa()
    {
        var profil = Betolt(ProfilUt) ?? Betolt(FuggoUt);
        if (profil is null) return "";
        var ut = NaploUt(profil.FiokAzon);
        if (!File.Exists(ut)) return "";
        using var folyam = new FileStream(ut, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var olvaso = new StreamReader(folyam);
        var kimenet = new StringBuilder();
        while (olvaso.ReadLine() is { } sor)
        {
            // Each line is one Base64 entry; the decoded bytes are cleared once the text is
            // copied.
            var adat = NavHitelesitesiFajlTarolo.Felold(Convert.FromBase64String(sor));
            try { kimenet.AppendLine(Encoding.UTF8.GetString(adat)); }
            finally { CryptographicOperations.ZeroMemory(adat); }
        }
        return kimenet.ToString();
    }

    /// <summary>
    /// Returns null when nothing is stored or the stored closing date is later than requested; a
    /// stored record that does not match the request or the scope throws.
    /// </summary>
    public NavAdozoValasz? BetoltAdat(NavAdozoProfil profil, NavAdoszamlaKeres keres)
    {
        var hatokor = Aktualis(profil).KivonatHatokor;
        var tarolt = Olvas<TaroltAdat>(AdatUt(hatokor, keres));
        if (tarolt is null) return null;
        if (tarolt is not { Verzio: 1 } || tarolt.Hatokor != hatokor || tarolt.Keres?.Kulcs != keres.Kulcs
            || tarolt.Valasz is null || tarolt.Valasz.Zaronap != tarolt.Keres.Zaronap
            || tarolt.Valasz.Letoltve == default || string.IsNullOrWhiteSpace(tarolt.Valasz.KeresAzonosito))
            throw new InvalidDataException("A mentett adószámlakivonat verziója vagy hatóköre hibás.");
        // Example: stored closing date 31 March, requested 30 June gives the stored answer;
        // requested 28 February gives null.
        return tarolt.Valasz.Zaronap > keres.Zaronap ? null : tarolt.Valasz;
    }

    public void MentAdat(NavAdozoProfil profil, NavAdoszamlaKeres keres, NavAdozoValasz valasz, CancellationToken ct)
    {
        // Aktualis runs under the lock, so the profile cannot change between the check and the
        // write.
        using var zar = Lefoglal();
        var hatokor = Aktualis(profil).KivonatHatokor;
        ct.ThrowIfCancellationRequested();
        Ir(AdatUt(hatokor, keres), new TaroltAdat(Verzio, hatokor, keres, valasz));
    }

    public Kapcsolat Megnyit(NavAdozoProfil profil)
    {
        var rogzitett = Aktualis(profil);
        var kliensHttp = http();
        // If construction throws, the client is disposed here; otherwise the Kapcsolat owns it.
        try { return new Kapcsolat(kliensHttp, this, rogzitett); }
        catch { kliensHttp.Dispose(); throw; }
    }

    /// <summary>
    /// The optional supplier is read only when a log entry is written, so an entry records the
    /// query running at that moment.
    /// </summary>
    private NavAdozoApiKliens Kliens(HttpClient kliensHttp, Rogzites fiok, Func<NavAdoszamlaKeres>? keres = null) =>
        new(kliensHttp, kornyezet, fiok.Fiok, null, (ido, muvelet, id, kod) =>
            Naploz(fiok, keres?.Invoke(), ido, muvelet, id, kod));

    private void Naploz(Rogzites profil, NavAdoszamlaKeres? keres, DateTimeOffset idopont,
        string muvelet, string azonosito, string eredmeny)
    {
        try
        {
            var ut = NaploUt(profil.FiokAzon);
            Directory.CreateDirectory(Path.GetDirectoryName(ut)!);
            var bejegyzes = JsonSerializer.SerializeToUtf8Bytes(
                new { Idopont = idopont, Kornyezet = kornyezet.ToString(), Muvelet = muvelet,
                    Azonosito = azonosito, Eredmeny = eredmeny,
                    Adoalany = keres is null ? null : profil.Adoalany,
                    keres?.Zaronap, keres?.Adonem });
            // One Base64 line per entry, appended; the plain JSON bytes are cleared whether or not
            // the append succeeds.
            try { File.AppendAllText(ut, Convert.ToBase64String(NavHitelesitesiFajlTarolo.Vedi(bejegyzes)) + Environment.NewLine); }
            finally { CryptographicOperations.ZeroMemory(bejegyzes); }
        }
        catch (Exception hiba) when (hiba is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Trace.TraceWarning($"NAV M2M {idopont:O} {kornyezet} {muvelet} {azonosito} {eredmeny} · naplóírási hiba");
        }
    }

    /// <summary>
    /// A caller's profile counts as current only if it equals the one built from the active file;
    /// otherwise the caller must reopen.
    /// </summary>
    private Rogzites Aktualis(NavAdozoProfil profil) =>
        Betolt(ProfilUt) is { } r && r.Profil == profil ? r
            : throw new InvalidOperationException("Időközben változott a NAV M2M profil. Nyisd meg újra az adószámlát.");

    private Rogzites? Betolt(string ut)
    {
        var tarolt = Olvas<Rogzites>(ut);
        if (tarolt is null) return null;
        // Besides matching company, tax number and environment, the stored subject is checked
        // again with Adoalany, so an own-organization record matches only this company's tax
        // number.
        if (tarolt.Verzio != Verzio || tarolt.Ceg != ceg || tarolt.CegAdoszam != cegAdoszam || tarolt.Kornyezet != kornyezet
            || tarolt.FiokAzon == Guid.Empty || tarolt.ProfilAzon == Guid.Empty || tarolt.Fiok is null
            || tarolt.Adoalany != Adoalany(tarolt.Szerep, tarolt.Adoalany)
            || new[] { tarolt.Fiok.ClientId, tarolt.Fiok.ClientSecret, tarolt.Fiok.Username, tarolt.Fiok.Password,
                tarolt.Fiok.AlairoKulcs }.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("A NAV M2M profil sérült vagy másik céghez tartozik.");
        return tarolt;
    }

    /// <summary>
    /// For the own organization, azon is ignored and the company tax number is used. Otherwise, "
    /// 12345678 " as a represented organization trims to "12345678" (8 digits); people and sole
    /// traders need 10 digits.
    /// </summary>
    private string Adoalany(NavAdozoSzerep szerep, string azon)
    {
        if (szerep == NavAdozoSzerep.SajatSzervezet) return cegAdoszam;
        var hossz = szerep switch
        {
            NavAdozoSzerep.KepviseltSzervezet => 8,
            NavAdozoSzerep.EgyeniVallalkozo or NavAdozoSzerep.KepviseltMaganszemely
            or NavAdozoSzerep.KepviseltEgyeniVallalkozo => 10,
            _ => throw new ArgumentOutOfRangeException(nameof(szerep))
        };
        azon = azon.Trim();
        return azon.Length == hossz && azon.All(char.IsAsciiDigit) ? azon
            : throw new ArgumentException(hossz == 10
                ? "A személy 10 számjegyű adóazonosító jele szükséges."
                : "A képviselt szervezet 8 számjegyű adószámtörzse szükséges.");
    }

    private string AdatUt(string hatokor, NavAdoszamlaKeres keres)
    {
        // The tax type must be null or exactly three ASCII digits; the operation must be a defined
        // enum value.
        if (!Enum.IsDefined(keres.Muvelet) || keres.Adonem is not (null or { Length: 3 }) ||
            keres.Adonem is not null && !keres.Adonem.All(char.IsAsciiDigit))
            throw new ArgumentException("Érvénytelen adószámla-lekérdezés.");
        return Path.Combine(mappa, "kivonatok", hatokor, keres.Kulcs + ".dpapi");
    }

    /// <summary>
    /// The caller must dispose the returned stream, which is the lock. With FileShare.None, a
    /// second open while it is held fails with an IOException instead of waiting.
    /// </summary>
    private FileStream Lefoglal()
    {
        Directory.CreateDirectory(mappa);
        return new FileStream(Path.Combine(mappa, "profil.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// A missing file or folder gives null; a file whose JSON is null throws. The decoded bytes are
    /// cleared after parsing.
    /// </summary>
    private static T? Olvas<T>(string ut) where T : class
    {
        byte[] rejtett;
        try { rejtett = File.ReadAllBytes(ut); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        var tisztan = NavHitelesitesiFajlTarolo.Felold(rejtett);
        try
        {
            return JsonSerializer.Deserialize<T>(tisztan) ?? throw new InvalidDataException("Üres NAV M2M adatfájl.");
        }
        finally { CryptographicOperations.ZeroMemory(tisztan); }
    }

    private static void Ir<T>(string ut, T tartalom)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ut)!);
        // A unique temporary name, opened with CreateNew, keeps parallel writers from sharing a
        // file.
        var ideiglenes = ut + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var tisztan = JsonSerializer.SerializeToUtf8Bytes(tartalom);
        try
        {
            var rejtett = NavHitelesitesiFajlTarolo.Vedi(tisztan);
            using (var folyam = new FileStream(ideiglenes, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { folyam.Write(rejtett); folyam.Flush(true); }
            File.Move(ideiglenes, ut, true);
        }
        finally { CryptographicOperations.ZeroMemory(tisztan); File.Delete(ideiglenes); }
    }

    /// <summary>
    /// Redirects are not followed; each request is limited to 65 seconds.
    /// </summary>
    private static HttpClient UjHttp() => new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(65)
    };

    internal sealed record Rogzites(int Verzio, Guid Ceg, string CegAdoszam, NavKornyezet Kornyezet,
        Guid FiokAzon, Guid ProfilAzon, NavAdozoSzerep Szerep, string Adoalany, NavM2mFiok Fiok)
    { internal NavAdozoProfil Profil => new(ProfilAzon, Szerep, Fiok.Username, Fiok.ClientId, Adoalany); internal string KivonatHatokor => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{FiokAzon:N}:{Szerep}:{Adoalany}"))); }

    private sealed record TaroltAdat(int Verzio, string Hatokor, NavAdoszamlaKeres Keres, NavAdozoValasz Valasz);

    /// <summary>
    /// Owns its HttpClient and disposes it; it keeps the profile it was opened with.
    /// </summary>
    public sealed class Kapcsolat : IDisposable
    {
        private readonly HttpClient http;
        private readonly NavAdozoApiKliens kliens;
        private readonly NavAdozoApiLekerdezo szolgaltatas;
        private readonly NavAdozoProfil profil;
        /// <summary>
        /// Holds the running query; it is both the busy flag and the source of query details for
        /// the journal.
        /// </summary>
        private NavAdoszamlaKeres? aktivKeres;

        internal Kapcsolat(HttpClient http, NavAdozoApiLekerdezo szolgaltatas, Rogzites rogzitett)
        {
            this.http = http;
            this.szolgaltatas = szolgaltatas;
            profil = rogzitett.Profil;
            kliens = szolgaltatas.Kliens(http, rogzitett, () => aktivKeres);
        }

        public async Task<NavAdozoValasz> LekerdezAsync(NavAdoszamlaKeres keres, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Rechecked on every query, so a profile changed after Megnyit is refused.
            szolgaltatas.Aktualis(profil);
            // Only one query may run at a time; a concurrent second call throws instead of
            // waiting.
            if (Interlocked.CompareExchange(ref aktivKeres, keres, null) is not null)
                throw new InvalidOperationException("Ez a NAV M2M munkamenet éppen lekérdezést futtat.");
            // The finally clears the slot even when the call fails or is cancelled.
            try { return await kliens.LekerdezAsync(keres.Muvelet, profil.Adoalany, keres.Zaronap, keres.Adonem, ct).ConfigureAwait(false); }
            finally { Interlocked.Exchange(ref aktivKeres, null); }
        }

        public void Dispose() => http.Dispose();
    }
}
