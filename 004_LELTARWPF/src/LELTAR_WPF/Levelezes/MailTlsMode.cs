namespace LELTAR_WPF.Levelezes;

/// <summary>Az SMTP-kapcsolat kötelező titkosítása.</summary>
public enum MailTlsMode
{
    StartTls,
    ImplicitTls
}
