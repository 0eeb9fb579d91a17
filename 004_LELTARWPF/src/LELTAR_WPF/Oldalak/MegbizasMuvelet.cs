using System.Windows;
using System.Windows.Controls;

namespace LELTAR_WPF
{
    /// <summary>A bevételezés megbízási műveletei.</summary>
    internal static class MegbizasMuvelet
    {
        /// <summary>
        /// A visszatérítés fajtájának és okának megadása; a tartalom a visszakerülő bevételezés leírása.
        /// </summary>
        internal sealed class VisszateritesDialogus : Window
        {
            private readonly ComboBox tipusValaszto = new() { Margin = new Thickness(0, 8, 0, 0) };
            private readonly TextBox okMezo = new() { Margin = new Thickness(0, 8, 0, 0), MinHeight = 60, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true };

            internal VisszateritesDialogus(object? tartalom)
            {
                Title = "Visszatérítés";
                Width = 460;
                SizeToContent = SizeToContent.Height;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ResizeMode = ResizeMode.NoResize;

                tipusValaszto.ItemsSource = new[] { "Teljes visszatérítés", "Részleges visszatérítés" };
                tipusValaszto.SelectedIndex = 0;
                var ok = new Button { Content = "Tovább", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
                ok.Click += (_, _) =>
                {
                    if (string.IsNullOrWhiteSpace(okMezo.Text))
                    {
                        okMezo.Focus();
                        return;
                    }
                    DialogResult = true;
                };
                var gombok = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
                gombok.Children.Add(ok);
                gombok.Children.Add(new Button { Content = "Mégse", IsCancel = true, MinWidth = 80 });

                var panel = new StackPanel { Margin = new Thickness(16) };
                panel.Children.Add(new TextBlock { Text = Convert.ToString(tartalom) ?? "", TextWrapping = TextWrapping.Wrap });
                panel.Children.Add(new TextBlock { Text = "A visszatérítés fajtája:", Margin = new Thickness(0, 12, 0, 0) });
                panel.Children.Add(tipusValaszto);
                panel.Children.Add(new TextBlock { Text = "A visszatérítés oka:", Margin = new Thickness(0, 12, 0, 0) });
                panel.Children.Add(okMezo);
                panel.Children.Add(gombok);
                Content = panel;
            }

            internal string Tipus => Convert.ToString(tipusValaszto.SelectedItem) ?? "";

            internal string Ok => okMezo.Text.Trim();
        }
    }
}
