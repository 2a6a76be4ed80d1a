/*
 * A stock item with its links to category, brand and main supplier, its prices, stock levels and
 * status, and its IMEIs, order lines, sale lines and movements. Prices are stored before tax; the
 * tax-inclusive price and the margins are recomputed on each read.
 */
using MobileStore.Core.Enums;

namespace MobileStore.Core.Entities;

public class Article : BaseEntity
{
    public string Reference { get; set; } = "";
    public string? CodeBarres { get; set; }
    public string Designation { get; set; } = "";
    public int CategorieId { get; set; }
    public Categorie Categorie { get; set; } = null!;
    public int? MarqueId { get; set; }
    public Marque? Marque { get; set; }
    public int? FournisseurPrincipalId { get; set; }
    public Fournisseur? FournisseurPrincipal { get; set; }
    public decimal PrixAchatHT { get; set; }
    public decimal PrixVenteHT { get; set; }
    public decimal TauxTVA { get; set; }
    public decimal CoutMoyenPondere { get; set; }
    public int StockActuel { get; set; }
    public int StockMinimum { get; set; }
    public int StockMaximum { get; set; }
    public StatutArticle Statut { get; set; }

    /// <summary>
    /// TauxTVA is a percentage: HT 100 at 18 gives 100 × 1.18 = 118.
    /// </summary>
    public decimal PrixVenteTTC => PrixVenteHT * (1 + TauxTVA / 100m);
    public decimal Marge => PrixVenteHT - PrixAchatHT;
    /// <summary>
    /// Margin on purchase cost, in percent: buy 80, sell 100 gives 20 / 80 × 100 = 25. A zero
    /// purchase price yields 0 instead of dividing by zero.
    /// </summary>
    public decimal TauxMarge => PrixAchatHT == 0 ? 0 : Marge / PrixAchatHT * 100m;

    public ICollection<ArticleIMEI> IMEIs { get; set; } = new List<ArticleIMEI>();
    public ICollection<LigneCommandeFournisseur> LignesCommande { get; set; } = new List<LigneCommandeFournisseur>();
    public ICollection<LigneVente> LignesVente { get; set; } = new List<LigneVente>();
    public ICollection<MouvementStock> Mouvements { get; set; } = new List<MouvementStock>();
}
