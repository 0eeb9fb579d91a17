/*
 * Sends SMTP mail through MailKit behind a session factory, so the transport logic can also run on
 * an injected IMailSmtpSession. SendAsync validates settings, recipients, subject and PDF and
 * builds the MIME message before connecting. It then classifies the result as accepted, failed or
 * uncertain, depending on how far submission got. A disconnect limited to three seconds, whose
 * errors are swallowed, follows every send and every successful connection check.
 * MailKitSmtpSession wraps one SmtpClient, which connects with implicit TLS or STARTTLS and logs
 * in with user name and password.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace LELTAR_WPF.Levelezes
{
    public sealed class MailKitTransport : IMailTransport
    {
        private readonly Func<IMailSmtpSession> createSession;

        public MailKitTransport() : this(() => new MailKitSmtpSession())
        {
        }

        internal MailKitTransport(Func<IMailSmtpSession> createSession)
        {
            this.createSession = createSession;
        }

        public async Task CheckConnectionAsync(MailSenderSettings settings,
            CancellationToken cancellationToken = default)
        {
            using var client = createSession();
            // Any failure, including invalid settings, surfaces as the same generic message. The
            // session is still disposed by the using declaration, although no disconnect is
            // attempted on this path.
            try
            {
                settings.Validate();
                await client.ConnectAndAuthenticateAsync(settings, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                throw new InvalidOperationException(
                    "Az SMTP-kapcsolat vagy hitelesítés sikertelen. Ellenőrizze a kiszolgálót, TLS-módot "
                    + "és hitelesítési adatokat.");
            }

            await DisconnectQuietlyAsync(client).ConfigureAwait(false);
        }

        public async Task<MailTransportResult> SendAsync(MailSenderSettings settings,
            MailTransportMessage message, CancellationToken cancellationToken = default)
        {
            using var client = createSession();
            // Marks the point after which the server may already hold the message. It turns true
            // only after connecting, authenticating and a final cancellation check have all
            // succeeded.
            var possiblySubmitted = false;
            MailOutcome outcome;
            try
            {
                // The whole message, attachment checks included, is built before any connection. A
                // bad recipient, header or PDF therefore ends as Failed without network traffic.
                settings.Validate();
                var recipients = MailValidation.Recipients(message.Recipient);
                MailValidation.Header(message.Subject);
                using var mime = new MimeMessage();
                mime.From.Add(new MailboxAddress(settings.SenderName, settings.SenderAddress));
                foreach (var recipient in recipients)
                    mime.To.Add(MailboxAddress.Parse(recipient));
                mime.Subject = message.Subject;
                var body = new BodyBuilder { TextBody = message.Body ?? "" };
                if (message.PdfBytes != null)
                {
                    MailValidation.Pdf(message.PdfBytes);
                    MailValidation.Header(message.FileName);
                    body.Attachments.Add(message.FileName, message.PdfBytes, new ContentType("application", "pdf"));
                }
                mime.Body = body.ToMessageBody();

                await client.ConnectAndAuthenticateAsync(settings, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                possiblySubmitted = true;
                await client.SendAsync(mime, cancellationToken).ConfigureAwait(false);
                outcome = MailOutcome.AcceptedBySmtp;
            }
            catch (SmtpCommandException)
            {
                // An SMTP error reply means the server refused a command, so the result is Failed
                // even after submission began.
                outcome = MailOutcome.Failed;
            }
            catch (Exception)
            {
                // Any other error gives Uncertain once possiblySubmitted is set, for example a
                // dropped connection or a cancellation during SendAsync, because the server may
                // already have taken the data. Before that point, an error such as failed
                // authentication gives Failed.
                outcome = possiblySubmitted ? MailOutcome.Uncertain : MailOutcome.Failed;
            }

            // The disconnect runs on every path of SendAsync before returning, and the result's
            // second field is always null here.
            await DisconnectQuietlyAsync(client).ConfigureAwait(false);
            return new MailTransportResult(outcome, null);
        }

        private static async Task DisconnectQuietlyAsync(IMailSmtpSession client)
        {
            try
            {
                // The disconnect gets its own three-second token, independent of the caller's, so
                // a stalled or cancelled send cannot hold up cleanup for long.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await client.DisconnectAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A már elfogadott üzenet eredménye nem vonható vissza lezárási hiba miatt.
            }
        }

    }

    internal sealed class MailKitSmtpSession : IMailSmtpSession, IDisposable
    {
        private readonly SmtpClient client = new();

        public async Task ConnectAndAuthenticateAsync(MailSenderSettings settings, CancellationToken ct)
        {
            settings.Validate();
            // Timeout is in milliseconds, giving each SMTP operation 30 seconds.
            client.Timeout = 30000;
            // ImplicitTls maps to SslOnConnect, and every other mode uses StartTls. With StartTls,
            // MailKit fails when the server does not offer STARTTLS instead of continuing
            // unencrypted.
            await client.ConnectAsync(settings.Host, settings.Port,
                settings.TlsMode == MailTlsMode.ImplicitTls ? SecureSocketOptions.SslOnConnect
                    : SecureSocketOptions.StartTls, ct).ConfigureAwait(false);
            // Removing the OAuth mechanisms stops AuthenticateAsync from choosing them, so the
            // user name and password go through a password-based mechanism.
            client.AuthenticationMechanisms.Remove("XOAUTH2");
            client.AuthenticationMechanisms.Remove("OAUTHBEARER");
            await client.AuthenticateAsync(settings.UserName, settings.Password, ct).ConfigureAwait(false);
        }

        public async Task SendAsync(MimeMessage message, CancellationToken ct) =>
            await client.SendAsync(message, ct).ConfigureAwait(false);

        public Task DisconnectAsync(CancellationToken ct) =>
            client.IsConnected ? client.DisconnectAsync(true, ct) : Task.CompletedTask;

        public void Dispose() => client.Dispose();
    }
}
