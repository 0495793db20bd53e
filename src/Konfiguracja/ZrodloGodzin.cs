/*
 * Declares two values; WejscieWyjscie is 0 and so is the default.
 */
namespace GratyfikantNexoRcp.Konfiguracja;

public enum ZrodloGodzin
{
    WejscieWyjscie,
    RozpoczecieZakonczeniePracy
}
