/*
 * Produces an automatic inventory PDF roughly once a month and keeps the 12 most recent ones. The
 * constructor creates the report folder. `Demarrer` seeds `DernierInventaire` from the newest
 * `Inventaire_Auto_*.pdf` file's creation time and picks a first delay. A timer then ticks once a
 * day, and each tick decides whether a report is due. Reports are produced by a
 * `RapportPdfService` taken from a fresh DI scope, and `ForcerInventaireAsync` bypasses the
 * schedule.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MobileStore.Business.Services
{
    public class AutoInventaireService : IDisposable
    {
        private readonly IServiceProvider _serviceProvider;
        private System.Threading.Timer? _timer;
        /// <summary>
        /// Checked at the start of each tick, so ticks after `Arreter` return without work.
        /// </summary>
        private bool _isRunning = false;
        private readonly string _dossierInventaires;

        public DateTime? DernierInventaire { get; private set; }
        public DateTime? ProchainInventaire { get; private set; }
        public bool EstActif => _isRunning;

        /// <summary>Dossier des rapports mensuels ; GenererRapportInventaireAuto y écrit.</summary>
        public static string DossierInventaires => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MobileStore", "Inventaires_Auto");

        public AutoInventaireService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _dossierInventaires = DossierInventaires;
            Directory.CreateDirectory(_dossierInventaires);
        }

        public void Demarrer()
        {
            if (_isRunning) return;
            _isRunning = true;

            // Computed before the timer is created, because this call also loads
            // `DernierInventaire` that later ticks rely on.
            var delaiInitial = CalculerDelaiInitial();
            var intervalle = TimeSpan.FromDays(1);

            // Ticks once a day after the first delay; each tick decides for itself whether to
            // generate. The timer of an earlier start, only paused by Arreter, is released.
            _timer?.Dispose();
            _timer = new System.Threading.Timer(
                callback: async _ => await VerifierEtGenererAsync(),
                state: null,
                dueTime: delaiInitial,
                period: intervalle
            );

            ProchainInventaire = CalculerProchainPremierDuMois();
        }

        /// <summary>
        /// `ProchainInventaire` is left as it was, unlike the backup scheduler, which clears its
        /// next date on stop.
        /// </summary>
        public void Arreter()
        {
            _isRunning = false;
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// With no report files the wait is 2 minutes, and with a newest report 30 or more days old
        /// it is 5 minutes. Otherwise the delay runs to whichever comes first: the next 1st of the
        /// month at 6:00, or 30 days after the last report.
        /// </summary>
        private TimeSpan CalculerDelaiInitial()
        {
            // Rechercher le dernier inventaire déjà généré
            if (Directory.Exists(_dossierInventaires))
            {
                var fichiers = Directory.GetFiles(_dossierInventaires, "Inventaire_Auto_*.pdf");
                if (fichiers.Length > 0)
                {
                    var dernier = fichiers.Select(f => new FileInfo(f))
                        .OrderByDescending(f => f.CreationTime).First();
                    DernierInventaire = dernier.CreationTime;

                    // Si le dernier inventaire date de 30 jours ou plus, vérifier après 5 min
                    var tempsDepuis = DateTime.Now - dernier.CreationTime;
                    if (tempsDepuis.TotalDays >= 30)
                        return TimeSpan.FromMinutes(5);
                }
                else
                {
                    // Premier lancement: générer dans 2 minutes
                    return TimeSpan.FromMinutes(2);
                }
            }

            // Attendre jusqu'au prochain 1er du mois à 6h, ou jusqu'aux 30 jours du dernier s'ils
            // viennent avant
            var prochain = CalculerProchainPremierDuMois();
            // The lifted comparison is false when `DernierInventaire` is null, so without a known
            // report the 1st-of-month target stands. Example: on the 10th at 14:00 with a report
            // 20 days old, the 30-day mark is 10 days away and beats the next 1st.
            if (DernierInventaire?.AddDays(30) < prochain)
                prochain = DernierInventaire.Value.AddDays(30);
            var delai = prochain - DateTime.Now;
            // A target in the past or under a minute away is floored at one minute, so the timer
            // never gets a negative due time.
            return delai.TotalMinutes >= 1 ? delai : TimeSpan.FromMinutes(1);
        }

        /// <summary>
        /// Example: at 05:00 on the 1st this returns 06:00 the same day; at 07:00 on the 1st, or
        /// any later day, it returns the 1st of the next month. `AddMonths` carries December into
        /// January of the next year.
        /// </summary>
        private DateTime CalculerProchainPremierDuMois()
        {
            var now = DateTime.Now;
            // Prochain 1er du mois à 6h du matin
            var prochain = new DateTime(now.Year, now.Month, 1, 6, 0, 0);
            if (now >= prochain)
                prochain = prochain.AddMonths(1);
            return prochain;
        }

        /// <summary>
        /// Because the timer ticks every 24 hours from the first delay, the day-of-month test only
        /// passes when a tick happens to fall on the 1st. The 30-day test catches up otherwise.
        /// </summary>
        private async Task VerifierEtGenererAsync()
        {
            if (!_isRunning) return;

            try
            {
                var doitGenerer = false;

                if (DernierInventaire == null)
                {
                    doitGenerer = true;
                }
                else
                {
                    var tempsDepuis = DateTime.Now - DernierInventaire.Value;
                    if (tempsDepuis.TotalDays >= 30)
                        doitGenerer = true;
                    else if (DateTime.Now.Day == 1 && DernierInventaire.Value.Month != DateTime.Now.Month)
                        doitGenerer = true;
                }

                // Most daily ticks stop here without opening a scope.
                if (!doitGenerer) return;

                using var scope = _serviceProvider.CreateScope();
                var rapportService = scope.ServiceProvider.GetRequiredService<RapportPdfService>();

                // If generation throws, the empty catch below leaves `DernierInventaire`
                // unchanged, so the next daily tick tries again.
                await rapportService.GenererRapportInventaireAuto();
                DernierInventaire = DateTime.Now;
                ProchainInventaire = CalculerProchainPremierDuMois();

                // Supprimer les anciens rapports (garder 12 derniers)
                NettoyerAnciens();
            }
            catch (Exception)
            {
            }
        }

        private void NettoyerAnciens()
        {
            try
            {
                // Sorting newest first by creation time and skipping 12 deletes every older
                // report. Failures are ignored so cleanup cannot undo a completed run.
                var fichiers = Directory.GetFiles(_dossierInventaires, "Inventaire_Auto_*.pdf")
                    .Select(f => new FileInfo(f)).OrderByDescending(f => f.CreationTime).ToList();

                foreach (var f in fichiers.Skip(12))
                    f.Delete();
            }
            catch { }
        }

        /// <summary>
        /// Runs even when the service is stopped. Exceptions reach the caller here. Unlike the
        /// timed path, it neither recalculates `ProchainInventaire` nor prunes old reports.
        /// </summary>
        public async Task<string> ForcerInventaireAsync()
        {
            using var scope = _serviceProvider.CreateScope();
            var rapportService = scope.ServiceProvider.GetRequiredService<RapportPdfService>();
            var chemin = await rapportService.GenererRapportInventaireAuto();
            DernierInventaire = DateTime.Now;
            return chemin;
        }

        public void Dispose()
        {
            Arreter();
            _timer?.Dispose();
        }
    }
}
