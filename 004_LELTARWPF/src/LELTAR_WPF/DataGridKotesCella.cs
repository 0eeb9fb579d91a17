/*
 * Turns a cell into a one-click activation target. With Aktiv set, a left press or Enter/Space
 * focuses the cell without scrolling it into view and raises the bubbling Aktivalas event. The raw
 * input is marked handled, so handlers that skip handled events do not run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LELTAR_WPF;

public static class DataGridKotesCella
{
	public static readonly DependencyProperty AktivProperty =
		DependencyProperty.RegisterAttached("Aktiv", typeof(bool), typeof(DataGridKotesCella),
			new PropertyMetadata(false, AktivValtozott));

	public static readonly RoutedEvent AktivalasEvent =
		EventManager.RegisterRoutedEvent("Aktivalas", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DataGridKotesCella));

	public static void SetAktiv(DependencyObject elem, bool ertek) => elem.SetValue(AktivProperty, ertek);
	public static bool GetAktiv(DependencyObject elem) => (bool)elem.GetValue(AktivProperty);

	public static void AddAktivalasHandler(UIElement elem, RoutedEventHandler kezelo)
		=> elem.AddHandler(AktivalasEvent, kezelo);

	public static void RemoveAktivalasHandler(UIElement elem, RoutedEventHandler kezelo)
		=> elem.RemoveHandler(AktivalasEvent, kezelo);

	/// <summary>
	/// Old handlers are removed before new ones are added, so repeated true values do not stack
	/// them.
	/// </summary>
	private static void AktivValtozott(DependencyObject elem, DependencyPropertyChangedEventArgs e)
	{
		if (elem is not DataGridCell cella) return;

		cella.PreviewMouseLeftButtonDown -= Eger;
		cella.PreviewKeyDown -= Billentyu;
		cella.PreviewMouseDoubleClick -= DuplaKattintas;
		cella.MouseDoubleClick -= DuplaKattintas;

		if (!(bool)e.NewValue) return;

		cella.PreviewMouseLeftButtonDown += Eger;
		cella.PreviewKeyDown += Billentyu;
		cella.PreviewMouseDoubleClick += DuplaKattintas;
		cella.MouseDoubleClick += DuplaKattintas;
	}

	private static void Eger(object sender, MouseButtonEventArgs e)
	{
		if (sender is not DataGridCell cella || !cella.IsEnabled) return;

		e.Handled = true;
		// The second press of a double click is still swallowed but does not activate the cell
		// again.
		if (e.ClickCount <= 1) Aktival(cella);
	}

	private static void Billentyu(object sender, KeyEventArgs e)
	{
		if (sender is not DataGridCell cella || !cella.IsEnabled || e.Key != Key.Enter && e.Key != Key.Space) return;

		e.Handled = true;
		// Holding the key down activates the cell only once.
		if (!e.IsRepeat) Aktival(cella);
	}

	private static void DuplaKattintas(object sender, MouseButtonEventArgs e)
	{
		// Left double clicks are handled at both the preview and bubble stages.
		if (e.ChangedButton == MouseButton.Left) e.Handled = true;
	}

	private static void Aktival(DataGridCell cella)
	{
		// Handling RequestBringIntoView while Focus runs keeps the grid from scrolling. The
		// finally block restores normal bring-into-view, and the event is raised once the cell has
		// focus.
		cella.RequestBringIntoView += FokuszGorgetesNelkul;
		try
		{
			cella.Focus();
		}
		finally
		{
			cella.RequestBringIntoView -= FokuszGorgetesNelkul;
		}

		cella.RaiseEvent(new RoutedEventArgs(AktivalasEvent, cella));
	}

	private static void FokuszGorgetesNelkul(object sender, RequestBringIntoViewEventArgs e)
		=> e.Handled = true;
}
