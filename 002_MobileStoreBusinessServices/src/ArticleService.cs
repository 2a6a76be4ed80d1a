/*
 * Manages the article catalogue and its stock through the injected unit of work. The read queries
 * filter out soft-deleted rows, and create, update, delete and stock changes each end with one
 * SaveChangesAsync call. CreateAsync either builds a reference with GenererReferenceAutoAsync or
 * normalises a typed one. GenererReferenceAutoAsync derives a prefix from the category name and
 * numbers references within that prefix and the year. A typed reference already held by an active
 * article gets a numeric suffix through SuffixerReferenceAsync. UpdateStockAsync applies the
 * quantity in the direction set by the movement type, keeps the status in step and writes a
 * MouvementStock row holding the stock before and after.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;
namespace MobileStore.Business.Services
{
    public class ArticleService
    {
        private readonly IUnitOfWork _uow;
        /// <summary>
        /// Joins prefix, year and sequence. GenererReferenceAutoAsync also splits on this
        /// character, and NormaliserReference puts it in place of spaces and underscores.
        /// </summary>
        private const string SEPARATEUR = "-";
        /// <summary>
        /// Minimum width of the sequence, so 7 becomes "00007". A number with more digits, such as
        /// 123456, is kept whole because PadLeft never truncates.
        /// </summary>
        private const int LONGUEUR_SEQUENCE = 5;

        public ArticleService(IUnitOfWork uow) => _uow = uow;

        public async Task<IEnumerable<Article>> GetAllAsync()
            => await _uow.Articles.GetAllActiveAsync();

        public async Task<Article?> GetByIdAsync(int id)
            => await _uow.Articles.GetByIdAsync(id);

        /// <summary>
        /// Matches designation, reference or barcode without regard to case by lowering both sides.
        /// A null barcode is skipped rather than compared, and soft-deleted articles are excluded.
        /// </summary>
        public async Task<IEnumerable<Article>> SearchAsync(string terme)
            => await _uow.Articles.FindAsync(a =>
                !a.EstSupprime && (
                a.Designation.ToLower().Contains(terme.ToLower()) ||
                a.Reference.ToLower().Contains(terme.ToLower()) ||
                (a.CodeBarres != null && a.CodeBarres.ToLower().Contains(terme.ToLower()))));

        public async Task<IEnumerable<Article>> GetByCategorieAsync(int categorieId)
            => await _uow.Articles.FindAsync(a =>
                !a.EstSupprime && a.CategorieId == categorieId);

        public async Task<IEnumerable<Article>> GetByMarqueAsync(int marqueId)
            => await _uow.Articles.FindAsync(a =>
                !a.EstSupprime && a.MarqueId == marqueId);

        /// <summary>
        /// The threshold is StockActuel at or below StockMinimum. An article with 2 in stock and a
        /// minimum of 3 appears here, even though UpdateStockAsync only sets EnRupture when stock
        /// reaches zero.
        /// </summary>
        public async Task<IEnumerable<Article>> GetEnRuptureAsync()
            => await _uow.Articles.FindAsync(a =>
                !a.EstSupprime && a.StockActuel <= a.StockMinimum);

        /// <summary>
        /// An active article is dormant when it has no stock movement at all or its latest movement
        /// is older than joursInactivite days. With the default 90, a last movement 91 days ago
        /// qualifies.
        /// </summary>
        public async Task<IEnumerable<Article>> GetStockDormantAsync(int joursInactivite = 90)
        {
            var dateLimite = DateTime.Now.AddDays(-joursInactivite);
            var tous = await _uow.Articles.GetAllActiveAsync();
            var dormants = new List<Article>();
            foreach (var article in tous)
            {
                // Runs one query per article and finds the latest movement by sorting that
                // article's movements newest first in memory.
                var dernierMouvement = (await _uow.MouvementsStock
                    .FindAsync(m => m.ArticleId == article.Id))
                    .OrderByDescending(m => m.DateMouvement)
                    .FirstOrDefault();
                if (dernierMouvement == null || dernierMouvement.DateMouvement < dateLimite)
                    dormants.Add(article);
            }
            return dormants;
        }

        /// <summary>
        /// Fills the reference and defaults before the insert. The weighted average cost starts at
        /// the purchase price, and both timestamps are set to now. The article is forced to not
        /// deleted, and a Statut left at its enum default of 0 is replaced by EnStock while any
        /// other value is kept.
        /// </summary>
        public async Task<Article> CreateAsync(Article article)
        {
            // ── 1. GÉNÉRATION OU VALIDATION DE LA RÉFÉRENCE ──
            if (string.IsNullOrWhiteSpace(article.Reference))
            {
                // Aucune référence saisie → génération automatique unique
                article.Reference = await GenererReferenceAutoAsync(article.CategorieId);
            }
            else
            {
                // Référence fournie par l'utilisateur
                article.Reference = NormaliserReference(article.Reference);

                // Vérification d'unicité : on ne peut pas avoir deux articles
                // actifs avec la même référence
                if (await ReferenceExisteActiveAsync(article.Reference))
                {
                    // Suffixer automatiquement (plus permissif)
                    article.Reference = await SuffixerReferenceAsync(article.Reference);
                }
            }

            // Coût moyen pondéré initial = prix d'achat
            article.CoutMoyenPondere = article.PrixAchatHT;
            article.DateCreation = DateTime.Now;
            article.DateModification = DateTime.Now;
            article.EstSupprime = false;

            // Par défaut nouvel article = En stock
            if (article.Statut == 0)
                article.Statut = StatutArticle.EnStock;

            // Add and save come after every field is set, so the returned article carries the
            // final reference and defaults as stored.
            await _uow.Articles.AddAsync(article);
            await _uow.SaveChangesAsync();
            return article;
        }

        /// <summary>
        /// Unlike CreateAsync, a duplicate reference here throws instead of being suffixed, and the
        /// reference is saved as given without NormaliserReference.
        /// </summary>
        public async Task UpdateAsync(Article article)
        {
            // Validation : vérifier l'unicité de la référence si modifiée
            if (!string.IsNullOrWhiteSpace(article.Reference))
            {
                // Excluding the article's own Id lets an unchanged reference pass. The check
                // ignores case, so 'tel-1' clashes with another active 'TEL-1'.
                var doublon = await ReferenceExisteActiveAsync(article.Reference, excludeArticleId: article.Id);
                if (doublon)
                    throw new InvalidOperationException(
                        $"La référence \"{article.Reference}\" est déjà utilisée par un autre article actif.");
            }

            article.DateModification = DateTime.Now;
            await _uow.Articles.UpdateAsync(article);
            await _uow.SaveChangesAsync();
        }

        /// <summary>
        /// Soft delete keeps the row. Its reference is then ignored by ReferenceExisteActiveAsync
        /// but is still seen by GenererReferenceAutoAsync, whose lookup does not filter deleted
        /// articles.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            await _uow.Articles.SoftDeleteAsync(id);
            await _uow.SaveChangesAsync();
        }

        /// <summary>
        /// Builds prefix-year-sequence for the category, for example TEL-&lt;year&gt;-00013. An
        /// unknown categorieId gives a null category and therefore the ART prefix.
        /// </summary>
        public async Task<string> GenererReferenceAutoAsync(int categorieId)
        {
            var categorie = await _uow.Categories.GetByIdAsync(categorieId);
            var prefixe = DeterminerPrefixe(categorie?.Nom);
            var annee = DateTime.Now.Year.ToString();

            // Pattern de recherche : "TEL-2026-"
            var pattern = $"{prefixe}{SEPARATEUR}{annee}{SEPARATEUR}";

            // Tous les articles existants (actifs OU supprimés) avec ce préfixe+année
            var existants = await _uow.Articles.FindAsync(
                a => a.Reference != null && a.Reference.StartsWith(pattern));

            // Extraction du numéro le plus élevé
            int dernierNumero = 0;
            // The highest trailing number wins. With TEL-<year>-00007 and TEL-<year>-00012 it is
            // 12, so the next number is 13. A suffixed TEL-<year>-00012-2 contributes 2, its last
            // block, and a last block that is not an integer is skipped.
            foreach (var article in existants)
            {
                if (article.Reference == null) continue;

                // Secure : on split et on prend le dernier bloc comme numéro
                var blocs = article.Reference.Split(SEPARATEUR);
                if (blocs.Length >= 3 && int.TryParse(blocs[^1], out int numero))
                {
                    if (numero > dernierNumero)
                        dernierNumero = numero;
                }
            }

            // Prochain numéro après le plus élevé existant
            var prochainNumero = dernierNumero + 1;
            var sequence = prochainNumero.ToString().PadLeft(LONGUEUR_SEQUENCE, '0');

            var reference = $"{prefixe}{SEPARATEUR}{annee}{SEPARATEUR}{sequence}";

            // Sécurité supplémentaire : si malgré tout elle existe déjà
            // (cas extrême : ancienne référence libre), on essaie les numéros suivants
            var existeEncore = await _uow.Articles
                .FindAsync(a => a.Reference == reference);

            // If the computed reference is taken, the loop tries up to 999 following numbers and
            // stops at the first free one. If all of them are taken, the last candidate tried is
            // returned.
            if (existeEncore.Any())
            {
                for (int compteurSecours = prochainNumero + 1; compteurSecours < prochainNumero + 1000; compteurSecours++)
                {
                    var sequenceSecours = compteurSecours.ToString().PadLeft(LONGUEUR_SEQUENCE, '0');
                    reference = $"{prefixe}{SEPARATEUR}{annee}{SEPARATEUR}{sequenceSecours}";
                    var existeIci = await _uow.Articles
                        .FindAsync(a => a.Reference == reference);
                    if (!existeIci.Any())
                        break;
                }
            }

            return reference;
        }

        /// <summary>
        /// Version simplifiée : juste utilisable directement depuis l'UI
        /// pour pré-fetir la référence avant saisie
        /// </summary>
        public async Task<string> GenerateReferenceAsync(int categorieId)
            => await GenererReferenceAutoAsync(categorieId);


        /// <summary>
        /// Vérifie qu'une référence n'est pas déjà utilisée par un article actif.
        /// En ignorant les articles supprimés (soft delete).
        /// </summary>
        private async Task<bool> ReferenceExisteActiveAsync(string reference)
        {
            // A blank input counts as free. The stored reference is uppercased and the input is
            // trimmed and uppercased, so ' tel-1 ' matches 'TEL-1'. Soft-deleted rows are ignored.
            if (string.IsNullOrWhiteSpace(reference)) return false;

            var refNormalisee = reference.Trim().ToUpperInvariant();
            var existants = await _uow.Articles.FindAsync(a =>
                !a.EstSupprime &&
                a.Reference != null &&
                a.Reference.ToUpper() == refNormalisee);

            return existants.Any();
        }

        /// <summary>
        /// Version surchargée pour le cas d'une édition :
        /// on exclut l'article en cours de modification.
        /// </summary>
        private async Task<bool> ReferenceExisteActiveAsync(
            string reference, int excludeArticleId)
        {
            // Uses the same comparison as the single-argument overload, except that the row whose
            // Id equals excludeArticleId is left out.
            if (string.IsNullOrWhiteSpace(reference)) return false;

            var refNormalisee = reference.Trim().ToUpperInvariant();
            var existants = await _uow.Articles.FindAsync(a =>
                !a.EstSupprime &&
                a.Id != excludeArticleId &&
                a.Reference != null &&
                a.Reference.ToUpper() == refNormalisee);

            return existants.Any();
        }

        /// <summary>
        /// Mode "suffixer" : génère <ref>-2, <ref>-3, etc. jusqu'à trouver libre.
        /// </summary>
        private async Task<string> SuffixerReferenceAsync(string referenceBase)
        {
            // Tries suffixes 2 to 999 in order, each checked against active articles only, so if
            // REF and REF-2 are taken, REF-3 is returned. After 998 failures, the current time as
            // HHmmss becomes the suffix with no further check.
            for (int i = 2; i <= 999; i++)
            {
                var candidate = $"{referenceBase}{SEPARATEUR}{i}";
                if (!await ReferenceExisteActiveAsync(candidate))
                    return candidate;
            }
            // Fallback : suffixe horaire
            return $"{referenceBase}{SEPARATEUR}{DateTime.Now:HHmmss}";
        }

        /// <summary>
        /// Détecte le préfixe selon la catégorie.
        /// </summary>
        private static readonly Dictionary<string, string> PrefixesParCategorie
            = new(StringComparer.OrdinalIgnoreCase)
            {
        { "Smartphones",      "TEL" },
        { "Téléphones",       "TEL" },
        { "Tablettes",        "TAB" },
        { "Accessoires",      "ACC" },
        { "Chargeurs",        "CHG" },
        { "Écouteurs",        "ECT" },
        { "Coques",           "COQ" },
        { "Écrans",           "ECR" },
        { "Batteries",        "BAT" },
        { "Câbles",           "CBL" },
        { "Pièces détachées", "PDR" },
            };

        /// <summary>
        /// A name that contains a known key, ignoring case, takes that key's prefix, so 'Coques
        /// silicone' gives COQ. Otherwise up to three letters or digits from the name are
        /// uppercased, so 'Montres' gives MON. A null, blank or symbol-only name yields ART.
        /// </summary>
        private static string DeterminerPrefixe(string? categorieNom)
        {
            if (string.IsNullOrWhiteSpace(categorieNom))
                return "ART";

            foreach (var (nom, prefixe) in PrefixesParCategorie)
                if (categorieNom.Contains(nom, StringComparison.OrdinalIgnoreCase))
                    return prefixe;

            // Préfixe générique = 3 premières lettres majuscules
            var generique = new string(categorieNom
                .Where(char.IsLetterOrDigit)
                .Take(3)
                .ToArray())
                .ToUpperInvariant();

            return string.IsNullOrWhiteSpace(generique) ? "ART" : generique;
        }

        /// <summary>
        /// Trims, uppercases and turns spaces and underscores into the separator, so ' tel 01_a '
        /// becomes 'TEL-01-A'. Trim runs first, so spaces at the edges are removed rather than
        /// turned into separators.
        /// </summary>
        private static string NormaliserReference(string reference)
            => reference.Trim()
                        .ToUpperInvariant()
                        .Replace(" ", SEPARATEUR)
                        .Replace("_", SEPARATEUR);

        /// <summary>
        /// The type decides whether quantite is added or removed. Removal types throw when stock
        /// would drop below zero, and nothing is saved.
        /// </summary>
        public async Task UpdateStockAsync(int articleId, int quantite,
            TypeMouvement type, int utilisateurId,
            string? motif = null, string? refDocument = null)
        {
            // A missing article throws before anything is changed.
            var article = await _uow.Articles.GetByIdAsync(articleId)
                ?? throw new InvalidOperationException("Article introuvable.");

            // Captured before the switch so the movement row can record the stock on both sides of
            // the change.
            int stockAvant = article.StockActuel;

            // A type listed in neither group leaves StockActuel unchanged but still gets the
            // status update and a movement row below.
            switch (type)
            {
                case TypeMouvement.Entree:
                case TypeMouvement.RetourClient:
                case TypeMouvement.Regularisation:
                case TypeMouvement.AjustementPositif:
                case TypeMouvement.CorrectionPositive:
                case TypeMouvement.EntreeInventaire:
                case TypeMouvement.EntreeRetour:
                    article.StockActuel += quantite;
                    break;

                case TypeMouvement.Sortie:
                case TypeMouvement.Transfert:
                case TypeMouvement.Perte:
                case TypeMouvement.Vol:
                case TypeMouvement.PertOu_Casse:
                case TypeMouvement.Vente:
                case TypeMouvement.RetourFournisseur:
                case TypeMouvement.AjustementNegatif:
                case TypeMouvement.CorrectionNegative:
                case TypeMouvement.CorrectionInventaire:
                case TypeMouvement.AjustementPerte:
                case TypeMouvement.SortieRetour:
                case TypeMouvement.SortieReparation:
                    // Exact depletion is allowed: a stock of 3 with quantite 3 ends at 0, and the
                    // status then becomes EnRupture.
                    if (article.StockActuel < quantite)
                        throw new InvalidOperationException(
                            $"Stock insuffisant. Disponible : {article.StockActuel}, Demandé : {quantite}");
                    article.StockActuel -= quantite;
                    break;
            }

            // Zero or less sets EnRupture. A positive stock only moves an article from EnRupture
            // back to EnStock and leaves any other status untouched.
            if (article.StockActuel <= 0)
                article.Statut = StatutArticle.EnRupture;
            else if (article.Statut == StatutArticle.EnRupture)
                article.Statut = StatutArticle.EnStock;

            // PrixUnitaire records the purchase price, not CoutMoyenPondere.
            var mouvement = new MouvementStock
            {
                ArticleId = articleId,
                TypeMouvement = type,
                Quantite = quantite,
                StockAvant = stockAvant,
                StockApres = article.StockActuel,
                PrixUnitaire = article.PrixAchatHT,
                UtilisateurId = utilisateurId,
                Motif = motif,
                ReferenceDocument = refDocument
            };

            // The article update and the movement insert go through one SaveChangesAsync call,
            // reached only after the stock check has passed.
            await _uow.Articles.UpdateAsync(article);
            await _uow.MouvementsStock.AddAsync(mouvement);
            await _uow.SaveChangesAsync();
        }

        /// <summary>
        /// Values each active article at StockActuel × CoutMoyenPondere and adds them up: 4 units
        /// at 150 plus 2 at 25 gives 650.
        /// </summary>
        public async Task<decimal> GetValeurStockAsync()
        {
            var articles = await _uow.Articles.GetAllActiveAsync();
            return articles.Sum(a => a.StockActuel * a.CoutMoyenPondere);
        }

        /// <summary>
        /// A null search or categorieId turns that filter off. Results are ordered by Designation,
        /// and paging is done by the repository with page and pageSize as given.
        /// </summary>
        public async Task<IEnumerable<Article>> GetPagedAsync(int page, int pageSize,
            string? search = null, int? categorieId = null)
            => await _uow.Articles.GetPagedAsync(page, pageSize,
                a => !a.EstSupprime &&
                     (search == null || a.Designation.ToLower().Contains(search.ToLower()) || a.Reference.ToLower().Contains(search.ToLower())) &&
                     (categorieId == null || a.CategorieId == categorieId),
                a => a.Designation);
    }
}
