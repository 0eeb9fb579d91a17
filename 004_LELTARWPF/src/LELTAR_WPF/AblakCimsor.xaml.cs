/*
 * A title-bar control that acts on the window held in CelAblak. Its buttons close that window,
 * toggle it between maximized and normal, or minimize it. It also keeps the caption height of its
 * own window's WindowChrome equal to its rendered height.
 */
namespace LELTAR_WPF;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

public partial class AblakCimsor : UserControl
{
    public static readonly DependencyProperty CelAblakProperty =
        DependencyProperty.Register(nameof(CelAblak), typeof(Window), typeof(AblakCimsor));

    public Window? CelAblak
    {
        get => (Window?)GetValue(CelAblakProperty);
        set => SetValue(CelAblakProperty, value);
    }

    public AblakCimsor()
    {
        InitializeComponent();
        // Returns early when there is no owning window, no WindowChrome, no layout height yet, or
        // a difference of 0.1 or less. CaptionHeight is therefore written only on a real change: a
        // rendered height of 48 against a caption of 40 sets it to 48.
        SizeChanged += (_, _) =>
        {
            if (Window.GetWindow(this) is not { } tulajAblak ||
                WindowChrome.GetWindowChrome(tulajAblak) is not { } keret ||
                ActualHeight <= 0 ||
                Math.Abs(keret.CaptionHeight - ActualHeight) <= 0.1)
            {
                return;
            }
            keret.CaptionHeight = ActualHeight;
        };
    }

    private void Bezaras_Click(object sender, RoutedEventArgs e)
    {
        CelAblak?.Close();
    }

    private void Meret_Click(object sender, RoutedEventArgs e)
    {
        // A null CelAblak also fails this pattern and returns. Only resizable windows toggle, and
        // Activate brings the window forward after the change.
        if (CelAblak?.ResizeMode is not (ResizeMode.CanResize or ResizeMode.CanResizeWithGrip))
        {
            return;
        }
        CelAblak.WindowState = CelAblak.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        CelAblak.Activate();
    }

    private void Kicsinyites_Click(object sender, RoutedEventArgs e)
    {
        if (CelAblak is null || CelAblak.ResizeMode == ResizeMode.NoResize)
        {
            return;
        }
        // The target is already minimized when this control sits in the button bar. In that case
        // Visszaallit returns the window to its pre-minimize state instead of minimizing it again.
        if (CelAblak.WindowState == WindowState.Minimized)
        {
            AblakElrendezesiAjanloTiltas.Visszaallit(CelAblak);
            return;
        }
        CelAblak.WindowState = WindowState.Minimized;
    }
}
