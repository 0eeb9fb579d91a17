/*
 * Shows the quoted partner name check result, a summary with the affected and fixed counts above
 * the detail lines separated by blank lines, in a window its button closes.
 */
using System.Windows;

namespace LELTAR_WPF;

/// <summary>Indítás utáni PartnerNevekben lévő idézőjelek eredményjelentése.</summary>
public partial class PartnerNevIdezojelJelentesWindow : Window
{
    internal PartnerNevIdezojelJelentesWindow(PartnerNevIdezojelEredmeny eredmeny)
    {
        InitializeComponent();
        Osszegzes.Text = $"Az idézőjeles partnernevek ellenőrzése befejeződött. Érintett: {eredmeny.Sorok.Count}, javított: {eredmeny.Javitott}.";
        Reszletek.Text = string.Join("\r\n\r\n", eredmeny.Sorok);
    }

    private void Bezaras_Click(object sender, RoutedEventArgs e) => Close();
}
