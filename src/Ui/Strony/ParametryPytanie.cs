/*
 * Builds a small modal prompt in code: a question, a prefilled text box and OK/Anuluj buttons,
 * styled with the application resources "Przycisk", "PrzyciskJasny" and "Okno". The answer is
 * trimmed, and cancelling, closing or leaving it blank yields null.
 */
using System.Windows.Controls;

namespace GratyfikantNexoRcp.Ui.Strony;

internal static class ParametryPytanie
{
    /// <summary>Proste modalne okno z pytaniem o tekst; null po anulowaniu lub przy pustej odpowiedzi.</summary>
    public static string? Zapytaj(System.Windows.Window? wlasciciel, string tytul, string pytanie, string domyslna)
    {
        var pole = new TextBox { Text = domyslna, Margin = new System.Windows.Thickness(0, 10, 0, 0) };

        var przyciski = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 16, 0, 0),
        };
        // IsDefault makes Enter press OK; IsCancel on Anuluj makes Escape close the window with a
        // non-true result.
        var ok = new Button { Content = "OK", IsDefault = true, Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("Przycisk"), Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        var anuluj = new Button { Content = "Anuluj", IsCancel = true, Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("PrzyciskJasny"), Margin = new System.Windows.Thickness(0) };
        przyciski.Children.Add(ok);
        przyciski.Children.Add(anuluj);

        var panel = new StackPanel { Margin = new System.Windows.Thickness(20) };
        panel.Children.Add(new TextBlock { Text = pytanie, TextWrapping = System.Windows.TextWrapping.Wrap });
        panel.Children.Add(pole);
        panel.Children.Add(przyciski);

        // Width stays fixed at 460 while height follows the content. The window is centred on its
        // owner, or on the screen when there is none.
        var okno = new System.Windows.Window
        {
            Title = tytul,
            Content = panel,
            Width = 460,
            SizeToContent = System.Windows.SizeToContent.Height,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowInTaskbar = false,
            Owner = wlasciciel,
            WindowStartupLocation = wlasciciel is null ? System.Windows.WindowStartupLocation.CenterScreen : System.Windows.WindowStartupLocation.CenterOwner,
            Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("Okno"),
        };

        // OK must set DialogResult itself; that closes the modal window and makes ShowDialog
        // return true.
        ok.Click += (_, _) => okno.DialogResult = true;
        // After loading, the default text is focused and selected, so typing replaces it at once.
        okno.Loaded += (_, _) => { pole.Focus(); pole.SelectAll(); };

        // For example, "  abc " returns "abc", while "   " returns null even after OK.
        return okno.ShowDialog() == true && pole.Text.Trim().Length > 0 ? pole.Text.Trim() : null;
    }
}
