/*
 * A stock transfer with its number, the requesting user and its lines. Each line holds only the
 * link back to its transfer.
 */
namespace MobileStore.Core.Entities;

public class Transfert : BaseEntity
{
    public string NumeroTransfert { get; set; } = "";
    public int DemandeurId { get; set; }
    public Utilisateur Demandeur { get; set; } = null!;
    public ICollection<LigneTransfert> Lignes { get; set; } = new List<LigneTransfert>();
}

public class LigneTransfert : BaseEntity
{
    public int TransfertId { get; set; }
    public Transfert Transfert { get; set; } = null!;
}
