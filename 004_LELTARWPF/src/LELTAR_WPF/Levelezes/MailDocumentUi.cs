using System.Windows;

namespace LELTAR_WPF.Levelezes;

/// <summary>A bizonylatablakok levelezési gombjai: PDF-környezet, levélírás és előzmények.</summary>
internal static class MailDocumentUi
{
    internal static MailDocumentContext Required(MailDocumentContext? context) =>
        context ?? throw new InvalidOperationException(
            "Az adatbázis-környezet nem érhető el. Nyissa meg újra a bizonylatot.");

    internal static void Compose(Window owner, MailDocumentContext? context) =>
        MailWindow.ShowError(owner, () =>
        {
            var required = Required(context);
            // The scope is checked first, so a changed database or company stops the flow before
            // any window opens.
            required.Scope.EnsureCurrent();
            var store = new MailSettingsStore(null);
            var settings = store.Load();
            // With no stored settings, the settings dialog opens first. If there are still none
            // after it closes, composing is abandoned without a message.
            if (settings is null)
            {
                new MailSettingsWindow(required.Scope, store) { Owner = owner }.ShowDialog();
                settings = store.Load();
                if (settings is null)
                    return;
            }

            new MailComposeWindow(required, settings) { Owner = owner }.ShowDialog();
        });

    internal static void History(Window owner, MailDocumentContext? context) =>
        MailWindow.ShowError(owner, () =>
        {
            var required = Required(context);
            new MailHistoryWindow(required.Scope, required.DocumentType, required.DocumentNumber) { Owner = owner }
                .ShowDialog();
        });
}
