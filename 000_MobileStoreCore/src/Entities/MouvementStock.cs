/*
 * One stock movement of an Article: its type, quantity, stock before and after, unit price, user,
 * reason and source document. It has its own date, apart from DateCreation.
 */
using MobileStore.Core.Enums;

namespace MobileStore.Core.Entities;

public class MouvementStock : BaseEntity
{
    public int ArticleId { get; set; }
    public Article Article { get; set; } = null!;
    public TypeMouvement TypeMouvement { get; set; }
    public int Quantite { get; set; }
    public int StockAvant { get; set; }
    public int StockApres { get; set; }
    public decimal PrixUnitaire { get; set; }
    public int UtilisateurId { get; set; }
    public Utilisateur Utilisateur { get; set; } = null!;
    public string? Motif { get; set; }
    public string? ReferenceDocument { get; set; }
    public DateTime DateMouvement { get; set; } = DateTime.Now;
}
