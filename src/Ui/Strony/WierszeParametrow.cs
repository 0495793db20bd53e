/*
 * Editable rows for grids of column codes and department settings; both raise PropertyChanged so
 * bound WPF controls refresh. WierszKolumny raises the event only when a value actually changes,
 * through Ustaw. WierszDzialu raises it on every set, even when the value is unchanged. Both
 * replace a null string with "", so their string properties are never null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Pbs.Wspolne.Logi;
using GratyfikantNexoRcp.Konfiguracja;

namespace GratyfikantNexoRcp.Ui.Strony;

/// <summary>Jeden kod kolumny i jego opis.</summary>
public sealed class WierszKolumny : System.ComponentModel.INotifyPropertyChanged
{
  private int _nr;
  private string _kod = "";
  private int _szer;
  private string _opis = "";
  private string _przyklad = "";

  public int Nr { get => _nr; set => Ustaw(ref _nr, value); }
  /// <summary>
  /// A null value is stored as "", so setting null on an empty Kod raises no event.
  /// </summary>
  public string Kod { get => _kod; set => Ustaw(ref _kod, value ?? ""); }
  public int Szer { get => _szer; set => Ustaw(ref _szer, value); }
  public string Opis { get => _opis; set => Ustaw(ref _opis, value ?? ""); }
  public string Przyklad { get => _przyklad; set => Ustaw(ref _przyklad, value ?? ""); }

  public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

  /// <summary>
  /// The property name comes from CallerMemberName. If the new value equals the stored one under
  /// the default comparer, nothing is stored and no event is raised.
  /// </summary>
  private void Ustaw<T>(ref T pole, T wartosc, [System.Runtime.CompilerServices.CallerMemberName] string nazwa = null)
  {
    if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(pole, wartosc)) return;
    pole = wartosc;
    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nazwa));
  }
}

/// <summary>Jeden wiersz dzialu (kod z systemu zrodlowego i opcje dla niego).</summary>
public sealed class WierszDzialu : System.ComponentModel.INotifyPropertyChanged
{
  private string _dzial = "";
  private string _zrodlo = "";
  private string _uwagi = "";
  /// <summary>
  /// New rows start with both tolerances enabled, at 15 minutes each.
  /// </summary>
  private bool _tolWejscie = true;
  private int _tolWejscieMin = 15;
  private bool _tolWyjscie = true;
  private int _tolWyjscieMin = 15;

  public string Dzial { get => _dzial; set { _dzial = value ?? ""; Zmiana(); } }
  public string Zrodlo { get => _zrodlo; set { _zrodlo = value ?? ""; Zmiana(); } }
  public string Uwagi { get => _uwagi; set { _uwagi = value ?? ""; Zmiana(); } }
  public bool TolWejscie { get => _tolWejscie; set { _tolWejscie = value; Zmiana(); } }
  public int TolWejscieMin { get => _tolWejscieMin; set { _tolWejscieMin = value; Zmiana(); } }
  public bool TolWyjscie { get => _tolWyjscie; set { _tolWyjscie = value; Zmiana(); } }
  public int TolWyjscieMin { get => _tolWyjscieMin; set { _tolWyjscieMin = value; Zmiana(); } }

  public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
  /// <summary>
  /// Called from each setter without an argument, so CallerMemberName supplies the property name
  /// for the event.
  /// </summary>
  private void Zmiana([System.Runtime.CompilerServices.CallerMemberName] string nazwa = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nazwa));
}
