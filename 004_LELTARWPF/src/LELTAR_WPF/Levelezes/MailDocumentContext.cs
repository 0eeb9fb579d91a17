/*
 * Ties one mail document, an invoice or a delivery note, to the local data scope it was built
 * from. The factory methods snapshot the display model, serialize it as a revision and look up the
 * linked partner row. Attachment turns that revision into an archived PDF, reusing the archived
 * copy when the outgoing log already names the revision hash. SendAsync passes the attachment to
 * DocumentMailService and supplies SaveRecipients as a callback only when a partner row is linked.
 * Most operations start with Scope.EnsureCurrent, and SendAsync starts with Scope.EnsureNetwork.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LELTAR.Shared;

namespace LELTAR_WPF.Levelezes
{
    /// <summary>
    /// A revízió, partner és mellék csak ugyanabból a helyi adatállapotból származhat.
    /// </summary>
    internal sealed class MailDocumentContext
    {
        private readonly string originalRecipient;
        private readonly DataRow? partner;
        private readonly Action<DataSet> savePartner;
        private readonly byte[] revision;
        private readonly Func<byte[]> createPdf;
        internal MailScope Scope { get; }
        internal MailPdfArchive Archive { get; }
        internal MailOutgoingLog Log { get; }
        internal string DocumentType { get; }
        internal string DocumentNumber { get; }
        /// <summary>
        /// While the partner row is neither deleted nor detached, this reads its live email column,
        /// so an address written by SaveRecipients appears here. Otherwise it falls back to the
        /// recipient given to the constructor, which Delivery always passes as empty.
        /// </summary>
        internal string Recipient => partner is { RowState: not DataRowState.Deleted and not DataRowState.Detached }
            ? MailValidation.StoredRecipients(partner.Field<string?>("email"))
            : MailValidation.StoredRecipients(originalRecipient);
        internal bool HasPartner => partner != null;

        internal MailDocumentContext(MailScope scope, string type, string number, string recipient, byte[] revision,
            Func<byte[]> createPdf, DataRow? partner = null, Action<DataSet>? savePartner = null)
        {
            Scope = scope;
            DocumentType = type;
            DocumentNumber = number;
            originalRecipient = recipient ?? "";
            this.partner = partner;
            this.savePartner = savePartner ?? (data => SqliteAdatbazisService.MentPartnerModositastAtomikusan(data, false, null));
            // The revision bytes are copied so that later changes to the caller's array cannot
            // change the hash Attachment computes from them.
            this.revision = (byte[])revision.Clone();
            this.createPdf = createPdf;
            Archive = new MailPdfArchive(scope.DirectoryPath);
            Log = new MailOutgoingLog(scope.DirectoryPath);
        }

        /// <summary>
        /// Hashes the revision bytes. If any outgoing log entry already records that revision hash,
        /// the archived attachment is returned instead of a new PDF, and any entry whose content
        /// hash differs from the archived file's causes a throw. Archive.GetOrCreate with the
        /// createPdf factory is reached only when no entry matches.
        /// </summary>
        internal MailAttachment Attachment()
        {
            Scope.EnsureCurrent();
            var hash = MailLocalFiles.Hash(revision);
            var earlier = Log.ReadAll().Where(entry => entry.AttachmentRevision == hash).ToArray();
            if (earlier.Length > 0)
            {
                var existing = Archive.Read(hash);
                if (earlier.Any(entry => entry.AttachmentHash != existing.ContentHash))
                    throw new InvalidDataException("A korábbi küldési napló és a PDF ellenőrzőösszege eltér.");
                return existing;
            }

            // The scope check runs both before and after createPdf, so the generated bytes are
            // handed to the archive only after the check has run again.
            return Archive.GetOrCreate(revision, () =>
            {
                Scope.EnsureCurrent();
                var pdf = createPdf();
                Scope.EnsureCurrent();
                return pdf;
            });
        }

        /// <summary>
        /// ReadVerifiedBytes runs before anything is launched, so an exception from it keeps the
        /// opener from running. The default opener passes the path to the shell, which opens it
        /// with the associated application. A caller-supplied opener replaces that default.
        /// </summary>
        internal static void OpenAttachment(MailScope scope, MailPdfArchive archive,
            MailAttachment attachment, Action<string>? opener = null)
        {
            scope.EnsureCurrent();
            archive.ReadVerifiedBytes(attachment);
            (opener ?? (path => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })))(attachment.FilePath);
        }

        internal void OpenPdf(Action<string>? opener = null) =>
            OpenAttachment(Scope, Archive, Attachment(), opener);

        /// <summary>
        /// Writes the verified archived bytes rather than copying the archive file itself. The
        /// write is atomic and replaces any file already at destination.
        /// </summary>
        internal void CopyPdf(string destination)
        {
            var attachment = Attachment();
            MailLocalFiles.WriteAtomic(destination, Archive.ReadVerifiedBytes(attachment), replace: true);
        }

        internal MailAttachment HistoryAttachment(MailLogEntry entry) =>
            ReadHistoryAttachment(Scope, entry);

        /// <summary>
        /// Reads the PDF archived under the log entry's revision hash from a new archive over the
        /// scope directory. It throws unless that PDF's content hash equals the one the log
        /// recorded, and ReadVerifiedBytes then checks the stored bytes before the attachment is
        /// returned.
        /// </summary>
        internal static MailAttachment ReadHistoryAttachment(MailScope scope, MailLogEntry entry)
        {
            scope.EnsureCurrent();
            var archive = new MailPdfArchive(scope.DirectoryPath);
            var attachment = archive.Read(entry.AttachmentRevision);
            if (attachment.ContentHash != entry.AttachmentHash)
                throw new InvalidDataException("A naplóban rögzített és az archivált melléklet ellenőrzőösszege eltér.");
            archive.ReadVerifiedBytes(attachment);
            return attachment;
        }

        internal async Task<MailSendResult> SendAsync(MailSenderSettings settings, string recipient, string subject,
            string body, MailAttachment attachment, IMailTransport transport, CancellationToken token = default)
        {
            // The network check for this transport runs before any service work. The
            // recipient-saving callback is passed only when a partner row was found; otherwise the
            // service gets null.
            Scope.EnsureNetwork(transport);
            return await new DocumentMailService(Archive, Log, transport)
                .SendAsync(settings, new MailSendRequest(DocumentType, DocumentNumber, recipient, subject, body, attachment),
                    token, HasPartner ? new Action<string[]>(SaveRecipients) : null);
        }

        /// <summary>
        /// Stores only recipients that are not already in the partner's email column under
        /// MailValidation.AddressComparer, and Except also drops repeats within recipients.
        /// Example: stored a@x with recipients a@x and b@y gives newValues b@y, and the column is
        /// rewritten as a@x followed by b@y. When nothing is new, no save happens.
        /// </summary>
        private void SaveRecipients(string[] recipients)
        {
            Scope.EnsureCurrent();
            if (partner is null
                || partner.RowState is DataRowState.Detached or DataRowState.Deleted)
                throw new InvalidOperationException("A kapcsolt partner már nem érhető el.");

            var existing = MailValidation.StoredAddresses(partner.Field<string?>("email"));
            var newValues = recipients.Except(existing, MailValidation.AddressComparer).ToArray();
            if (newValues.Length == 0)
                return;
            // The row state is captured before the edit. If formatting, the assignment or
            // savePartner throws, the row is restored and the exception rethrown, which leaves the
            // row as it was before the call.
            var original = DataRowAllapotKezelo.Rogzit(partner);
            try
            {
                partner["email"] = MailValidation.FormatRecipients(existing.Concat(newValues));
                savePartner(partner.Table.DataSet!);
            }
            catch
            {
                DataRowAllapotKezelo.Visszaallit(original);
                throw;
            }
        }

        /// <summary>
        /// Returns null when the id is missing or not positive, when there is no partnerek table,
        /// or when that table has no email column. Otherwise it looks the id up by primary key,
        /// which can still return null.
        /// </summary>
        private static DataRow? FindPartner(DataSet? database, int? id)
        {
            var table = database?.Tables["partnerek"];
            return id is > 0 && table?.Columns.Contains("email") == true ? table.Rows.Find(id.Value) : null;
        }

        /// <summary>
        /// The partner id comes from the stored invoice row, not from the model. It is used only
        /// when that row exists, is live and has a partner_id column. The PDF factory closes over
        /// the snapshot rather than the mutable model.
        /// </summary>
        internal static MailDocumentContext Invoice(SzamlaMegjelenitesiAdatok model, DataSet database)
        {
            var snapshot = MailRevision.Snapshot(model);
            var invoice = database?.Tables["szamlak"]?.Rows.Find(snapshot.SzamlaId);
            var partnerId = invoice is { RowState: not DataRowState.Deleted and not DataRowState.Detached }
                && invoice.Table.Columns.Contains("partner_id")
                ? invoice.Field<int?>("partner_id") : null;
            return new(MailScope.Capture(database), "Számla", snapshot.AzonositoFelirat, snapshot.VevoEmail,
                MailRevision.Serialize(snapshot, "invoice:" + snapshot.SzamlaId, true),
                () => SzamlaPdfKimenetKezelo.PdfBytes(snapshot), FindPartner(database, partnerId));
        }

        internal static MailDocumentContext Delivery(SzallitolevelMegjelenitesiAdatok model, DataSet database)
        {
            var snapshot = MailRevision.Snapshot(model);
            // An unsaved delivery note gets a new GUID on each call, so two contexts built from
            // the same draft get different revision ids. That id is also appended to the shown
            // number, giving the label followed by " (draft:" and 32 hex digits. Saved notes use
            // "delivery:" plus their id and keep the plain label.
            var draftId = snapshot.SzallitolevelId.HasValue ? null : Guid.NewGuid().ToString("N");
            var revisionId = snapshot.SzallitolevelId.HasValue ? "delivery:" + snapshot.SzallitolevelId
                : "draft:" + draftId;
            var number = snapshot.SzallitolevelId.HasValue
                ? snapshot.AzonositoFelirat : snapshot.AzonositoFelirat + " (" + revisionId + ")";
            return new(MailScope.Capture(database), "Szállítólevél", number, "",
                MailRevision.Serialize(snapshot, revisionId, false),
                () => SzamlaPdfKimenetKezelo.PdfBytes(snapshot), FindPartner(database, snapshot.PartnerId));
        }
    }
}
