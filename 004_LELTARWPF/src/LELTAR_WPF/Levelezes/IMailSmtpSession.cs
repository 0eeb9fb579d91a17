using MimeKit;

namespace LELTAR_WPF.Levelezes;

/// <summary>Egy SMTP-munkamenet (a program saját megvalósítása: <see cref="MailKitSmtpSession"/>).</summary>
internal interface IMailSmtpSession : IDisposable
{
    Task ConnectAndAuthenticateAsync(MailSenderSettings settings, CancellationToken ct);
    Task SendAsync(MimeMessage message, CancellationToken ct);
    Task DisconnectAsync(CancellationToken ct);
}
