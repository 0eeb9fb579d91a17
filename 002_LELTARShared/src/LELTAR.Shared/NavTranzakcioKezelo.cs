/*
 * Keeps a local history of NAV data-submission transactions as rows of the nav_tranzakciok
 * DataTable inside a DataSet, and answers questions about that history. New rows are created as
 * waiting, prepared, submitted or historical-reconciliation entries; each takes its id from the
 * id_szamlalok counter table, which is then advanced past it. Later calls fill in the same row
 * step by step: requestId, archived request body, manage response, transactionId and status
 * updates. Queries skip deleted rows, pick the latest row per invoice and environment, and in
 * several cases hide invoices whose current ELES row is DONE. Environments are always normalised
 * to ELES or TESZT, and values are read through tolerant helpers that return empty defaults for
 * missing columns or DBNull.
 */
using System.Data;
using System.Security.Cryptography;

namespace LELTAR.Shared;

/// <summary>
/// A NAV-adatszolgáltatások beküldési azonosítóit, válaszait és helyi állapotát kezeli.
/// </summary>
public static class NavTranzakcioKezelo
{
    /// <summary>
    /// Name of the DataTable inside the DataSet that these methods read and write;
    /// EllenorizNavTranzakcioSort refuses rows belonging to any other table.
    /// </summary>
    public const string TablaNev = "nav_tranzakciok";
    /// <summary>
    /// Used both as the primary id column name and as the counter key in id_szamlalok, so the id
    /// column and its counter are tied to the same name.
    /// </summary>
    public const string IdTipus = "nav_tranzakcio_id";
    /// <summary>
    /// Rows in this state have neither requestId nor transactionId; VarakozoBekuldesek and
    /// VisszavonTortenetiVarakozoBekuldest both require exactly that combination.
    /// </summary>
    public const string VarakozikAllapot = "varakozik";
    /// <summary>
    /// Set once a requestId is fixed but no transactionId exists yet; BefejezetlenBekuldesek picks
    /// such rows up again.
    /// </summary>
    public const string ElokeszitveAllapot = "elokeszitve";
    /// <summary>
    /// Set by JelolBizonytalannak; uncertain rows that have a requestId but no transactionId count
    /// as unfinished, just like prepared ones.
    /// </summary>
    public const string BizonytalanAllapot = "bizonytalan";
    /// <summary>
    /// Written by JelolElutasitottnak; ElutasitottBekuldesUjrakuldheto allows CREATE, MODIFY and
    /// STORNO rows in this state, or in aborted, to be resent.
    /// </summary>
    public const string ElutasitvaAllapot = "elutasitva";
    /// <summary>
    /// Written only by MellozTesztFolyamatokatElesDoneMiatt, to TESZT rows made obsolete because
    /// the invoice is DONE in ELES.
    /// </summary>
    public const string MellozveAllapot = "mellozve";
    /// <summary>
    /// Operation code of historical-reconciliation rows. TortenetiEgyeztetendoSor compares it
    /// case-sensitively, while VanKorabbiTortenetiEgyeztetes ignores case.
    /// </summary>
    public const string TortenetiEgyeztetesMuvelet = "QUERY";
    /// <summary>
    /// Operation code marking technical-annulment rows, matched ignoring case in
    /// TechnikaiErvenytelenitesSor; such rows are judged by the verification states below rather
    /// than the ordinary ones.
    /// </summary>
    public const string TechnikaiErvenytelenitesMuvelet = "ANNUL";
    /// <summary>
    /// Optional boolean column on the szamlak table; when it is absent or DBNull, the invoice
    /// counts as not locked.
    /// </summary>
    public const string TechnikaiNavRendezesZarOszlopNev = "technikai_nav_rendezes_zarolt";

    /// <summary>
    /// Verification states of annulment rows. Of these, only verification_done cancels an earlier
    /// ELES DONE row in AktualisElesDoneSor and permits a resend.
    /// </summary>
    public const string AnnulmentVerificationPending = "verification_pending";
    public const string AnnulmentVerificationDone = "verification_done";
    public const string AnnulmentVerificationRejected = "verification_rejected";
    /// <summary>
    /// verification_done, verification_rejected and not_verifiable all count as final in
    /// VeglegesAllapot. Pending does not, so pending annulments stay in FuggobenLevoTranzakciok.
    /// </summary>
    public const string AnnulmentNotVerifiable = "not_verifiable";

    /// <summary>
    /// Előkészített NAV-beküldésként vesz fel egy számlát a megadott requestId-val.
    /// </summary>
    public static DataRow HozzaadElokeszitettBekuldest(
        DataSet adatbazis,
        int szamlaId,
        string requestId,
        string technicalUser,
        string muvelet,
        DateTime idopont,
        string kornyezet = "TESZT")
    {
        // Every check runs before any write, so a failing call leaves both the transaction table
        // and the counter unchanged.
        ArgumentNullException.ThrowIfNull(adatbazis);
        if (szamlaId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(szamlaId));
        }

        if (string.IsNullOrWhiteSpace(requestId))
        {
            throw new ArgumentException("A NAV requestId kötelező.", nameof(requestId));
        }

        DataTable szamlaTabla = adatbazis.Tables["szamlak"]
            ?? throw new InvalidOperationException("A számlák táblája hiányzik.");
        // Rows.Find looks the id up by the szamlak primary key; an id with no matching invoice row
        // stops the call.
        if (szamlaTabla.Rows.Find(szamlaId) is null)
        {
            throw new InvalidOperationException($"A NAV-beküldéshez tartozó számla nem található: #{szamlaId}.");
        }

        DataTable tabla = adatbazis.Tables[TablaNev]
            ?? throw new InvalidOperationException("A NAV-tranzakciók táblája hiányzik.");
        DataTable? idSzamlalok = adatbazis.Tables["id_szamlalok"];
        if (idSzamlalok is null)
        {
            throw new InvalidOperationException("Az ID-számlálók táblája hiányzik.");
        }

        // The trimmed value is both compared and stored, so ' R1 ' and 'R1' count as the same
        // requestId.
        string tisztaRequestId = requestId.Trim();
        // A linear, ordinal scan over all live rows: a requestId must be unique across the whole
        // table, whatever the invoice or environment.
        if (tabla.Rows.Cast<DataRow>().Any(sor =>
                sor.RowState != DataRowState.Deleted &&
                string.Equals(SzovegErtek(sor, "request_id"), tisztaRequestId, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("Ez a NAV requestId már szerepel a helyi tranzakciótörténetben: " +
                                                tisztaRequestId + ".");
        }

        // Both the counter table and the transaction table are passed in. The counter is set to
        // ujId + 1 only after the row has been added, so ujId 41 leaves it at 42.
        int ujId = IdSzamlaloKezelo.KovetkezoId(idSzamlalok, IdTipus, tabla, IdTipus);
        DataRow ujSor = tabla.NewRow();
        ujSor[IdTipus] = ujId;
        ujSor["szamla_id"] = szamlaId;
        // Empty strings rather than DBNull keep the text columns readable by SzovegErtek, and
        // later duplicate checks treat them as unset.
        ujSor["transaction_id"] = "";
        ujSor["request_id"] = tisztaRequestId;
        ujSor["technical_user"] = (technicalUser ?? "").Trim();
        ujSor["kornyezet"] = NormalizalKornyezet(kornyezet);
        // Operation codes are stored trimmed and upper-cased, so ' create ' becomes CREATE. The
        // ordinal comparisons in ElutasitottBekuldesUjrakuldheto rely on this.
        ujSor["muvelet"] = (muvelet ?? "").Trim().ToUpperInvariant();
        // letrehozva and frissitve start out equal; the later recording methods move only
        // frissitve.
        ujSor["letrehozva"] = idopont;
        ujSor["frissitve"] = idopont;
        ujSor["allapot"] = ElokeszitveAllapot;
        ujSor["validacios_uzenetek"] = "";
        ujSor["bekuldes_valasz_xml"] = "";
        ujSor["statusz_valasz_xml"] = "";
        ujSor["technikai_hiba"] = "";
        // Because the row is added before the counter advances, an exception from Add leaves the
        // counter where it was.
        tabla.Rows.Add(ujSor);
        IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalok, IdTipus, ujId + 1);
        return ujSor;
    }

    /// <summary>
    /// Várakozó, még el nem indított NAV-beküldésként vesz fel egy számlát.
    /// </summary>
    public static DataRow HozzaadVarakozoBekuldest(
        DataSet adatbazis,
        int szamlaId,
        string muvelet,
        DateTime idopont,
        string kornyezet)
    {
        // Same guards as the prepared variant, but there is no requestId and no duplicate check,
        // so several waiting rows may exist for one invoice.
        ArgumentNullException.ThrowIfNull(adatbazis);
        if (szamlaId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(szamlaId));
        }

        DataTable szamlaTabla = adatbazis.Tables["szamlak"]
            ?? throw new InvalidOperationException("A számlák táblája hiányzik.");
        if (szamlaTabla.Rows.Find(szamlaId) is null)
        {
            throw new InvalidOperationException($"A NAV-adatszolgáltatáshoz tartozó számla nem található: #{szamlaId}.");
        }

        DataTable tabla = adatbazis.Tables[TablaNev]
            ?? throw new InvalidOperationException("A NAV-tranzakciók táblája hiányzik.");
        DataTable? idSzamlalok = adatbazis.Tables["id_szamlalok"];
        if (idSzamlalok is null)
        {
            throw new InvalidOperationException("Az ID-számlálók táblája hiányzik.");
        }

        int ujId = IdSzamlaloKezelo.KovetkezoId(idSzamlalok, IdTipus, tabla, IdTipus);
        DataRow ujSor = tabla.NewRow();
        ujSor[IdTipus] = ujId;
        ujSor["szamla_id"] = szamlaId;
        ujSor["transaction_id"] = "";
        // Empty request_id and transaction_id are how VarakozoBekuldesek and
        // VisszavonTortenetiVarakozoBekuldest recognise a row that has not been started yet.
        ujSor["request_id"] = "";
        ujSor["technical_user"] = "";
        // kornyezet has no default here. Any value other than ELES (ignoring case and surrounding
        // spaces) is stored as TESZT.
        ujSor["kornyezet"] = NormalizalKornyezet(kornyezet);
        ujSor["muvelet"] = (muvelet ?? "").Trim().ToUpperInvariant();
        ujSor["letrehozva"] = idopont;
        ujSor["frissitve"] = idopont;
        ujSor["allapot"] = VarakozikAllapot;
        ujSor["validacios_uzenetek"] = "";
        ujSor["bekuldes_valasz_xml"] = "";
        ujSor["statusz_valasz_xml"] = "";
        ujSor["technikai_hiba"] = "";
        tabla.Rows.Add(ujSor);
        // Moves the counter past the id just used, as every row-creating method here does.
        IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalok, IdTipus, ujId + 1);
        return ujSor;
    }

    /// <summary>
    /// Rögzíti a NAV-kérés requestId-ját és a technikai felhasználót, majd előkészítettnek jelöli a sort.
    /// </summary>
    public static void RogzitElokeszitest(DataRow navTranzakcio, string requestId, string technicalUser, DateTime idopont)
    {
        // Rejects null, foreign-table, deleted and detached rows before anything is written.
        EllenorizNavTranzakcioSort(navTranzakcio);
        if (string.IsNullOrWhiteSpace(requestId))
        {
            throw new ArgumentException("A NAV requestId kötelező.", nameof(requestId));
        }

        string tisztaRequestId = requestId.Trim();
        // The uniqueness check skips the row itself. Repeating the call with the same requestId on
        // the same row therefore succeeds and only refreshes the other fields.
        if (navTranzakcio.Table.Rows.Cast<DataRow>().Any(sor =>
                sor != navTranzakcio && sor.RowState != DataRowState.Deleted &&
                string.Equals(SzovegErtek(sor, "request_id"), tisztaRequestId, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("Ez a NAV requestId már szerepel a helyi tranzakciótörténetben: " +
                                                tisztaRequestId + ".");
        }

        navTranzakcio["request_id"] = tisztaRequestId;
        navTranzakcio["technical_user"] = (technicalUser ?? "").Trim();
        // Any earlier state, including waiting or uncertain, is replaced with prepared, and the
        // technical error log is cleared.
        navTranzakcio["allapot"] = ElokeszitveAllapot;
        navTranzakcio["frissitve"] = idopont;
        navTranzakcio["technikai_hiba"] = "";
    }

    /// <summary>
    /// Stores the submission response and its transactionId, then marks the row bekuldve. The
    /// transactionId must be unique among the other live rows. The response goes through
    /// RogzitManageValaszt first, so a differing earlier response throws before the transactionId
    /// or state changes. An identical earlier response is accepted, and the remaining steps still
    /// run.
    /// </summary>
    public static void RogzitBekuldesValaszt(
        DataRow navTranzakcio,
        string transactionId,
        string bekuldesValaszXml,
        DateTime idopont)
    {
        EllenorizNavTranzakcioSort(navTranzakcio);
        if (string.IsNullOrWhiteSpace(transactionId))
        {
            throw new ArgumentException("A NAV transactionId kötelező.", nameof(transactionId));
        }

        DataTable tabla = navTranzakcio.Table;
        string tisztaTransactionId = transactionId.Trim();
        if (tabla.Rows.Cast<DataRow>().Any(sor =>
                sor != navTranzakcio && sor.RowState != DataRowState.Deleted &&
                string.Equals(SzovegErtek(sor, "transaction_id"), tisztaTransactionId, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("Ez a NAV transactionId már szerepel a helyi tranzakciótörténetben: " +
                                                tisztaTransactionId + ".");
        }

        RogzitManageValaszt(navTranzakcio, bekuldesValaszXml, idopont);
        navTranzakcio["transaction_id"] = tisztaTransactionId;
        // bekuldve is written as a literal string, here and in HozzaadBekuldest, rather than
        // through a constant.
        navTranzakcio["allapot"] = "bekuldve";
        navTranzakcio["frissitve"] = idopont;
    }

    /// <summary>
    /// Archives the exact UTF-8 request body once, together with its SHA-256 hex digest and a
    /// timestamp. A stored requestId must already exist. Repeating the call with identical bytes on
    /// a complete archive does nothing; different bytes, a mismatched digest or a missing timestamp
    /// throw. A digest or timestamp without a body also throws, so a partial archive is never
    /// completed.
    /// </summary>
    public static void RogzitBekuldesKerest(DataRow navTranzakcio, byte[] utf8Body, DateTime idopont)
    {
        EllenorizNavTranzakcioSort(navTranzakcio);
        ArgumentNullException.ThrowIfNull(utf8Body);
        if (utf8Body.Length == 0)
        {
            throw new ArgumentException("A NAV-kérés törzse nem lehet üres.", nameof(utf8Body));
        }

        if (string.IsNullOrWhiteSpace(SzovegErtek(navTranzakcio, "request_id")))
        {
            throw new InvalidOperationException(
                "A NAV-kérés csak a requestId tartósítása után archiválható.");
        }

        // Convert.ToHexString turns the 32-byte digest into 64 upper-case hex characters, which
        // are compared ordinally with the stored value below.
        string osszeg = Convert.ToHexString(SHA256.HashData(utf8Body));
        if (!navTranzakcio.IsNull("bekuldes_keres_utf8"))
        {
            byte[] korabbi = (byte[])navTranzakcio["bekuldes_keres_utf8"];
            string korabbiOsszeg = navTranzakcio.IsNull("bekuldes_keres_sha256")
                ? ""
                : Convert.ToString(navTranzakcio["bekuldes_keres_sha256"]) ?? "";
            // A repeat is accepted only when all three agree: same bytes, same stored digest and a
            // recorded timestamp.
            if (!korabbi.AsSpan().SequenceEqual(utf8Body) ||
                !string.Equals(korabbiOsszeg, osszeg, StringComparison.Ordinal) ||
                navTranzakcio.IsNull("bekuldes_keres_rogzitve"))
            {
                throw new InvalidOperationException(
                    "A NAV-kérés archivált törzse nem írható felül eltérő adattal.");
            }

            // Returning here leaves frissitve untouched, so a repeated archive call does not show
            // up as a change.
            return;
        }

        if (!navTranzakcio.IsNull("bekuldes_keres_sha256") ||
            !navTranzakcio.IsNull("bekuldes_keres_rogzitve"))
        {
            throw new InvalidOperationException("A NAV-kérés archívuma hiányos, ezért nem írható felül.");
        }

        // The caller's array is copied, so later changes to utf8Body do not alter the archive.
        navTranzakcio["bekuldes_keres_utf8"] = (byte[])utf8Body.Clone();
        navTranzakcio["bekuldes_keres_sha256"] = osszeg;
        navTranzakcio["bekuldes_keres_rogzitve"] = idopont;
        navTranzakcio["frissitve"] = idopont;
    }

    /// <summary>
    /// Write-once store for the manage response in bekuldes_valasz_xml, with null treated as empty.
    /// If a non-empty response is already stored, identical text is accepted silently and different
    /// text throws. An empty stored value counts as unset, so it can be replaced later.
    /// </summary>
    public static void RogzitManageValaszt(DataRow navTranzakcio, string valaszXml, DateTime idopont)
    {
        EllenorizNavTranzakcioSort(navTranzakcio);
        string tisztaValasz = valaszXml ?? "";
        string korabbiValasz = SzovegErtek(navTranzakcio, "bekuldes_valasz_xml");
        if (korabbiValasz.Length > 0)
        {
            if (!string.Equals(korabbiValasz, tisztaValasz, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "A NAV manage-válasza nem írható felül eltérő tartalommal.");
            }

            return;
        }

        navTranzakcio["bekuldes_valasz_xml"] = tisztaValasz;
        navTranzakcio["frissitve"] = idopont;
    }

    /// <summary>
    /// Marks the row uncertain and appends the error through FrissitTechnikaiHibat; a blank error
    /// only refreshes frissitve. The requestId stays, so a row without a transactionId remains in
    /// BefejezetlenBekuldesek.
    /// </summary>
    public static void JelolBizonytalannak(DataRow navTranzakcio, string hiba, DateTime idopont)
    {
        EllenorizNavTranzakcioSort(navTranzakcio);
        navTranzakcio["allapot"] = BizonytalanAllapot;
        FrissitTechnikaiHibat(navTranzakcio, hiba, idopont);
    }

    /// <summary>
    /// Marks the row rejected and writes the response into bekuldes_valasz_xml directly, without
    /// the write-once comparison of RogzitManageValaszt, then appends the error text.
    /// </summary>
    public static void JelolElutasitottnak(DataRow navTranzakcio, string hiba, string valaszXml, DateTime idopont)
    {
        EllenorizNavTranzakcioSort(navTranzakcio);
        navTranzakcio["allapot"] = ElutasitvaAllapot;
        navTranzakcio["bekuldes_valasz_xml"] = valaszXml ?? "";
        FrissitTechnikaiHibat(navTranzakcio, hiba, idopont);
    }

    /// <summary>
    /// Creates a row that is already bekuldve, with a known transactionId and response, in a single
    /// step. The duplicate check covers every live row, because the new row is not yet in the
    /// table.
    /// </summary>
    public static DataRow HozzaadBekuldest(
        DataSet adatbazis,
        int szamlaId,
        string transactionId,
        string muvelet,
        string bekuldesValaszXml,
        DateTime idopont,
        string kornyezet = "TESZT")
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        if (szamlaId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(szamlaId));
        }

        if (string.IsNullOrWhiteSpace(transactionId))
        {
            throw new ArgumentException("A NAV transactionId kötelező.", nameof(transactionId));
        }

        DataTable? szamlaTable = adatbazis.Tables["szamlak"]
            ?? throw new InvalidOperationException("A számlák táblája hiányzik.");
        if (szamlaTable.Rows.Find(szamlaId) is null)
        {
            throw new InvalidOperationException(
                $"A NAV-tranzakcióhoz tartozó számla nem található: #{szamlaId}.");
        }

        DataTable tabla = adatbazis.Tables[TablaNev]
            ?? throw new InvalidOperationException("A NAV-tranzakciók táblája hiányzik.");
        DataTable? idSzamlalok = adatbazis.Tables["id_szamlalok"];
        if (idSzamlalok is null)
        {
            throw new InvalidOperationException("Az ID-számlálók táblája hiányzik.");
        }

        // The trimmed transactionId is compared ordinally against every live row and is also the
        // form stored below.
        if (tabla.Rows.Cast<DataRow>().Any(sor =>
                sor.RowState != DataRowState.Deleted &&
                string.Equals(SzovegErtek(sor, "transaction_id"), transactionId.Trim(), StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "Ez a NAV transactionId már szerepel a helyi tranzakciótörténetben: " + transactionId.Trim() + ".");
        }

        int ujId = IdSzamlaloKezelo.KovetkezoId(idSzamlalok, IdTipus, tabla, IdTipus);
        DataRow ujSor = tabla.NewRow();
        ujSor[IdTipus] = ujId;
        ujSor["szamla_id"] = szamlaId;
        ujSor["transaction_id"] = transactionId.Trim();
        ujSor["request_id"] = "";
        ujSor["technical_user"] = "";
        ujSor["kornyezet"] = NormalizalKornyezet(kornyezet);
        ujSor["muvelet"] = (muvelet ?? "").Trim().ToUpperInvariant();
        ujSor["letrehozva"] = idopont;
        ujSor["frissitve"] = idopont;
        ujSor["allapot"] = "bekuldve";
        ujSor["validacios_uzenetek"] = "";
        ujSor["bekuldes_valasz_xml"] = bekuldesValaszXml ?? "";
        ujSor["statusz_valasz_xml"] = "";
        ujSor["technikai_hiba"] = "";
        tabla.Rows.Add(ujSor);
        IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalok, IdTipus, ujId + 1);
        return ujSor;
    }

    /// <summary>
    /// Records a historical reconciliation as a finished done row. The extract XML goes into
    /// statusz_valasz_xml and the non-blank warnings into validacios_uzenetek. The environment is
    /// normalised once and used both for the check and for the stored value.
    /// </summary>
    public static DataRow HozzaadTortenetiEgyeztetest(
        DataSet adatbazis,
        int szamlaId,
        string transactionId,
        int index,
        string muvelet,
        string kivonatXml,
        IEnumerable<string> figyelmeztetesek,
        DateTime idopont,
        string kornyezet)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        if (szamlaId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(szamlaId));
        }

        if (string.IsNullOrWhiteSpace(transactionId))
        {
            throw new ArgumentException("A történeti NAV-egyeztetéshez transactionId szükséges.", nameof(transactionId));
        }

        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if ((adatbazis.Tables["szamlak"] ?? throw new InvalidOperationException("A számlák táblája hiányzik."))
            .Rows.Find(szamlaId) is null)
        {
            throw new InvalidOperationException(
                $"A történeti NAV-egyeztetés számlája nem található: #{szamlaId}.");
        }

        string kornyezetErtek = NormalizalKornyezet(kornyezet);
        // Only the latest row of the same invoice and environment matters. A reconciliation is
        // allowed when there is no such row, when that row is an aborted INVOICE_NUMBER_NOT_UNIQUE
        // one, or when it is a pending QUERY egyeztetendo row; anything else throws.
        DataRow? legutobbi = LegutobbiSzamlahozKornyezetben(adatbazis, szamlaId, kornyezetErtek);
        if (legutobbi is not null &&
            !TortenetiEgyeztetesselFeloldhatoDuplikaltSzamla(legutobbi) &&
            !TortenetiEgyeztetendoSor(legutobbi))
        {
            throw new InvalidOperationException(
                "A számlához ebben a NAV-környezetben már tartozik tranzakció: #" + szamlaId +
                " (" + kornyezetErtek + ").");
        }

        DataTable tabla = adatbazis.Tables[TablaNev]
            ?? throw new InvalidOperationException("A NAV-tranzakciók táblája hiányzik.");
        DataTable? idSzamlalok = adatbazis.Tables["id_szamlalok"];
        if (idSzamlalok is null)
        {
            throw new InvalidOperationException("Az ID-számlálók táblája hiányzik.");
        }

        int ujId = IdSzamlaloKezelo.KovetkezoId(idSzamlalok, IdTipus, tabla, IdTipus);
        DataRow ujSor = tabla.NewRow();
        ujSor[IdTipus] = ujId;
        ujSor["szamla_id"] = szamlaId;
        ujSor["transaction_id"] = transactionId.Trim();
        ujSor["request_id"] = "";
        ujSor["technical_user"] = "";
        ujSor["kornyezet"] = kornyezetErtek;
        ujSor["muvelet"] = (muvelet ?? "").Trim().ToUpperInvariant();
        ujSor["letrehozva"] = idopont;
        ujSor["frissitve"] = idopont;
        // The literal done is stored directly, whereas FrissitStatuszt passes its state through
        // NormalizalNavAllapot first.
        ujSor["allapot"] = "done";
        // Blank warnings are dropped and the rest are joined with CRLF; a null list gives an empty
        // string. For example, 'W1', ' ', 'W2' becomes W1, CRLF, W2.
        ujSor["validacios_uzenetek"] = string.Join("\r\n", (figyelmeztetesek ?? Enumerable.Empty<string>())
            .Where(uzenet => !string.IsNullOrWhiteSpace(uzenet)));
        ujSor["bekuldes_valasz_xml"] = "";
        ujSor["statusz_valasz_xml"] = kivonatXml ?? "";
        ujSor["technikai_hiba"] = "";
        tabla.Rows.Add(ujSor);
        IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalok, IdTipus, ujId + 1);
        return ujSor;
    }

    /// <summary>
    /// Ensures the invoice has a pending historical-reconciliation row in the given environment. If
    /// the latest row already is one, that row is updated in place (new message, cleared error log)
    /// and returned, and the counter is not touched. Otherwise a new QUERY egyeztetendo row is
    /// added, provided there is no latest row or it is an aborted duplicate-number row.
    /// </summary>
    public static DataRow HozzaadVagyFrissitTortenetiEgyeztetendoSort(
        DataSet adatbazis,
        int szamlaId,
        string uzenet,
        DateTime idopont,
        string kornyezet)
    {
        ArgumentNullException.ThrowIfNull(adatbazis);
        if (szamlaId <= 0) throw new ArgumentOutOfRangeException(nameof(szamlaId));

        if ((adatbazis.Tables["szamlak"] ?? throw new InvalidOperationException("A számlák táblája hiányzik."))
            .Rows.Find(szamlaId) is null)
        {
            throw new InvalidOperationException($"A történeti NAV-egyeztetés számlája nem található: #{szamlaId}.");
        }

        string kornyezetErtek = NormalizalKornyezet(kornyezet);
        DataRow? legutobbi = LegutobbiSzamlahozKornyezetben(adatbazis, szamlaId, kornyezetErtek);
        // TortenetiEgyeztetendoSor returns false for null, so the null-forgiving access below only
        // runs on an existing row.
        if (TortenetiEgyeztetendoSor(legutobbi))
        {
            legutobbi!["frissitve"] = idopont;
            // The new message replaces the previous one instead of being appended.
            legutobbi["validacios_uzenetek"] = (uzenet ?? "").Trim();
            legutobbi["technikai_hiba"] = "";
            return legutobbi;
        }

        // A latest row that is neither pending nor an aborted duplicate-number row blocks the
        // creation; the check comes before the table lookups.
        if (legutobbi is not null &&
            !TortenetiEgyeztetesselFeloldhatoDuplikaltSzamla(legutobbi))
        {
            throw new InvalidOperationException(
                "A számla legutóbbi NAV-tranzakciója nem történeti egyeztetéssel feloldható: #" +
                szamlaId + " (" + kornyezetErtek + ").");
        }

        DataTable tabla = adatbazis.Tables[TablaNev]
            ?? throw new InvalidOperationException("A NAV-tranzakciók táblája hiányzik.");
        DataTable? idSzamlalok = adatbazis.Tables["id_szamlalok"];
        if (idSzamlalok is null) throw new InvalidOperationException("Az ID-számlálók táblája hiányzik.");

        int ujId = IdSzamlaloKezelo.KovetkezoId(idSzamlalok, IdTipus, tabla, IdTipus);
        DataRow ujSor = tabla.NewRow();
        ujSor[IdTipus] = ujId;
        ujSor["szamla_id"] = szamlaId;
        ujSor["transaction_id"] = "";
        ujSor["request_id"] = "";
        ujSor["technical_user"] = "";
        ujSor["kornyezet"] = kornyezetErtek;
        ujSor["muvelet"] = TortenetiEgyeztetesMuvelet;
        ujSor["letrehozva"] = idopont;
        ujSor["frissitve"] = idopont;
        // Empty identifiers, the QUERY operation and the egyeztetendo state together are exactly
        // the shape TortenetiEgyeztetendoSor recognises.
        ujSor["allapot"] = "egyeztetendo";
        ujSor["validacios_uzenetek"] = (uzenet ?? "").Trim();
        ujSor["bekuldes_valasz_xml"] = "";
        ujSor["statusz_valasz_xml"] = "";
        ujSor["technikai_hiba"] = "";
        tabla.Rows.Add(ujSor);
        IdSzamlaloKezelo.BeallitKovetkezoId(idSzamlalok, IdTipus, ujId + 1);
        return ujSor;
    }

    /// <summary>
    /// Replaces the state, validation messages and status XML with the result of a status query.
    /// The state goes through NormalizalNavAllapot, messages are filtered and CRLF-joined as in
    /// HozzaadTortenetiEgyeztetest, and null XML becomes empty. Unlike the manage response, the
    /// status XML is overwritten on every call.
    /// </summary>
    public static void FrissitStatuszt(
        DataRow navTranzakcio,
        string allapot,
        IEnumerable<string> validaciosUzenetek,
        string statuszValaszXml,
        DateTime idopont)
    {
        EllenorizNavTranzakcioSort(navTranzakcio);
        navTranzakcio["allapot"] = BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(allapot);
        navTranzakcio["validacios_uzenetek"] = string.Join(
            "\r\n",
            (validaciosUzenetek ?? Enumerable.Empty<string>()).Where(uzenet => !string.IsNullOrWhiteSpace(uzenet)));
        navTranzakcio["statusz_valasz_xml"] = statuszValaszXml ?? "";
        navTranzakcio["frissitve"] = idopont;
    }

    /// <summary>
    /// Appends a timestamped entry to the technical error log instead of replacing it. Blank input
    /// adds nothing but still moves frissitve.
    /// </summary>
    public static void FrissitTechnikaiHibat(DataRow navTranzakcio, string hiba, DateTime idopont)
    {
        EllenorizNavTranzakcioSort(navTranzakcio);
        string tisztaHiba = (hiba ?? "").Trim();
        if (tisztaHiba.Length > 0)
        {
            string korabbi = SzovegErtek(navTranzakcio, "technikai_hiba");
            // Each entry is the formatted time, an en dash and the trimmed text. Entries are
            // separated by CRLF, so a second error 'timeout' adds a new line ending in ' –
            // timeout'.
            string ujHiba = idopont.ToString("yyyy:MM:dd HH:mm:ss") + " – " + tisztaHiba;
            navTranzakcio["technikai_hiba"] = string.IsNullOrWhiteSpace(korabbi)
                ? ujHiba
                : korabbi + "\r\n" + ujHiba;
        }

        navTranzakcio["frissitve"] = idopont;
    }

    /// <summary>
    /// Returns the first live row, in table order, whose stored transactionId equals the trimmed
    /// argument ordinally. Returns null when the DataSet or the table is missing, or the id is
    /// blank.
    /// </summary>
    public static DataRow? KeresTransactionIdAlapjan(DataSet adatbazis, string transactionId)
    {
        DataTable? tabla = adatbazis?.Tables[TablaNev];
        if (tabla is null || string.IsNullOrWhiteSpace(transactionId))
        {
            return null;
        }

        return tabla.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted)
            .FirstOrDefault(sor => string.Equals(
                SzovegErtek(sor, "transaction_id"),
                transactionId.Trim(),
                StringComparison.Ordinal));
    }

    /// <summary>
    /// The same lookup on request_id, with the same handling of null, blank and deleted rows.
    /// </summary>
    public static DataRow? KeresRequestIdAlapjan(DataSet adatbazis, string requestId)
    {
        DataTable? tabla = adatbazis?.Tables[TablaNev];
        if (tabla is null || string.IsNullOrWhiteSpace(requestId))
        {
            return null;
        }

        return tabla.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted)
            .FirstOrDefault(sor => string.Equals(
                SzovegErtek(sor, "request_id"),
                requestId.Trim(),
                StringComparison.Ordinal));
    }

    /// <summary>
    /// Lists waiting rows that are ready to be started: live, with no transactionId or requestId,
    /// in exactly the varakozik state, with the invoice not locked for technical NAV settlement,
    /// and with no current ELES DONE row for the invoice. Results are ordered oldest first by
    /// letrehozva, with ties broken by id.
    /// </summary>
    public static IReadOnlyList<DataRow> VarakozoBekuldesek(DataSet? adatbazis)
    {
        DataTable? tabla = adatbazis?.Tables[TablaNev];
        if (tabla is null)
        {
            return Array.Empty<DataRow>();
        }

        DataRow[] jeloltek = tabla.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted &&
                          string.IsNullOrWhiteSpace(SzovegErtek(sor, "transaction_id")) &&
                          string.IsNullOrWhiteSpace(SzovegErtek(sor, "request_id")) &&
                          string.Equals(SzovegErtek(sor, "allapot"), VarakozikAllapot, StringComparison.Ordinal) &&
                          !SzamlaTechnikaiNavRendezesZarolt(adatbazis, EgeszErtek(sor, "szamla_id")))
            .ToArray();

        // Annulments are not kept here, so every candidate of an invoice with a current ELES DONE
        // row is dropped, whatever the candidate's own environment.
        return KizarElesDoneSzamlakat(tabla, jeloltek)
            .OrderBy(sor => DatumErtek(sor, "letrehozva"))
            .ThenBy(sor => EgeszErtek(sor, IdTipus))
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// A bizonylatszám alapján megadja, hogy a számla technikai NAV-rendezése zárolt-e.
    /// </summary>
    public static bool SzamlaTechnikaiNavRendezesZarolt(DataSet? adatbazis, string? bizonylatszam)
    {
        // A missing input, table or column means not locked, so data without the lock column
        // behaves as unlocked.
        if (adatbazis is null || string.IsNullOrWhiteSpace(bizonylatszam))
        {
            return false;
        }

        DataTable? szamlaTabla = adatbazis.Tables["szamlak"];
        if (szamlaTabla is null ||
            !szamlaTabla.Columns.Contains("bizonylatszam") ||
            !szamlaTabla.Columns.Contains(TechnikaiNavRendezesZarOszlopNev))
        {
            return false;
        }

        // The document number is trimmed and matched, ignoring case, against the first live
        // invoice row. If nothing matches, the row helper receives null and returns false.
        string keresett = bizonylatszam.Trim();
        DataRow? szamla = szamlaTabla.Rows.Cast<DataRow>()
            .FirstOrDefault(sor => sor.RowState != DataRowState.Deleted &&
                                   string.Equals(SzovegErtek(sor, "bizonylatszam"), keresett, StringComparison.OrdinalIgnoreCase));
        return SzamlaSorTechnikaiNavRendezesZarolt(szamla);
    }

    /// <summary>
    /// A számla azonosítója (<c>szamla_id</c>) alapján megadja, hogy a technikai NAV-rendezése zárolt-e.
    /// </summary>
    public static bool SzamlaTechnikaiNavRendezesZarolt(DataSet? adatbazis, int szamlaId)
    {
        // Ids of zero or below, a missing table or a missing lock column all give false; Rows.Find
        // uses the szamlak primary key.
        if (adatbazis is null || szamlaId <= 0)
        {
            return false;
        }

        DataTable? szamlaTabla = adatbazis.Tables["szamlak"];
        if (szamlaTabla is null || !szamlaTabla.Columns.Contains(TechnikaiNavRendezesZarOszlopNev))
        {
            return false;
        }

        return SzamlaSorTechnikaiNavRendezesZarolt(szamlaTabla.Rows.Find(szamlaId));
    }

    /// <summary>
    /// Shared row check: a null, deleted or tableless row, a missing column or DBNull count as
    /// unlocked. Otherwise Convert.ToBoolean decides, so a stored 'True' string or the number 1
    /// also means locked.
    /// </summary>
    private static bool SzamlaSorTechnikaiNavRendezesZarolt(DataRow? szamla)
    {
        if (szamla is null ||
            szamla.RowState == DataRowState.Deleted ||
            szamla.Table is null ||
            !szamla.Table.Columns.Contains(TechnikaiNavRendezesZarOszlopNev) ||
            szamla.IsNull(TechnikaiNavRendezesZarOszlopNev))
        {
            return false;
        }

        return Convert.ToBoolean(szamla[TechnikaiNavRendezesZarOszlopNev]);
    }

    /// <summary>
    /// Azokat a várakozó beküldéseket adja, amelyeket közvetlenül egy történeti egyeztetés előzött meg.
    /// Nem ad vissza már élesen elfogadott, DONE állapotú számlát.
    /// </summary>
    public static IReadOnlyList<DataRow> TortenetiEgyeztetesbolSzarmazoVarakozoBekuldesek(DataSet? adatbazis)
    {
        // Starts from the same waiting-row filter as VarakozoBekuldesek, but without the
        // settlement-lock check.
        DataTable? tabla = adatbazis?.Tables[TablaNev];
        if (tabla is null)
        {
            return Array.Empty<DataRow>();
        }

        DataRow[] varakozokAvagySzamlahoz =
        [
            .. tabla.Rows.Cast<DataRow>()
                .Where(varakozo =>
                    varakozo.RowState != DataRowState.Deleted &&
                    string.IsNullOrWhiteSpace(SzovegErtek(varakozo, "transaction_id")) &&
                    string.IsNullOrWhiteSpace(SzovegErtek(varakozo, "request_id")) &&
                    string.Equals(SzovegErtek(varakozo, "allapot"), VarakozikAllapot, StringComparison.Ordinal))
        ];
        // ELES DONE invoices are removed before the history lookup, so their rows never reach the
        // per-invoice grouping.
        varakozokAvagySzamlahoz = KizarElesDoneSzamlakat(tabla, varakozokAvagySzamlahoz).ToArray();
        if (varakozokAvagySzamlahoz.Length == 0)
        {
            return Array.Empty<DataRow>();
        }

        // Only rows of invoices that still have candidates are grouped, so each candidate searches
        // its own invoice's rows instead of the whole table.
        HashSet<int> szamlaIdk = varakozokAvagySzamlahoz
            .Select(sor => EgeszErtek(sor, "szamla_id"))
            .ToHashSet();
        ILookup<int, DataRow> szamlaSorok = tabla.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted && szamlaIdk.Contains(EgeszErtek(sor, "szamla_id")))
            .ToLookup(sor => EgeszErtek(sor, "szamla_id"));

        // A candidate is kept when VanKorabbiTortenetiEgyeztetes finds a matching older
        // reconciliation for it; the ordering is the same as in VarakozoBekuldesek.
        return varakozokAvagySzamlahoz
            .Where(varakozo => VanKorabbiTortenetiEgyeztetes(szamlaSorok[EgeszErtek(varakozo, "szamla_id")], varakozo))
            .OrderBy(sor => DatumErtek(sor, "letrehozva"))
            .ThenBy(sor => EgeszErtek(sor, IdTipus))
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// A még el nem indított, várakozó beküldést NAV-küldés nélküli, egyeztetendő
    /// történeti egyeztetéssé alakítja vissza.
    /// </summary>
    public static void VisszavonTortenetiVarakozoBekuldest(DataRow navTranzakcio, string uzenet, DateTime idopont)
    {
        // Only an unstarted waiting row can be turned back. An existing identifier or any other
        // state throws before anything changes.
        EllenorizNavTranzakcioSort(navTranzakcio);
        if (!string.IsNullOrWhiteSpace(SzovegErtek(navTranzakcio, "transaction_id")) ||
            !string.IsNullOrWhiteSpace(SzovegErtek(navTranzakcio, "request_id")) ||
            !string.Equals(SzovegErtek(navTranzakcio, "allapot"), VarakozikAllapot, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Csak még el nem indított, várakozó NAV-beküldés vonható vissza.");
        }

        // With QUERY, egyeztetendo and empty identifiers, the row matches
        // TortenetiEgyeztetendoSor, so HozzaadVagyFrissitTortenetiEgyeztetendoSort later updates
        // it in place instead of creating a new row.
        navTranzakcio["muvelet"] = TortenetiEgyeztetesMuvelet;
        navTranzakcio["allapot"] = "egyeztetendo";
        // The new message replaces the old text, and the technical error log is cleared.
        navTranzakcio["validacios_uzenetek"] = (uzenet ?? "").Trim();
        navTranzakcio["technikai_hiba"] = "";
        navTranzakcio["frissitve"] = idopont;
    }

    /// <summary>
    /// Decides whether a waiting row was created right after a reconciliation. It looks for another
    /// row of the same invoice and environment with a smaller id, a QUERY operation (case ignored),
    /// a message containing 'a számla beküldésre várakozik', and a frissitve at or before the
    /// waiting row's creation but no more than one minute earlier. For example, a reconciliation
    /// updated at 10:00:00 with the waiting row created at 10:00:45 qualifies; created at 10:01:01
    /// it does not.
    /// </summary>
    private static bool VanKorabbiTortenetiEgyeztetes(IEnumerable<DataRow> sorok, DataRow varakozo)
    {
        int varakozoId = EgeszErtek(varakozo, IdTipus);
        int szamlaId = EgeszErtek(varakozo, "szamla_id");
        string kornyezet = Kornyezet(varakozo);
        DateTime varakozasLetrehozva = DatumErtek(varakozo, "letrehozva");
        return sorok.Any(sor =>
            sor != varakozo &&
            EgeszErtek(sor, IdTipus) < varakozoId &&
            EgeszErtek(sor, "szamla_id") == szamlaId &&
            string.Equals(Kornyezet(sor), kornyezet, StringComparison.Ordinal) &&
            string.Equals(SzovegErtek(sor, "muvelet"), TortenetiEgyeztetesMuvelet, StringComparison.OrdinalIgnoreCase) &&
            SzovegErtek(sor, "validacios_uzenetek").IndexOf(
                "a számla beküldésre várakozik",
                StringComparison.OrdinalIgnoreCase) >= 0 &&
            DatumErtek(sor, "frissitve") <= varakozasLetrehozva &&
            varakozasLetrehozva - DatumErtek(sor, "frissitve") <= TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Rows that were started but not confirmed: live, with a requestId but no transactionId, and
    /// in prepared or uncertain state (ordinal match), ordered oldest first.
    /// </summary>
    public static IReadOnlyList<DataRow> BefejezetlenBekuldesek(DataSet adatbazis)
    {
        DataTable? tabla = adatbazis?.Tables[TablaNev];
        if (tabla is null)
        {
            return Array.Empty<DataRow>();
        }

        DataRow[] jeloltek = tabla.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted &&
                          string.IsNullOrWhiteSpace(SzovegErtek(sor, "transaction_id")) &&
                          !string.IsNullOrWhiteSpace(SzovegErtek(sor, "request_id")) &&
                          (string.Equals(SzovegErtek(sor, "allapot"), ElokeszitveAllapot, StringComparison.Ordinal) ||
                           string.Equals(SzovegErtek(sor, "allapot"), BizonytalanAllapot, StringComparison.Ordinal)))
            .ToArray();

        // Passing true keeps annulment rows even when their invoice has a current ELES DONE row,
        // so annulments in progress are still reported; other rows of such invoices are dropped.
        return KizarElesDoneSzamlakat(tabla, jeloltek, true)
            .OrderBy(sor => DatumErtek(sor, "letrehozva"))
            .ThenBy(sor => EgeszErtek(sor, IdTipus))
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Latest live row of the invoice in any environment, chosen by LegutobbiSor. Returns null for
    /// a missing table or an id of zero or below.
    /// </summary>
    public static DataRow? LegutobbiSzamlahoz(DataSet adatbazis, int szamlaId)
    {
        DataTable? tabla = adatbazis?.Tables[TablaNev];
        return tabla is null || szamlaId <= 0
            ? null
            : LegutobbiSor(tabla.Rows.Cast<DataRow>()
                .Where(sor => sor.RowState != DataRowState.Deleted && EgeszErtek(sor, "szamla_id") == szamlaId));
    }

    /// <summary>
    /// Az aktuális NAV-környezetben keresi a számla utolsó tranzakcióját. Így a TESZT-környezetben
    /// korábban feldolgozott számla történeti állapota nem vakíthatja el az ÉLES környezetet.
    /// </summary>
    public static DataRow? LegutobbiSzamlahozKornyezetben(DataSet adatbazis, int szamlaId, string kornyezet)
    {
        DataTable? tabla = adatbazis?.Tables[TablaNev];
        if (tabla is null || szamlaId <= 0)
        {
            return null;
        }

        // The requested environment is normalised the same way as stored values, so 'eles ' finds
        // ELES rows and any other text finds TESZT rows.
        string tisztaKornyezet = NormalizalKornyezet(kornyezet);
        return LegutobbiSor(tabla.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted &&
                          EgeszErtek(sor, "szamla_id") == szamlaId &&
                          string.Equals(Kornyezet(sor), tisztaKornyezet, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Current ELES DONE row of the invoice, whatever environment the caller works in. Returns null
    /// if there is none or if a later verified annulment cancelled it.
    /// </summary>
    public static DataRow? LegutobbiElesDoneSzamlahoz(DataSet adatbazis, int szamlaId)
    {
        DataTable? tabla = adatbazis?.Tables[TablaNev];
        return tabla is null || szamlaId <= 0 ? null : AktualisElesDoneSor(tabla, szamlaId);
    }

    /// <summary>
    /// Összegyűjti az adott NAV-környezet utolsó tranzakcióját, valamint a hatósági szintű
    /// ÉLES <c>DONE</c> állapotot egyetlen tranzakciólekérdezésből. Ezzel a kész-listázás
    /// nem indít külön, számlánkénti keresést.
    /// </summary>
    public static Dictionary<int, (DataRow? Aktualis, DataRow? ElesDone, DataRow? Legutobbi)> KeszitSzamlaAllapotIndexet(DataSet? adatbazis, string kornyezet)
    {
        Dictionary<int, (DataRow? Aktualis, DataRow? ElesDone, DataRow? Legutobbi)> eredmeny = [];
        DataTable? tabla = adatbazis?.Tables[TablaNev];
        if (tabla is null)
        {
            return eredmeny;
        }

        string tisztaKornyezet = NormalizalKornyezet(kornyezet);
        // All live rows are grouped by invoice id in one pass, so each invoice's three values come
        // from its own group instead of a fresh scan of the table.
        foreach (IGrouping<int, DataRow> csoport in tabla.Rows.Cast<DataRow>()
                     .Where(sor => sor.RowState != DataRowState.Deleted)
                     .ToLookup(sor => EgeszErtek(sor, "szamla_id")))
        {
            // Rows whose szamla_id is missing or DBNull read as 0 through EgeszErtek and are
            // skipped here.
            if (csoport.Key <= 0)
            {
                continue;
            }

            // Aktualis is the latest row in the requested environment, ElesDone the current ELES
            // DONE row and Legutobbi the latest row in any environment. Invoices with no
            // transaction rows get no entry at all.
            eredmeny[csoport.Key] = (
                LegutobbiSor(csoport.Where(sor => string.Equals(Kornyezet(sor), tisztaKornyezet, StringComparison.Ordinal))),
                AktualisElesDoneSor(csoport, csoport.Key),
                LegutobbiSor(csoport));
        }

        return eredmeny;
    }

    /// <summary>
    /// Latest means the highest id; letrehozva only breaks ties between equal ids. So id 12 created
    /// earlier still beats id 11 created later. An empty sequence gives null.
    /// </summary>
    private static DataRow? LegutobbiSor(IEnumerable<DataRow> sorok)
    {
        return sorok
            .OrderByDescending(sor => EgeszErtek(sor, IdTipus))
            .ThenByDescending(sor => DatumErtek(sor, "letrehozva"))
            .FirstOrDefault();
    }

    /// <summary>
    /// Rows that have a transactionId but are not yet in a final state, ordered oldest first.
    /// Through VeglegesAllapot(DataRow), an annulment counts as final only in one of its three
    /// closing verification states.
    /// </summary>
    public static IReadOnlyList<DataRow> FuggobenLevoTranzakciok(DataSet adatbazis)
    {
        DataTable? tabla = adatbazis?.Tables[TablaNev];
        if (tabla is null)
        {
            return Array.Empty<DataRow>();
        }

        DataRow[] jeloltek = tabla.Rows.Cast<DataRow>().Where(sor =>
            sor.RowState != DataRowState.Deleted &&
            !string.IsNullOrWhiteSpace(SzovegErtek(sor, "transaction_id")) &&
            !VeglegesAllapot(sor)).ToArray();

        // As in BefejezetlenBekuldesek, annulments are kept even for invoices with a current ELES
        // DONE row.
        return KizarElesDoneSzamlakat(tabla, jeloltek, true)
            .OrderBy(sor => DatumErtek(sor, "letrehozva"))
            .ThenBy(sor => EgeszErtek(sor, IdTipus))
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Marks the invoice's open TESZT rows as mellozve so they are not resumed. This covers
    /// prepared, uncertain or waiting states (case ignored) and pending reconciliation rows, but
    /// never annulments. The ELES DONE state is taken as given: the method reads no ELES row. It
    /// returns the rows it changed, or an empty list.
    /// </summary>
    public static IReadOnlyList<DataRow> MellozTesztFolyamatokatElesDoneMiatt(DataSet? adatbazis, int szamlaId, DateTime idopont)
    {
        DataTable? tabla = adatbazis?.Tables[TablaNev];
        if (tabla is null || szamlaId <= 0)
        {
            return Array.Empty<DataRow>();
        }

        List<DataRow> erintettek = tabla.Rows.Cast<DataRow>()
            .Where(sor => sor.RowState != DataRowState.Deleted &&
                          EgeszErtek(sor, "szamla_id") == szamlaId &&
                          string.Equals(Kornyezet(sor), "TESZT", StringComparison.Ordinal) &&
                          !TechnikaiErvenytelenitesSor(sor) &&
                          (string.Equals(SzovegErtek(sor, "allapot"), ElokeszitveAllapot, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(SzovegErtek(sor, "allapot"), BizonytalanAllapot, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(SzovegErtek(sor, "allapot"), VarakozikAllapot, StringComparison.OrdinalIgnoreCase) ||
                           TortenetiEgyeztetendoSor(sor)))
            .ToList();

        foreach (DataRow sor in erintettek)
        {
            // The 'waiting for submission' phrase is rewritten to 'no longer waiting', in both
            // capitalisations. After that, VanKorabbiTortenetiEgyeztetes no longer treats these
            // rows as the origin of a waiting submission.
            string korabbiUzenet = SzovegErtek(sor, "validacios_uzenetek")
                .Replace("A számla beküldésre várakozik", "A számla már nem vár beküldésre", StringComparison.Ordinal)
                .Replace("a számla beküldésre várakozik", "a számla már nem vár beküldésre", StringComparison.Ordinal);
            string ujUzenet = "Az ÉLES NAV-rendszerben DONE állapotú számla azonosítása megtörtént; " +
                              "ez a korábbi TESZT folyamat már nem vár beküldésre és nem állítható helyre automatikusan.";
            sor["allapot"] = MellozveAllapot;
            // The explanation is appended on a new line after the rewritten old text, or stands
            // alone when there was no old text.
            sor["validacios_uzenetek"] = string.IsNullOrWhiteSpace(korabbiUzenet)
                ? ujUzenet
                : korabbiUzenet.TrimEnd() + "\r\n" + ujUzenet;
            sor["frissitve"] = idopont;
        }

        return erintettek.AsReadOnly();
    }

    /// <summary>
    /// Removes candidates whose invoice has a current ELES DONE row. With the flag set, annulment
    /// candidates neither select invoices nor get removed. Example: candidates A (invoice 5,
    /// CREATE) and B (invoice 5, ANNUL), with invoice 5 DONE in ELES: without the flag both go,
    /// with it only A goes. Invoice ids of zero or below are never looked up, so their candidates
    /// always pass.
    /// </summary>
    private static IEnumerable<DataRow> KizarElesDoneSzamlakat(DataTable tabla, DataRow[] jeloltek, bool megtartTechnikaiErvenyteleniteseket = false)
    {
        HashSet<int> szamlaIdk = jeloltek
            .Where(sor => !megtartTechnikaiErvenyteleniteseket || !TechnikaiErvenytelenitesSor(sor))
            .Select(sor => EgeszErtek(sor, "szamla_id"))
            .Where(szamlaId => szamlaId > 0).ToHashSet();
        // With no invoice to check, the array is returned as it is and the table is not scanned.
        if (szamlaIdk.Count == 0)
        {
            return jeloltek;
        }

        // Only the ELES rows of the candidates' invoices are grouped; AktualisElesDoneSor then
        // applies the DONE and annulment rules to each invoice.
        ILookup<int, DataRow> sorokPerSzamla = tabla.Rows.Cast<DataRow>().Where(sor =>
            sor.RowState != DataRowState.Deleted &&
            szamlaIdk.Contains(EgeszErtek(sor, "szamla_id")) &&
            string.Equals(Kornyezet(sor), "ELES", StringComparison.Ordinal))
            .ToLookup(sor => EgeszErtek(sor, "szamla_id"));
        HashSet<int> elesDoneSzamlaIdk = sorokPerSzamla
            .Where(sorok => AktualisElesDoneSor(sorok, sorok.Key) is not null)
            .Select(sorok => sorok.Key)
            .ToHashSet();

        return jeloltek.Where(sor =>
            !elesDoneSzamlaIdk.Contains(EgeszErtek(sor, "szamla_id")) ||
            (megtartTechnikaiErvenyteleniteseket && TechnikaiErvenytelenitesSor(sor)));
    }

    /// <summary>
    /// Megkeresi a számla utolsó, transactionId-val rendelkező, DONE állapotú ÉLES sorát.
    /// Egy később ellenőrzötten (<c>verification_done</c>) lezárt technikai érvénytelenítés
    /// a korábbi DONE sort érvényteleníti.
    /// </summary>
    private static DataRow? AktualisElesDoneSor(DataTable tabla, int szamlaId)
    {
        // Lets a whole table be searched; the overload below does its own filtering by invoice,
        // environment and deletion.
        return AktualisElesDoneSor(tabla.Rows.Cast<DataRow>(), szamlaId);
    }

    /// <summary>
    /// Walks the invoice's live ELES rows in id order (frissitve breaks ties) and keeps the last
    /// DONE row that has a transactionId. A later verification_done annulment resets the result to
    /// null, and a still later DONE row sets it again. Example: 3 DONE, 4 ANNUL verification_done,
    /// 5 DONE gives row 5; without row 5 the result is null.
    /// </summary>
    private static DataRow? AktualisElesDoneSor(IEnumerable<DataRow> sorok, int szamlaId)
    {
        DataRow? utolsoDone = null;
        foreach (DataRow sor in sorok
                     .Where(sor => sor.RowState != DataRowState.Deleted &&
                                   EgeszErtek(sor, "szamla_id") == szamlaId &&
                                   string.Equals(Kornyezet(sor), "ELES", StringComparison.Ordinal))
                     .OrderBy(sor => EgeszErtek(sor, IdTipus))
                     .ThenBy(sor => DatumErtek(sor, "frissitve")))
        {
            string allapot = BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(SzovegErtek(sor, "allapot"));
            // An annulment row never becomes the result itself; of its states, only
            // verification_done has any effect.
            if (TechnikaiErvenytelenitesSor(sor))
            {
                if (string.Equals(allapot, AnnulmentVerificationDone, StringComparison.Ordinal))
                {
                    utolsoDone = null;
                }
            }
            else if (!string.IsNullOrWhiteSpace(SzovegErtek(sor, "transaction_id")) &&
                     string.Equals(allapot, "done", StringComparison.Ordinal))
            {
                utolsoDone = sor;
            }
        }

        return utolsoDone;
    }

    /// <summary>
    /// Megadja, hogy a sor technikai érvénytelenítés (ANNUL) műveletet rögzít-e.
    /// </summary>
    public static bool TechnikaiErvenytelenitesSor(DataRow? navTranzakcio)
    {
        // Deleted rows are never annulments, and ANNUL is matched ignoring case, so a stored
        // 'annul' counts too.
        return navTranzakcio is not null &&
               navTranzakcio.RowState != DataRowState.Deleted &&
               string.Equals(
                   SzovegErtek(navTranzakcio, "muvelet"),
                   TechnikaiErvenytelenitesMuvelet,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Csak ellenőrzötten (<c>verification_done</c>) lezárt technikai érvénytelenítés után
    /// engedélyezett a számla újraküldése.
    /// </summary>
    public static bool TechnikaiErvenytelenitesUtanUjrakuldesEngedelyezett(DataRow? navTranzakcio)
    {
        // Both conditions must hold: an ordinary row never permits a resend here, whatever its
        // state.
        return TechnikaiErvenytelenitesSor(navTranzakcio) &&
               string.Equals(
                   BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(SzovegErtek(navTranzakcio, "allapot")),
                   AnnulmentVerificationDone,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// A tranzakció számlaszintű NAV-állapota. Hiányzó sornál <c>nem_kuldott</c>; technikai
    /// érvénytelenítésnél az ellenőrzés állapotából képzett érték.
    /// </summary>
    public static string SzamlaSzintuAllapot(DataRow? navTranzakcio)
    {
        if (navTranzakcio is null || navTranzakcio.RowState == DataRowState.Deleted)
        {
            return "nem_kuldott";
        }

        // Ordinary rows return their normalised state unchanged; only annulment rows are mapped
        // below.
        string allapot = BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(SzovegErtek(navTranzakcio, "allapot"));
        if (!TechnikaiErvenytelenitesSor(navTranzakcio))
        {
            return allapot;
        }

        // A verified annulment maps to egyeztetendo, a rejected or unverifiable one to hiba, and
        // an annulment in done state to processing. Other annulment states, such as
        // verification_pending, pass through unchanged.
        if (string.Equals(allapot, AnnulmentVerificationDone, StringComparison.Ordinal))
        {
            return "egyeztetendo";
        }

        if (string.Equals(allapot, AnnulmentVerificationRejected, StringComparison.Ordinal) ||
            string.Equals(allapot, AnnulmentNotVerifiable, StringComparison.Ordinal))
        {
            return "hiba";
        }

        if (string.Equals(allapot, "done", StringComparison.Ordinal))
        {
            return "processing";
        }

        return allapot;
    }

    private static bool VeglegesAllapot(DataRow navTranzakcio)
    {
        // Annulments are final only in one of the three closing verification states. Other rows
        // use the string overload, where done and aborted count as well.
        if (TechnikaiErvenytelenitesSor(navTranzakcio))
        {
            string allapot = BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(SzovegErtek(navTranzakcio, "allapot"));
            return string.Equals(allapot, AnnulmentVerificationDone, StringComparison.Ordinal) ||
                   string.Equals(allapot, AnnulmentVerificationRejected, StringComparison.Ordinal) ||
                   string.Equals(allapot, AnnulmentNotVerifiable, StringComparison.Ordinal);
        }

        return VeglegesAllapot(SzovegErtek(navTranzakcio, "allapot"));
    }

    public static bool VeglegesAllapot(string? allapot)
    {
        // The final states are done, aborted and the three closing annulment verification states,
        // compared after normalisation. verification_pending and anything else count as open.
        string tisztaAllapot = BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(allapot);
        return string.Equals(tisztaAllapot, "done", StringComparison.Ordinal) ||
               string.Equals(tisztaAllapot, "aborted", StringComparison.Ordinal) ||
               string.Equals(tisztaAllapot, AnnulmentVerificationDone, StringComparison.Ordinal) ||
               string.Equals(tisztaAllapot, AnnulmentVerificationRejected, StringComparison.Ordinal) ||
               string.Equals(tisztaAllapot, AnnulmentNotVerifiable, StringComparison.Ordinal);
    }

    /// <summary>
    /// A validációs üzenetek alapján jelöli, hogy a NAV figyelmeztetést (WARN) is adott.
    /// </summary>
    public static bool VanFigyelmeztetes(DataRow? navTranzakcio)
    {
        // A deleted or missing row never reports a warning.
        if (navTranzakcio is null || navTranzakcio.RowState == DataRowState.Deleted)
        {
            return false;
        }

        // Splits the messages on CRLF or LF. A warning is reported when any line starts, after
        // leading spaces, with 'NAV WARN', or contains ' WARN ' with spaces on both sides,
        // ignoring case. So 'nav warn x' matches, but 'WARNING' alone does not.
        return SzovegErtek(navTranzakcio, "validacios_uzenetek")
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Any(sor => sor.TrimStart().StartsWith("NAV WARN", StringComparison.OrdinalIgnoreCase) ||
                        sor.IndexOf(" WARN ", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Abortált sornál megadja, hogy az üzenetek szerint a számlaszám nem egyedi
    /// (INVOICE_NUMBER_NOT_UNIQUE), így a helyzet történeti egyeztetéssel feloldható.
    /// </summary>
    public static bool TortenetiEgyeztetesselFeloldhatoDuplikaltSzamla(DataRow? navTranzakcio)
    {
        if (navTranzakcio is null || navTranzakcio.RowState == DataRowState.Deleted)
        {
            return false;
        }

        // Only an aborted row can qualify; rejected or other rows return false even if they
        // mention the duplicate number.
        if (!string.Equals(
                BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(SzovegErtek(navTranzakcio, "allapot")),
                "aborted",
                StringComparison.Ordinal))
        {
            return false;
        }

        // The code is searched, ignoring case, in the messages, the error log and both response
        // XML fields at once, so it counts wherever it was recorded.
        string uzenetek = string.Join(
            "\n",
            SzovegErtek(navTranzakcio, "validacios_uzenetek"),
            SzovegErtek(navTranzakcio, "technikai_hiba"),
            SzovegErtek(navTranzakcio, "statusz_valasz_xml"),
            SzovegErtek(navTranzakcio, "bekuldes_valasz_xml"));
        return uzenetek.IndexOf("INVOICE_NUMBER_NOT_UNIQUE", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Elutasított vagy abortált CREATE/MODIFY/STORNO sornál engedélyezi az újraküldést.
    /// </summary>
    public static bool ElutasitottBekuldesUjrakuldheto(DataRow? sor)
    {
        if (sor is null || sor.RowState == DataRowState.Deleted)
        {
            return false;
        }

        // The operation is compared ordinally against upper-case codes; rows created here store it
        // upper-cased, so a caller's 'create' still matches.
        string muvelet = SzovegErtek(sor, "muvelet");
        bool eredetiModositasMuvelet =
            string.Equals(muvelet, "CREATE", StringComparison.Ordinal) ||
            string.Equals(muvelet, "MODIFY", StringComparison.Ordinal) ||
            string.Equals(muvelet, "STORNO", StringComparison.Ordinal);
        if (!eredetiModositasMuvelet)
        {
            return false;
        }

        // Unlike the operation, the state is compared ignoring case and without
        // NormalizalNavAllapot. ANNUL and QUERY rows never qualify, since they failed the
        // operation check above.
        string allapot = SzovegErtek(sor, "allapot");
        return string.Equals(allapot, ElutasitvaAllapot, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(allapot, "aborted", StringComparison.OrdinalIgnoreCase);
    }

    public static bool TortenetiEgyeztetendoSor(DataRow? navTranzakcio)
    {
        // Recognises a pending reconciliation by its shape: no identifiers, the operation exactly
        // QUERY (case-sensitive) and a normalised state of egyeztetendo. Rows built by
        // HozzaadVagyFrissitTortenetiEgyeztetendoSort and VisszavonTortenetiVarakozoBekuldest have
        // this shape.
        return navTranzakcio is not null &&
               navTranzakcio.RowState != DataRowState.Deleted &&
               string.IsNullOrWhiteSpace(SzovegErtek(navTranzakcio, "transaction_id")) &&
               string.IsNullOrWhiteSpace(SzovegErtek(navTranzakcio, "request_id")) &&
               string.Equals(SzovegErtek(navTranzakcio, "muvelet"), TortenetiEgyeztetesMuvelet, StringComparison.Ordinal) &&
               string.Equals(
                   BizonylatKimenetiAllapotKezelo.NormalizalNavAllapot(SzovegErtek(navTranzakcio, "allapot")),
                   "egyeztetendo",
                   StringComparison.Ordinal);
    }

    public static string SzovegErtek(DataRow? sor, string oszlopNev)
    {
        // Tolerant reader: a null row, a row without a table, a missing column or DBNull all give
        // an empty string. Callers can therefore compare without null checks, and the same helper
        // also reads the szamlak table.
        return sor is null || sor.Table is null ||
               !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev)
            ? ""
            : Convert.ToString(sor[oszlopNev]) ?? "";
    }

    public static int EgeszErtek(DataRow? sor, string oszlopNev)
    {
        // Integers get the same defaults: missing values read as 0, which is why callers treat ids
        // of 0 as absent. Non-numeric stored text makes Convert.ToInt32 throw.
        return sor is null || sor.Table is null ||
               !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev)
            ? 0
            : Convert.ToInt32(sor[oszlopNev]);
    }

    public static DateTime DatumErtek(DataRow? sor, string oszlopNev)
    {
        // Missing dates read as DateTime.MinValue, so undated rows sort first in the oldest-first
        // lists.
        return sor is null || sor.Table is null ||
               !sor.Table.Columns.Contains(oszlopNev) || sor.IsNull(oszlopNev)
            ? DateTime.MinValue
            : Convert.ToDateTime(sor[oszlopNev]);
    }

    public static string Kornyezet(DataRow? sor)
    {
        // Stored environment, normalised; an empty or missing column reads as TESZT.
        return NormalizalKornyezet(SzovegErtek(sor, "kornyezet"));
    }

    public static string NormalizalKornyezet(string? ertek)
    {
        // Only ELES, ignoring case and surrounding spaces, maps to ELES. Everything else,
        // including null, maps to TESZT.
        return string.Equals((ertek ?? "").Trim(), "ELES", StringComparison.OrdinalIgnoreCase)
            ? "ELES"
            : "TESZT";
    }

    private static void EllenorizNavTranzakcioSort(DataRow? sor)
    {
        // Guard for the methods that change a row. The row must belong to nav_tranzakciok by exact
        // table name and be neither deleted nor detached, so a row from NewRow that has not been
        // added yet is refused.
        if (sor is null || sor.Table is null || !string.Equals(sor.Table.TableName, TablaNev, StringComparison.Ordinal) ||
            sor.RowState == DataRowState.Deleted || sor.RowState == DataRowState.Detached)
        {
            throw new ArgumentException("Érvénytelen NAV-tranzakciósor.", nameof(sor));
        }
    }
}
