/*
 * Holds the signed-in user in memory for the life of this service. It checks credentials, account
 * state and role permissions against users loaded through the unit of work. ConnexionAsync sets
 * that user, Deconnexion clears it and APermission reads it, so every permission is false until a
 * login succeeds. Passwords are stored as BCrypt hashes, and failed attempts are counted per user,
 * with a lock at five.
 */
using MobileStore.Core.Entities;
using MobileStore.Core.Enums;
using MobileStore.Core.Interfaces;

namespace MobileStore.Business.Services
{
    public class AuthService
    {
        private readonly IUnitOfWork _uow;
        private Utilisateur? _utilisateurConnecte;

        public AuthService(IUnitOfWork uow) => _uow = uow;

        public Utilisateur? UtilisateurConnecte => _utilisateurConnecte;
        public bool EstConnecte => _utilisateurConnecte != null;

        /// <summary>
        /// Checks run in this order: deleted, inactive, locked, then password. A locked account is
        /// refused even with the right password and cannot be unlocked through this method. An
        /// unknown login gets the same message as a wrong password.
        /// </summary>
        public async Task<(bool Succes, string Message)> ConnexionAsync(
            string login, string motDePasse)
        {
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(motDePasse))
                return (false, "Veuillez renseigner l'identifiant et le mot de passe.");

            login = login.Trim();
            var utilisateur = await _uow.Utilisateurs
                .FirstOrDefaultAsync(u => u.Login == login);

            if (utilisateur == null)
                return (false, "Identifiant ou mot de passe incorrect.");

            if (utilisateur.EstSupprime)
                return (false, "Ce compte n'existe plus.");

            if (!utilisateur.EstActif)
                return (false, "Ce compte est désactivé.");

            if (utilisateur.EstVerrouille)
                return (false, "Ce compte est verrouillé. Contactez l'administrateur.");

            // Each wrong password is counted and saved. The fifth consecutive failure sets
            // EstVerrouille and records the lock time.
            if (!VerifierMotDePasse(motDePasse, utilisateur.MotDePasseHash))
            {
                utilisateur.TentativesEchouees++;
                if (utilisateur.TentativesEchouees >= 5)
                {
                    utilisateur.EstVerrouille = true;
                    utilisateur.DateVerrouillage = DateTime.Now;
                }
                utilisateur.DateModification = DateTime.Now;
                await _uow.Utilisateurs.UpdateAsync(utilisateur);
                await _uow.SaveChangesAsync();
                return (false, "Identifiant ou mot de passe incorrect.");
            }

            // Succès
            utilisateur.TentativesEchouees = 0;
            utilisateur.EstVerrouille = false;
            utilisateur.DateVerrouillage = null;
            utilisateur.DerniereConnexion = DateTime.Now;
            utilisateur.DateModification = DateTime.Now;
            await _uow.Utilisateurs.UpdateAsync(utilisateur);
            await _uow.SaveChangesAsync();

            // The user becomes the session user only after the reset counters and login time are
            // saved.
            _utilisateurConnecte = utilisateur;
            return (true, $"Bienvenue {utilisateur.NomComplet} !");
        }

        public void Deconnexion()
        {
            _utilisateurConnecte = null;
        }

        /// <summary>
        /// Returns false for an unknown user or a wrong old password. The new password is hashed as
        /// given, and the lock and active state are not checked.
        /// </summary>
        public async Task<bool> ChangerMotDePasseAsync(int utilisateurId,
            string ancienMdp, string nouveauMdp)
        {
            var utilisateur = await _uow.Utilisateurs.GetByIdAsync(utilisateurId);
            if (utilisateur == null) return false;
            if (!VerifierMotDePasse(ancienMdp, utilisateur.MotDePasseHash))
                return false;

            utilisateur.MotDePasseHash = HasherMotDePasse(nouveauMdp);
            utilisateur.DateModification = DateTime.Now;
            await _uow.Utilisateurs.UpdateAsync(utilisateur);
            await _uow.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// After trimming, the login is checked against all users, soft-deleted ones included. The
        /// new account starts active, unlocked and with no failed attempts.
        /// </summary>
        public async Task<Utilisateur> CreerUtilisateurAsync(Utilisateur utilisateur, string motDePasse)
        {
            utilisateur.Login = utilisateur.Login.Trim();
            if (await _uow.Utilisateurs.ExistsAsync(u => u.Login == utilisateur.Login))
                throw new InvalidOperationException("Ce login existe déjà.");

            utilisateur.MotDePasseHash = HasherMotDePasse(motDePasse);
            utilisateur.TentativesEchouees = 0;
            utilisateur.EstVerrouille = false;
            utilisateur.EstActif = true;
            utilisateur.DateCreation = DateTime.Now;
            utilisateur.DateModification = DateTime.Now;

            await _uow.Utilisateurs.AddAsync(utilisateur);
            await _uow.SaveChangesAsync();
            return utilisateur;
        }

        /// <summary>
        /// Administrators pass every check. Gestionnaire gets any action on Articles, Stock,
        /// Fournisseurs or Inventaire, and Technicien any action on Reparations. Vendeur gets only
        /// Lire or Creer on Ventes or Clients, so ('Ventes','Modifier') is false. LecteurSeulement
        /// gets any Lire plus any action on Rapports. Strings must match exactly.
        /// </summary>
        public bool APermission(string module, string action)
        {
            if (_utilisateurConnecte == null) return false;
            var role = _utilisateurConnecte.Role;

            // Administrateur a tous les droits
            if (role == RoleUtilisateur.Administrateur) return true;

            return role switch
            {
                RoleUtilisateur.Gestionnaire =>
                    module is "Articles" or "Stock" or "Fournisseurs" or "Inventaire",
                RoleUtilisateur.Vendeur =>
                    (module is "Ventes" or "Clients") && (action is "Lire" or "Creer"),
                RoleUtilisateur.Technicien =>
                    module is "Reparations",
                RoleUtilisateur.LecteurSeulement =>
                    action == "Lire" || module == "Rapports",
                _ => false
            };
        }

        /// <summary>
        /// Uses a work factor of 12, and the fresh salt gives a different hash on each call for the
        /// same password.
        /// </summary>
        private string HasherMotDePasse(string motDePasse)
            => BCrypt.Net.BCrypt.HashPassword(motDePasse, BCrypt.Net.BCrypt.GenerateSalt(12));

        /// <summary>
        /// Any exception from Verify, such as one caused by an unparsable stored hash, counts as a
        /// mismatch.
        /// </summary>
        private bool VerifierMotDePasse(string motDePasse, string hash)
        {
            try { return BCrypt.Net.BCrypt.Verify(motDePasse, hash); }
            catch { return false; }
        }
    }
}
