/*
 * A supplier with contact details, balance and delivery delay in days, plus the articles it mainly
 * supplies and its orders.
 */
namespace MobileStore.Core.Entities;

public class Fournisseur : BaseEntity
{
    public string RaisonSociale { get; set; } = "";
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public string? Ville { get; set; }
    public decimal Solde { get; set; }
    public int DelaiLivraisonJours { get; set; }
    public ICollection<Article> ArticlesFournis { get; set; } = new List<Article>();
    public ICollection<CommandeFournisseur> Commandes { get; set; } = new List<CommandeFournisseur>();
}
