/*
 * Sends a document by e-mail through a fixed sequence of steps, and every failure becomes a
 * MailSendResult instead of an exception. SendCoreAsync validates settings, recipients and headers
 * and reads the attachment. It then optionally saves recipients, records an Intended log entry,
 * calls the transport and completes the log entry. A failure before the intent is logged returns
 * Failed with a null id, and every return after that point carries the entry's id. MailScope ties
 * mail storage to the active database and issuing company, and MailRevision builds canonical JSON
 * bytes, snapshots and outcome texts.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;
using LELTAR.Shared;
using LELTAR_WPF.Lorritra;

namespace LELTAR_WPF.Levelezes;

/// <summary>
/// Holds only the three injected collaborators in readonly fields, and all per-send state lives
/// inside SendCoreAsync.
/// </summary>
public sealed class DocumentMailService
{
    private readonly MailPdfArchive archive;
    private readonly IMailOutgoingLog log;
    private readonly IMailTransport transport;

    public DocumentMailService(MailPdfArchive archive, IMailOutgoingLog log, IMailTransport transport)
    {
        this.archive = archive;
        this.log = log;
        this.transport = transport;
    }

    public Task<MailSendResult> SendAsync(MailSenderSettings settings, MailSendRequest request, CancellationToken cancellationToken = default)
        => SendCoreAsync(settings, request, test: false, cancellationToken);

    /// <summary>
    /// Adds a callback that receives the validated recipient array after the checks pass but before
    /// an intent is logged or anything is sent.
    /// </summary>
    internal Task<MailSendResult> SendAsync(MailSenderSettings settings, MailSendRequest request, CancellationToken cancellationToken, Action<string[]> saveRecipients)
        => SendCoreAsync(settings, request, test: false, cancellationToken, saveRecipients);

    /// <summary>
    /// A test send uses fixed texts and a null attachment, and passes test: true, so the recipient
    /// must be one valid address and the archive is never read.
    /// </summary>
    public Task<MailSendResult> SendTestAsync(MailSenderSettings settings, string recipient, CancellationToken cancellationToken = default)
        => SendCoreAsync(settings, new MailSendRequest("Teszt", "", recipient, "LELTÁR – levelezési teszt", "Ez egy kifejezetten kért levelezési tesztüzenet.", null), test: true, cancellationToken);

    private async Task<MailSendResult> SendCoreAsync(MailSenderSettings settings, MailSendRequest request, bool test, CancellationToken ct, Action<string[]>? saveRecipients = null)
    {
        byte[]? attachment;
        string[] recipients;
        // Nothing here has side effects, and any exception from these checks, including
        // cancellation, collapses into the same Failed result with a null id.
        try
        {
            ct.ThrowIfCancellationRequested();
            settings.Validate();
            if (test)
            {
                MailValidation.Address(request.Recipient);
            }

            // In test mode the single already-checked address is wrapped in an array, and in
            // normal mode MailValidation.Recipients parses the field.
            recipients = test ? [request.Recipient] : MailValidation.Recipients(request.Recipient);
            MailValidation.Header(request.Subject);
            MailValidation.Header(request.DocumentType);
            MailValidation.Header(request.DocumentNumber);
            // Subject and document type must be non-blank here, while DocumentNumber is only
            // header-checked and is not required to have content.
            if (string.IsNullOrWhiteSpace(request.Subject) ||
                string.IsNullOrWhiteSpace(request.DocumentType))
            {
                throw new ArgumentException();
            }

            attachment = test ? null : archive.ReadVerifiedBytes(request.Attachment);
        }
        catch
        {
            return new MailSendResult(null, MailOutcome.Failed,
                "A küldés előtti ellenőrzés sikertelen; hálózati küldés nem történt.");
        }

        try
        {
            // Skipped once cancellation is requested, so a cancelled send does not persist
            // addresses. The flow still goes on to log an intent, and it later ends as Failed.
            if (!ct.IsCancellationRequested) saveRecipients?.Invoke(recipients);
        }
        catch
        {
            return new MailSendResult(null, MailOutcome.Failed,
                "A címek nem menthetők a partnertörzsbe. A levél küldése nem indult el.");
        }

        // The id is created only after all pre-send steps, so none of the earlier failures can
        // return an id.
        Guid id = Guid.NewGuid();
        string joined = MailValidation.FormatRecipients(recipients);
        // The timestamp is UTC, and both attachment hashes are null for test sends because
        // Attachment is null there.
        MailLogEntry entry = new()
        {
            Id = id,
            DocumentType = request.DocumentType,
            DocumentNumber = request.DocumentNumber,
            Recipient = joined,
            Subject = request.Subject,
            Timestamp = DateTimeOffset.UtcNow,
            AttachmentRevision = request.Attachment?.RevisionHash,
            AttachmentHash = request.Attachment?.ContentHash,
            Outcome = MailOutcome.Intended
        };

        try
        {
            // The intent is written before any network activity, so an interrupted send still
            // leaves an Intended entry in the log. If it cannot be written, nothing is sent.
            log.AddIntent(entry);
        }
        catch
        {
            return new MailSendResult(null, MailOutcome.Failed,
                "A küldési szándék nem menthető; hálózati küldés nem történt.");
        }

        // Captured once, so the detail text below can tell a cancellation before the network call
        // apart from an SMTP failure.
        bool cancelledBeforeTransport = ct.IsCancellationRequested;
        MailTransportResult transportResult;
        if (cancelledBeforeTransport)
        {
            transportResult = new MailTransportResult(MailOutcome.Failed, null);
        }
        else try
        {
            transportResult = await transport.SendAsync(settings, new MailTransportMessage(
                joined, request.Subject, request.Body ?? "", attachment,
                SzamlaPdfKimenetKezelo.JavasoltFajlnev(request.DocumentNumber)), ct)
                .ConfigureAwait(false);
            // A null result or an outcome outside the enum is treated as an exception, and a
            // misbehaving transport therefore yields Uncertain.
            if (transportResult == null || !Enum.IsDefined(transportResult.Outcome))
            {
                throw new InvalidOperationException();
            }
        }
        catch
        {
            // Any exception from the transport, including cancellation after the call started,
            // becomes Uncertain because the server may already have accepted the message.
            transportResult = new MailTransportResult(MailOutcome.Uncertain,
                "A próba megszakadt; az SMTP-elfogadás nem igazolható. Újrapróbálás előtt ellenőrizze az előzményeket.");
        }

        // For example, cancellation before the transport gives Failed with the pre-network text,
        // and an exception during the call gives Uncertain with the check-history text. Only
        // AcceptedBySmtp carries no detail.
        string? resultDetail = transportResult.Outcome switch
        {
            MailOutcome.AcceptedBySmtp => null,
            MailOutcome.Failed => cancelledBeforeTransport
                ? "A küldés a hálózati művelet előtt megszakadt."
                : "Az SMTP-küldés sikertelen.",
            _ => "Az SMTP-elfogadás nem igazolható. Újrapróbálás előtt ellenőrizze az előzményeket."
        };
        try
        {
            log.Complete(id, transportResult.Outcome, resultDetail);
        }
        catch
        {
            // If completion cannot be logged, the entry stays Intended, so Uncertain is reported
            // even when SMTP accepted the message.
            return new MailSendResult(id, MailOutcome.Uncertain,
                "A végleges küldési eredmény nem menthető. A napló bizonytalan próbát őriz; az üzenet akár SMTP-elfogadást is kaphatott.");
        }

        return new MailSendResult(id, transportResult.Outcome, resultDetail);
    }
}

/// <summary>
/// Binds mail files to an identity string built from the active database file key and the company
/// key. The folder name is a hash of that identity, so each database and company pair gets its own
/// directory.
/// </summary>
internal sealed class MailScope
{
    private readonly string identity;
    private readonly Func<string> currentIdentity;
    internal string DirectoryPath { get; }

    internal MailScope(string root, string identity, Func<string> currentIdentity)
    {
        this.identity = identity;
        this.currentIdentity = currentIdentity;
        DirectoryPath = Path.Combine(root, "Levelezes",
            MailLocalFiles.Hash(System.Text.Encoding.UTF8.GetBytes(identity)));
    }

    /// <summary>
    /// A tax number wins when present: for example, " 12345678 2 " is trimmed, spaces are removed
    /// and it is uppercased to "tax:123456782". Otherwise the trimmed, uppercased name is used with
    /// the "name:" prefix.
    /// </summary>
    internal static string CompanyKey(SzamlakibocsatoBeallitasok company) =>
        string.IsNullOrWhiteSpace(company.Adoszam)
            ? "name:" + company.Nev.Trim().ToUpperInvariant()
            : "tax:" + company.Adoszam.Trim().Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// The dataset is only null-checked. The identity is read once now to fix it, and ReadIdentity
    /// is kept so later checks can re-read it.
    /// </summary>
    internal static MailScope Capture(System.Data.DataSet database)
    {
        static string ReadIdentity()
        {
            string leltar = LorritraParositasAdatbazisKulcs.FajlKulcs(
                AktivAdatbazisFajlKezelo.AktivAdatbazisUt());
            return leltar + "|" + CompanyKey(SzamlakibocsatoBeallitasTarolo.Betolt());
        }

        if (database == null)
        {
            throw new InvalidOperationException(
                "Az adatbázis-környezet nem érhető el. Nyissa meg újra a bizonylatot.");
        }

        return new MailScope(
            LELTAR.Shared.LeltarKozosUtvonalak.GyokerKonyvtarUt, ReadIdentity(), ReadIdentity);
    }

    /// <summary>
    /// Re-reads the identity and compares it ordinally, throwing if the database file or the
    /// company settings changed since Capture.
    /// </summary>
    internal void EnsureCurrent()
    {
        if (!string.Equals(identity, currentIdentity(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Az aktív adatbázis vagy a kibocsátó cég megváltozott. Nyissa meg újra a bizonylatot / levelezési ablakot.");
        }
    }

    internal void EnsureNetwork(IMailTransport transport)
    {
        EnsureCurrent();
        // Only a MailKitTransport is blocked when the App flag is false, and other transports pass
        // once the identity check succeeds.
        if (transport is MailKitTransport && !App.AutomatikusKulsoKapcsolatEngedelyezve)
        {
            throw new InvalidOperationException("A fejlesztői helyreállítási környezetben az SMTP-kapcsolat és a küldés tiltott.");
        }
    }
}

internal static class MailRevision
{
    internal static readonly JsonSerializerOptions Options = new()
    { PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate };

    /// <summary>
    /// Deep-copies through a JSON round trip, and with Populate, property instances created by the
    /// constructor are filled rather than replaced.
    /// </summary>
    internal static T Snapshot<T>(T model) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(model), Options)!;

    /// <summary>
    /// Produces deterministic bytes: object keys are sorted ordinally at every depth, so member
    /// order never changes the output. For invoices, two fields are removed first so they do not
    /// affect the bytes.
    /// </summary>
    internal static byte[] Serialize(object model, string identity, bool invoice)
    {
        // Builds new nodes rather than moving existing ones, since a JsonNode can belong to only
        // one parent, and leaves are deep-cloned for the same reason.
        static JsonNode? Sort(JsonNode? value) => value switch
        {
            JsonObject o => new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Sort(p.Value)))),
            JsonArray a => new JsonArray(a.Select(Sort).ToArray()),
            _ => value?.DeepClone()
        };
        JsonNode model0 = JsonSerializer.SerializeToNode(model)!;
        if (invoice)
        {
            model0.AsObject().Remove("NavAllapotFelirat");
            model0.AsObject().Remove("Figyelmeztetes");
        }

        // Only invoices whose normalized category is "NORMAL" get the v5 template, and all other
        // models get v1. The template name is part of the bytes.
        string template = invoice && model is SzamlaMegjelenitesiAdatok inv
                          && LELTAR.Shared.SzamlaKategoriaKezelo.Normalizal(inv.SzamlaKategoria) == "NORMAL"
            ? "mail-pdf-v5-a4"
            : "mail-pdf-v1-a4";
        return Encoding.UTF8.GetBytes(new JsonObject
        {
            ["template"] = template,
            ["identity"] = identity,
            ["model"] = Sort(model0)
        }.ToJsonString());
    }

    /// <summary>
    /// Blank parts are dropped and the rest are joined with an empty line between them, so two
    /// blank settings give an empty string.
    /// </summary>
    internal static string DefaultMessage(MailSenderSettings settings) => string.Join(
        Environment.NewLine + Environment.NewLine,
        new[] { settings.DefaultBody, settings.Signature }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Intended or any unlisted value falls through to the uncertain text.
    /// </summary>
    internal static string OutcomeText(MailOutcome outcome) => outcome switch
    {
        MailOutcome.AcceptedBySmtp => "Az SMTP-kiszolgáló átvette. A kézbesítés nem igazolt.",
        MailOutcome.Failed => "A küldés sikertelen.",
        _ => "A küldés eredménye bizonytalan. Újraküldés előtt ellenőrizze a levelezését; automatikus újrapróbálás nincs."
    };
}
