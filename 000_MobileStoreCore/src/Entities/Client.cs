/*
 * A customer with contact details, account balance, credit limit, payment terms and loyalty
 * points, and with the devices, sales and repairs linked to them.
 */
using MobileStore.Core.Enums;

namespace MobileStore.Core.Entities;

public class Client : BaseEntity
{
    public string Nom { get; set; } = "";
    public string? Prenom { get; set; }
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public decimal Solde { get; set; }
    public decimal PlafondCredit { get; set; }
    public int NombreJoursPaiement { get; set; }
    public int PointsFidelite { get; set; }
    public DateTime? DerniereVisite { get; set; }
    public TypeClient TypeClient { get; set; }
    /// <summary>
    /// Nom then Prenom, trimmed: with no Prenom the trailing space goes, and Nom alone remains.
    /// </summary>
    public string NomComplet => $"{Nom} {Prenom}".Trim();
    public ICollection<ArticleIMEI> AppareilsPossedes { get; set; } = new List<ArticleIMEI>();
    public ICollection<Vente> Ventes { get; set; } = new List<Vente>();
    public ICollection<Reparation> Reparations { get; set; } = new List<Reparation>();
}
