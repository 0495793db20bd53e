// Stand-in for the ERP's SDK: the interfaces of the payroll module's business objects and of their
// data accessors. Written only from what the program's files call.
using InsERT.Moria.API;
using InsERT.Moria.ModelDanych;
using InsERT.Mox.ObiektyBiznesowe;

namespace InsERT.Moria.API
{
    /// <summary>Reading time records.</summary>
    public interface IZapisyWECPDane
    {
        /// <summary>All records, without their hours (Godziny is null).</summary>
        IEnumerable<ZapisWECP> Wszystkie();
    }

    /// <summary>Reading monthly cards.</summary>
    public interface ISumaryczneECPDane
    {
        IEnumerable<SumarycznaECP> Wszystkie();
        /// <summary>The card of a contract for the month of the given day, or null.</summary>
        SumarycznaECP? ZnajdzSumarycznaECPW(UmowaPracowniczaGr umowa, DateTime miesiac);
    }

    /// <summary>Reading employment contracts.</summary>
    public interface IUmowyPracowniczeDane
    {
        IEnumerable<UmowaPracowniczaGr> Wszystkie();
    }
}

namespace InsERT.Moria.Kadry.Duze
{
    /// <summary>One time record being edited.</summary>
    public interface IZapisWECP : IObiektBiznesowy
    {
        ZapisWECP Dane { get; }
        /// <summary>Sets the employee by Pracownicy.Id; fails for an unknown employee.</summary>
        WynikProby SprobujUstawicPracownikaWedlugIdPracownika(int idPracownika);
        /// <summary>Sets the period and prepares Godziny with the calendar day in force for the
        /// employee's contract on the period's first day.</summary>
        void DlaOkresu(OkresWymagany okres);
    }

    /// <summary>The set of time records.</summary>
    public interface IZapisyWECP : IObiektyBiznesowe<IZapisWECP, ZapisWECP, IZapisyWECPDane>
    {
        IZapisWECP Utworz();
    }

    /// <summary>One monthly card being edited.</summary>
    public interface ISumarycznaECP : IObiektBiznesowy
    {
        SumarycznaECP Dane { get; }
        bool BylaEdytowana { get; }
        /// <summary>Recalculates the figures from the month's records and plan. A card edited by
        /// hand keeps its figures unless nadpiszReczneZmiany; wyczyscZnacznikEdycji clears BylaEdytowana.</summary>
        void Przelicz(bool nadpiszReczneZmiany, bool wyczyscZnacznikEdycji);
    }

    /// <summary>The set of monthly cards.</summary>
    public interface ISumaryczneECP : IObiektyBiznesowe<ISumarycznaECP, SumarycznaECP, ISumaryczneECPDane>
    {
        /// <summary>A new card of the contract for the month of the given day, with its figures calculated.</summary>
        ISumarycznaECP Utworz(UmowaPracowniczaGr umowa, DateTime miesiac);
    }

    /// <summary>The set of employment contracts.</summary>
    public interface IUmowyPracowniczeGr : IObiektyBiznesowe<UmowaPracowniczaGr, IUmowyPracowniczeDane>
    {
    }

    /// <summary>Working-time figures.</summary>
    public interface IEwidencjaCzasuPracy
    {
        /// <summary>Figures of the month of the given day for the contract, from its records and calendar.</summary>
        ISumarycznaEwidencjaCzasuPracy KartaMiesieczna(UmowaPracowniczaGr umowa, DateTime dzien);
    }

    /// <summary>Figures of one month of a contract (hours as decimal hours).</summary>
    public interface ISumarycznaEwidencjaCzasuPracy
    {
        DateTime Miesiac { get; }
        int UmowaPracowniczaId { get; }
        int LiczbaDniRoboczych { get; }
        int LiczbaDniPrzepracowanych { get; }
        decimal LiczbaGodzinPrzepracowanych { get; }
        decimal LiczbaGodzinDoPrzepracowania { get; }
        decimal LiczbaGodzinNadliczbowych50 { get; }
        decimal LiczbaGodzinNadliczbowych100 { get; }
        decimal LiczbaGodzinPrzepracowanychNocnych { get; }
        decimal LiczbaGodzinAbsencjiDoPotracenia { get; }
        int LiczbaDniUrlopu { get; }
        int LiczbaDniAbsencjiZasilkowych { get; }
        int LiczbaDniInnejNieobecnosci { get; }
        decimal BilansGodzin { get; }
    }
}
