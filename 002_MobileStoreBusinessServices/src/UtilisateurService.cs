using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;

namespace MobileStore.Business.Services;

/// <summary>
/// Fiche utilisateur de l'écran d'administration. La création passe par
/// AuthService.CreerUtilisateurAsync, qui hache le mot de passe et refuse un login pris.
/// </summary>
public class UtilisateurService
{
    private readonly IUnitOfWork _uow;
    private readonly AuthService _authService;

    public UtilisateurService(IUnitOfWork uow, AuthService authService)
    {
        _uow = uow;
        _authService = authService;
    }

    public async Task<Utilisateur?> GetByIdAsync(int id) => await _uow.Utilisateurs.GetByIdAsync(id);

    public async Task ModifierAsync(int id, string nom, string prenom, string email, string telephone,
        RoleUtilisateur role, bool actif)
    {
        var utilisateur = await _uow.Utilisateurs.GetByIdAsync(id)
            ?? throw new InvalidOperationException("Utilisateur introuvable.");
        utilisateur.Nom = nom;
        utilisateur.Prenom = prenom;
        utilisateur.Email = email;
        utilisateur.Telephone = telephone;
        utilisateur.Role = role;
        utilisateur.EstActif = actif;
        await _uow.Utilisateurs.UpdateAsync(utilisateur);
        await _uow.SaveChangesAsync();
    }

    /// <summary>CreerUtilisateurAsync active le compte ; un compte créé inactif est ensuite désactivé.</summary>
    public async Task CreerAsync(string login, string motDePasse, string nom, string prenom, string email,
        string telephone, RoleUtilisateur role, bool actif)
    {
        var utilisateur = await _authService.CreerUtilisateurAsync(new Utilisateur
        {
            Login = login,
            Nom = nom,
            Prenom = prenom,
            Email = email,
            Telephone = telephone,
            Role = role
        }, motDePasse);
        if (actif) return;
        utilisateur.EstActif = false;
        await _uow.Utilisateurs.UpdateAsync(utilisateur);
        await _uow.SaveChangesAsync();
    }
}
