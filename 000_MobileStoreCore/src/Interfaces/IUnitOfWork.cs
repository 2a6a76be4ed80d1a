/*
 * Groups one IRepository per entity set, seventeen in all, behind a single save, so changes staged
 * through several repositories are written together. IDisposable lets a caller end the unit of
 * work.
 */
using MobileStore.Core.Entities;

namespace MobileStore.Core.Interfaces;

public interface IUnitOfWork : IDisposable
{
    IRepository<Article> Articles { get; }
    IRepository<Categorie> Categories { get; }
    IRepository<Marque> Marques { get; }
    IRepository<Client> Clients { get; }
    IRepository<CommandeFournisseur> CommandesFournisseurs { get; }
    IRepository<Depense> Depenses { get; }
    IRepository<Fournisseur> Fournisseurs { get; }
    IRepository<ArticleIMEI> IMEIs { get; }
    IRepository<Inventaire> Inventaires { get; }
    IRepository<LigneInventaire> LignesInventaire { get; }
    IRepository<LigneVente> LignesVente { get; }
    IRepository<MouvementStock> MouvementsStock { get; }
    IRepository<Paiement> Paiements { get; }
    IRepository<PieceReparation> PiecesReparation { get; }
    IRepository<Reparation> Reparations { get; }
    IRepository<Utilisateur> Utilisateurs { get; }
    IRepository<Vente> Ventes { get; }
    /// <summary>
    /// Returns the count EF Core reports for the save. In UnitOfWork, a failed save also undoes the
    /// pending changes.
    /// </summary>
    Task<int> SaveChangesAsync();
    /// <summary>Oublie les modifications non enregistrées (une saisie refusée, par exemple).</summary>
    void AnnulerModifications();
}
