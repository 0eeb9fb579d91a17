using System.Windows;

namespace LELTAR_WPF;

/// <summary>
/// A termék-adatszerkesztő (TermekAdatSzerkeszto) ablakban: új termék, másolás vagy módosítás.
/// Modálisan a DialogResult és a TermekAdatok adja az eredményt; nem modálisan a mentés utáni
/// művelet kapja meg az adatokat, és az ablak bezárul.
/// </summary>
internal sealed class UjTermekWindow : Window
{
    private readonly TermekAdatSzerkeszto szerkeszto;
    private readonly Action<UjTermekAdatok>? mentesUtan;

    internal UjTermekWindow(
        IEnumerable<string> kategoriak,
        UjTermekAdatok? kezdetiAdatok,
        TermekAblakMod mod,
        Action<UjTermekAdatok>? mentesUtan = null)
    {
        this.mentesUtan = mentesUtan;
        szerkeszto = new TermekAdatSzerkeszto(kategoriak, kezdetiAdatok, mod);
        Title = mod switch
        {
            TermekAblakMod.Modositas => "Termék módosítása",
            TermekAblakMod.Masolas => "Új termék másolással",
            _ => "Új termék"
        };
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = szerkeszto;
        szerkeszto.MentesKerve += Mentes;
        szerkeszto.MegseKerve += Megse;
    }

    internal UjTermekAdatok? TermekAdatok { get; private set; }

    internal Func<UjTermekAdatok, bool>? VonalkodEllenorzes
    {
        get => szerkeszto.VonalkodEllenorzes;
        set => szerkeszto.VonalkodEllenorzes = value;
    }

    /// <summary>
    /// In modeless use the window closes itself, because WPF throws when DialogResult is set on a
    /// window not opened with ShowDialog.
    /// </summary>
    private void Mentes(UjTermekAdatok adatok)
    {
        // Set before either branch, so both modal and modeless callers can read the saved data.
        TermekAdatok = adatok;
        if (mentesUtan != null)
        {
            mentesUtan(adatok);
            Close();
            return;
        }
        // In modal use this closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Megse()
    {
        // Cancelling leaves TermekAdatok null; modal callers get false from ShowDialog.
        if (mentesUtan != null)
        {
            Close();
            return;
        }
        DialogResult = false;
    }
}
