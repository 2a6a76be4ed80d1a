/*
 * One serialized unit of an Article, known by its IMEI number, with its status and repairs.
 * Client, sale and sale date are nullable, for a unit not yet sold.
 */
using MobileStore.Core.Enums;

namespace MobileStore.Core.Entities;

public class ArticleIMEI : BaseEntity
{
    public string NumeroIMEI { get; set; } = "";
    public int ArticleId { get; set; }
    public Article Article { get; set; } = null!;
    public int? ClientId { get; set; }
    public Client? Client { get; set; }
    public int? VenteId { get; set; }
    public DateTime? DateVente { get; set; }
    public StatutIMEI Statut { get; set; }
    public ICollection<Reparation> Reparations { get; set; } = new List<Reparation>();
}
