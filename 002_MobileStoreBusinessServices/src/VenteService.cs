/*
 * Runs a sale through its statuses using one shared unit of work. CreerVenteAsync prices the
 * lines, totals them and saves the sale as a BROUILLON draft. ValiderVenteAsync then takes the
 * stock out, marks sold IMEIs and awards loyalty points. EnregistrerPaiementAsync adds payments
 * and moves a validated sale to PARTIEL or PAYE. AnnulerVenteAsync uses the status to decide
 * whether stock goes back. The remaining methods are soft deletion, date-filtered queries and
 * counter-based numbering.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;

namespace MobileStore.Business.Services
{
    /// <summary>
    /// All reads and writes go through _uow, and stock movements go through
    /// ArticleService.UpdateStockAsync.
    /// </summary>
    public class VenteService
    {
        private readonly IUnitOfWork    _uow;
        private readonly ArticleService  _articleService;
        public VenteService(IUnitOfWork uow, ArticleService articleService)
        { _uow = uow; _articleService = articleService; }

        // ── Créer une vente (TVA globale appliquée sur les lignes) ──
        public async Task<Vente> CreerVenteAsync(Vente vente, List<LigneVente> lignes,
            int vendeurId, bool tvaActive = true, decimal? tauxTVAGlobal = null)
        {
            // The number is taken from the count of existing sales before this sale is added.
            vente.NumeroFacture = await GenererNumeroFactureAsync();
            vente.VendeurId     = vendeurId;
            vente.DateVente     = DateTime.Now;

            decimal totalHTNet = 0, totalTVA = 0, totalRemise = 0;

            foreach (var ligne in lignes)
            {
                var article = await _uow.Articles.GetByIdAsync(ligne.ArticleId)
                    ?? throw new InvalidOperationException($"Article {ligne.ArticleId} introuvable.");

                // This only checks availability and reserves nothing. Stock is taken out later, in
                // ValiderVenteAsync.
                if (article.StockActuel < ligne.Quantite)
                    throw new InvalidOperationException(
                        $"Stock insuffisant pour {article.Designation}. " +
                        $"Disponible: {article.StockActuel}");

                // A zero or negative price falls back to the article's PrixVenteHT.
                ligne.PrixUnitaire = ligne.PrixUnitaire > 0
                    ? ligne.PrixUnitaire : article.PrixVenteHT;

                // Si TVA désactivée → taux 0 sur toutes les lignes
                ligne.TauxTVA = tvaActive ? (tauxTVAGlobal ?? article.TauxTVA) : 0m;

                // Remise is a percentage, and each amount is rounded per line to 2 decimals, away
                // from zero. Example: 2 × 1500 = 3000 gross, 10% gives 300 discount and 2700 net,
                // and 18% TVA on that gives 486, for 3186 TTC.
                var mHTBrut   = ligne.Quantite * ligne.PrixUnitaire;
                var mRemise   = Math.Round(mHTBrut * (ligne.Remise / 100m), 2, MidpointRounding.AwayFromZero);
                var mHTNet    = mHTBrut - mRemise;
                var mTVA      = Math.Round(mHTNet * (ligne.TauxTVA / 100m), 2, MidpointRounding.AwayFromZero);

                totalRemise += mRemise;
                totalHTNet  += mHTNet;
                totalTVA    += mTVA;
            }

            // vente.Remise holds the summed discount amount, not a percentage.
            vente.Remise      = totalRemise;
            vente.MontantHT   = totalHTNet;
            vente.MontantTVA  = totalTVA;
            vente.MontantTTC  = totalHTNet + totalTVA;
            vente.MontantPaye = 0;
            vente.Statut      = StatutVente.BROUILLON;

            // The sale is saved first so that its generated Id exists before the lines point to
            // it.
            await _uow.Ventes.AddAsync(vente);
            await _uow.SaveChangesAsync();

            // Only PrixUnitaire and TauxTVA were set on each line above, and the line amounts
            // themselves are not stored.
            foreach (var ligne in lignes)
            {
                ligne.VenteId = vente.Id;
                await _uow.LignesVente.AddAsync(ligne);
            }
            await _uow.SaveChangesAsync();

            return vente;
        }

        // ── Valider une vente et déduire le stock ────────────────
        public async Task<Vente> ValiderVenteAsync(int venteId, int utilisateurId)
        {
            var vente = await _uow.Ventes.GetByIdAsync(venteId)
                ?? throw new InvalidOperationException("Vente introuvable.");
            // Only a draft is validated: its stock has not been taken out yet.
            if (vente.Statut != StatutVente.BROUILLON)
                throw new InvalidOperationException("Vente déjà validée ou annulée.");

            var lignes = await _uow.LignesVente.FindAsync(l => l.VenteId == venteId);

            foreach (var ligne in lignes)
            {
                // Each line is recorded as a Vente movement, with the invoice number as its
                // reference.
                await _articleService.UpdateStockAsync(
                    ligne.ArticleId, ligne.Quantite,
                    TypeMouvement.Vente,
                    utilisateurId,
                    "Vente",
                    vente.NumeroFacture);

                // A line tied to an IMEI marks that unit VENDU and links it to this sale and
                // client. A missing IMEI row is skipped silently.
                if (ligne.IMEIId.HasValue)
                {
                    var imei = await _uow.IMEIs.GetByIdAsync(ligne.IMEIId.Value);
                    if (imei != null)
                    {
                        imei.Statut    = StatutIMEI.VENDU;
                        imei.ClientId  = vente.ClientId;
                        imei.VenteId   = vente.Id;
                        imei.DateVente = DateTime.Now;
                        await _uow.IMEIs.UpdateAsync(imei);
                    }
                }
            }

            vente.Statut = StatutVente.VALIDE;
            await _uow.Ventes.UpdateAsync(vente);

            // Points fidélité
            if (vente.ClientId.HasValue)
            {
                var client = await _uow.Clients.GetByIdAsync(vente.ClientId.Value);
                if (client != null)
                {
                    // One point per full 1000 of TTC, truncated: 3186 gives 3 points, and 999
                    // gives 0.
                    client.PointsFidelite += (int)(vente.MontantTTC / 1000);
                    client.DerniereVisite  = DateTime.Now;
                    await _uow.Clients.UpdateAsync(client);
                }
            }

            // The sale status, the IMEI changes and the client changes are saved in this one call.
            await _uow.SaveChangesAsync();
            return vente;
        }

        // ── Encaissement ──────────────────────────────────────────
        public async Task<Paiement> EnregistrerPaiementAsync(
            int venteId, decimal montant, ModePaiement mode,
            int utilisateurId, string? reference = null)
        {
            var vente = await _uow.Ventes.GetByIdAsync(venteId)
                ?? throw new InvalidOperationException("Vente introuvable.");

            var paiement = new Paiement
            {
                NumeroPaiement    = await GenererNumeroPaiementAsync(),
                TypePaiement      = TypePaiement.Encaissement,
                ModePaiement      = mode,
                Montant           = montant,
                VenteId           = venteId,
                ClientId          = vente.ClientId,
                ReferenceExterne  = reference,
                UtilisateurId     = utilisateurId,
                DatePaiement      = DateTime.Now
            };

            // Payments add up. With TTC 3186, paying 2000 gives PARTIEL, and a further 1186 gives
            // PAYE. Overpaying also gives PAYE. A draft or cancelled sale keeps its status, which
            // tells AnnulerVenteAsync whether its stock was taken out.
            vente.MontantPaye += montant;
            if (vente.Statut != StatutVente.BROUILLON && vente.Statut != StatutVente.Annulee)
            {
                if (vente.MontantPaye >= vente.MontantTTC)
                    vente.Statut = StatutVente.PAYE;
                else if (vente.MontantPaye > 0)
                    vente.Statut = StatutVente.PARTIEL;
            }

            // A Credit payment needs a client on the sale and raises that client's Solde by the
            // amount.
            if (vente.ClientId.HasValue && mode == ModePaiement.Credit)
            {
                var client = await _uow.Clients.GetByIdAsync(vente.ClientId.Value);
                if (client != null)
                {
                    client.Solde += montant; // Crédit = augmentation du solde dû
                    await _uow.Clients.UpdateAsync(client);
                }
            }

            await _uow.Paiements.AddAsync(paiement);
            await _uow.Ventes.UpdateAsync(vente);
            await _uow.SaveChangesAsync();

            return paiement;
        }

        // ── Annuler une vente (retour stock) ─────────────────────
        public async Task<Vente> AnnulerVenteAsync(int venteId, int utilisateurId)
        {
            // An unknown id throws before anything changes.
            var vente = await _uow.Ventes.GetByIdAsync(venteId)
                ?? throw new InvalidOperationException("Vente introuvable.");

            // Stock is returned only for validated sales (VALIDE, PARTIEL or PAYE). Any other
            // status is cancelled without a stock movement.
            if (vente.Statut == StatutVente.VALIDE || vente.Statut == StatutVente.PARTIEL || vente.Statut == StatutVente.PAYE)
            {
                var lignes = await _uow.LignesVente.FindAsync(l => l.VenteId == venteId);
                foreach (var ligne in lignes)
                {
                    await _articleService.UpdateStockAsync(
                        ligne.ArticleId, ligne.Quantite,
                        TypeMouvement.RetourClient,
                        utilisateurId, "Annulation vente", vente.NumeroFacture);
                }
            }

            // Any status can be cancelled. A second cancellation finds Annulee and returns no
            // stock again.
            vente.Statut = StatutVente.Annulee;
            await _uow.Ventes.UpdateAsync(vente);
            await _uow.SaveChangesAsync();
            return vente;
        }

        // ── Supprimer une vente (suppression logique ; le stock est remis par l'appelant) ──
        public async Task SupprimerAsync(int venteId, int utilisateurId)
        {
            // This only marks the sale as deleted. It leaves the status, payments and stock
            // untouched.
            await _uow.Ventes.SoftDeleteAsync(venteId);
            await _uow.SaveChangesAsync();
        }

        // ── Queries ───────────────────────────────────────────────
        public async Task<IEnumerable<Vente>> GetVentesDuJourAsync()
            => await _uow.Ventes.FindAsync(v => !v.EstSupprime && v.DateVente.Date == DateTime.Today);

        /// <summary>
        /// The period is half-open: debut is included and fin is excluded.
        /// </summary>
        public async Task<IEnumerable<Vente>> GetVentesParPeriodeAsync(DateTime debut, DateTime fin)
            => await _uow.Ventes.FindAsync(v => v.DateVente >= debut && v.DateVente < fin && !v.EstSupprime);

        /// <summary>
        /// Here fin is included. Only PAYE and VALIDE sales count, so PARTIEL sales are left out of
        /// the revenue.
        /// </summary>
        public async Task<decimal> GetChiffreAffairesPeriodeAsync(DateTime debut, DateTime fin)
        {
            var ventes = await _uow.Ventes.FindAsync(
                v => !v.EstSupprime && v.DateVente >= debut && v.DateVente <= fin &&
                     (v.Statut == StatutVente.PAYE || v.Statut == StatutVente.VALIDE));
            return ventes.Sum(v => v.MontantTTC);
        }

        /// <summary>
        /// A null bound leaves that side open, both bounds are inclusive, and the newest sales come
        /// first.
        /// </summary>
        public async Task<IEnumerable<Vente>> GetPagedAsync(int page, int pageSize,
            DateTime? debut = null, DateTime? fin = null)
            => await _uow.Ventes.GetPagedAsync(page, pageSize,
                v => (debut == null || v.DateVente >= debut) &&
                     (fin   == null || v.DateVente <= fin),
                orderBy: v => v.DateVente, descending: true);

        private async Task<string> GenererNumeroFactureAsync()
        {
            // Deleted sales keep their number, so they are counted too.
            var count = (await _uow.Ventes.FindAsync(v => true)).Count();
            // With 41 sales already stored the suffix is 00042. D5 pads to at least five digits.
            // The count never restarts, so the number keeps rising across months even though the
            // year and month are part of it.
            return $"FAC-{DateTime.Now:yyyyMM}-{(count + 1):D5}";
        }

        private async Task<string> GenererNumeroPaiementAsync()
        {
            // Every stored payment is counted, and the number takes the same form as invoice
            // numbers.
            var count = await _uow.Paiements.CountAsync();
            return $"PAY-{DateTime.Now:yyyyMM}-{(count + 1):D5}";
        }
    }
}
