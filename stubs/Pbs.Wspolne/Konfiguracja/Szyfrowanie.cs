// Stand-in for the maker's shared library (Pbs.Wspolne): password encryption in place of DPAPI.
using System.Security.Cryptography;
using System.Text;

namespace Pbs.Wspolne.Konfiguracja;

/// <summary>
/// DPAPI is Windows-only, so text is encrypted with AES-GCM under a key derived from the machine,
/// the user and the entropy. Text encrypted on another computer, by another user or with another
/// entropy can't be read. Empty text stays empty.
/// </summary>
public static class Szyfrowanie
{
    private const int DlugoscNonce = 12, DlugoscZnacznika = 16;

    /// <summary>Encrypts with the program's entropy (PbsKontekst.Aplikacja.EntropiaDpapi).</summary>
    public static string Zaszyfruj(string tekst)
    {
        if (tekst.Length == 0) return "";
        byte[] jawne = Encoding.UTF8.GetBytes(tekst);
        byte[] wynik = new byte[DlugoscNonce + DlugoscZnacznika + jawne.Length];
        Span<byte> nonce = wynik.AsSpan(0, DlugoscNonce);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Klucz(PbsKontekst.Aplikacja.EntropiaDpapi), DlugoscZnacznika);
        aes.Encrypt(nonce, jawne, wynik.AsSpan(DlugoscNonce + DlugoscZnacznika), wynik.AsSpan(DlugoscNonce, DlugoscZnacznika));
        return Convert.ToBase64String(wynik);
    }

    /// <summary>Decrypts with the program's entropy; throws CryptographicException when it can't.</summary>
    public static string Odszyfruj(string tekst) => Odszyfruj(tekst, PbsKontekst.Aplikacja.EntropiaDpapi);

    /// <summary>Decrypts with the given entropy; false when the text is not readable with it here.</summary>
    public static bool ProbujOdszyfrowac(string tekst, string entropia, out string haslo)
    {
        try
        {
            haslo = Odszyfruj(tekst, entropia);
            return true;
        }
        catch (CryptographicException)
        {
            haslo = "";
            return false;
        }
    }

    private static string Odszyfruj(string tekst, string entropia)
    {
        if (tekst.Length == 0) return "";
        byte[] dane = new byte[tekst.Length];
        if (!Convert.TryFromBase64String(tekst, dane, out int dlugosc) || dlugosc < DlugoscNonce + DlugoscZnacznika)
            throw new CryptographicException("Nieprawidlowy zaszyfrowany tekst.");
        var szyfr = dane.AsSpan(DlugoscNonce + DlugoscZnacznika, dlugosc - DlugoscNonce - DlugoscZnacznika);
        byte[] jawne = new byte[szyfr.Length];
        using var aes = new AesGcm(Klucz(entropia), DlugoscZnacznika);
        aes.Decrypt(dane.AsSpan(0, DlugoscNonce), szyfr, dane.AsSpan(DlugoscNonce, DlugoscZnacznika), jawne);
        return Encoding.UTF8.GetString(jawne);
    }

    private static byte[] Klucz(string entropia) => SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Environment.MachineName}\n{Environment.UserDomainName}\\{Environment.UserName}\n{entropia}"));
}
