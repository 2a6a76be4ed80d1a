/*
 * A shop expense with its number, date, category, payment mode and amount, an optional payee and
 * document reference, and the user who recorded it. The two enums below list its categories and
 * payment modes.
 */
namespace MobileStore.Core.Entities;

public class Depense : BaseEntity
{
    public string NumeroDepense { get; set; } = "";
    public DateTime DateDepense { get; set; } = DateTime.Now;
    public CategorieDepense Categorie { get; set; }
    public ModePaiementDepense ModePaiement { get; set; }
    public decimal Montant { get; set; }
    public string? Beneficiaire { get; set; }
    public string? Description { get; set; }
    public int UtilisateurId { get; set; }
    public Utilisateur Utilisateur { get; set; } = null!;
    public string? ReferenceDocument { get; set; }
    public string? Observations { get; set; }
    public bool ImpacterCaisse { get; set; }
}

public enum CategorieDepense
{
    Loyer, Salaires, Electricite, Eau, Internet, Telephone, Transport, Carburant, Nourriture,
    Fournitures, Marketing, Entretien, Maintenance, Reparation, Impots, Assurance, FraisBancaires,
    Emballages, AdministrationVentes, FinancementCa, AutresTitre, Autre
}

/// <summary>
/// Has its own order, apart from ModePaiement. The first four values share numbers, but from
/// Virement on they differ, so the two enums must not be converted by value.
/// </summary>
public enum ModePaiementDepense { Especes, OrangeMoney, Wave, MtnMoney, Virement, Cheque, CarteBancaire }
