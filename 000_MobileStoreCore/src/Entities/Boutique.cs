namespace MobileStore.Core.Entities;

// Boutique, compte de clôture et session de caisse : lus par les rapports de caisse
// (RapportPdfService.BilanFinancier et .RapportsCaisse) ; ils n'ont pas de table.
public class Boutique
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
}

public class CompteBoutique
{
    public Boutique? Boutique { get; set; }
    public DateTime DateCompte { get; set; }
    public Utilisateur? ClotureParUtilisateur { get; set; }
    public bool AUnEcart { get; set; }
    public decimal MontantEcart { get; set; }
    public string Devise { get; set; } = "";
    public decimal FondsOuverture { get; set; }
    public decimal FondsCloture { get; set; }
}

public class SessionCaisse
{
    public decimal FondsOuverture { get; set; }
}
