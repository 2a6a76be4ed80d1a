/*
 * Runs periodic database backups on a background timer and keeps the backup folder pruned. Each
 * run resolves a `BackupService` from a fresh DI scope. `Demarrer` bases the first delay on the
 * newest existing backup, then fires every `_intervalleHeures` hours. Each tick writes a backup,
 * updates the public status properties and prunes old files by age and then by count. `Arreter`
 * only pauses the timer, so a later `Demarrer` replaces it and `Dispose` releases it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MobileStore.Business.Services
{
    public class AutoBackupService : IDisposable
    {
        private readonly IServiceProvider _serviceProvider;
        private System.Threading.Timer? _timer;
        /// <summary>
        /// Read by every tick before doing anything, so ticks that fire after `Arreter` do nothing.
        /// </summary>
        private bool _isRunning = false;
        private readonly int _intervalleHeures;
        private readonly int _retentionJours;
        private readonly int _maxSauvegardes;

        public DateTime? DerniereSauvegarde { get; private set; }
        public DateTime? ProchaineSauvegarde { get; private set; }
        public string? DerniereErreur { get; private set; }
        public int NombreSauvegardes { get; private set; }
        public bool EstActif => _isRunning;

        /// <summary>
        /// The defaults give one backup a day, 30 days of retention and at most ten backup files
        /// kept.
        /// </summary>
        public AutoBackupService(IServiceProvider serviceProvider, int intervalleHeures = 24, int retentionJours = 30, int maxSauvegardes = 10)
        {
            _serviceProvider = serviceProvider;
            _intervalleHeures = intervalleHeures;
            _retentionJours = retentionJours;
            _maxSauvegardes = maxSauvegardes;
        }

        /// <summary>
        /// A second call while running is ignored. The first delay is computed before the timer
        /// exists, and that computation may already set `DerniereSauvegarde` from disk.
        /// </summary>
        public void Demarrer()
        {
            if (_isRunning) return;

            _isRunning = true;

            var delaiInitial = CalculerDelaiInitial();
            var intervalle = TimeSpan.FromHours(_intervalleHeures);

            // Le minuteur d'un démarrage précédent, seulement mis en pause par Arreter, est libéré.
            _timer?.Dispose();
            _timer = new System.Threading.Timer(
                callback: async _ => await ExecuterSauvegardeAsync(),
                state: null,
                dueTime: delaiInitial,
                period: intervalle
            );

            // Mettre à jour la prochaine sauvegarde
            ProchaineSauvegarde = DateTime.Now.Add(delaiInitial);
        }

        /// <summary>
        /// A tick already inside `ExecuterSauvegardeAsync` still runs to the end, because the
        /// running flag is checked only when a tick starts.
        /// </summary>
        public void Arreter()
        {
            _isRunning = false;
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            ProchaineSauvegarde = null;
        }

        /// <summary>
        /// This has no effect while the service is stopped, since `ExecuterSauvegardeAsync` returns
        /// at once. It does not shift the timer's schedule, and its errors land in `DerniereErreur`
        /// instead of being thrown.
        /// </summary>
        public async Task ForcerSauvegardeAsync()
        {
            await ExecuterSauvegardeAsync();
        }

        /// <summary>
        /// Worked example with a 24-hour interval: no backups gives 5 minutes; a newest backup 20
        /// hours old gives the remaining 4 hours; 30 hours old gives 2 minutes; any exception while
        /// listing gives 30 minutes.
        /// </summary>
        private TimeSpan CalculerDelaiInitial()
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var backupService = scope.ServiceProvider.GetRequiredService<BackupService>();
                var sauvegardes = backupService.ListerSauvegardes();

                if (sauvegardes.Count == 0)
                    return TimeSpan.FromMinutes(5); // Première sauvegarde dans 5 min

                var derniere = sauvegardes.OrderByDescending(s => s.DateCreation).First();
                var tempsEcoule = DateTime.Now - derniere.DateCreation;

                if (tempsEcoule.TotalHours < _intervalleHeures)
                {
                    var reste = TimeSpan.FromHours(_intervalleHeures) - tempsEcoule;
                    // With a backup 23 h 59 min 30 s old, the remainder of 30 seconds is raised to
                    // the one-minute floor.
                    if (reste.TotalMinutes < 1) reste = TimeSpan.FromMinutes(1);
                    DerniereSauvegarde = derniere.DateCreation;
                    return reste;
                }
                else
                {
                    return TimeSpan.FromMinutes(2); // Retard > intervalle, sauvegarder bientôt
                }
            }
            catch
            {
                return TimeSpan.FromMinutes(30);
            }
        }

        /// <summary>
        /// Any failure, including one from creating the scope, is caught here. The message is
        /// stored and the next-run estimate is pushed one interval ahead, so the timer keeps its
        /// period.
        /// </summary>
        private async Task ExecuterSauvegardeAsync()
        {
            if (!_isRunning) return;

            try
            {
                using var scope = _serviceProvider.CreateScope();
                var backupService = scope.ServiceProvider.GetRequiredService<BackupService>();

                var description = $"Sauvegarde automatique ({DateTime.Now:dd/MM/yyyy HH:mm})";
                await backupService.SauvegarderAsync(description);

                DerniereSauvegarde = DateTime.Now;
                ProchaineSauvegarde = DateTime.Now.AddHours(_intervalleHeures);
                // This counts only backups made by this instance since it was created, not the
                // files on disk.
                NombreSauvegardes++;
                DerniereErreur = null;

                // Nettoyer les anciennes sauvegardes
                NettoyerAnciennesSauvegardes(backupService);
            }
            catch (Exception ex)
            {
                DerniereErreur = ex.Message;
                ProchaineSauvegarde = DateTime.Now.AddHours(_intervalleHeures);
            }
        }

        private void NettoyerAnciennesSauvegardes(BackupService backupService)
        {
            try
            {
                // Supprimer celles plus vieilles que la retention
                var toutes = backupService.ListerSauvegardes();
                // Example with a 30-day retention: every backup created before now minus 30 days
                // is deleted, together with its `.txt` companion.
                var expirees = toutes.Where(s => s.DateCreation < DateTime.Now.AddDays(-_retentionJours)).ToList();

                foreach (var s in expirees)
                    backupService.SupprimerSauvegarde(s.CheminFichier);

                // Limiter le nombre max
                var restantes = backupService.ListerSauvegardes();
                // The list is read again after the age pass. With 12 left and a limit of 10, the
                // newest 10 are kept and the 2 oldest are removed.
                if (restantes.Count > _maxSauvegardes)
                {
                    var aSupprimer = restantes.OrderByDescending(s => s.DateCreation)
                        .Skip(_maxSauvegardes).ToList();
                    foreach (var s in aSupprimer)
                        backupService.SupprimerSauvegarde(s.CheminFichier);
                }
            }
            catch { }
        }

        /// <summary>
        /// `Arreter` runs first so the flag is cleared before the timer is released.
        /// </summary>
        public void Dispose()
        {
            Arreter();
            _timer?.Dispose();
        }
    }
}
