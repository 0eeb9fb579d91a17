/*
 * Shows a modal message box owned by the given window, always with a single OK button and the
 * caller's caption and icon.
 */
using System.Windows;

namespace LELTAR.Import;

internal static class ImportMessageBox
{
    internal static MessageBoxResult Show(Window owner, string message, string caption, MessageBoxImage image)
    {
        return MessageBox.Show(owner, message, caption, MessageBoxButton.OK, image);
    }
}
