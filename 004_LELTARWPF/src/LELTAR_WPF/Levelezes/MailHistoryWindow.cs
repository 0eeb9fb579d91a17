using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF.Levelezes;

/// <summary>
/// A helyi küldési napló előzményei (az aktív adatbázis és kibocsátó hatókörében), opcionálisan egy
/// bizonylatra szűrve; a naplózott melléklet az archívumból ellenőrzötten nyitható meg.
/// </summary>
internal sealed class MailHistoryWindow : MailWindow
{
    internal MailHistoryWindow(MailScope scope, string? documentType = null, string? documentNumber = null)
        : base("Küldési előzmények")
    {
        scope.EnsureCurrent();
        // A null filter means no filtering. Type and number are compared separately, each with
        // exact ordinal string equality.
        var entries = new MailOutgoingLog(scope.DirectoryPath).ReadAll()
            .Where(entry => documentType is null || entry.DocumentType == documentType)
            .Where(entry => documentNumber is null || entry.DocumentNumber == documentNumber)
            .ToArray();
        Text(documentType is null ? "Minden bizonylat" : documentType + " · " + documentNumber);
        if (entries.Length == 0)
            Text("Nincs naplózott küldési próba.");
        foreach (var entry in entries)
        {
            // An Intended entry never received its final write, either because the attempt is
            // still running or because Complete failed, so it is shown as uncertain.
            Text(entry.Timestamp.ToLocalTime().ToString("yyyy. MM. dd. HH:mm:ss") + " · " + entry.DocumentType + " "
                 + entry.DocumentNumber + "\nCímzett: " + entry.Recipient + "\nTárgy: " + entry.Subject + "\n"
                 + (entry.Outcome == MailOutcome.Intended
                     ? "Lezáratlan próba: az eredmény bizonytalan."
                     : MailRevision.OutcomeText(entry.Outcome)) + (string.IsNullOrWhiteSpace(entry.Issue) ? "" : " " + entry.Issue));
            // The view button appears only for entries that logged an attachment revision. Test
            // sends log none.
            if (!string.IsNullOrEmpty(entry.AttachmentRevision))
            {
                var actions = Actions();
                // The archive is opened at click time using the entry captured for that iteration.
                ActionButton(actions, "Melléklet megtekintése", (_, _) => ShowError(this, () =>
                    MailDocumentContext.OpenAttachment(scope, new MailPdfArchive(scope.DirectoryPath),
                        MailDocumentContext.ReadHistoryAttachment(scope, entry))));
            }
        }
        ActionButton(Actions(), "Bezárás", (_, _) => Close());
        Form.Children.Add(Status);
    }
}
