namespace LELTAR_WPF.Levelezes;

/// <summary>Az SMTP-küldés határa (a program saját megvalósítása: <see cref="MailKitTransport"/>).</summary>
public interface IMailTransport
{
    Task CheckConnectionAsync(MailSenderSettings settings, CancellationToken cancellationToken = default);

    Task<MailTransportResult> SendAsync(MailSenderSettings settings, MailTransportMessage message,
        CancellationToken cancellationToken = default);
}
