/*
 * Immutable records carry a mail request, the transport message with PDF bytes, transport and send
 * results, and a versioned log entry. MailValidation rejects header values with line breaks or
 * NUL, checks single addresses strictly, splits and de-duplicates recipient lists, and checks the
 * PDF signature. Recipients throws on the first bad entry, while StoredRecipients quietly drops
 * invalid stored addresses.
 */
using System.Net.Mail;
using System.Text.Json.Serialization;

namespace LELTAR_WPF.Levelezes;

public sealed record MailSendRequest(string DocumentType, string DocumentNumber, string Recipient, string Subject, string Body, MailAttachment Attachment);

public sealed record MailTransportMessage(string Recipient, string Subject, string Body, byte[] PdfBytes, string FileName);

public sealed record MailTransportResult(MailOutcome Outcome, string? Issue = null);

public sealed record MailSendResult(Guid? AttemptId, MailOutcome Outcome, string? Issue = null);

public sealed record MailLogEntry
{
    public int Version { get; init; } = 1;
    public Guid Id { get; init; }
    public string DocumentType { get; init; } = "";
    public string DocumentNumber { get; init; } = "";
    public string Recipient { get; init; } = "";
    public string Subject { get; init; } = "";
    public DateTimeOffset Timestamp { get; init; }
    public string AttachmentRevision { get; init; } = "";
    public string AttachmentHash { get; init; } = "";
    public MailOutcome Outcome { get; init; }
    public string? Issue { get; init; }
}

public static class MailValidation
{
    private static readonly char[] RecipientSeparators = [',', ';'];
    internal static StringComparer AddressComparer => StringComparer.OrdinalIgnoreCase;

    public static void Header(string value)
    {
        // A null value also throws here rather than failing later. CR or LF in a header value
        // could start a new header line.
        if (value == null || value.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new ArgumentException("A fejléc nem tartalmazhat sortörést vagy vezérlőkaraktert.");
    }
    public static void Address(string value)
    {
        Header(value);
        if (!IsAddress(value)) throw new ArgumentException("Egyetlen teljes e-mail-cím szükséges.");
    }
    private static bool IsAddress(string value) => value.IndexOfAny(RecipientSeparators) < 0
        && !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))
        && MailAddress.TryCreate(value, out var address)
        && address.Address == value
        && address.Host.Contains('.');
    internal static string[] Recipients(string value)
    {
        Header(value);
        var addresses = value.Split(RecipientSeparators, StringSplitOptions.TrimEntries);
        foreach (var address in addresses) Address(address);
        return [.. addresses.Distinct(AddressComparer)];
    }
    internal static string[] StoredAddresses(string value)
        => (value ?? "").Split(RecipientSeparators, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    internal static string StoredRecipients(string value)
        => FormatRecipients(StoredAddresses(value).Where(IsAddress).Distinct(AddressComparer));
    internal static string FormatRecipients(IEnumerable<string> addresses)
        => string.Join("; ", addresses);
    public static void Pdf(byte[] bytes)
    {
        // Requires the "%PDF-" file signature and at least 8 bytes.
        if (bytes == null || bytes.Length < 8 || bytes[0] != '%' || bytes[1] != 'P' || bytes[2] != 'D' || bytes[3] != 'F' || bytes[4] != '-')
            throw new ArgumentException("Hiányzó vagy hibás PDF-melléklet.");
    }
}
