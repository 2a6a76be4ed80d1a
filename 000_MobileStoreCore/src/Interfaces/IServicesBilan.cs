/*
 * Seven asynchronous service contracts and the plain result classes they return. Every method
 * except GetBoutiqueActiveAsync takes a boutique id, and five of them also take a period from
 * debut to fin. The boutique lookup may return null, which leaves no id to pass on. The result
 * classes only hold values and, since none derives from BaseEntity, none can go through
 * IRepository<T>.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;

namespace MobileStore.Core.Interfaces;

// Services que RapportPdfService.GenererBilanFinancier(DateTime?, DateTime?) résout depuis
// App.Services, avec les seuls membres qu'il appelle. Aucun n'a d'implémentation ici.

public interface IBoutiqueService
{
    Task<Boutique?> GetBoutiqueActiveAsync();
    Task<List<SoldeTresorerie>> GetSoldesDisponiblesParTypePaiementAsync(int boutiqueId);
    Task<SoldeTresorerie> GetSoldeTresorerieAsync(int boutiqueId, TypePaiement type);
}

public interface IVenteService
{
    Task<List<VenteBoutique>> GetVentesParPeriodeAsync(int boutiqueId, DateTime debut, DateTime fin);
}

public interface IDepenseService
{
    Task<List<Depense>> GetDepensesParPeriodeAsync(int boutiqueId, DateTime debut, DateTime fin);
}

public interface IImpayeService
{
    Task<List<Impaye>> GetImpayesByBoutiqueAsync(int boutiqueId);
}

public interface IAchatService
{
    Task<List<AchatStock>> GetAchatsParPeriodeAsync(int boutiqueId, DateTime debut, DateTime fin);
}

public interface ITransfertStockService
{
    Task<List<TransfertStock>> GetTransfertsParPeriodeAsync(int boutiqueId, DateTime debut, DateTime fin);
}

public interface IFraisBancairesService
{
    Task<List<FraisBancaire>> GetFraisBancairesParPeriodeAsync(int boutiqueId, DateTime debut, DateTime fin);
}

public class SoldeTresorerie
{
    public TypePaiement Type { get; set; }
    public string Label { get; set; } = "";
    public decimal Solde { get; set; }
}

public class VenteBoutique
{
    public TypePaiement TypePaiement { get; set; }
    public decimal MontantTotal { get; set; }
}

/// <summary>
/// Montant and MontantPaye are both stored; nothing here computes what remains.
/// </summary>
public class Impaye
{
    public string NomClient { get; set; } = "";
    public decimal Montant { get; set; }
    public decimal MontantPaye { get; set; }
}

/// <summary>
/// Statut uses StatutAchat and Operateur uses OperateurMobile, enums of one and three members.
/// </summary>
public class AchatStock
{
    public StatutAchat Statut { get; set; }
    public OperateurMobile Operateur { get; set; }
    public decimal MontantTotal { get; set; }
}

/// <summary>
/// The transfer amount and its fee are separate figures; SoldeCredite is a flag of its own.
/// </summary>
public class TransfertStock
{
    public TypePaiement TypePaiement { get; set; }
    public bool SoldeCredite { get; set; }
    public decimal Montant { get; set; }
    public decimal FraisTransfert { get; set; }
}

public class FraisBancaire
{
    public TypePaiement TypePaiement { get; set; }
    public DateTime DateCreation { get; set; }
    public string Description { get; set; } = "";
    public decimal Montant { get; set; }
}
