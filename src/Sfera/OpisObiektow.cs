/*
 * Turns Sfera business objects into text for a diagnostic log. Bledy walks the validation errors
 * of an object and, through Opis, builds one OpisBledu for each error key in a field group and one
 * for each error not tied to any field. Opis takes the severity from Waga and the message from the
 * error's ToString. Waga finds the severity by reflection: first a DataErrorSeverity property on
 * the error, then one on its attributes, and last a guess from the class name suffix. Zrzut lists
 * an entity's public properties in alphabetical order and formats each value through Wartosc.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Mox.Validation;

namespace GratyfikantNexoRcp.Sfera;

/// <summary>Pomocnicze zrzuty obiektow Sfera do logu diagnostycznego - bledy walidacji i zawartosc encji (nazwa property = wartosc)</summary>
public static class OpisObiektow
{
  /// <summary>Zwraca wszystkie bledy walidacji encji jako obiekty OpisBledu (waga, klasa bledu, nazwy pol, komunikat)</summary>
  public static List<OpisBledu> Bledy(IObiektBiznesowy obiekt)
  {
    var opisy = new List<OpisBledu>();
    foreach (var blad in obiekt.Bledy)
    {
      // Errors already reported under a field are collected here so the loop below does not report
      // them again. Comparing by reference keeps the check independent of any Equals override.
      var nazwanePola = new HashSet<IDataError>(ReferenceEqualityComparer.Instance);
      foreach (var grupa in blad.MemberErrors)
      {
        nazwanePola.Add(grupa.Key);
        // Each group key becomes one entry, and the group's elements, joined with ", ", form its
        // field list.
        opisy.Add(Opis(grupa.Key, string.Join(", ", grupa)));
      }
      // Errors with no field get an empty field list, so OpisBledu.ToString leaves out the "(pola:
      // ...)" part.
      foreach (var reszta in blad.Errors.Where(b => !nazwanePola.Contains(b)))
        opisy.Add(Opis(reszta, ""));
    }
    return opisy;
  }

  /// <summary>Waga bledu walidacji - wg konwencji Sfera klasa ...Blad ma DataErrorSeverity = Error, Ostrzezenie = Warning, Informacja = Information</summary>
  public static string Waga(IDataError blad)
  {
    var type = blad.GetType();
    // Non-public properties also count. Indexers are skipped because GetValue is called without
    // index arguments.
    PropertyInfo waga = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
      .FirstOrDefault(p => p.PropertyType == typeof(DataErrorSeverity) && p.GetIndexParameters().Length == 0);
    object wartosc = waga?.GetValue(blad);
    if (wartosc is DataErrorSeverity s)
      return s.ToString();
    // Inherited attributes are searched too, and the first one with a DataErrorSeverity property
    // wins.
    foreach (var atrybut in type.GetCustomAttributes(true))
    {
      wartosc = atrybut.GetType().GetProperties()
        .FirstOrDefault(p => p.PropertyType == typeof(DataErrorSeverity))?.GetValue(atrybut);
      if (wartosc is DataErrorSeverity a)
        return a + " (atrybut)";
    }
    // The trailing "?" marks a guessed severity. For example, a class named "XBlad" gives
    // "Error?", and a name with none of the three suffixes gives just "?".
    return type.Name.EndsWith("Blad") ? "Error?" : type.Name.EndsWith("Ostrzezenie") ? "Warning?" : type.Name.EndsWith("Informacja") ? "Info?" : "?";
  }

  /// <summary>Zwraca zawartosc encji Moria/Sfera jako tekst, wiersz na property: nazwa = wartosc (string, wartosc typu podstawowego lub id obiektu powiazanego)</summary>
  public static string Zrzut(object encja, string wciecie = "  ")
  {
    if (encja is null) return wciecie + "(null)";
    var sb = new StringBuilder();
    foreach (var p in encja.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(p => p.Name))
    {
      // Indexers cannot be read without arguments. TimeStamp is left out of every dump.
      if (p.GetIndexParameters().Length > 0 || p.Name == "TimeStamp") continue;
      object wartosc;
      try { wartosc = p.GetValue(encja); }
      catch (Exception ex) { sb.AppendLine($"{wciecie}{p.Name} = <{ex.GetBaseException().GetType().Name}>"); continue; }
      sb.AppendLine($"{wciecie}{p.Name} = {Wartosc(wartosc)}");
    }
    // TrimEnd removes the newline left after the last property.
    return sb.ToString().TrimEnd();
  }

  /// <summary>
  /// The order of the checks matters: string and byte[] are enumerable, so they must be matched
  /// before the general IEnumerable case.
  /// </summary>
  private static string Wartosc(object w)
  {
    if (w is null) return "null";
    if (w is string s) return "\"" + s + "\"";
    if (w is DateTime dt) return dt.ToString("yyyy-MM-dd HH:mm:ss");
    if (w is byte[] blob) return $"byte[{blob.Length}]";
    // The whole collection is enumerated just to count its elements.
    if (w is IEnumerable kol) return $"[kolekcja: {kol.Cast<object>().Count()} el.]";
    var type = w.GetType();
    if (type.IsPrimitive || type.IsEnum || w is decimal || w is Guid || w is TimeSpan) return w.ToString() ?? "";
    // Any other type with a long Ticks property is shown as a time of day. For example, 9000000000
    // ticks gives "00:15:00". Whole days are not shown by the hh format.
    var ticks = type.GetProperty("Ticks");
    if (ticks?.PropertyType == typeof(long)) return $"{TimeSpan.FromTicks((long)ticks.GetValue(w)):hh\\:mm\\:ss} ({type.Name})";
    var id = type.GetProperty("Id");
    // Any other object is shown by its type name, plus its Id when the type has such a property.
    return id is null ? "<" + type.Name + ">" : $"<{type.Name} Id={id.GetValue(w)}>";
  }

  private static OpisBledu Opis(IDataError blad, string pola)
  {
    string komunikat;
    // A ToString that throws still yields an entry, with the exception type put in place of the
    // message.
    try { komunikat = blad.ToString() ?? ""; } catch (Exception ex) { komunikat = "<ToString(): " + ex.GetType().Name + ">"; }
    return new OpisBledu(Waga(blad), blad.GetType().FullName ?? blad.GetType().Name, pola, komunikat);
  }

  /// <summary>Jeden opisany blad walidacji (waga, klasa bledu, pola, komunikat) - do zrzutu diagnostycznego</summary>
  public sealed record OpisBledu(string Waga, string Klasa, string Pola, string Komunikat)
  {
    /// <summary>
    /// Example output: "[Error] X.YBlad (pola: Nazwa): message".
    /// </summary>
    public override string ToString() => $"[{Waga}] {Klasa}{(Pola.Length > 0 ? " (pola: " + Pola + ")" : "")}: {Komunikat}";
  }
}
