/*
 * Defines the validated SMTP sender settings record and the record that links an archived PDF to
 * its revision hash, content hash and file path.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace LELTAR_WPF.Levelezes
{
    public sealed record MailSenderSettings
    {
        public string Host { get; init; } = "";
        public int Port { get; init; } = 587;
        public MailTlsMode TlsMode { get; init; }
        public string UserName { get; init; } = "";
        public string Password { get; init; } = "";
        public string SenderAddress { get; init; } = "";
        public string SenderName { get; init; } = "";
        public string DefaultBody { get; init; } = "";
        public string Signature { get; init; } = "";

        /// <summary>
        /// Header checks run first on host, user name and sender name. Then the host must be
        /// non-blank with no '/' or spaces, the port must be 1–65535, TlsMode must be a defined
        /// value, the user must be non-blank and the password non-empty. Last, the sender address
        /// must pass MailValidation.Address.
        /// </summary>
        public void Validate()
        {
            MailValidation.Header(Host);
            MailValidation.Header(UserName);
            MailValidation.Header(SenderName);
            if (string.IsNullOrWhiteSpace(Host) || Host.Contains('/') || Host.Contains(' ')
                || Port is < 1 or > 65535 || !Enum.IsDefined(TlsMode)
                || string.IsNullOrWhiteSpace(UserName) || string.IsNullOrEmpty(Password))
                throw new ArgumentException("Hiányos vagy hibás SMTP-beállítások.");
            MailValidation.Address(SenderAddress);
        }

        /// <summary>
        /// Overrides the record's generated ToString, which would otherwise print every property,
        /// Password included.
        /// </summary>
        public override string ToString() => "SMTP-beállítások (védett hitelesítési adatok)";
    }

    public sealed record MailAttachment(string RevisionHash, string ContentHash, string FilePath);
}
