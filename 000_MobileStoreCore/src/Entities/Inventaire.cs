/*
 * A stock count: a header with its user, status, dates and totals, and one line per counted
 * article with expected and counted stock.
 */
using MobileStore.Core.Enums;

namespace MobileStore.Core.Entities;

public class Inventaire : BaseEntity
{
    public string NumeroInventaire { get; set; } = "";
    public int UtilisateurId { get; set; }
    public Utilisateur Utilisateur { get; set; } = null!;
    public StatutInventaire Statut { get; set; }
    public DateTime DateDebut { get; set; } = DateTime.Now;
    public DateTime? DateFin { get; set; }
    public int TotalArticlesComptes { get; set; }
    public int TotalEcarts { get; set; }
    public decimal ValeurEcarts { get; set; }
    /// <summary>
    /// A user id held as a plain int, with no navigation.
    /// </summary>
    public int? ValidePar { get; set; }
    public ICollection<LigneInventaire> Lignes { get; set; } = new List<LigneInventaire>();
}

public class LigneInventaire : BaseEntity
{
    public int InventaireId { get; set; }
    public Inventaire Inventaire { get; set; } = null!;
    public int ArticleId { get; set; }
    public int StockTheorique { get; set; }
    public int StockPhysique { get; set; }
    public decimal ValeurEcart { get; set; }
    public string? Remarque { get; set; }
    /// <summary>
    /// Counted minus expected: 8 found against 10 expected gives −2, a shortfall. A positive value
    /// means a surplus.
    /// </summary>
    public int Ecart => StockPhysique - StockTheorique;
}
