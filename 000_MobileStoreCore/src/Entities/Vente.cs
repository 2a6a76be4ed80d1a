/*
 * A sale and its parts: the invoice header with seller, optional client, amounts, payment mode and
 * status. Each LigneVente covers one article sold and may be tied to a single IMEI. Each Paiement
 * records money received and may stand alone, since VenteId is nullable. Header amounts are
 * stored, while each line computes its own totals.
 */
using MobileStore.Core.Enums;

namespace MobileStore.Core.Entities;

public class Vente : BaseEntity
{
    public string NumeroFacture { get; set; } = "";
    public DateTime DateVente { get; set; } = DateTime.Now;
    public int? ClientId { get; set; }
    public Client? Client { get; set; }
    public int VendeurId { get; set; }
    public Utilisateur Vendeur { get; set; } = null!;
    public decimal MontantHT { get; set; }
    public decimal MontantTVA { get; set; }
    public decimal MontantTTC { get; set; }
    public decimal Remise { get; set; }
    public decimal MontantPaye { get; set; }
    public ModePaiement? ModePaiement { get; set; }
    public StatutVente Statut { get; set; }
    public string? Observations { get; set; }
    /// <summary>
    /// The tax-inclusive total less what was paid: 118 − 100 = 18. It turns negative if MontantPaye
    /// exceeds MontantTTC.
    /// </summary>
    public decimal MontantRestant => MontantTTC - MontantPaye;
    public ICollection<LigneVente> Lignes { get; set; } = new List<LigneVente>();
    public ICollection<Paiement> Paiements { get; set; } = new List<Paiement>();
}

public class LigneVente : BaseEntity
{
    public int VenteId { get; set; }
    public Vente Vente { get; set; } = null!;
    public int ArticleId { get; set; }
    public Article Article { get; set; } = null!;
    public int? IMEIId { get; set; }
    public ArticleIMEI? IMEI { get; set; }
    public int Quantite { get; set; }
    public decimal PrixUnitaire { get; set; }
    public decimal Remise { get; set; }
    public decimal TauxTVA { get; set; }
    public decimal CoutRevientUnitaire { get; set; }
    public decimal Margebrute { get; set; }
    /// <summary>
    /// Remise is taken off the whole line once, not per unit: 2 × 50 − 10 = 90. With TauxTVA 18,
    /// the TTC is 90 × 1.18 = 106.2.
    /// </summary>
    public decimal MontantHT => Quantite * PrixUnitaire - Remise;
    public decimal MontantTTC => MontantHT * (1 + TauxTVA / 100m);
}

public class Paiement : BaseEntity
{
    public string NumeroPaiement { get; set; } = "";
    public TypePaiement TypePaiement { get; set; }
    public ModePaiement ModePaiement { get; set; }
    public decimal Montant { get; set; }
    public int? VenteId { get; set; }
    public Vente? Vente { get; set; }
    public int? ClientId { get; set; }
    public string? ReferenceExterne { get; set; }
    public string? Observations { get; set; }
    public int UtilisateurId { get; set; }
    public Utilisateur Utilisateur { get; set; } = null!;
    public DateTime DatePaiement { get; set; } = DateTime.Now;
}
