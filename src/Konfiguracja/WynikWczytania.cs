namespace GratyfikantNexoRcp.Konfiguracja;

/// <summary>Wynik wczytania: wartosc, stan wczytania i ewentualny opis bledu.</summary>
public sealed record WynikWczytania<T>(T Wartosc, StanWczytania Stan, string? Blad = null);
