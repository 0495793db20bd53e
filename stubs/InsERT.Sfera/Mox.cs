// Stand-in for the ERP's SDK: base types of business objects, validation errors and product ids.
// Written only from what the program's files call; works on the program's own database.
using System.Linq.Expressions;
using InsERT.Mox.Validation;

namespace InsERT.Mox.Product
{
    /// <summary>Product the connection is opened for.</summary>
    public enum ProductId
    {
        Gratyfikant = 1,
    }
}

namespace InsERT.Mox.Validation
{
    /// <summary>Weight of a validation error.</summary>
    public enum DataErrorSeverity
    {
        Error,
    }

    /// <summary>One validation error; ToString gives the message.</summary>
    public interface IDataError
    {
    }

    /// <summary>A validation error with its weight.</summary>
    public sealed class BladDanych : IDataError
    {
        public BladDanych(DataErrorSeverity waga, string komunikat)
        {
            Waga = waga;
            Komunikat = komunikat;
        }

        public DataErrorSeverity Waga { get; }
        public string Komunikat { get; }
        public override string ToString() => Komunikat;
    }

    /// <summary>The errors of one object: all of them, and the member names each one concerns.</summary>
    public sealed class ZbiorBledow
    {
        internal ZbiorBledow(IEnumerable<(IDataError Blad, string[] Pola)> bledy)
        {
            var lista = bledy.ToList();
            Errors = lista.Select(b => b.Blad).ToList();
            MemberErrors = lista.SelectMany(b => b.Pola.Select(p => (b.Blad, Pole: p)))
                .ToLookup(x => x.Blad, x => x.Pole, (IEqualityComparer<IDataError>)ReferenceEqualityComparer.Instance);
        }

        public IReadOnlyList<IDataError> Errors { get; }
        public ILookup<IDataError, string> MemberErrors { get; }
    }
}

namespace InsERT.Mox.ObiektyBiznesowe
{
    /// <summary>A business object: one entity being edited, validated, saved or deleted.</summary>
    public interface IObiektBiznesowy : IDisposable
    {
        /// <summary>Validation errors and errors of the last Zapisz/Usun.</summary>
        IEnumerable<ZbiorBledow> Bledy { get; }
        bool MoznaZapisac { get; }
        bool Zapisz();
        bool Usun();
    }

    /// <summary>A set of entities with its data accessor.</summary>
    public interface IObiektyBiznesowe<TEncja, TDane>
    {
        TDane Dane { get; }
    }

    /// <summary>A set of business objects: finds an entity and opens it as an object.</summary>
    public interface IObiektyBiznesowe<TObiekt, TEncja, TDane> : IObiektyBiznesowe<TEncja, TDane>
        where TObiekt : class, IObiektBiznesowy
    {
        TObiekt? Znajdz(Expression<Func<TEncja, bool>> warunek);
        TObiekt? Znajdz(TEncja encja);
    }

    /// <summary>Result of an attempt (e.g. setting a related entity).</summary>
    public sealed class WynikProby
    {
        public WynikProby(bool wynik, string komunikat)
        {
            Wynik = wynik;
            Komunikat = komunikat;
        }

        public bool Wynik { get; }
        public string Komunikat { get; }
    }

    /// <summary>Shared plumbing of the stand-in's business objects: validation plus operation errors.</summary>
    internal abstract class ObiektBiznesowyBaza : IObiektBiznesowy
    {
        private readonly List<(IDataError, string[])> _bledyOperacji = new();
        private bool _zwolniony;

        public IEnumerable<ZbiorBledow> Bledy
        {
            get
            {
                var wszystkie = Walidacja().Concat(_bledyOperacji).ToList();
                return wszystkie.Count == 0 ? Array.Empty<ZbiorBledow>() : new[] { new ZbiorBledow(wszystkie) };
            }
        }

        public bool MoznaZapisac => !Walidacja().Any(b => b.Blad is BladDanych { Waga: DataErrorSeverity.Error });

        public bool Zapisz()
        {
            SprawdzZwolnienie();
            _bledyOperacji.Clear();
            return MoznaZapisac && ZapiszWBazie();
        }

        public bool Usun()
        {
            SprawdzZwolnienie();
            _bledyOperacji.Clear();
            return UsunZBazy();
        }

        public void Dispose() => _zwolniony = true;

        /// <summary>Checks of the entity as it is now.</summary>
        protected abstract IEnumerable<(IDataError Blad, string[] Pola)> Walidacja();
        protected abstract bool ZapiszWBazie();
        protected abstract bool UsunZBazy();

        protected static (IDataError, string[]) Blad(string komunikat, params string[] pola)
            => (new BladDanych(DataErrorSeverity.Error, komunikat), pola);

        /// <summary>Records an operation error and returns false.</summary>
        protected bool Odmowa(string komunikat, params string[] pola)
        {
            _bledyOperacji.Add(Blad(komunikat, pola));
            return false;
        }

        private void SprawdzZwolnienie()
        {
            if (_zwolniony) throw new ObjectDisposedException(GetType().Name);
        }
    }
}
