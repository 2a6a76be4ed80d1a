/*
 * Builds one DashboardData snapshot from separate queries on articles, sales, repairs, clients and
 * supplier orders, with dates based on the current local day. The service keeps no state between
 * calls apart from the unit of work.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;
namespace MobileStore.Business.Services
{
    public class DashboardService
    {
        private readonly IUnitOfWork _uow;

        public DashboardService(IUnitOfWork uow) => _uow = uow;

        public async Task<DashboardData> GetDashboardAsync()
        {
            var data = new DashboardData();
            var aujourdHui = DateTime.Today;
            var debutMois = new DateTime(aujourdHui.Year, aujourdHui.Month, 1);

            var articles = (await _uow.Articles.GetAllActiveAsync()).ToList();
            data.TotalArticles = articles.Count;
            data.ValeurStock = articles.Sum(a => a.StockActuel * a.CoutMoyenPondere);
            // Counts articles at or below their minimum. ArticlesEnStock, by contrast, is a sum of
            // units, not a count of articles.
            data.ArticlesEnRupture = articles.Count(a => a.StockActuel <= a.StockMinimum);
            data.ArticlesEnStock = articles.Sum(a => a.StockActuel);

            // Today's sales compare the date part only, and both sales figures skip deleted and
            // cancelled sales.
            var ventesJour = (await _uow.Ventes.FindAsync(
                v => !v.EstSupprime && v.DateVente.Date == aujourdHui && v.Statut != Core.Enums.StatutVente.Annulee)).ToList();
            data.VentesJour = ventesJour.Count;
            data.CAJour = ventesJour.Sum(v => v.MontantTTC);

            // The month range starts at day 1 and has no upper bound.
            var ventesMois = (await _uow.Ventes.FindAsync(
                v => !v.EstSupprime && v.DateVente >= debutMois && v.Statut != Core.Enums.StatutVente.Annulee)).ToList();
            data.VentesMois = ventesMois.Count;
            data.CAMois = ventesMois.Sum(v => v.MontantTTC);

            // A repair counts as ongoing in any status other than Livre or Abandonne. A supplier
            // order counts as pending unless it is Receptionnee or Annulee.
            data.ReparationsEnCours = await _uow.Reparations.CountAsync(
                r => r.Statut != Core.Enums.StatutReparation.Livre &&
                     r.Statut != Core.Enums.StatutReparation.Abandonne);

            // Counts every client, with no filter applied.
            data.TotalClients = await _uow.Clients.CountAsync();

            data.CommandesEnAttente = await _uow.CommandesFournisseurs.CountAsync(
                c => c.Statut != Core.Enums.StatutCommande.Receptionnee &&
                     c.Statut != Core.Enums.StatutCommande.Annulee);

            return data;
        }
    }

    /// <summary>
    /// Plain container filled by GetDashboardAsync, with the stock value and revenue totals held as
    /// decimal.
    /// </summary>
    public class DashboardData
    {
        public int TotalArticles { get; set; }
        public int ArticlesEnStock { get; set; }
        public int ArticlesEnRupture { get; set; }
        public decimal ValeurStock { get; set; }
        public int VentesJour { get; set; }
        public decimal CAJour { get; set; }
        public int VentesMois { get; set; }
        public decimal CAMois { get; set; }
        public int ReparationsEnCours { get; set; }
        public int TotalClients { get; set; }
        public int CommandesEnAttente { get; set; }
    }
}
