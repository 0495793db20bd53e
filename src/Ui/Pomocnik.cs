/*
 * Static helpers for the WPF pages: opening folders, files and addresses through the shell,
 * picking a message brush from application resources, and writing to the application log channel.
 * Folder and file opening catch the expected failures and show a warning through Komunikat instead
 * of throwing, while OtworzAdres catches nothing and lets any exception reach the caller.
 */
using System.Windows.Media;
using Pbs.Wspolne.Logi;

namespace GratyfikantNexoRcp.Ui;

public static class Pomocnik
{
    // Nieudane otwarcie katalogu konczy sie ostrzezeniem, a nie wyjatkiem.
    public static void OtworzKatalog(string katalog)
    {
        try
        {
            // The folder is created first so Explorer can open it even when it did not exist yet;
            // if it already exists, the call does nothing.
            Directory.CreateDirectory(katalog);
            // The path is wrapped in quotes so that a folder name with spaces reaches Explorer as
            // one argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{katalog}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Komunikat.Ostrzezenie(null, $"Nie mozna otworzyc katalogu:\n{katalog}\n\n{ex.Message}");
        }
    }

    public static void OtworzPlik(string sciezka)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sciezka) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Komunikat.Ostrzezenie(null, $"Nie mozna otworzyc pliku:\n{sciezka}\n\n{ex.Message}");
        }
    }

    public static void OtworzAdres(string adres) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true });

    /// <summary>Pedzel z zasobow aplikacji odpowiadajacy rodzajowi komunikatu.</summary>
    public static Brush Kolor(KolorKomunikatu k)
    {
        // Any value not listed falls to "TekstSlaby"; for example, KolorKomunikatu.Szary gets that
        // brush.
        var zasob = k switch
        {
            KolorKomunikatu.Sukces => "Sukces",
            KolorKomunikatu.Blad => "Blad",
            KolorKomunikatu.Ostrzezenie => "Ostrzezenie",
            _ => "TekstSlaby",
        };
        // FindResource throws when the key is missing, so all four keys must be defined in the
        // application resources.
        return (Brush)System.Windows.Application.Current.FindResource(zasob);
    }

    public static void Log(PoziomLogu poziom, string tekst) => Dziennik.Wpis(KanalLogu.Aplikacja, poziom, tekst);
}
