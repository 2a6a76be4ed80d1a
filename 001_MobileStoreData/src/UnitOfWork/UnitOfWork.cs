/*
 * Implements IUnitOfWork over one MobileStoreDbContext that the caller hands in. Every Repository
 * is built on that same context at construction, so what they stage is tracked together and one
 * SaveChangesAsync writes it. If the save throws, the tracked changes are rolled back before the
 * exception goes on. Dispose disposes the shared context.
 */
using Microsoft.EntityFrameworkCore;
using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;
using MobileStore.Data.Context;
using MobileStore.Data.Repositories;

namespace MobileStore.Data.UnitOfWork;

/// <summary>Un dépôt par ensemble, tous sur le même contexte ; SaveChangesAsync les enregistre ensemble.</summary>
public class UnitOfWork : IUnitOfWork
{
    private readonly MobileStoreDbContext _context;

    public UnitOfWork(MobileStoreDbContext context)
    {
        _context = context;
        Articles = new Repository<Article>(context);
        Categories = new Repository<Categorie>(context);
        Marques = new Repository<Marque>(context);
        Clients = new Repository<Client>(context);
        CommandesFournisseurs = new Repository<CommandeFournisseur>(context);
        Depenses = new Repository<Depense>(context);
        Fournisseurs = new Repository<Fournisseur>(context);
        IMEIs = new Repository<ArticleIMEI>(context);
        Inventaires = new Repository<Inventaire>(context);
        LignesInventaire = new Repository<LigneInventaire>(context);
        LignesVente = new Repository<LigneVente>(context);
        MouvementsStock = new Repository<MouvementStock>(context);
        Paiements = new Repository<Paiement>(context);
        PiecesReparation = new Repository<PieceReparation>(context);
        Reparations = new Repository<Reparation>(context);
        Utilisateurs = new Repository<Utilisateur>(context);
        Ventes = new Repository<Vente>(context);
    }

    public IRepository<Article> Articles { get; }
    public IRepository<Categorie> Categories { get; }
    public IRepository<Marque> Marques { get; }
    public IRepository<Client> Clients { get; }
    public IRepository<CommandeFournisseur> CommandesFournisseurs { get; }
    public IRepository<Depense> Depenses { get; }
    public IRepository<Fournisseur> Fournisseurs { get; }
    public IRepository<ArticleIMEI> IMEIs { get; }
    public IRepository<Inventaire> Inventaires { get; }
    public IRepository<LigneInventaire> LignesInventaire { get; }
    public IRepository<LigneVente> LignesVente { get; }
    public IRepository<MouvementStock> MouvementsStock { get; }
    public IRepository<Paiement> Paiements { get; }
    public IRepository<PieceReparation> PiecesReparation { get; }
    public IRepository<Reparation> Reparations { get; }
    public IRepository<Utilisateur> Utilisateurs { get; }
    public IRepository<Vente> Ventes { get; }

    /// <summary>Un enregistrement refusé par la base ne laisse rien en attente pour le suivant.</summary>
    public async Task<int> SaveChangesAsync()
    {
        // The bare catch takes any exception, and throw; rethrows it unchanged after the rollback,
        // so the caller still sees the failure. A caller that retries must reapply its edits,
        // because they have been undone.
        try { return await _context.SaveChangesAsync(); }
        catch { AnnulerModifications(); throw; }
    }

    /// <summary>Remet chaque entité suivie dans son état enregistré ; les ajouts sont oubliés.</summary>
    public void AnnulerModifications()
    {
        // The loop walks a copy of the entries, so changing their states inside it doesn't alter
        // the sequence being walked.
        foreach (var entree in _context.ChangeTracker.Entries().ToList())
        {
            // An added entity has no stored row to return to, so it is only dropped from tracking
            // and the next save won't insert it.
            if (entree.State == EntityState.Added) entree.State = EntityState.Detached;
            else if (entree.State != EntityState.Unchanged)
            {
                // Modified and deleted entries get their original values back and become
                // Unchanged, which also cancels a pending delete. For example, a Depense edited
                // from 500 to 700 reads 500 again on the same object.
                entree.CurrentValues.SetValues(entree.OriginalValues);
                entree.State = EntityState.Unchanged;
            }
        }
    }

    public void Dispose() => _context.Dispose();
}
