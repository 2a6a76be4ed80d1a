/*
 * A supplier order, its lines and its receptions, each line pointing to one Article. An order
 * holds a collection of receptions, and each reception holds its own lines, so an order's delivery
 * can be recorded in several receptions.
 */
using MobileStore.Core.Enums;

namespace MobileStore.Core.Entities;

public class CommandeFournisseur : BaseEntity
{
    public string NumeroCommande { get; set; } = "";
    public int FournisseurId { get; set; }
    public Fournisseur Fournisseur { get; set; } = null!;
    public int UtilisateurId { get; set; }
    public Utilisateur Utilisateur { get; set; } = null!;
    public StatutCommande Statut { get; set; }
    public ICollection<LigneCommandeFournisseur> Lignes { get; set; } = new List<LigneCommandeFournisseur>();
    public ICollection<Reception> Receptions { get; set; } = new List<Reception>();
}

public class LigneCommandeFournisseur : BaseEntity
{
    public int CommandeFournisseurId { get; set; }
    public CommandeFournisseur CommandeFournisseur { get; set; } = null!;
    public int ArticleId { get; set; }
    public Article Article { get; set; } = null!;
    public int Quantite { get; set; }
    public decimal PrixUnitaire { get; set; }
    /// <summary>
    /// Computed on each read, not stored: 3 units at 25 give 75. No tax or discount enters it.
    /// </summary>
    public decimal MontantLigne => Quantite * PrixUnitaire;
}

public class Reception : BaseEntity
{
    public string NumeroReception { get; set; } = "";
    public int CommandeFournisseurId { get; set; }
    public CommandeFournisseur CommandeFournisseur { get; set; } = null!;
    public int UtilisateurId { get; set; }
    public Utilisateur Utilisateur { get; set; } = null!;
    public ICollection<LigneReception> Lignes { get; set; } = new List<LigneReception>();
}

public class LigneReception : BaseEntity
{
    public int ReceptionId { get; set; }
    public Reception Reception { get; set; } = null!;
}
