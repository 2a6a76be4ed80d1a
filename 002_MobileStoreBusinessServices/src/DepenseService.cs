using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;

namespace MobileStore.Business.Services;

/// <summary>Totaux des dépenses : jour, mois et année en cours, et par catégorie sur une période.</summary>
public class DepenseStats
{
    public decimal DepensesJour { get; set; }
    public decimal DepensesMois { get; set; }
    public decimal DepensesAnnee { get; set; }
    public Dictionary<CategorieDepense, decimal> ParCategorie { get; set; } = new();
}

/// <summary>
/// Dépenses de la boutique. Chaque écriture est enregistrée aussitôt ; les listes vont de la plus
/// récente à la plus ancienne.
/// </summary>
public class DepenseService
{
    private readonly IUnitOfWork _uow;

    public DepenseService(IUnitOfWork uow) => _uow = uow;

    public static string GetCategorieLabel(CategorieDepense categorie) => RapportPdfService.FormatCategorieDepense(categorie);

    public static string GetModePaiementLabel(ModePaiementDepense mode) => RapportPdfService.FormatModeDepense(mode);

    public async Task<List<Depense>> GetAllAsync()
        => (await _uow.Depenses.GetAllActiveAsync()).OrderByDescending(d => d.DateDepense).ToList();

    public async Task<Depense?> GetByIdAsync(int id) => await _uow.Depenses.GetByIdAsync(id);

    /// <summary>
    /// debut est inclus, fin exclue ; un filtre null ne filtre pas. Le texte est cherché sans
    /// casse dans le numéro, la description et le bénéficiaire.
    /// </summary>
    public async Task<List<Depense>> RechercherAsync(DateTime? debut, DateTime? fin,
        CategorieDepense? categorie, ModePaiementDepense? mode, string? texte)
    {
        var depenses = await _uow.Depenses.FindAsync(d => !d.EstSupprime
            && (debut == null || d.DateDepense >= debut)
            && (fin == null || d.DateDepense < fin)
            && (categorie == null || d.Categorie == categorie)
            && (mode == null || d.ModePaiement == mode));
        var t = texte?.Trim();
        return depenses
            .Where(d => string.IsNullOrEmpty(t)
                || d.NumeroDepense.Contains(t, StringComparison.OrdinalIgnoreCase)
                || (d.Description?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false)
                || (d.Beneficiaire?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderByDescending(d => d.DateDepense)
            .ToList();
    }

    /// <summary>Jour, mois et année suivent la date du jour ; ParCategorie couvre [debut, fin).</summary>
    public async Task<DepenseStats> GetStatsAsync(DateTime? debut = null, DateTime? fin = null)
    {
        var depenses = (await _uow.Depenses.GetAllActiveAsync()).ToList();
        var aujourdhui = DateTime.Today;
        return new DepenseStats
        {
            DepensesJour = depenses.Where(d => d.DateDepense.Date == aujourdhui).Sum(d => d.Montant),
            DepensesMois = depenses.Where(d => d.DateDepense.Year == aujourdhui.Year && d.DateDepense.Month == aujourdhui.Month).Sum(d => d.Montant),
            DepensesAnnee = depenses.Where(d => d.DateDepense.Year == aujourdhui.Year).Sum(d => d.Montant),
            ParCategorie = depenses
                .Where(d => (debut == null || d.DateDepense >= debut) && (fin == null || d.DateDepense < fin))
                .GroupBy(d => d.Categorie)
                .ToDictionary(g => g.Key, g => g.Sum(d => d.Montant))
        };
    }

    /// <summary>
    /// Numéro DEP-aaaaMM-NNNNN (nombre de dépenses, supprimées comprises, plus un : un numéro
    /// n'est pas redonné après une suppression). Le dernier argument, que l'écran
    /// passe à null, n'est pas lu.
    /// </summary>
    public async Task<Depense> CreerAsync(CategorieDepense categorie, string description, decimal montant,
        ModePaiementDepense mode, int utilisateurId, DateTime date, string? beneficiaire,
        string? reference, string? observations, object? complement)
    {
        var count = (await _uow.Depenses.FindAsync(d => true)).Count();
        var depense = new Depense
        {
            NumeroDepense = $"DEP-{DateTime.Now:yyyyMM}-{(count + 1):D5}",
            Categorie = categorie,
            Description = description,
            Montant = montant,
            ModePaiement = mode,
            UtilisateurId = utilisateurId,
            DateDepense = date,
            Beneficiaire = beneficiaire,
            ReferenceDocument = reference,
            Observations = observations
        };
        await _uow.Depenses.AddAsync(depense);
        await _uow.SaveChangesAsync();
        return depense;
    }

    public async Task ModifierAsync(Depense depense)
    {
        await _uow.Depenses.UpdateAsync(depense);
        await _uow.SaveChangesAsync();
    }
}
