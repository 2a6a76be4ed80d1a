/*
 * Runs the physical inventory workflow over one unit of work: start with a stock snapshot, record
 * counts, then validate or cancel. An inventory is created EnCours and leaves that state only
 * through ValiderInventaireAsync (Valide) or AnnulerInventaireAsync (Annule). Both of those refuse
 * any other status. Starting refuses while a non-deleted EnCours inventory exists. Counting stores
 * the physical quantity and a valued gap using the article's weighted average cost. Validation
 * then turns each non-zero gap into a stock correction movement and sums the stored gap values.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;

namespace MobileStore.Business.Services;

public class InventaireService
{
    /// <summary>
    /// All repositories come from this unit of work; changes made through them are persisted only
    /// by SaveChangesAsync.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public InventaireService(IUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// Démarre un nouvel inventaire physique.
    /// Crée une ligne d'inventaire pour chaque article actif du magasin.
    /// </summary>
    public async Task<Inventaire> DemarrerInventaireAsync(
        int utilisateurId,
        int? categorieId = null)
    {
        // Deleted inventories are ignored, so a soft-deleted EnCours inventory does not block a
        // new start.
        var inventairesEnCours = await _uow.Inventaires.FindAsync(
            i => !i.EstSupprime && i.Statut == StatutInventaire.EnCours);

        if (inventairesEnCours.Any())
        {
            throw new InvalidOperationException(
                $"Un inventaire est déjà en cours : {inventairesEnCours.First().NumeroInventaire}.\n" +
                $"Validez ou annulez-le avant d'en démarrer un nouveau.");
        }

        var inventaire = new Inventaire
        {
            NumeroInventaire = await GenererNumeroAsync(),
            UtilisateurId    = utilisateurId,
            Statut           = StatutInventaire.EnCours,
            DateDebut        = DateTime.Now
        };

        // Saved before the lines are built so the new inventory's Id can be used as each line's
        // InventaireId.
        await _uow.Inventaires.AddAsync(inventaire);
        await _uow.SaveChangesAsync();

        IEnumerable<Article> articles;

        // With a category, non-deleted articles of that category are taken; otherwise
        // GetAllActiveAsync decides which articles are included.
        if (categorieId.HasValue)
        {
            articles = await _uow.Articles.FindAsync(
                a => !a.EstSupprime && a.CategorieId == categorieId.Value);
        }
        else
        {
            articles = await _uow.Articles.GetAllActiveAsync();
        }

        var articlesList = articles
            .OrderBy(a => a.CategorieId)
            .ThenBy(a => a.Designation)
            .ToList();

        foreach (var article in articlesList)
        {
            // StockTheorique is a snapshot of the stock at start. StockPhysique starts at the same
            // value, so a line never counted is validated with no gap.
            var ligne = new LigneInventaire
            {
                InventaireId    = inventaire.Id,
                ArticleId       = article.Id,
                StockTheorique  = article.StockActuel,
                StockPhysique   = article.StockActuel,
                ValeurEcart     = 0
            };

            await _uow.LignesInventaire.AddAsync(ligne);
        }

        // Holds the number of lines created, not the number of lines actually counted.
        inventaire.TotalArticlesComptes = articlesList.Count;

        await _uow.Inventaires.UpdateAsync(inventaire);
        await _uow.SaveChangesAsync();

        return inventaire;
    }

    /// <summary>
    /// Enregistre le comptage physique d'un article.
    /// </summary>
    public async Task SaisirComptageAsync(int ligneId, int stockPhysique)
    {
        // An unknown id throws before the negative check runs.
        var ligne = await _uow.LignesInventaire.GetByIdAsync(ligneId)
            ?? throw new InvalidOperationException($"Ligne d'inventaire {ligneId} introuvable.");

        if (stockPhysique < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(stockPhysique),
                "Le stock physique ne peut pas être négatif.");
        }

        ligne.StockPhysique = stockPhysique;

        var article = await _uow.Articles.GetByIdAsync(ligne.ArticleId);

        // Example: theoretical 10, counted 7, cost 1500 gives ValeurEcart -4500. A missing article
        // or a zero cost stores 0 even when the quantity gap is non-zero.
        if (article is not null && article.CoutMoyenPondere > 0)
        {
            var ecart = stockPhysique - ligne.StockTheorique;
            var cout  = article.CoutMoyenPondere;

            ligne.ValeurEcart = ecart * cout;
        }
        else
        {
            ligne.ValeurEcart = 0;
        }

        await _uow.LignesInventaire.UpdateAsync(ligne);
        await _uow.SaveChangesAsync();
    }

    /// <summary>
    /// Sauvegarde plusieurs comptages physiques en une seule opération.
    /// </summary>
    public async Task SaisirTousLesComptagesAsync(
        IEnumerable<(int ligneId, int stockPhysique)> comptages)
    {
        // Unknown line ids and negative quantities are skipped silently instead of throwing, and
        // one SaveChangesAsync at the end persists all updates together.
        foreach (var (ligneId, stockPhysique) in comptages)
        {
            var ligne = await _uow.LignesInventaire.GetByIdAsync(ligneId);

            if (ligne is null)
            {
                continue;
            }

            if (stockPhysique < 0)
            {
                continue;
            }

            ligne.StockPhysique = stockPhysique;

            var article = await _uow.Articles.GetByIdAsync(ligne.ArticleId);

            if (article is not null && article.CoutMoyenPondere > 0)
            {
                var ecart = stockPhysique - ligne.StockTheorique;
                var cout  = article.CoutMoyenPondere;

                ligne.ValeurEcart = ecart * cout;
            }
            else
            {
                ligne.ValeurEcart = 0;
            }

            await _uow.LignesInventaire.UpdateAsync(ligne);
        }

        await _uow.SaveChangesAsync();
    }

    /// <summary>
    /// Valide l'inventaire et applique toutes les régularisations de stock.
    /// </summary>
    public async Task ValiderInventaireAsync(int inventaireId, int validateurId)
    {
        var inventaire = await _uow.Inventaires.GetByIdAsync(inventaireId)
            ?? throw new InvalidOperationException("Inventaire introuvable.");

        if (inventaire.Statut != StatutInventaire.EnCours)
        {
            throw new InvalidOperationException(
                $"L'inventaire {inventaire.NumeroInventaire} " +
                $"est déjà {inventaire.Statut}. Il ne peut plus être validé.");
        }

        // Loads every line of the inventory; the gap is recomputed from stored quantities rather
        // than read from ValeurEcart.
        var lignes = (await _uow.LignesInventaire.FindAsync(
            l => l.InventaireId == inventaireId)).ToList();

        var totalEcarts  = 0;
        var valeurEcarts = 0m;

        foreach (var ligne in lignes)
        {
            // Example: theoretical 12, physical 9 gives -3, a CorrectionNegative of quantity 3.
            var ecart = ligne.StockPhysique - ligne.StockTheorique;

            if (ecart == 0)
            {
                continue;
            }

            var article = await _uow.Articles.GetByIdAsync(ligne.ArticleId);

            // Lines whose article no longer exists are neither corrected nor counted in the
            // totals.
            if (article is null)
            {
                continue;
            }

            totalEcarts++;
            // Sums values stored at counting time, so articles without a cost add 0 even when
            // their quantity changes.
            valeurEcarts += ligne.ValeurEcart;

            var typeMouvement = ecart > 0
                ? TypeMouvement.CorrectionPositive
                : TypeMouvement.CorrectionNegative;

            // StockAvant is the article's stock at validation, which can differ from the start
            // snapshot. StockApres is the counted quantity, while Quantite is the gap against the
            // snapshot.
            var mouvement = new MouvementStock
            {
                ArticleId        = article.Id,
                TypeMouvement    = typeMouvement,
                Quantite         = Math.Abs(ecart),
                StockAvant       = article.StockActuel,
                StockApres       = ligne.StockPhysique,
                PrixUnitaire     = article.CoutMoyenPondere,
                UtilisateurId    = validateurId,
                Motif            = $"Régularisation inventaire {inventaire.NumeroInventaire}",
                ReferenceDocument = inventaire.NumeroInventaire,
                DateMouvement    = DateTime.Now
            };

            // Stock is set to the counted value, not adjusted by the gap.
            article.StockActuel = ligne.StockPhysique;

            await _uow.Articles.UpdateAsync(article);
            await _uow.MouvementsStock.AddAsync(mouvement);
        }

        inventaire.TotalEcarts   = totalEcarts;
        inventaire.ValeurEcarts  = valeurEcarts;
        inventaire.DateFin       = DateTime.Now;
        inventaire.Statut        = StatutInventaire.Valide;
        inventaire.ValidePar     = validateurId;

        await _uow.Inventaires.UpdateAsync(inventaire);
        await _uow.SaveChangesAsync();
    }

    /// <summary>
    /// Récupère les lignes d'inventaire pour l'écran de comptage.
    /// </summary>
    public async Task<List<LigneInventaire>> ObtenirLignesAsync(int inventaireId)
    {
        // Sorted by ArticleId, so the category and designation order used at creation is not kept
        // here.
        var lignes = await _uow.LignesInventaire.FindAsync(
            l => l.InventaireId == inventaireId);

        return lignes
            .OrderBy(l => l.ArticleId)
            .ToList();
    }

    /// <summary>
    /// Annule l'inventaire en cours sans appliquer les régularisations.
    /// </summary>
    public async Task AnnulerInventaireAsync(int inventaireId)
    {
        var inventaire = await _uow.Inventaires.GetByIdAsync(inventaireId)
            ?? throw new InvalidOperationException("Inventaire introuvable.");

        if (inventaire.Statut != StatutInventaire.EnCours)
        {
            throw new InvalidOperationException(
                $"Seul un inventaire en cours peut être annulé " +
                $"(statut actuel : {inventaire.Statut}).");
        }

        // Lines and article stock are left untouched; only the status and end date change.
        inventaire.Statut  = StatutInventaire.Annule;
        inventaire.DateFin = DateTime.Now;

        await _uow.Inventaires.UpdateAsync(inventaire);
        await _uow.SaveChangesAsync();
    }

    /// <summary>
    /// Récupère l'inventaire actuellement en cours.
    /// </summary>
    public async Task<Inventaire?> ObtenirInventaireEnCoursAsync()
    {
        var inventaires = await _uow.Inventaires.FindAsync(
            i => !i.EstSupprime && i.Statut == StatutInventaire.EnCours);

        // If several EnCours inventories exist, the one with the highest Id is returned.
        return inventaires
            .OrderByDescending(i => i.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Génère un numéro d'inventaire unique.
    /// </summary>
    private async Task<string> GenererNumeroAsync()
    {
        // The sequence is the total inventory count plus one, padded to five digits: 41 existing
        // gives INV-yyyy-MM-00042, and it does not restart each month.
        var compteur = await _uow.Inventaires.CountAsync();

        return $"INV-{DateTime.Now:yyyy-MM}-{(compteur + 1):D5}";
    }
}
