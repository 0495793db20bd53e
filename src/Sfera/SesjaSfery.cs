/*
 * Opens a Sfera connection for Gratyfikant and logs in the configured nexo operator, then returns
 * the open handle, which the caller must dispose. It logs the parameters, requires an operator,
 * builds the connection data with decrypted SQL credentials only under SQL authentication,
 * connects, and logs in by Guid when OperatorNexoId parses, otherwise by login name. After
 * connecting, every failure path disposes the handle before the exception leaves.
 */
using System.Diagnostics;
using Pbs.Wspolne.Logi;
using Pbs.Wspolne.Konfiguracja;
using InsERT.Moria.Sfera;
using InsERT.Mox.Product;

namespace GratyfikantNexoRcp.Sfera;

/// <summary>Wspolna kompozycja wywolan API Sfera: polaczenie z baza i logowanie operatora nexo.</summary>
public static class SesjaSfery
{
  /// <summary>Uruchamia Sfere i loguje wybranego operatora nexo.</summary>
  public static Uchwyt Uruchom(PolaczenieMssql c, SesjaLogu log)
  {
    log.Info($"Sfera: biblioteki w wersji {DanePolaczenia.WersjaSfery}, serwer {c.Serwer}, baza {c.Baza}, " +
      $"produkt {ProductId.Gratyfikant}, logowanie do SQL: {(c.AutentykacjaWindows ? "Windows" : "SQL " + c.Login)}, operator: {c.OpisOperatora}");
    // This is checked before connecting, so no connection is opened when there is no operator to
    // log in.
    if (string.IsNullOrWhiteSpace(c.OperatorNexo))
      throw new InvalidOperationException("Nie wybrano operatora nexo (panel Polaczenie z baza nexo - lista uzytkownikow).");

    var dane = DanePolaczenia.Jawne(c.Serwer, c.Baza,
      c.AutentykacjaWindows,
      c.AutentykacjaWindows ? null : c.Login,
      c.AutentykacjaWindows ? null : Szyfrowanie.Odszyfruj(c.HasloZaszyfrowane),
      false);
    var sw = Stopwatch.StartNew();
    var uchwyt = new MenedzerPolaczen().Polacz(dane, ProductId.Gratyfikant);
    log.Info($"Sfera uruchomiona w {sw.Elapsed.TotalSeconds:0.0} s");

    // A stored Id takes precedence over the login name whenever it parses as a Guid.
    var logowaniePoId = Guid.TryParse(c.OperatorNexoId, out var idOperatora);
    bool zalogowany;
    try
    {
      // An empty stored operator password is passed on as null rather than decrypted.
      var hasloOperatora = c.HasloOperatoraNexoZaszyfrowane.Length > 0
        ? Szyfrowanie.Odszyfruj(c.HasloOperatoraNexoZaszyfrowane) : null;
      zalogowany = logowaniePoId ? uchwyt.ZalogujOperatora(idOperatora, hasloOperatora)
                                 : uchwyt.ZalogujOperatora(c.OperatorNexo, hasloOperatora);
    }
    catch
    {
      // A throwing decryption or login also disposes the handle.
      uchwyt.Dispose();
      // A bare throw rethrows the original exception with its stack trace.
      throw;
    }
    if (!zalogowany)
    {
      // A false result from the login is also a failure, so the handle is released here as well.
      uchwyt.Dispose();
      throw new InvalidOperationException($"Logowanie operatora {c.OpisOperatora} nie powiodlo sie " +
        $"({(logowaniePoId ? "po identyfikatorze uzytkownika" : "po loginie")}) - sprawdz haslo w panelu polaczenia " +
        "albo wybierz operatora z listy uzytkownikow pobranej z bazy.");
    }
    log.Info($"Zalogowano operatora {c.OpisOperatora} ({(logowaniePoId ? $"Id {idOperatora}" : "po loginie")})");
    return uchwyt;
  }
}
