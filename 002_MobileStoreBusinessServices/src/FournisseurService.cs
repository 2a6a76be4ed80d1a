using MobileStore.Core.Entities;
using MobileStore.Core.Interfaces;

namespace MobileStore.Business.Services;

/// <summary>Fournisseurs ; chaque écriture est enregistrée aussitôt.</summary>
public class FournisseurService
{
    private readonly IUnitOfWork _uow;

    public FournisseurService(IUnitOfWork uow) => _uow = uow;

    public async Task<IEnumerable<Fournisseur>> GetAllAsync() => await _uow.Fournisseurs.GetAllActiveAsync();

    public async Task<Fournisseur?> GetByIdAsync(int id) => await _uow.Fournisseurs.GetByIdAsync(id);

    public async Task<Fournisseur> CreateAsync(Fournisseur fournisseur)
    {
        await _uow.Fournisseurs.AddAsync(fournisseur);
        await _uow.SaveChangesAsync();
        return fournisseur;
    }

    public async Task UpdateAsync(Fournisseur fournisseur)
    {
        await _uow.Fournisseurs.UpdateAsync(fournisseur);
        await _uow.SaveChangesAsync();
    }
}
