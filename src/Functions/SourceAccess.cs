using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalsaVel.Data;

namespace TalsaVel.Functions
{
    /// <summary>
    /// Source de données mise à la disposition des fonctions du classeur.
    /// Les fonctions sont appelées par le calcul du classeur ; la lecture d'une source, elle, est asynchrone.
    /// Un classeur est donc d'abord calculé sans les valeurs des sources, puis recalculé quand elles arrivent.
    /// </summary>
    public sealed class SourceAccess
    {
        private readonly Func<ReportSourceCatalog> _catalog;

        /// <summary>Valeur rendue pendant l'attente ; l'appelant la rejoue quand <see cref="HasPending"/> retombe.</summary>
        public const string Loading = "(chargement…)";

        public SourceAccess(Func<ReportSourceCatalog> catalog) => _catalog = catalog;

        /// <summary>
        /// Names are compared case-insensitively, so "Ventes" and "ventes" share one pending
        /// request and one stored failure.
        /// </summary>
        private readonly HashSet<string> _wanted = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _failed = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new();

        /// <summary>Noms des sources branchees, pour l'aide de l'editeur de fonctions.</summary>
        public IReadOnlyList<string> Names => (IReadOnlyList<string>)_catalog()?.Sources.Select(s => s.Name).ToList() ?? Array.Empty<string>();

        /// <summary>
        /// Les enregistrements d'une source, <see cref="Loading"/> dans <paramref name="message"/> tant qu'ils arrivent.
        /// Retourne false quand la source est introuvable, en cours de chargement ou en echec memorise.
        /// </summary>
        public bool TryRows(string name, out IReadOnlyList<object> rows, out string message)
        {
            rows = Array.Empty<object>();
            message = "";
            var nom = (name ?? "").Trim();
            if (nom.Length == 0) { message = "Source non précisée"; return false; }

            var catalog = _catalog();
            if (catalog is null) { message = "Aucune source n'est branchée"; return false; }

            // A stored failure is returned before the catalog is consulted, so a failed source is
            // not requested again until Reset.
            lock (_gate)
                if (_failed.TryGetValue(nom, out var err)) { message = err; return false; }

            if (catalog.Find(nom) is null) { message = $"Source « {nom} » introuvable"; return false; }

            var cached = catalog.Cached(nom);
            if (cached is not null) { rows = cached; return true; }

            // The name is queued for FulfillAsync; repeated calls during one calculation add it
            // only once.
            lock (_gate) _wanted.Add(nom);
            message = Loading;
            return false;
        }

        /// <summary>True when a source is being read.</summary>
        public bool HasPending { get { lock (_gate) { return _wanted.Count > 0; } } }

        /// <summary>
        /// Lit les sources demandées par les derniers calculs. True quand quelque chose est arrivé :
        /// c'est le signal de recalculer. Une source en erreur rend ensuite son message d'échec.
        /// </summary>
        public async Task<bool> FulfillAsync(System.Threading.CancellationToken ct = default)
        {
            var cat = _catalog();
            if (cat is null) return false;

            List<string> batch;
            // The queue is swapped out under the lock, so names requested during the reads are
            // kept for the next call.
            lock (_gate) { batch = _wanted.ToList(); _wanted.Clear(); }
            if (batch.Count == 0) return false;

            var quelqueChose = false;
            foreach (var nom in batch)
            {
                ct.ThrowIfCancellationRequested();
                // Only a successful read sets the result; a failure is stored and surfaces as a
                // message at the next recalculation.
                try { await cat.RowsAsync(nom, ct).ConfigureAwait(false); quelqueChose = true; }
                catch (Exception ex) { lock (_gate) _failed[nom] = $"Source « {nom} » : {ex.Message}"; }
            }
            return quelqueChose;
        }

        /// <summary>À vider quand les sources changent, pour ne pas garder un échec d'une source disparue.</summary>
        public void Reset()
        {
            // Clearing the failures lets a source that failed before be requested again.
            lock (_gate) { _failed.Clear(); _wanted.Clear(); }
        }
    }
}
