/*
 * A repair file: the client, an optional technician, the device, and a status with a date for each
 * stage from drop-off to delivery. Costs and quote are kept apart, and PieceReparation lines
 * record the parts used.
 */
using MobileStore.Core.Enums;

namespace MobileStore.Core.Entities;

public class Reparation : BaseEntity
{
    public string NumeroDossier { get; set; } = "";
    public int ClientId { get; set; }
    public Client Client { get; set; } = null!;
    public int? TechnicienId { get; set; }
    public Utilisateur? Technicien { get; set; }
    public int? IMEIId { get; set; }
    public ArticleIMEI? IMEI { get; set; }
    /// <summary>
    /// IMEIId and NumeroIMEI are separate fields, so a number can be stored without a linked
    /// ArticleIMEI.
    /// </summary>
    public string? NumeroIMEI { get; set; }
    public StatutReparation Statut { get; set; }
    public DateTime DateDepot { get; set; } = DateTime.Now;
    public DateTime? DateDiagnostic { get; set; }
    public DateTime? DateDebutReparation { get; set; }
    public DateTime? DateFinReparation { get; set; }
    public DateTime? DateLivraison { get; set; }
    public DateTime? DateLivraisonPrevue { get; set; }
    public decimal CoutPieces { get; set; }
    public decimal CoutMainOeuvre { get; set; }
    public decimal MontantDevis { get; set; }
    public string MarqueAppareil { get; set; } = "";
    public string ModeleAppareil { get; set; } = "";
    public string DescriptionPanne { get; set; } = "";
    public string? Diagnostic { get; set; }
    public string? Observations { get; set; }
    public bool SousGarantie { get; set; }
    public StatutFacturation StatutFacturation { get; set; }
    /// <summary>
    /// Parts plus labour: 40 + 25 = 65. MontantDevis is not part of it.
    /// </summary>
    public decimal CoutTotal => CoutPieces + CoutMainOeuvre;
    public ICollection<PieceReparation> PiecesUtilisees { get; set; } = new List<PieceReparation>();
}

public class PieceReparation : BaseEntity
{
    public int ReparationId { get; set; }
    public Reparation Reparation { get; set; } = null!;
    public int ArticleId { get; set; }
    public int Quantite { get; set; }
    public decimal PrixUnitaire { get; set; }
}
