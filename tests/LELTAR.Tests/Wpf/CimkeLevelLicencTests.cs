/*
 * Tests label, e-mail, licence and catalogue code against real local servers and temporary files.
 * Each test gets its own temporary folder, which Dispose deletes. The e-mail tests run an
 * SmtpServer on loopback with STARTTLS and required authentication, trusting its self-signed
 * certificate only while the test runs. The licence and catalogue tests start LicencCsereSzerver
 * or LorritraCsereSzerver and point the program at them through environment variables, which are
 * restored in finally blocks.
 */
using System.Buffers;
using System.Data;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LELTAR.Shared;
using LELTAR_WPF;
using LELTAR_WPF.Levelezes;
using LELTAR_WPF.Licenc;
using LELTAR_WPF.Lorritra;
using LicencCsere;
using LorritraCsere;
using Microsoft.Data.Sqlite;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Storage;
using SmtpKiszolgalo = SmtpServer.SmtpServer;
using SmtpValasz = SmtpServer.Protocol.SmtpResponse;

namespace LELTAR.Tests;

/// <summary>
/// Címkék, e-mail, licenc és LORRITRA a program nem-UI osztályain át: címkesablon-tároló és render-terv Code 128 C
/// vonalkóddal, bizonylat küldése a MailKitTransporttal egy valódi (STARTTLS + AUTH) SMTP-kiszolgálóra, az
/// aktiválás elutasítása a licenc-csereszerveren és a BizonylatLicencKapu kerete, a LORRITRA-katalógus letöltése
/// a csere-webáruházból és összevetése a helyi termékekkel.
/// </summary>
public sealed class CimkeLevelLicencTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own empty folder; Dispose
    /// removes it together with its contents.
    /// </summary>
    private readonly string mappa = Directory.CreateTempSubdirectory("leltar-cimke-level-").FullName;

    public void Dispose() => Directory.Delete(mappa, recursive: true);

    // ---------------------------------------------------------------- címkék

    private static CimkeSablon VonalkodosSablon()
    {
        // A 40×25 mm template based on a 200 DPI raster. The barcode box is 220 px wide at 2 px
        // per module, exactly the 110 modules a ten-digit Code 128 C value needs, so scaling can
        // be checked against a known width.
        var meret = new CimkeMeret { SzelessegMm = 40m, MagassagMm = 25m };
        var raszter = CimkeRaszterSzabalyok.Keszit(meret, 200);
        return new CimkeSablon
        {
            Nev = CimkeSablonNevKezelo.Keszit(meret, "polc"),
            CimkeMeret = meret,
            ReferenciaRaszterOsztalyDpi = 200,
            KanonikusRaszter = raszter,
            Objektumok =
            [
                new CimkeVonalkodObjektum { X = 0, Y = 0, Width = 2 * 110, Height = 60, PxPerModule = 2 },
                new CimkeSzovegObjektum { X = 0, Y = 70, Width = 220, Height = 40, Adatforras = CimkeAdatforras.Kotetlen, StatikusSzoveg = "Polc" },
                new CimkeArBlokkObjektum { X = 0, Y = 115, Width = 220, Height = 30, ArFormatum = CimkeArFormatum.Egysegar }
            ]
        };
    }

    /// <summary>
    /// Round trip through the JSON store, then derivation for a 300 DPI printer, then data
    /// resolution for a product row.
    /// </summary>
    [Fact]
    public void Cimkesablon_mentve_visszaolvasva_es_a_vonalkod_a_kert_meretben_kerul_a_render_tervbe()
    {
        var tarolo = new CimkeSablonTarolo(Path.Combine(mappa, "cimkesablonok.json"));
        var sablon = VonalkodosSablon();
        tarolo.Ment(new CimkeSablonGyujtemeny { Sablonok = [sablon], MintatermekSajatVonalkod = "1234567890" });

        // The reloaded template must keep its id, the name built from size and suffix, the safe
        // rectangle and the id of the unbound text.
        var visszaolvasott = Assert.Single(tarolo.Betolt().Sablonok);
        Assert.Equal(sablon.Azonosito, visszaolvasott.Azonosito);
        Assert.Equal("40×25 mm – polc", visszaolvasott.Nev);
        Assert.Equal(sablon.KanonikusRaszter.BiztonsagosTeglalap.Width, visszaolvasott.KanonikusRaszter.BiztonsagosTeglalap.Width);
        var kotetlen = Assert.IsType<CimkeSzovegObjektum>(visszaolvasott.Objektumok[1]);
        Assert.Equal(((CimkeSzovegObjektum)sablon.Objektumok[1]).KotetlenAzonosito, kotetlen.KotetlenAzonosito);
        Assert.Equal(CimkeArFormatum.Egysegar, Assert.IsType<CimkeArBlokkObjektum>(visszaolvasott.Objektumok[2]).ArFormatum);

        // 300 DPI-s nyomtatóra: a vonalkód téglalapja arányosan nő, és pontosan elfér benne a 110 modulos Code 128 C minta 3 px/modullal.
        var terv = CimkeSablonSzarmaztato.Szarmaztat(visszaolvasott, 300);
        var vonalkod = Assert.IsType<CimkeRenderVonalkodObjektum>(terv.Objektumok[0]);
        var minta = CimkeCode128C.Kodol("1234567890");
        // Code 128 C packs digit pairs. Start C is 105 and the pairs give 12, 34, 56, 78 and 90.
        // The checksum is (105 + 1·12 + 2·34 + 3·56 + 4·78 + 5·90) mod 103 = 1115 mod 103 = 85,
        // followed by stop 106.
        Assert.Equal(new[] { 105, 12, 34, 56, 78, 90, 85, 106 }, minta.Szimbolumok.Select(s => s.Ertek));
        // Eight symbols: seven of 11 modules, the stop of 13, and 10 quiet modules on each side
        // make 110.
        Assert.Equal(vonalkod.TeljesModulhossz, minta.TeljesModulhossz);
        // 220 px at 200 DPI scales to 220 × 300 / 200 = 330 px.
        Assert.Equal(330, vonalkod.Width);
        // 330 / 110 = 3 px per module with no remainder, so the width needed at 3 px is exactly
        // the box width.
        Assert.Equal(3, CimkeVonalkodGeometria.LegnagyobbBeleferoPxPerModule(minta, vonalkod.Width));
        Assert.Equal(vonalkod.Width, CimkeVonalkodGeometria.SzuksegesSzelesseg(minta, 3));
        Assert.True(CimkeVonalkodGeometria.SzuksegesSzelesseg(minta, 3) <= terv.Szelesseg);

        // The product's own barcode is set to the sample value, so the resolved barcode can be
        // compared. The unbound text is resolved through the dictionary keyed by its
        // KotetlenAzonosito.
        var termek = TesztAdatbazis.Termek(TesztAdatbazis.Uj(), 7, 1m);
        termek["sajat_vonalkod"] = "1234567890";
        var adat = CimkeTermekAdatok.DataRowBol(termek, new Dictionary<Guid, string> { [kotetlen.KotetlenAzonosito] = "A-12" });
        Assert.Equal("1234567890", CimkeAdatFeloldo.Felold(vonalkod.Adatforras, "", CimkeArFormatum.Ar, adat));
        Assert.Equal("A-12", CimkeAdatFeloldo.Felold(CimkeAdatforras.Kotetlen, "Polc", CimkeArFormatum.Ar, adat, kotetlen.KotetlenAzonosito));
        Assert.Equal("1\u00a0270 Ft/db", CimkeAdatFeloldo.Felold(CimkeArFormatum.Egysegar, "", adat));
    }

    [Theory]
    [InlineData("123456789")]
    [InlineData("12345A7890")]
    [InlineData("")]
    public void Code128C_csak_paros_szamu_szamjegyet_kodol(string adat)
    {
        // Code 128 C encodes digits in pairs, so an odd digit count, a non-digit and an empty
        // value must each throw ArgumentException.
        Assert.Throws<ArgumentException>(() => CimkeCode128C.Kodol(adat));
    }

    [Fact]
    public void Code128C_szimbolumok_modulszelessege_es_quiet_zone()
    {
        // This gives start, 00, 99, checksum and stop: four symbols of 11 modules plus a stop of
        // 13 and 10 quiet modules on each side, 77 in all.
        var minta = CimkeCode128C.Kodol("0099");
        Assert.All(minta.Szimbolumok.SkipLast(1), s => Assert.Equal(11, s.ElemSzelessegek.Sum()));
        Assert.Equal(13, minta.Szimbolumok[^1].ElemSzelessegek.Sum());
        Assert.Equal(10, minta.BalQuietZoneModulok);
        Assert.Equal(10 + 11 * 4 + 13 + 10, minta.TeljesModulhossz);
    }

    /// <summary>
    /// A negative expected position marks a row where Kalibralt must throw
    /// InvalidOperationException. In the first row, 400 − 300 leaves 100 px and 240 − 200 leaves
    /// 40; the expected 50 and 20 are half of each.
    /// </summary>
    [Theory]
    // nyomtatható terület, behúzások, eltolás, mért üres helyek -> kép helye, vagy hiba
    [InlineData(400, 240, 0, 0, null, null, 300, 200, 50, 20)]
    [InlineData(400, 240, 10, 5, 1.0, 1.0, 300, 200, 12, 7)]
    [InlineData(400, 240, 0, 0, null, null, 397, 200, -1, -1)]
    public void Cimkekep_elhelyezese_a_kalibralt_nyomtathato_teruleten(int szel, int mag, int bal, int felso,
        double? balUres, double? felsoUres, int kepSzel, int kepMag, int vartX, int vartY)
    {
        var profil = new CimkeNyomtatoProfil
        {
            RaszterOsztalyDpi = 200, TenylegesDpiX = 203, TenylegesDpiY = 203, BalBehuzas = bal, FelsoBehuzas = felso,
            BalUresHelyMm = (decimal?)balUres, FelsoUresHelyMm = (decimal?)felsoUres
        };
        if (vartX < 0)
        {
            Assert.Throws<InvalidOperationException>(() => CimkeNyomtatasElhelyezes.Kalibralt(profil, szel, mag, kepSzel, kepMag));
            return;
        }
        var cel = CimkeNyomtatasElhelyezes.Kalibralt(profil, szel, mag, kepSzel, kepMag);
        Assert.Equal((vartX, vartY, kepSzel, kepMag), (cel.X, cel.Y, cel.Width, cel.Height));
    }

    [Fact]
    public void Quiet_zone_hatara_a_mert_ures_helyekkel_a_kepen_kivulre_terjed()
    {
        // With no measured blank widths, the quiet-zone bounds are the image edges 0 and 300. Once
        // left and right blank widths are set, the bounds move outside the image, below 0 and
        // above 300.
        var profil = new CimkeNyomtatoProfil { RaszterOsztalyDpi = 200, TenylegesDpiX = 200 };
        var meret = new CimkeMeret { SzelessegMm = 40m, MagassagMm = 25m };
        Assert.Equal((0, 300), CimkeQuietZoneHatar.Szamol(profil, meret, 300));
        profil.BalUresHelyMm = 1.27m;
        profil.JobbUresHelyMm = 2.54m;
        Assert.Equal((-12, 322), CimkeQuietZoneHatar.Szamol(profil, meret, 300));
    }

    // ---------------------------------------------------------------- e-mail

    private static readonly byte[] Pdf = "%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n"u8.ToArray();

    /// <summary>
    /// A real send: one archived PDF, two recipients in a semicolon-separated list, and a STARTTLS
    /// login with the right password.
    /// </summary>
    [Fact]
    public async Task Bizonylat_elkuldve_a_MailKitTransporttal_megerkezik_a_mellekletevel()
    {
        using var smtp = new SmtpTesztKiszolgalo();
        var archivum = new MailPdfArchive(mappa);
        var naplo = new MailOutgoingLog(mappa);
        var melleklet = archivum.GetOrCreate("invoice:42|rev1"u8.ToArray(), () => Pdf);
        var szolgaltatas = new DocumentMailService(archivum, naplo, new MailKitTransport());

        var eredmeny = await szolgaltatas.SendAsync(smtp.Beallitasok(SmtpTesztKiszolgalo.Jelszo),
            new MailSendRequest("Számla", "SZ-2026/42", "vevo@example.hu; konyveles@example.hu", "Számla SZ-2026/42",
                "Mellékelten küldjük a számlát.", melleklet));

        Assert.Equal(MailOutcome.AcceptedBySmtp, eredmeny.Outcome);
        var level = Assert.Single(smtp.Levelek);
        Assert.Equal("Számla SZ-2026/42", level.Subject);
        // The recipient text is split into two mailboxes in the given order.
        Assert.Equal(new[] { "vevo@example.hu", "konyveles@example.hu" }, level.To.Mailboxes.Select(m => m.Address));
        var pdf = Assert.IsType<MimePart>(Assert.Single(level.Attachments));
        // The slash in the document number does not reach the attachment file name; a hyphen takes
        // its place.
        Assert.Equal("SZ-2026-42.pdf", pdf.FileName);
        using var tartalom = new MemoryStream();
        // DecodeTo removes the transfer encoding, so the bytes can be compared with the original
        // PDF.
        pdf.Content.DecodeTo(tartalom);
        Assert.Equal(Pdf, tartalom.ToArray());
        // Exactly one log entry is written, carrying this send's attempt id, outcome and
        // attachment hash.
        var bejegyzes = Assert.Single(naplo.ReadAll());
        Assert.Equal((eredmeny.AttemptId, MailOutcome.AcceptedBySmtp), (bejegyzes.Id, bejegyzes.Outcome));
        Assert.Equal(melleklet.ContentHash, bejegyzes.AttachmentHash);
    }

    /// <summary>
    /// With a wrong password, the connection check throws. A test send then ends as Failed with a
    /// generic message and a Failed log entry, and nothing is stored on the server.
    /// </summary>
    [Fact]
    public async Task Elutasitott_bejelentkezes_sikertelen_kuldeskent_es_kapcsolati_hibakent_jelenik_meg()
    {
        using var smtp = new SmtpTesztKiszolgalo();
        var beallitasok = smtp.Beallitasok("rossz-jelszo");
        var transport = new MailKitTransport();

        var hiba = await Assert.ThrowsAsync<InvalidOperationException>(() => transport.CheckConnectionAsync(beallitasok));
        Assert.StartsWith("Az SMTP-kapcsolat vagy hitelesítés sikertelen.", hiba.Message);

        var naplo = new MailOutgoingLog(mappa);
        var eredmeny = await new DocumentMailService(new MailPdfArchive(mappa), naplo, transport)
            .SendTestAsync(beallitasok, "vevo@example.hu");
        Assert.Equal((MailOutcome.Failed, "Az SMTP-küldés sikertelen."), (eredmeny.Outcome, eredmeny.Issue));
        Assert.Equal(MailOutcome.Failed, Assert.Single(naplo.ReadAll()).Outcome);
        Assert.Empty(smtp.Levelek);
    }

    /// <summary>
    /// A recipient with an injected CRLF header, a non-address and an empty string must be rejected
    /// before any attempt starts: no attempt id and no log entry. The host is loopback port 1,
    /// where no server from this test listens.
    /// </summary>
    [Theory]
    [InlineData("vevo@example.hu\r\nBcc: x@example.hu")]
    [InlineData("nem-cim")]
    [InlineData("")]
    public async Task Hibas_cimzett_eseten_halozati_kuldes_nem_indul(string cimzett)
    {
        var naplo = new MailOutgoingLog(mappa);
        var archivum = new MailPdfArchive(mappa);
        var melleklet = archivum.GetOrCreate("invoice:1"u8.ToArray(), () => Pdf);
        var eredmeny = await new DocumentMailService(archivum, naplo, new MailKitTransport()).SendAsync(
            new MailSenderSettings { Host = "127.0.0.1", Port = 1, UserName = "u", Password = "p", SenderAddress = "a@example.hu" },
            new MailSendRequest("Számla", "SZ-1", cimzett, "Tárgy", "", melleklet));
        Assert.Equal(MailOutcome.Failed, eredmeny.Outcome);
        Assert.Null(eredmeny.AttemptId);
        Assert.Empty(naplo.ReadAll());
    }

    /// <summary>A SmtpServer csomag kiszolgálója 127.0.0.1-en, STARTTLS-sel (a teszt idejére megbízhatóvá tett saját tanúsítvány) és kötelező hitelesítéssel.</summary>
    private sealed class SmtpTesztKiszolgalo : IDisposable
    {
        /// <summary>
        /// Hitelesito accepts only these credentials. Beallitasok takes the password as a
        /// parameter, so a test can pass a wrong one.
        /// </summary>
        internal const string Felhasznalo = "leltar";
        internal const string Jelszo = "Smtp#2026";
        private readonly X509Certificate2 tanusitvany;
        private readonly CancellationTokenSource leallitas = new();
        /// <summary>
        /// The free port comes from LicencCsereSzerver.SzabadPort.
        /// </summary>
        private readonly int port = LicencCsereSzerver.SzabadPort();
        /// <summary>
        /// Tarolo fills this list from server threads, so every access locks it.
        /// </summary>
        private readonly List<MimeMessage> levelek = [];

        internal SmtpTesztKiszolgalo()
        {
            using var rsa = RSA.Create(2048);
            var keres = new CertificateRequest("CN=LELTAR SMTP teszt", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var nevek = new SubjectAlternativeNameBuilder();
            nevek.AddIpAddress(IPAddress.Loopback);
            nevek.AddDnsName("localhost");
            keres.CertificateExtensions.Add(nevek.Build());
            keres.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var sajat = keres.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // Re-importing from a PFX export gives the server a certificate object loaded together
            // with its private key.
            tanusitvany = X509CertificateLoader.LoadPkcs12(sajat.Export(X509ContentType.Pfx), null);
            // A copy is added to the current user's Root store so the client's chain validation
            // accepts it; Dispose removes it again.
            using (var tar = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                tar.Open(OpenFlags.ReadWrite);
                tar.Add(X509CertificateLoader.LoadCertificate(tanusitvany.RawData));
            }
            // The endpoint listens on loopback, refuses authentication before STARTTLS and
            // requires authentication.
            var beallitas = new SmtpServerOptionsBuilder().ServerName("localhost")
                .Endpoint(v => v.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).Certificate(tanusitvany)
                    .AllowUnsecureAuthentication(false).AuthenticationRequired(true))
                .Build();
            var szolgaltatasok = new SmtpServer.ComponentModel.ServiceProvider();
            szolgaltatasok.Add(new Hitelesito());
            szolgaltatasok.Add(new Tarolo(levelek));
            // The server task is not awaited; cancelling leallitas in Dispose stops it.
            _ = new SmtpKiszolgalo(beallitas, szolgaltatasok).StartAsync(leallitas.Token);
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers never read the list while the server is
        /// adding to it.
        /// </summary>
        internal IReadOnlyList<MimeMessage> Levelek { get { lock (levelek) return levelek.ToArray(); } }

        internal MailSenderSettings Beallitasok(string jelszo) => new()
        {
            Host = "127.0.0.1", Port = port, TlsMode = MailTlsMode.StartTls, UserName = Felhasznalo, Password = jelszo,
            SenderAddress = "iroda@example.hu", SenderName = "Leltár Teszt Kft."
        };

        /// <summary>
        /// Stops the server, then removes the certificate copy from the Root store before disposing
        /// the certificate.
        /// </summary>
        public void Dispose()
        {
            leallitas.Cancel();
            using var tar = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            tar.Open(OpenFlags.ReadWrite);
            tar.Remove(X509CertificateLoader.LoadCertificate(tanusitvany.RawData));
            tanusitvany.Dispose();
        }

        private sealed class Hitelesito : IUserAuthenticator
        {
            public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
                => Task.FromResult(user == Felhasznalo && password == Jelszo);
        }

        private sealed class Tarolo(List<MimeMessage> levelek) : MessageStore
        {
            /// <summary>
            /// Parses the received DATA bytes as a MIME message, stores it and answers OK.
            /// </summary>
            public override async Task<SmtpValasz> SaveAsync(ISessionContext context, IMessageTransaction transaction,
                ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                using var folyam = new MemoryStream(buffer.ToArray());
                var level = await MimeMessage.LoadAsync(folyam, cancellationToken);
                lock (levelek) levelek.Add(level);
                return SmtpValasz.Ok;
            }
        }
    }

    // ---------------------------------------------------------------- licenc

    private static readonly string Gep = new('a', 64);

    /// <summary>
    /// Activation and refresh against LicencCsereSzerver are both refused with 401 and a server
    /// code, and each request is counted once.
    /// </summary>
    [Fact]
    public async Task Az_aktivalast_a_licenckiszolgalo_elutasitja_es_a_program_licenc_nelkul_marad()
    {
        using var szerver = new LicencCsereSzerver(LicencCsereSzerver.SzabadPort());
        szerver.Indit();
        var korabbi = Environment.GetEnvironmentVariable(AsztaliLicenc.SzerverCimValtozo);
        // The variable is pointed at the local server and restored in finally, so the change does
        // not outlast the test.
        Environment.SetEnvironmentVariable(AsztaliLicenc.SzerverCimValtozo, szerver.VegpontCim);
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            // The request counts checked below show that both calls reached the local server, even
            // though a different base address is passed to LicencSzerverCim.
            var kliens = new LicencHttpKliens(http, AsztaliLicenc.LicencSzerverCim(new Uri("https://license-server.example/api/v1/licenses/")));
            // The repeated-letter strings of fixed length give requests of a valid shape whose
            // values the server does not know.
            var aktivalas = await kliens.Aktival(new FuggoLicencAktivalas(new string('K', 43), Gep, new string('k', 43)), CancellationToken.None);
            var frissites = await kliens.Frissit(new LicencGepHitelesito(Guid.NewGuid(), new string('T', 43), new string('k', 43), Gep), CancellationToken.None);

            Assert.Equal((HttpStatusCode.Unauthorized, "INVALID_ACTIVATION"), (aktivalas.Statusz, aktivalas.SzerverKod));
            Assert.Equal((HttpStatusCode.Unauthorized, "INVALID_MACHINE_TOKEN"), (frissites.Statusz, frissites.SzerverKod));
            Assert.Null(aktivalas.Token);
            Assert.Null(aktivalas.GepToken);
            // Even a refused activation carries a 32-character request id.
            Assert.Equal(32, aktivalas.KeresAzonosito?.Length);
            Assert.Equal((1, 1), (szerver.AktivalasiKeresek, szerver.FrissitesiKeresek));

            // A program saját licencpéldánya (beágyazott kulcskészlet nélkül) nem fogad el semmit, és csak olvasható módot ad.
            var licenc = AsztaliLicenc.Kozos;
            Assert.Equal(LicencEllenorzes.BeallitasiHiba, licenc.Olvas().Ellenorzes);
            Assert.Equal(LicencMuveletKod.BeallitasiHiba, (await licenc.AktivalAsync(new string('K', 43))).Kod);
            // A gate over a licence that never validates reports read-only mode, refuses write
            // permission and throws from Ment without calling the save callback.
            var kapu = new BizonylatLicencKapu(licenc.Olvas, licenc.KeretNaplo);
            Assert.Equal(LicencHasznalatiMod.CsakOlvashato, kapu.HasznalatiAllapot().Mod);
            Assert.Throws<InvalidOperationException>(kapu.EllenorizIrasiJogot);
            var mentve = false;
            Assert.Throws<InvalidOperationException>(() => kapu.Ment(1, _ => mentve = true));
            Assert.False(mentve);
        }
        finally
        {
            Environment.SetEnvironmentVariable(AsztaliLicenc.SzerverCimValtozo, korabbi);
        }
    }

    /// <summary>
    /// The licence expired two days ago, is not a trial, and has a journal period prepared for the
    /// same activation. With the 14-day grace period named in the next test's message, about 12
    /// days remain; the range 11 to 13 leaves room for rounding at day boundaries.
    /// </summary>
    [Fact]
    public void Lejart_licenc_turelmi_idoben_a_helyi_keretbol_menthet_a_keret_fogyasaval()
    {
        var naplo = new LicencKeretNaplo(Path.Combine(mappa, "keret.db"));
        var lejarat = DateTimeOffset.UtcNow.AddDays(-2);
        var aktivalas = Guid.NewGuid();
        var jel = naplo.ElokeszitIdoszakot(aktivalas, lejarat.ToUnixTimeSeconds());
        var allapot = LejartAllapot(aktivalas, lejarat, jel, DateTimeOffset.UtcNow, probalicenc: false);
        var kapu = new BizonylatLicencKapu(() => allapot, naplo);

        var elotte = kapu.HasznalatiAllapot();
        Assert.Equal((LicencHasznalatiMod.TurelmiIdo, LicencKeretNaplo.Keret), (elotte.Mod, elotte.HatralevoBizonylat));
        Assert.InRange(elotte.HatralevoNap, 11, 13);

        var adatbazis = Path.Combine(mappa, "adatok.db");
        // Saving three documents through a real SQLite transaction uses up three slots of the
        // quota.
        kapu.Ment(3, kiegeszites => MentKiegeszitessel(adatbazis, kiegeszites!));
        Assert.Equal(LicencKeretNaplo.Keret - 3, kapu.HasznalatiAllapot().HatralevoBizonylat);
        // Asking for the whole quota now fails, and the message names the Keret − 3 slots that are
        // left.
        var tul = Assert.Throws<InvalidOperationException>(() =>
            kapu.Ment(LicencKeretNaplo.Keret, kiegeszites => MentKiegeszitessel(adatbazis, kiegeszites!)));
        Assert.Contains($"{LicencKeretNaplo.Keret - 3} hely maradt", tul.Message);
    }

    /// <summary>
    /// Every case must end in an exception from Ment whose message starts with the expected text,
    /// and the save callback must not run.
    /// </summary>
    [Theory]
    [InlineData("türelmi idő letelt", "A lejárat utáni 14 naptári nap eltelt.")]
    [InlineData("próbalicenc", "A próbalicenc lejárt.")]
    [InlineData("nincs licenc", "Az adatok módosításához aktiváld")]
    [InlineData("más aktiválás naplója", "A lejárat utáni kiállításhoz szükséges helyi licencnapló")]
    public void Licenckapu_csak_olvashato_vagy_elutasito_allapotai(string eset, string uzenet)
    {
        var naplo = new LicencKeretNaplo(Path.Combine(mappa, "keret.db"));
        var lejarat = DateTimeOffset.UtcNow.AddDays(-30);
        var aktivalas = Guid.NewGuid();
        var jel = naplo.ElokeszitIdoszakot(aktivalas, lejarat.ToUnixTimeSeconds());
        // Grace expired: 30 days after expiry. Trial: checked one day after expiry, with no
        // journal mark. Other journal: a mark with a new activation id and an expiry one less than
        // the prepared period's, so it does not match the journal.
        LicencAllapot allapot = eset switch
        {
            "türelmi idő letelt" => LejartAllapot(aktivalas, lejarat, jel, DateTimeOffset.UtcNow, false),
            "próbalicenc" => LejartAllapot(aktivalas, lejarat, null, lejarat.AddDays(1), true),
            "nincs licenc" => new LicencAllapot(LicencEllenorzes.NincsLicenc),
            _ => LejartAllapot(aktivalas, lejarat, new LicencKeretJel(Guid.NewGuid(), jel.Lejarat - 1), lejarat.AddDays(1), false)
        };
        var kapu = new BizonylatLicencKapu(() => allapot, naplo);

        // For the mismatching-journal case only the refusal is checked, not the mode.
        if (eset != "más aktiválás naplója")
            Assert.Equal(LicencHasznalatiMod.CsakOlvashato, kapu.HasznalatiAllapot().Mod);
        var mentve = false;
        var hiba = Assert.Throws<InvalidOperationException>(() => kapu.Ment(1, _ => mentve = true));
        Assert.StartsWith(uzenet, hiba.Message);
        Assert.False(mentve);
    }

    /// <summary>
    /// Builds an expired state whose entitlement started one year before expiry; probalicenc
    /// selects the trial or the base feature list.
    /// </summary>
    private static LicencAllapot LejartAllapot(Guid aktivalas, DateTimeOffset lejarat, LicencKeretJel? jel,
        DateTimeOffset ellenorzes, bool probalicenc) =>
        new(LicencEllenorzes.Lejart,
            new LicencJogosultsag(Guid.NewGuid(), aktivalas, 1, probalicenc ? ["trial"] : ["base"],
                lejarat.AddYears(-1), lejarat.AddYears(-1), lejarat),
            aktivalas, false, jel, ellenorzes);

    /// <summary>Úgy alkalmazza a licenckapu mentési kiegészítését, ahogy a program SQLite-mentése.</summary>
    private static void MentKiegeszitessel(string adatbazis, ISqliteMentesKiegeszites kiegeszites)
    {
        // Pooling=False makes closing the connection release the database file, so Dispose can
        // delete the temporary folder.
        using var kapcsolat = new SqliteConnection($"Data Source={adatbazis};Pooling=False");
        kapcsolat.Open();
        // Elokeszit runs on the open connection before the transaction begins, and Ment runs
        // inside it, followed by the commit.
        kiegeszites.Elokeszit(kapcsolat);
        using var tranzakcio = kapcsolat.BeginTransaction();
        kiegeszites.Ment(kapcsolat, tranzakcio);
        tranzakcio.Commit();
    }

    // ---------------------------------------------------------------- LORRITRA

    [Fact]
    public async Task Lorritra_katalogus_letoltve_feldolgozva_es_osszevetve_a_helyi_termekekkel()
    {
        // LorritraCsereSzerver serves the catalogue locally. The base-address variable points the
        // downloader at it and is restored in finally.
        using var bolt = new LorritraCsereSzerver(LorritraCsereSzerver.SzabadPort());
        bolt.Indit();
        var korabbi = Environment.GetEnvironmentVariable(LorritraKatalogusUrlOlvaso.AlapCimValtozo);
        Environment.SetEnvironmentVariable(LorritraKatalogusUrlOlvaso.AlapCimValtozo, bolt.AlapCim);
        try
        {
            // A zero pause between requests keeps the download quick.
            using var http = new LorritraHttpLetolto(keresKoz: TimeSpan.Zero);
            var eredmeny = await new LorritraKatalogusLetolto(http).LetoltTeljesKatalogustAsync();

            Assert.Empty(eredmeny.Hibak);
            Assert.True(eredmeny.LetoltesTeljes);
            Assert.Equal(3, eredmeny.Termekek.Count);
            var csatorna = eredmeny.Termekek.Single(t => t.Cikkszam == "KC6060");
            // Net price, public gross price, unit quantity, unit and internal id of the KC6060
            // item as parsed.
            Assert.Equal((1850.5m, 2350.14m, 1m, "db", "1002"),
                (csatorna.NettoAr, csatorna.NyilvanosBruttoAr, csatorna.EgysegMennyiseg, csatorna.Mertekegyseg, csatorna.BelsoId));
            Assert.Equal(new Uri("https://kanokft.hu/termekek-es-szolgaltatasok/termekek-kabelcsatornak/pvc-csatornak/pvc-csatorna-60x60/"), csatorna.TermekUrl);
            Assert.Contains("PVC csatornák", csatorna.Kategoriak);

            // Local data: supplier 5; product 1 with net 1800 and an article code row KC-6060 for
            // supplier 5; product 2 with unit m and a new name.
            var db = TesztAdatbazis.Uj();
            TesztAdatbazis.Sor(db, "beszallitok", ("beszallito_id", 5), ("beszallito_nev", "LORRITRA Kft."));
            TesztAdatbazis.Termek(db, 1, 10m)["netto"] = 1800m;
            TesztAdatbazis.Termek(db, 2, 8m, "m")["nev"] = "C-sín horganyzott 2 m";
            TesztAdatbazis.Sor(db, "termek_cikkszamok", ("termek_cikkszam_id", 1), ("termek_id", 1), ("eredeti_cikkszam", "KC-6060"), ("beszallito_id", 5));
            var helyi = LorritraLeltarForrasOlvaso.Olvas(db);
            using var parosito = new LorritraTermekParosito(db, null);

            // KC6060 ranks product 1 first even though the stored code contains a hyphen; CS-200
            // ranks product 2 first.
            Assert.Equal(1, parosito.Talalatok(csatorna, 8).First());
            var sin = eredmeny.Termekek.Single(t => t.Cikkszam == "CS-200");
            Assert.Equal(2, parosito.Talalatok(sin, 8).First());
            var sor = new LorritraOsszehasonlitasSor(csatorna, helyi.Single(t => t.Id == 1));
            // 1850.5 − 1800 = 50.5.
            Assert.Equal(50.5m, sor.ArElteres);
            Assert.Equal("Nem összevethető", new LorritraOsszehasonlitasSor(sin, helyi.Single(t => t.Id == 2)).ElteresSzoveg);

            // With supplier 5 given, product 1, which has a code row for that supplier, is
            // linkable; product 2, which has none, is not.
            using var beszallitoSzerint = new LorritraTermekParosito(db, 5);
            Assert.True(beszallitoSzerint.Kotheto(1));
            Assert.False(beszallitoSzerint.Kotheto(2));
        }
        finally
        {
            Environment.SetEnvironmentVariable(LorritraKatalogusUrlOlvaso.AlapCimValtozo, korabbi);
        }
    }

    /// <summary>
    /// A valid session from bolt.Belep logs in. An unknown session value makes BeleptetAsync throw
    /// LorritraMunkamenetLejartKivetel and leaves the connection logged out.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Lorritra_bejelentkezes_a_munkamenet_ellenorzesevel(bool ervenyes)
    {
        using var bolt = new LorritraCsereSzerver(LorritraCsereSzerver.SzabadPort());
        bolt.Indit();
        var korabbi = Environment.GetEnvironmentVariable(LorritraKatalogusUrlOlvaso.AlapCimValtozo);
        Environment.SetEnvironmentVariable(LorritraKatalogusUrlOlvaso.AlapCimValtozo, bolt.AlapCim);
        try
        {
            var munkamenet = ervenyes ? bolt.Belep("leltar@example.hu", "Lorritra#2026")! : "lejart";
            using var kapcsolat = new LorritraKatalogusKapcsolat(null, null);
            // The login task is started before the branch and is then either awaited or checked
            // for the exception.
            var belepes = kapcsolat.BeleptetAsync([new Cookie(LorritraCsereSzerver.MunkamenetSuti, munkamenet, "/", "kanokft.hu")], CancellationToken.None);
            if (ervenyes)
            {
                await belepes;
                Assert.True(kapcsolat.Bejelentkezett);
            }
            else
            {
                await Assert.ThrowsAsync<LorritraMunkamenetLejartKivetel>(() => belepes);
                Assert.False(kapcsolat.Bejelentkezett);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable(LorritraKatalogusUrlOlvaso.AlapCimValtozo, korabbi);
        }
    }
}
